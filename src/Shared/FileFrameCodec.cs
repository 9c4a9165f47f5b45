using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace Fenlavia.Desktop.Shared;

/// <summary>
/// FRAME_FILE payload: 첫 바이트는 <see cref="FileOp"/>.
/// Chunk = [8][jobId 16][offset 8, BE][data], 그 밖의 op = [op][FileControlMessage JSON].
/// </summary>
public static class FileFrameCodec
{
    /// <summary>
    /// 1 op byte + 16-byte job GUID + 8-byte big-endian offset = 25 bytes before the chunk data.
    /// </summary>
    private const int ChunkHeaderBytes = 1 + 16 + 8;

    public static bool IsChunkPayload(byte[] payload) =>
        payload.Length > 0 && payload[0] == (byte)FileOp.Chunk;

    public static byte[] EncodeChunk(Guid jobId, long offset, ReadOnlySpan<byte> data)
    {
        var payload = new byte[ChunkHeaderBytes + data.Length];
        payload[0] = (byte)FileOp.Chunk;
        // Uses the same byte order as new Guid(ReadOnlySpan) in TryDecodeChunk, so job ids
        // round-trip.
        jobId.TryWriteBytes(payload.AsSpan(1, 16));
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(17, 8), offset);
        data.CopyTo(payload.AsSpan(ChunkHeaderBytes));
        return payload;
    }

    public static bool TryDecodeChunk(byte[] payload, out Guid jobId, out long offset, out byte[] data)
    {
        jobId = Guid.Empty;
        offset = 0;
        // Outputs are reset so a failed decode never leaves values from an earlier call.
        data = [];
        if (!IsChunkPayload(payload) || payload.Length < ChunkHeaderBytes)
            return false;

        jobId = new Guid(payload.AsSpan(1, 16));
        offset = BinaryPrimitives.ReadInt64BigEndian(payload.AsSpan(17, 8));
        // Copies the remainder. A payload of exactly 25 bytes yields an empty data array.
        data = payload[ChunkHeaderBytes..];
        return true;
    }

    public static byte[] EncodeControl(FileControlMessage message)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(message, AppJsonContext.Default.FileControlMessage);
        var payload = new byte[1 + json.Length];
        // Enum.Parse throws on an Op that is not a FileOp name, so encoding fails before anything
        // is sent.
        payload[0] = (byte)Enum.Parse<FileOp>(message.Op);
        json.CopyTo(payload, 1);
        return payload;
    }

    public static bool TryDecodeControl(byte[] payload, [NotNullWhen(true)] out FileControlMessage? message)
    {
        message = null;
        // Needs the op byte plus at least one JSON byte, and chunk payloads are never read as
        // JSON. After decoding, the JSON Op field names the op, not the leading byte.
        if (payload.Length < 2 || IsChunkPayload(payload))
            return false;
        try
        {
            message = JsonSerializer.Deserialize(payload.AsSpan(1), AppJsonContext.Default.FileControlMessage);
        }
        catch (JsonException)
        {
        }

        // Malformed JSON and a JSON null literal both end as false.
        return message is not null;
    }
}
