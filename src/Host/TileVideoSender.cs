using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop.Host;

/// <summary>
/// DXGI(실패 시 GDI)로 화면을 캡처해 전체 프레임 또는 변경된 타일을 JPEG로 인코딩한다.
/// 송신은 <see cref="TileSendQueue"/>로 프레임당 최신 full/타일만 보낸다.
/// </summary>
public sealed class TileVideoSender : IAsyncDisposable
{
    private const double DxgiStaleSwitchMs = 1500.0;
    private const double FullRefreshIntervalMs = 5000.0;
    private const double FullTileThreshold = 0.35;

    private readonly FrameChannel _channel;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private int _paused;
    private int _forceFullOnResume;
    private TileSendQueue? _sendQueue;

    public int TargetFps { get; init; } = 30;
    public int MaxWidth { get; init; } = 1920;
    public int TileSize { get; init; } = 64;
    public int JpegQuality { get; init; } = 85;

    /// <summary>실제 사용 중인 캡처 백엔드 표시 이름 ("dxgi" 또는 "gdi").</summary>
    public string CaptureBackend { get; private set; } = "dxgi";

    public TileVideoSender(FrameChannel channel)
    {
        _channel = channel;
    }

    public Action<string>? OnCaptureBackendChanged { get; set; }

    public bool IsPaused => Volatile.Read(ref _paused) != 0;

    public void Pause()
    {
        Interlocked.Exchange(ref _paused, 1);
        Volatile.Read(ref _sendQueue)?.Clear();
    }

    public void Resume()
    {
        Interlocked.Exchange(ref _forceFullOnResume, 1);
        Interlocked.Exchange(ref _paused, 0);
    }

    public void RequestKeyframe()
    {
        Interlocked.Exchange(ref _forceFullOnResume, 1);
        Interlocked.Exchange(ref _paused, 0);
    }

