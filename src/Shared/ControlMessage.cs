using System.Text.Json.Serialization;

namespace Fenlavia.Desktop.Shared;

/// <summary>제어 프레임(JSON): 종료·ping·파일 화면 진입/종료와 그 응답.</summary>
public sealed class ControlMessage
{
    /// <summary>
    /// These strings are the wire values of "type". Renaming one breaks matching with a peer that
    /// still sends the old value.
    /// </summary>
    private const string ByeType = "bye";
    private const string PingType = "ping";
    private const string FileModeEnterType = "fileModeEnter";
    private const string FileModeExitType = "fileModeExit";
    private const string FileModeReadyType = "fileModeReady";
    private const string FileModeExitedType = "fileModeExited";

    /// <summary>
    /// Defaults to empty, so a frame without "type" still parses but matches none of the Is*
    /// checks.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    /// <summary>
    /// Only Bye sets Reason. Every other factory leaves it null.
    /// </summary>
    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    public static ControlMessage Bye(string reason) => new() { Type = ByeType, Reason = reason };
    public static ControlMessage Ping() => new() { Type = PingType };
    public static ControlMessage FileModeEnter() => new() { Type = FileModeEnterType };
    public static ControlMessage FileModeExit() => new() { Type = FileModeExitType };
    public static ControlMessage FileModeReady() => new() { Type = FileModeReadyType };
    public static ControlMessage FileModeExited() => new() { Type = FileModeExitedType };

    /// <summary>
    /// Ordinal, case-sensitive matches. JsonIgnore keeps these computed flags off the wire.
    /// </summary>
    [JsonIgnore] public bool IsBye => Type == ByeType;
    [JsonIgnore] public bool IsFileModeEnter => Type == FileModeEnterType;
    [JsonIgnore] public bool IsFileModeExit => Type == FileModeExitType;
    [JsonIgnore] public bool IsFileModeReady => Type == FileModeReadyType;
    [JsonIgnore] public bool IsFileModeExited => Type == FileModeExitedType;
}
