/*
 * Handshake payload with lowercase JSON names; with defaults it serializes as
 * {"type":"hello","role":"","version":""}.
 */
using System.Text.Json.Serialization;

namespace Fenlavia.Desktop.Shared;

/// <summary>연결 핸드셰이크 메시지.</summary>
public sealed class HelloMessage
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "hello";

    [JsonPropertyName("role")]
    public string Role { get; set; } = "";

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";
}
