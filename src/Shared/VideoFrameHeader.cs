/*
 * Packs and parses the fixed big-endian headers that come before the JPEG bytes in full-frame and
 * single-tile video payloads. Each Pack method allocates one array for the header plus the JPEG,
 * writes the fields at fixed offsets and copies the image after them. Each TryParse method reads
 * the same offsets back, rejects payloads that are too short or have zero dimensions, and copies
 * the remaining bytes into a new array. Sender and receiver must use matching Pack and TryParse
 * calls, because nothing in the payload marks which of the two layouts it uses.
 */
using System;
using System.Buffers.Binary;

namespace Fenlavia.Desktop.Shared;

/// <summary>모니터 이미지 프레임 Wire 헤더 (VideoJpegFull·VideoJpegTile payload 앞부분).</summary>
public static class VideoFrameHeader
{
    /// <summary>
    /// Width 4 + height 4 + tile size 2 + quality 2 + timestamp 8 = 20 bytes, so the JPEG starts at
    /// offset 20.
    /// </summary>
    public const int FullHeaderBytes = 20;
    /// <summary>
    /// The tile fields fill offsets 0–23; bytes 24–27 stay zero from array allocation in PackTile
    /// and are skipped by TryParseTile, so the JPEG starts at offset 28.
    /// </summary>
    public const int TileHeaderBytes = 28;

    /// <summary>VideoJpegFull 전체 영상 payload 바이트 배열.</summary>
    public static byte[] PackFull(
        uint frameWidth,
        uint frameHeight,
        ushort tileSize,
        ushort jpegQuality,
        long timestampMs,
        ReadOnlySpan<byte> jpeg)
    {
        // A 1,000-byte JPEG gives a 1,020-byte payload, and an empty JPEG gives a header-only
        // payload of 20 bytes.
        var payload = new byte[FullHeaderBytes + jpeg.Length];
        // Big-endian writes give the same byte order on every machine, whatever the CPU's native
        // order.
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(0, 4), frameWidth);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(4, 4), frameHeight);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(8, 2), tileSize);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(10, 2), jpegQuality);
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(12, 8), timestampMs);
        jpeg.CopyTo(payload.AsSpan(FullHeaderBytes));
        return payload;
    }

    /// <summary>VideoJpegTile 타일 1개 payload 바이트 배열.</summary>
    public static byte[] PackTile(
        uint frameWidth,
        uint frameHeight,
        ushort tileCol,
        ushort tileRow,
        ushort tilePixelW,
        ushort tilePixelH,
        long timestampMs,
        ReadOnlySpan<byte> jpeg)
    {
        // A 500-byte tile JPEG gives a 528-byte payload.
        var payload = new byte[TileHeaderBytes + jpeg.Length];
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(0, 4), frameWidth);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(4, 4), frameHeight);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(8, 2), tileCol);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(10, 2), tileRow);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(12, 2), tilePixelW);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(14, 2), tilePixelH);
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(16, 8), timestampMs);
        jpeg.CopyTo(payload.AsSpan(TileHeaderBytes));
        return payload;
    }

    /// <summary>
    /// Returns false with zeroed outputs for payloads shorter than 20 bytes. It also returns false
    /// for a zero width or height, and in that case the other outputs still hold the values read
    /// while jpeg stays empty. Tile size and quality are not checked, and an empty JPEG is
    /// accepted.
    /// </summary>
    public static bool TryParseFull(
        byte[] payload,
        out uint frameWidth,
        out uint frameHeight,
        out ushort tileSize,
        out ushort jpegQuality,
        out long timestampMs,
        out byte[] jpeg)
    {
        frameWidth = 0;
        frameHeight = 0;
        tileSize = 0;
        jpegQuality = 0;
        timestampMs = 0;
        jpeg = Array.Empty<byte>();

        if (payload.Length < FullHeaderBytes)
        {
            return false;
        }

        frameWidth = BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(0, 4));
        frameHeight = BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(4, 4));
        tileSize = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(8, 2));
        jpegQuality = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(10, 2));
        timestampMs = BinaryPrimitives.ReadInt64BigEndian(payload.AsSpan(12, 8));
        if (frameWidth == 0 || frameHeight == 0)
        {
            return false;
        }

        // The copy gives the caller an array separate from payload; a payload of exactly 20 bytes
        // yields an empty array and skips BlockCopy.
        jpeg = new byte[payload.Length - FullHeaderBytes];
        if (jpeg.Length > 0)
        {
            Buffer.BlockCopy(payload, FullHeaderBytes, jpeg, 0, jpeg.Length);
        }

        return true;
    }

    /// <summary>
    /// Fails for payloads shorter than 28 bytes or with a zero frame or tile dimension. Column and
    /// row are not checked against the frame size, and the JPEG is copied out just as in
    /// TryParseFull.
    /// </summary>
    public static bool TryParseTile(
        byte[] payload,
        out uint frameWidth,
        out uint frameHeight,
        out ushort tileCol,
        out ushort tileRow,
        out ushort tilePixelW,
        out ushort tilePixelH,
        out long timestampMs,
        out byte[] jpeg)
    {
        frameWidth = 0;
        frameHeight = 0;
        tileCol = 0;
        tileRow = 0;
        tilePixelW = 0;
        tilePixelH = 0;
        timestampMs = 0;
        jpeg = Array.Empty<byte>();

        if (payload.Length < TileHeaderBytes)
        {
            return false;
        }

        frameWidth = BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(0, 4));
        frameHeight = BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(4, 4));
        tileCol = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(8, 2));
        tileRow = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(10, 2));
        tilePixelW = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(12, 2));
        tilePixelH = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(14, 2));
        timestampMs = BinaryPrimitives.ReadInt64BigEndian(payload.AsSpan(16, 8));
        // A zero tile width or height is rejected as well, because such a tile covers no pixels to
        // draw.
        if (frameWidth == 0 || frameHeight == 0 || tilePixelW == 0 || tilePixelH == 0)
        {
            return false;
        }

        jpeg = new byte[payload.Length - TileHeaderBytes];
        if (jpeg.Length > 0)
        {
            Buffer.BlockCopy(payload, TileHeaderBytes, jpeg, 0, jpeg.Length);
        }

        return true;
    }
}