    public void Start()
    {
        if (_loop is not null) return;
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    public async Task StopAsync()
    {
        if (_cts is null) return;
        _cts.Cancel();
        try
        {
            if (_loop is not null)
                await _loop.ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch { }
        _cts.Dispose();
        _cts = null;
        _loop = null;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        IScreenCapture? capture = null;
        var sendQueue = new TileSendQueue(_channel);
        try
        {
            _sendQueue = sendQueue;
            sendQueue.Start();
            try
            {
                capture = OpenCapture();
                CaptureBackend = capture is GdiCaptureAdapter ? "gdi" : "dxgi";
                OnCaptureBackendChanged?.Invoke(CaptureBackend);

                int screenW = capture.ScreenWidth;
                int screenH = capture.ScreenHeight;
                int encW;
                int encH;
                if (MaxWidth <= 0)
                {
                    (encW, encH) = (screenW, screenH);
                }
                else
                {
                    (encW, encH) = ViewFitMapper.FitSize(screenW, screenH, MaxWidth);
                }
                encW = ViewFitMapper.Align16(encW);
                encH = ViewFitMapper.Align16(encH);
                capture.SetOutputSize(encW, encH);

                if (capture is DxgiCaptureAdapter dxgiConfig)
                    dxgiConfig.SetAcquireTimeoutMs(8);

                int tileSize = Math.Clamp(TileSize, 8, 256);
                int quality = Math.Clamp(JpegQuality, 1, 100);
                var layout = new VideoTileLayout(encW, encH, tileSize);
                var bgra = new byte[encW * encH * 4];
                byte[]? prevBgra = null;
                var sentFirst = false;

                int fps = Math.Clamp(TargetFps, 1, 60);
                var sw = System.Diagnostics.Stopwatch.StartNew();
                double frameIntervalMs = 1000.0 / fps;
                double nextDue = sw.Elapsed.TotalMilliseconds;
                double lastFullMs = double.NegativeInfinity;
                double lastNewFrameMs = sw.Elapsed.TotalMilliseconds;

                while (!ct.IsCancellationRequested)
                {
                    if (Volatile.Read(ref _paused) != 0)
                    {
                        try { await Task.Delay(40, ct).ConfigureAwait(false); }
                        catch (OperationCanceledException) { break; }
                        nextDue = sw.Elapsed.TotalMilliseconds;
                        continue;
                    }

                    bool keyframeRequested = Volatile.Read(ref _forceFullOnResume) != 0;
                    if (keyframeRequested)
                    {
                        prevBgra = null;
                        sentFirst = false;
                        lastNewFrameMs = double.NegativeInfinity;
                        if (capture is DxgiCaptureAdapter)
                        {
                            capture = SwitchToGdi(capture, encW, encH);
                            CaptureBackend = "gdi";
                            OnCaptureBackendChanged?.Invoke(CaptureBackend);
                        }
                    }

                    double now = sw.Elapsed.TotalMilliseconds;
                    double waitMs = nextDue - now;
                    if (waitMs > 0 && !keyframeRequested)
                    {
                        try
                        {
                            if (waitMs > 2.5)
                                await Task.Delay((int)Math.Clamp(waitMs - 1.5, 1, 50), ct).ConfigureAwait(false);
                            else
                                await Task.Yield();
                        }
                        catch (OperationCanceledException) { break; }
                        continue;
                    }

                    nextDue += frameIntervalMs;
                    if (nextDue < now - frameIntervalMs)
                        nextDue = now;

                    try
                    {
                        if (capture is null) break;

                        if (capture is DxgiCaptureAdapter dxgiCheck && dxgiCheck.DuplicationDead)
                        {
                            capture = SwitchToGdi(capture, encW, encH);
                            CaptureBackend = "gdi";
                            OnCaptureBackendChanged?.Invoke(CaptureBackend);
                            prevBgra = null;
                            sentFirst = false;
                            lastNewFrameMs = now;
                            continue;
                        }

                        if (!capture.ReadSample(bgra, out long timestampMs, out bool isNewFrame))
                        {
                            if (capture is DxgiCaptureAdapter)
                            {
                                capture = SwitchToGdi(capture, encW, encH);
                                CaptureBackend = "gdi";
                                OnCaptureBackendChanged?.Invoke(CaptureBackend);
                                prevBgra = null;
                                sentFirst = false;
                                lastNewFrameMs = now;
                                continue;
                            }
                            nextDue = Math.Min(nextDue, sw.Elapsed.TotalMilliseconds);
                            continue;
                        }

                        bool isGdi = capture is GdiCaptureAdapter;
                        if (isNewFrame || isGdi || keyframeRequested)
                        {
                            lastNewFrameMs = now;
                        }
                        else
                        {
                            if (now - lastNewFrameMs >= DxgiStaleSwitchMs)
                            {
                                capture = SwitchToGdi(capture, encW, encH);
                                CaptureBackend = "gdi";
                                OnCaptureBackendChanged?.Invoke(CaptureBackend);
                                prevBgra = null;
                                sentFirst = false;
                                lastNewFrameMs = now;
                                continue;
                            }
                            nextDue = Math.Min(nextDue, sw.Elapsed.TotalMilliseconds + 2.0);
                            continue;
                        }

                        if (!sentFirst || keyframeRequested)
                        {
                            SendFull(sendQueue, bgra, encW, encH, tileSize, quality, timestampMs);
                            prevBgra = (byte[])bgra.Clone();
                            sentFirst = true;
                            lastFullMs = now;
                            Interlocked.Exchange(ref _forceFullOnResume, 0);
                            continue;
                        }

                        if (now - lastFullMs >= FullRefreshIntervalMs)
                        {
                            SendFull(sendQueue, bgra, encW, encH, tileSize, quality, timestampMs);
                            prevBgra = (byte[])bgra.Clone();
                            lastFullMs = now;
                            continue;
                        }

                        if (prevBgra is null)
                        {
                            prevBgra = (byte[])bgra.Clone();
                            continue;
                        }

                        var mask = TileDiffEngine.ComputeChangedMask(prevBgra, bgra, layout);
                        int changed = TileDiffEngine.CountChanged(mask);
                        if (changed == 0)
                            continue;

                        if (changed >= layout.TileCount * FullTileThreshold)
                        {
                            SendFull(sendQueue, bgra, encW, encH, tileSize, quality, timestampMs);
                            lastFullMs = now;
                        }
                        else
                        {
                            for (int row = 0; row < layout.Rows; row++)
                            {
                                for (int col = 0; col < layout.Cols; col++)
                                {
                                    int indexValue = layout.ToIndex(col, row);
                                    if (!mask[indexValue]) continue;

                                    var (x, y, w, h) = layout.GetTileRect(col, row);
                                    byte[] jpeg = JpegUtil.EncodeBgraCrop(bgra, encW, encH, x, y, w, h, quality);
                                    byte[] payload = VideoFrameHeader.PackTile(
                                        (uint)encW, (uint)encH,
                                        (ushort)col, (ushort)row,
                                        (ushort)w, (ushort)h,
                                        timestampMs, jpeg);
                                    sendQueue.OfferTile(col, row, payload);
                                }
                            }
                        }
                        prevBgra = (byte[])bgra.Clone();
                    }
                    catch (OperationCanceledException) { break; }
                    catch (IOException) { break; }
                    catch (ObjectDisposedException) { break; }
                    catch { }
                }
            }
            finally
            {
                capture?.Dispose();
                _sendQueue = null;
                await sendQueue.StopAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            await sendQueue.DisposeAsync();
        }
    }

    private sealed class DxgiCaptureAdapter : IScreenCapture
    {
        private readonly DxgiScreenCapture _inner = new();

        public int ScreenWidth => _inner.ScreenWidth;
        public int ScreenHeight => _inner.ScreenHeight;
        public bool DuplicationDead => _inner.DuplicationDead;
        public int AccessLostRecoveries => _inner.AccessLostRecoveries;

        public void Initialize() => _inner.Initialize();

        public void SetOutputSize(int width, int height) => _inner.SetOutputSize(width, height);

        public void SetAcquireTimeoutMs(int ms) => _inner.AcquireTimeoutMs = ms;

        public bool ReadSample(byte[] bgra, out long timestampMs, out bool isNewFrame) =>
            _inner.ReadSample(bgra, out timestampMs, out isNewFrame);

        public void Dispose() => _inner.Dispose();
    }

    private sealed class GdiCaptureAdapter : IScreenCapture
    {
        private readonly GdiScreenCapture _inner = new();

        public int ScreenWidth => _inner.ScreenWidth;
        public int ScreenHeight => _inner.ScreenHeight;

        public void Initialize() => _inner.Initialize();

        public void SetOutputSize(int width, int height) => _inner.SetOutputSize(width, height);

        public bool ReadSample(byte[] bgra, out long timestampMs, out bool isNewFrame)
        {
            isNewFrame = true;
            return _inner.ReadSample(bgra, out timestampMs);
        }

        public void Dispose() => _inner.Dispose();
    }

    private interface IScreenCapture : IDisposable
    {
        int ScreenWidth { get; }
        int ScreenHeight { get; }
        void SetOutputSize(int width, int height);
        bool ReadSample(byte[] bgra, out long timestampMs, out bool isNewFrame);
    }

    private static IScreenCapture SwitchToGdi(IScreenCapture previous, int encW, int encH)
    {
        previous.Dispose();
        var gdi = new GdiCaptureAdapter();
        gdi.Initialize();
        gdi.SetOutputSize(encW, encH);
        return gdi;
    }

    private static void SendFull(TileSendQueue queue, byte[] bgra, int encW, int encH,
        int tileSize, int quality, long timestampMs)
    {
        byte[] jpeg = JpegUtil.EncodeBgra(bgra, encW, encH, quality);
        byte[] payload = VideoFrameHeader.PackFull(
            (uint)encW, (uint)encH,
            (ushort)tileSize, (ushort)quality,
            timestampMs, jpeg);
        queue.OfferFull(payload);
    }

    private static IScreenCapture OpenCapture()
    {
        try
        {
            var dxgi = new DxgiCaptureAdapter();
            dxgi.Initialize();
            return dxgi;
        }
        catch
        {
            var gdi = new GdiCaptureAdapter();
            gdi.Initialize();
            return gdi;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }
}
