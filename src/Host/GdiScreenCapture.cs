using System.Runtime.InteropServices;

namespace Fenlavia.Desktop.Host;

/// <summary>Win32 GDI 로 주 모니터를 캡처해 출력 크기로 축소한다(DXGI 실패 시 대체 경로).</summary>
public sealed class GdiScreenCapture : IDisposable
{
    private const int SmCxScreen = 0;
    private const int SmCyScreen = 1;
    private const int Halftone = 4;
    private const uint SrcCopy = 0x00CC0020;
    private const uint CaptureBlt = 0x40000000;

    private IntPtr _screenDc;
    private IntPtr _memDc;
    private IntPtr _bitmap;
    private IntPtr _previous;
    private int _outW;
    private int _outH;

    public int ScreenWidth { get; private set; }
    public int ScreenHeight { get; private set; }

    public void Initialize()
    {
        ScreenWidth = GetSystemMetrics(SmCxScreen);
        ScreenHeight = GetSystemMetrics(SmCyScreen);
        _screenDc = GetDC(IntPtr.Zero);
        _memDc = CreateCompatibleDC(_screenDc);
        if (ScreenWidth <= 0 || ScreenHeight <= 0 || _screenDc == IntPtr.Zero || _memDc == IntPtr.Zero)
            throw new InvalidOperationException("GDI screen capture is not available.");
        SetOutputSize(ScreenWidth, ScreenHeight);
    }

    public void SetOutputSize(int width, int height)
    {
        ReleaseBitmap();
        _outW = width;
        _outH = height;
        _bitmap = CreateCompatibleBitmap(_screenDc, width, height);
        _previous = SelectObject(_memDc, _bitmap);
        SetStretchBltMode(_memDc, Halftone);
    }

    /// <summary>현재 화면을 bgra(출력 크기 × 4바이트, top-down)에 채운다.</summary>
    public bool ReadSample(byte[] bgra, out long timestampMs)
    {
        timestampMs = Environment.TickCount64;
        if (!StretchBlt(_memDc, 0, 0, _outW, _outH, _screenDc, 0, 0, ScreenWidth, ScreenHeight, SrcCopy | CaptureBlt))
            return false;

        var header = new BitmapInfoHeader
        {
            Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(),
            Width = _outW,
            Height = -_outH,
            Planes = 1,
            BitCount = 32
        };
        return GetDIBits(_memDc, _bitmap, 0, (uint)_outH, bgra, ref header, 0) == _outH;
    }

    private void ReleaseBitmap()
    {
        if (_bitmap == IntPtr.Zero)
            return;
        SelectObject(_memDc, _previous);
        DeleteObject(_bitmap);
        _bitmap = IntPtr.Zero;
    }

    public void Dispose()
    {
        ReleaseBitmap();
        if (_memDc != IntPtr.Zero)
            DeleteDC(_memDc);
        if (_screenDc != IntPtr.Zero)
            ReleaseDC(IntPtr.Zero, _screenDc);
        _memDc = _screenDc = IntPtr.Zero;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
    }

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

    [DllImport("gdi32.dll")]
    private static extern int SetStretchBltMode(IntPtr hdc, int mode);

    [DllImport("gdi32.dll")]
    private static extern bool StretchBlt(IntPtr dest, int xDest, int yDest, int wDest, int hDest,
        IntPtr src, int xSrc, int ySrc, int wSrc, int hSrc, uint rop);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(IntPtr hdc, IntPtr bitmap, uint start, uint lines, byte[] bits,
        ref BitmapInfoHeader info, uint usage);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);
}
