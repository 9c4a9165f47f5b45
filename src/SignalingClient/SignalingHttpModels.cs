/*
 * Request and response shapes for the signaling HTTP API, serialized with System.Text.Json; each
 * property's JSON name comes from its JsonPropertyName attribute, not from the C# name.
 */
using System.Text.Json.Serialization;

namespace Fenlavia.Desktop.SignalingClient;

public sealed class CreateSessionBody
{
    [JsonPropertyName("pcName")]
    public string? PcName { get; set; }

    [JsonPropertyName("installId")]
    public string? InstallId { get; set; }
}

public sealed class EndSessionBody
{
    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}

public sealed class ErrorBodyDto
{
    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

/// <summary>
/// Id and Status default to empty strings, so they are non-null even when the JSON omits them.
/// </summary>
public sealed class SessionDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>Waiting / Claimed / Connected / Rejected / Ended</summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("viewerHost")]
    public string? ViewerHost { get; set; }

    /// <summary>
    /// Nullable, so a missing or null port in the JSON stays null rather than becoming 0.
    /// </summary>
    [JsonPropertyName("viewerPort")]
    public int? ViewerPort { get; set; }
}

public sealed class ClaimBody
{
    [JsonPropertyName("host")]
    public string? Host { get; set; }

    /// <summary>
    /// Not nullable, so an unset port is sent as 0.
    /// </summary>
    [JsonPropertyName("port")]
    public int Port { get; set; }

    [JsonPropertyName("pcName")]
    public string? PcName { get; set; }

    [JsonPropertyName("installId")]
    public string? InstallId { get; set; }
}

/// <summary>
/// Email is optional, while Username and Password default to empty strings and are always written.
/// </summary>
public sealed class AuthUserPassBody
{
    [JsonPropertyName("username")]
    public string Username { get; set; } = "";

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("password")]
    public string Password { get; set; } = "";
}

public sealed class LoginResponseDto
{
    [JsonPropertyName("accessToken")]
    public string AccessToken { get; set; } = "";

    [JsonPropertyName("username")]
    public string Username { get; set; } = "";
}

/// <summary>
/// Has no properties, so any JSON object deserializes to an empty instance and its fields are
/// discarded.
/// </summary>
public sealed class RegisterResponseDto
{
}
