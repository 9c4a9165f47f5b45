using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Fenlavia.Desktop.Shared;

/// <summary>
/// 스트림 위의 프레임: 1바이트 <see cref="FrameKind"/> + 4바이트 big-endian 길이 + payload.
/// 송신은 직렬화된다(영상·파일·입력·ping 이 한 채널을 공유). 수신은 미리 읽지 않는다.
/// </summary>
public sealed class FrameChannel : IAsyncDisposable
{
    /// <summary>
    /// 1 kind byte + 4 length bytes.
    /// </summary>
    private const int HeaderBytes = 5;

    private readonly Stream _stream;
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    /// <summary>
    /// Shared by every receive, so only one ReceiveFrameAsync may run at a time.
    /// </summary>
    private readonly byte[] _header = new byte[HeaderBytes];

    public FrameChannel(Stream stream)
    {
        _stream = stream;
    }

    /// <summary>다음 프레임. 스트림이 끝나면 <see cref="EndOfStreamException"/>.</summary>
    public async Task<(FrameKind Kind, byte[] Payload)> ReceiveFrameAsync(CancellationToken ct)
    {
        // ReadExactlyAsync throws EndOfStreamException if the stream ends anywhere in a frame,
        // including inside the header.
        await _stream.ReadExactlyAsync(_header, ct).ConfigureAwait(false);
        // Example: header 03 00 00 01 00 gives kind byte 3 and a 256-byte payload.
        var length = BinaryPrimitives.ReadInt32BigEndian(_header.AsSpan(1));
        var payload = new byte[length];
        await _stream.ReadExactlyAsync(payload, ct).ConfigureAwait(false);
        // Kind is cast without a range check, so callers see unknown kinds and must skip them.
        return ((FrameKind)_header[0], payload);
    }

    public Task SendVideoJpegFullAsync(byte[] payload, CancellationToken ct) => SendFrameAsync(FrameKind.VideoJpegFull, payload, ct);

    public Task SendVideoJpegTileAsync(byte[] payload, CancellationToken ct) => SendFrameAsync(FrameKind.VideoJpegTile, payload, ct);

    public Task SendFileAsync(byte[] payload, CancellationToken ct) => SendFrameAsync(FrameKind.File, payload, ct);

    public Task SendControlAsync(ControlMessage message, CancellationToken ct) =>
        SendFrameAsync(FrameKind.Control, JsonSerializer.SerializeToUtf8Bytes(message, AppJsonContext.Default.ControlMessage), ct);

    public Task SendMouseAsync(MouseInputMessage message, CancellationToken ct) => SendFrameAsync(FrameKind.Mouse, message.ToBytes(), ct);

    public Task SendKeyboardAsync(KeyInputMessage message, CancellationToken ct) => SendFrameAsync(FrameKind.Keyboard, message.ToBytes(), ct);

    public Task SendJsonAsync<T>(T value, JsonTypeInfo<T> typeInfo, CancellationToken ct) =>
        SendFrameAsync(FrameKind.Json, JsonSerializer.SerializeToUtf8Bytes(value, typeInfo), ct);

    public async Task<T?> ReceiveJsonAsync<T>(JsonTypeInfo<T> typeInfo, CancellationToken ct)
    {
        var (kind, payload) = await ReceiveFrameAsync(ct).ConfigureAwait(false);
        // A frame of another kind is already consumed when this throws, so it cannot be read
        // again.
        if (kind != FrameKind.Json)
            throw new InvalidDataException($"Expected a JSON frame, got {kind}.");
        return JsonSerializer.Deserialize(payload, typeInfo);
    }

    /// <summary>
    /// Malformed JSON and a JSON null literal both return false.
    /// </summary>
    public static bool TryParseControl(byte[] payload, [NotNullWhen(true)] out ControlMessage? message)
    {
        try
        {
            message = JsonSerializer.Deserialize(payload, AppJsonContext.Default.ControlMessage);
        }
        catch (JsonException)
        {
            message = null;
        }

        return message is not null;
    }

    public static bool TryParseMouse(byte[] payload, [NotNullWhen(true)] out MouseInputMessage? message) =>
        MouseInputMessage.TryParse(payload, out message);

    public static bool TryParseKeyboard(byte[] payload, [NotNullWhen(true)] out KeyInputMessage? message) =>
        KeyInputMessage.TryParse(payload, out message);

    private async Task SendFrameAsync(FrameKind kind, byte[] payload, CancellationToken ct)
    {
        // Header and payload go into one buffer, so a single write under the gate puts a whole
        // frame on the stream. Concurrent senders therefore never interleave bytes.
        var frame = new byte[HeaderBytes + payload.Length];
        frame[0] = (byte)kind;
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(1), payload.Length);
        payload.CopyTo(frame, HeaderBytes);

        // A cancelled wait throws before try, so Release runs only after the gate was actually
        // taken.
        await _sendGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(frame, ct).ConfigureAwait(false);
            // Flushed per frame so each frame leaves at once, even on a buffered stream.
            await _stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// Disposing the channel disposes the stream it wraps.
    /// </summary>
    public ValueTask DisposeAsync() => _stream.DisposeAsync();
}
