using Fenlavia.Desktop.Host;
using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop.Tests;

public sealed class VideoTests
{
    /// <summary>
    /// 128x96 with 64-pixel tiles gives a 2x2 grid whose bottom row is only 32 pixels tall, so a
    /// clipped edge tile gets tested.
    /// </summary>
    private const int W = 128;
    private const int H = 96;
    private const int Tile = 64;

    [Fact]
    public async Task FullFrameAndChangedTileArriveAndDecode()
    {
        var prev = Solid(200, 100, 50);
        var cur = (byte[])prev.Clone();
        cur[(80 * W + 70) * 4] = 0; // (70,80) 은 타일 (1,1), 마지막 행이라 64x32

        var layout = new VideoTileLayout(W, H, Tile);
        var mask = TileDiffEngine.ComputeChangedMask(prev, cur, layout);
        // The mask is row-major, so tile (1,1) is the fourth entry.
        Assert.Equal([false, false, false, true], mask);
        Assert.Equal(1, TileDiffEngine.CountChanged(mask));

        await using var pair = await Loopback.OpenAsync();
        await using var queue = new TileSendQueue(pair.Host);
        queue.Start();

        queue.OfferFull(VideoFrameHeader.PackFull(W, H, Tile, 85, 1, JpegUtil.EncodeBgra(cur, W, H, 85)));
        var (kind, payload) = await pair.Viewer.ReceiveFrameAsync(CancellationToken.None);
        Assert.Equal(FrameKind.VideoJpegFull, kind);
        Assert.True(VideoFrameHeader.TryParseFull(payload, out var fw, out var fh, out _, out _, out _, out var jpeg));
        var bgr = new byte[fw * fh * 3];
        JpegUtil.DecodeJpegFullToBgr(jpeg, bgr, out var dw, out var dh);
        Assert.Equal((W, H), (dw, dh));
        // JPEG is lossy, so each channel only has to land within 10 of the source value.
        Assert.InRange(bgr[0], 190, 210); // B
        Assert.InRange(bgr[1], 90, 110);  // G
        Assert.InRange(bgr[2], 40, 60);   // R

        // For tile (1,1) this yields (64, 64, 64, 32); the height is clipped to 96 - 64.
        var (x, y, tw, th) = layout.GetTileRect(1, 1);
        var tileJpeg = JpegUtil.EncodeBgraCrop(cur, W, H, x, y, tw, th, 85);
        queue.OfferTile(1, 1, VideoFrameHeader.PackTile(W, H, 1, 1, (ushort)tw, (ushort)th, 2, tileJpeg));
        (kind, payload) = await pair.Viewer.ReceiveFrameAsync(CancellationToken.None);
        Assert.Equal(FrameKind.VideoJpegTile, kind);
        Assert.True(VideoFrameHeader.TryParseTile(payload, out _, out _, out var col, out var row, out var pw, out var ph, out _, out var tj));
        Assert.Equal((1, 1, 64, 32), ((int)col, (int)row, (int)pw, (int)ph));
        JpegUtil.DecodeJpegToBgr(tj, new byte[pw * ph * 3], pw, ph);
    }

    private static byte[] Solid(byte b, byte g, byte r)
    {
        var bgra = new byte[W * H * 4];
        for (var i = 0; i < bgra.Length; i += 4)
            (bgra[i], bgra[i + 1], bgra[i + 2], bgra[i + 3]) = (b, g, r, 255);
        return bgra;
    }
}
