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
