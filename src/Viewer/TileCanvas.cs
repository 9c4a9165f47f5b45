/*
 * Keeps a Bgr24 WriteableBitmap that JPEG frames are decoded into: a full frame fills the whole
 * image, and a tile patches one rectangle. EnsureSize must run before either apply method, because
 * both need the scratch buffer. It replaces the bitmap and buffer only when the size changes.
 * Decoded bytes are copied into the back buffer row by row, and the rectangle is marked dirty.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop.Viewer;

public sealed class TileCanvas
{
    private WriteableBitmap? _bitmap;
    private byte[]? _bgrScratch;

    public int Width => _bitmap?.PixelWidth ?? 0;
    public int Height => _bitmap?.PixelHeight ?? 0;

    /// <summary>
    /// Returns null until EnsureSize has run.
    /// </summary>
    public WriteableBitmap Bitmap => _bitmap!;

    public void EnsureSize(int width, int height)
    {
        if (_bitmap != null && _bitmap.PixelWidth == width && _bitmap.PixelHeight == height)
            return;
        _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr24, null);
        // Three bytes per pixel: 1920×1080 gives 6,220,800 bytes.
        _bgrScratch = new byte[width * height * 3];
    }

    public void ApplyFullJpeg(ReadOnlySpan<byte> jpeg)
    {
        var bgr = _bgrScratch ?? throw new InvalidOperationException("Canvas not initialized.");
        JpegUtil.DecodeJpegFullToBgr(jpeg, bgr, out var w, out var h);
        // Resizes only if the decoded frame's size differs from the canvas.
        EnsureSize(w, h);
        BlitBgr(0, 0, w, h, bgr);
    }

    public void ApplyTileJpeg(int x, int y, int w, int h, ReadOnlySpan<byte> jpeg)
    {
        if (_bitmap == null || _bgrScratch == null)
            throw new InvalidOperationException("Canvas not initialized.");
        // The long casts stop overflow: with x = int.MaxValue and w = 1, an int sum would wrap to
        // a negative number and pass the check.
        if (x < 0 || y < 0 || w < 0 || h < 0
            || (long)x + w > _bitmap.PixelWidth
            || (long)y + h > _bitmap.PixelHeight)
            throw new ArgumentOutOfRangeException(nameof(x), "Tile rectangle lies outside the canvas.");
        // Each tile gets its own buffer, for example 64×64 gives 12,288 bytes.
        var tile = new byte[w * h * 3];
        JpegUtil.DecodeJpegToBgr(jpeg, tile, w, h);
        BlitBgr(x, y, w, h, tile);
    }

    private void BlitBgr(int x, int y, int w, int h, byte[] bgr)
    {
        var bmp = _bitmap!;
        bmp.Lock();
        try
        {
            // The stride can be larger than w*3, so each row is copied to its own offset: x=10,
            // y=2 starts at base + 2*stride + 30.
            var stride = bmp.BackBufferStride;
            var rowBytes = w * 3;
            var basePtr = bmp.BackBuffer;
            for (var row = 0; row < h; row++)
            {
                var dest = basePtr + (y + row) * stride + x * 3;
                System.Runtime.InteropServices.Marshal.Copy(bgr, row * rowBytes, dest, rowBytes);
            }

            bmp.AddDirtyRect(new Int32Rect(x, y, w, h));
        }
        finally
        {
            // Unlock sits in finally so the bitmap does not stay locked if a copy throws.
            bmp.Unlock();
        }
    }
}
