using SkiaSharp;

namespace Fenlavia.Desktop.Shared;

/// <summary>BGRA 캡처 → JPEG 인코딩, JPEG → 3바이트 BGR 디코딩 (TileCanvas 의 Bgr24).</summary>
public static class JpegUtil
{
    public static byte[] EncodeBgra(byte[] bgra, int width, int height, int quality) =>
        EncodeBgraCrop(bgra, width, height, 0, 0, width, height, quality);

    /// <summary>
    /// Encodes the (x, y, width, height) rectangle of a fullWidth×fullHeight BGRA buffer in place,
    /// without copying pixels.
    /// </summary>
    public static unsafe byte[] EncodeBgraCrop(byte[] bgra, int fullWidth, int fullHeight, int x, int y, int width, int height, int quality)
    {
        // Guards the pointer arithmetic below; a crop past the frame would read outside the array.
        if (x < 0 || y < 0 || width <= 0 || height <= 0 || x + width > fullWidth || y + height > fullHeight
            || bgra.Length < fullWidth * fullHeight * 4)
            throw new ArgumentOutOfRangeException(nameof(bgra), "Crop lies outside the frame.");

        // The array is pinned only inside this block; the pixmap is disposed and the bytes copied
        // out before the pin ends.
        fixed (byte* p = bgra)
        {
            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
            // Starts at the crop's first pixel and keeps the full row stride. fullWidth 1920, x
            // 64, y 128 gives offset (128*1920+64)*4 = 983,296 and 7,680 row bytes. The long cast
            // keeps the offset from overflowing int.
            using var pixmap = new SKPixmap(info, (IntPtr)(p + ((long)y * fullWidth + x) * 4), fullWidth * 4);
            using var data = pixmap.Encode(SKEncodedImageFormat.Jpeg, quality)
                ?? throw new InvalidOperationException("JPEG encode failed.");
            return data.ToArray();
        }
    }

    /// <summary>JPEG 를 원래 크기로 디코딩해 dst 에 BGR(3바이트) 로 쓴다.</summary>
    public static void DecodeJpegFullToBgr(ReadOnlySpan<byte> jpeg, Span<byte> dst, out int width, out int height)
    {
        using var data = SKData.CreateCopy(jpeg);
        using var codec = SKCodec.Create(data) ?? throw new InvalidDataException("Not a JPEG image.");
        // Decodes at the image's own size into BGRA. Opaque means alpha is not used.
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        using var bitmap = SKBitmap.Decode(codec, info) ?? throw new InvalidDataException("JPEG decode failed.");
        width = info.Width;
        height = info.Height;

        var src = bitmap.GetPixelSpan();
        var pixels = width * height;
        // Three bytes per pixel, so 1920×1080 needs 6,220,800 bytes.
        if (dst.Length < pixels * 3)
            throw new ArgumentException("Destination buffer is too small.", nameof(dst));
        // Drops every fourth byte (alpha) and keeps B, G, R in that order.
        for (int i = 0, s = 0, d = 0; i < pixels; i++, s += 4, d += 3)
        {
            dst[d] = src[s];
            dst[d + 1] = src[s + 1];
            dst[d + 2] = src[s + 2];
        }
    }

    /// <summary>크기를 아는 JPEG(타일)를 dst 에 BGR 로 디코딩한다.</summary>
    public static void DecodeJpegToBgr(ReadOnlySpan<byte> jpeg, Span<byte> dst, int width, int height)
    {
        // The size check runs after decoding, so a tile of the wrong size has already been written
        // into dst when this throws.
        DecodeJpegFullToBgr(jpeg, dst, out var w, out var h);
        if (w != width || h != height)
            throw new InvalidDataException($"JPEG is {w}x{h}, expected {width}x{height}.");
    }
}
