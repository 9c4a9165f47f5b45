using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Fenlavia.Desktop.Host;

/// <summary>
/// DXGI Desktop Duplication 으로 주 출력(어댑터 0, 출력 0)을 캡처해 출력 크기로 축소한다.
/// ACCESS_LOST(해상도 변경·보안 데스크톱 등)는 다시 복제해 복구하고, 복구할 수 없으면 DuplicationDead.
/// </summary>
public sealed class DxgiScreenCapture : IDisposable
{
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDXGIOutput1? _output;
    private IDXGIOutputDuplication? _duplication;
    private ID3D11Texture2D? _staging;
    private int _outW;
    private int _outH;

    public int ScreenWidth { get; private set; }
    public int ScreenHeight { get; private set; }
    /// <summary>
    /// Bytes the caller's bgra buffer must hold, 4 per pixel, e.g. 1280×720 gives 3,686,400.
    /// </summary>
    public int OutputSize => _outW * _outH * 4;
    /// <summary>
    /// At 60 Hz, 16 ms is about one frame.
    /// </summary>
    public int AcquireTimeoutMs { get; set; } = 16;
    public bool DuplicationDead { get; private set; }
    public int AccessLostRecoveries { get; private set; }

    public void Initialize()
    {
        // Tries feature levels from 11.0 down to 10.0 on the hardware driver.
        D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
            [FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0],
            out _device, out _context).CheckError();
        using var dxgiDevice = _device!.QueryInterface<IDXGIDevice>();
        dxgiDevice.GetAdapter(out var adapter).CheckError();
        using (adapter)
        {
            adapter.EnumOutputs(0, out var output).CheckError();
            using (output)
                _output = output.QueryInterface<IDXGIOutput1>();
        }

        // Screen size is fixed here. Recovery fails if the desktop later has a different size.
        var bounds = _output.Description.DesktopCoordinates;
        ScreenWidth = bounds.Right - bounds.Left;
        ScreenHeight = bounds.Bottom - bounds.Top;
        _duplication = _output.DuplicateOutput(_device);
        // CPU-readable copy target at full screen size. GPU frames cannot be mapped directly.
        _staging = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)ScreenWidth,
            Height = (uint)ScreenHeight,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            CPUAccessFlags = CpuAccessFlags.Read
        });
        // Output defaults to screen size, a 1:1 copy.
        SetOutputSize(ScreenWidth, ScreenHeight);
    }

    /// <summary>
    /// Both sizes must be above zero, since ScaleInto divides by them. Resize bgra to the new
    /// OutputSize.
    /// </summary>
    public void SetOutputSize(int width, int height)
    {
        _outW = width;
        _outH = height;
    }

    /// <summary>새 프레임이 있으면 bgra 에 채운다. 변화가 없으면 true + isNewFrame=false, 캡처 실패면 false.</summary>
    public bool ReadSample(byte[] bgra, out long timestampMs, out bool isNewFrame)
    {
        timestampMs = Environment.TickCount64;
        isNewFrame = false;
        if (DuplicationDead || _duplication is null)
            return false;

        var hr = _duplication.AcquireNextFrame((uint)AcquireTimeoutMs, out var info, out var resource);
        // A timeout means no screen change and still counts as success.
        if (hr == Vortice.DXGI.ResultCode.WaitTimeout)
            return true;
        if (hr == Vortice.DXGI.ResultCode.AccessLost)
            return RecoverDuplication();
        if (hr.Failure)
            return false;

        try
        {
            // A zero present time means only pointer or metadata changed, so there is no new
            // image. The frame is still released in finally.
            if (info.LastPresentTime == 0)
                return true;

            using (var texture = resource.QueryInterface<ID3D11Texture2D>())
                _context!.CopyResource(_staging!, texture);
            var mapped = _context!.Map(_staging!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
            try
            {
                ScaleInto(mapped.DataPointer, (int)mapped.RowPitch, bgra);
            }
            finally
            {
                _context.Unmap(_staging!, 0);
            }

            isNewFrame = true;
            return true;
        }
        finally
        {
            resource.Dispose();
            // Each acquired frame must be released before the next AcquireNextFrame.
            _duplication.ReleaseFrame();
        }
    }

    public bool ReadSample(byte[] bgra, out long timestampMs) =>
        ReadSample(bgra, out timestampMs, out var isNewFrame) && isNewFrame;

    /// <summary>화면 크기 BGRA → 출력 크기(최근접 표본).</summary>
    private unsafe void ScaleInto(IntPtr source, int rowPitch, byte[] bgra)
    {
        var src = (byte*)source;
        fixed (byte* dst = bgra)
        {
            for (var y = 0; y < _outH; y++)
            {
                // Nearest sample. Rows are stepped by rowPitch, which can exceed width×4. For
                // example, 1920 to 960 takes every second pixel and row.
                var srcRow = (uint*)(src + (long)(y * ScreenHeight / _outH) * rowPitch);
                var dstRow = (uint*)(dst + (long)y * _outW * 4);
                for (var x = 0; x < _outW; x++)
                    dstRow[x] = srcRow[x * ScreenWidth / _outW];
            }
        }
    }

    /// <summary>
    /// Recreates the duplication after access loss. It returns true with no frame. If the desktop
    /// size changed, the staging texture no longer fits, so capture is marked dead for good.
    /// </summary>
    private bool RecoverDuplication()
    {
        _duplication?.Dispose();
        _duplication = null;
        try
        {
            var bounds = _output!.Description.DesktopCoordinates;
            if (bounds.Right - bounds.Left != ScreenWidth || bounds.Bottom - bounds.Top != ScreenHeight)
                throw new InvalidOperationException("Desktop size changed.");
            _duplication = _output.DuplicateOutput(_device!);
            AccessLostRecoveries++;
            return true;
        }
        catch
        {
            DuplicationDead = true;
            return false;
        }
    }

    /// <summary>
    /// The duplication and staging texture are released before the device that created them.
    /// </summary>
    public void Dispose()
    {
        _duplication?.Dispose();
        _staging?.Dispose();
        _output?.Dispose();
        _context?.Dispose();
        _device?.Dispose();
        _duplication = null;
    }
}
