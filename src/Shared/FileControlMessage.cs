namespace Fenlavia.Desktop.Shared;

/// <summary>FRAME_FILE 제어 메시지(JSON). Op·Direction 은 <see cref="FileOp"/>·<see cref="FileTransferDirection"/> 이름.</summary>
public sealed class FileControlMessage
{
    /// <summary>
    /// Must be a FileOp name, because FileFrameCodec.EncodeControl parses it to write the leading
    /// op byte.
    /// </summary>
    public string Op { get; set; } = "";
    public string? RequestId { get; set; }
    public string JobId { get; set; } = "";
    public string Direction { get; set; } = "";
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public string DestPath { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public long Size { get; set; }
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public List<FileEntryDto>? Entries { get; set; }
}

/// <summary>
/// Element of FileControlMessage.Entries.
/// </summary>
public sealed class FileEntryDto
{
    public string Name { get; set; } = "";
    public bool IsDirectory { get; set; }
    public long Size { get; set; }
    public long ModifiedUtcTicks { get; set; }
}
