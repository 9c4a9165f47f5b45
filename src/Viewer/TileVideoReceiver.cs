/*
 * Reads frames from a channel on a background task and turns them into bitmap updates on the WPF
 * UI thread. Control frames report disconnect, file-mode ready and file-mode exited; file frames
 * go to a callback only while file mode is on, and video frames are dropped during it. A full JPEG
 * frame is painted synchronously through the dispatcher, while tile frames are queued by tile
 * position and painted in batches by one queued dispatcher flush at a time. Start launches the
 * loop; StopAsync cancels it, waits for it and ends file mode.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop.Viewer;

public sealed class TileVideoReceiver : IAsyncDisposable
{
    private readonly FrameChannel _channel;
    private readonly Action<WriteableBitmap, string> _onFrame;
    private readonly Action? _onDisconnected;
    private readonly Action<byte[]>? _onFileFrame;
    private readonly TileCanvas _canvas = new TileCanvas();
    /// <summary>
    /// Keyed by tile position, so a newer tile for the same position replaces an older one not yet
    /// painted: if tile (2,3) arrives twice before a flush, only the second JPEG is drawn.
    /// </summary>
    private readonly ConcurrentDictionary<(int X, int Y), PendingTile> _pendingTiles = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Set by each full frame; tiles arriving before any full frame are laid out with 64.
    /// </summary>
    private int _tileSize = 64;
    /// <summary>
    /// 0 or 1; 1 means a flush is already queued on the dispatcher.
    /// </summary>
    private int _flushScheduled;
    /// <summary>
    /// Changed only inside dispatcher callbacks, so only the UI thread writes it.
    /// </summary>
    private int _frameIndex;
    private int _canvasW;
    private int _canvasH;
    /// <summary>
    /// Stored as an int so it can be set with Interlocked and read with Volatile.
    /// </summary>
    private int _fileMode;
    private TaskCompletionSource? _fileModeReady;
    private TaskCompletionSource? _fileModeExited;

    public TileVideoReceiver(
        FrameChannel channel,
        Action<WriteableBitmap, string> onFrame,
        Action? onDisconnected = null,
        Action<byte[]>? onFileFrame = null)
    {
        _channel = channel;
        _onFrame = onFrame;
        _onDisconnected = onDisconnected;
        _onFileFrame = onFileFrame;
    }

    public bool IsFileMode => Volatile.Read(ref _fileMode) != 0;

    /// <summary>
    /// Any earlier exit waiter is canceled first. The returned task completes when a
    /// file-mode-ready control frame arrives and is canceled by ct or by EndFileMode.
    /// </summary>
    public Task BeginFileModeAsync(CancellationToken ct)
    {
        var prevExit = Interlocked.Exchange(ref _fileModeExited, null);
        prevExit?.TrySetCanceled();

        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The ready waiter is published before the mode flag, so a ready frame arriving right
        // after the switch already finds it.
        Volatile.Write(ref _fileModeReady, tcs);
        Interlocked.Exchange(ref _fileMode, 1);
        // Queued tiles are discarded so nothing from before the switch is painted.
        _pendingTiles.Clear();
        if (ct.CanBeCanceled)
        {
            ct.Register(() => tcs.TrySetCanceled(ct));
        }

        return tcs.Task;
    }

    /// <summary>
    /// Canceling the ready waiter has no effect if it already completed; otherwise awaiters of
    /// BeginFileModeAsync see a cancellation.
    /// </summary>
    public void EndFileMode()
    {
        Interlocked.Exchange(ref _fileMode, 0);
        Interlocked.Exchange(ref _fileModeReady, null)?.TrySetCanceled();
    }

    /// <summary>
    /// Replaces any stored exit waiter. The new one completes on a file-mode-exited control frame
    /// and is canceled by ct or by the next BeginFileModeAsync.
    /// </summary>
    public Task WaitFileModeExitedAsync(CancellationToken ct)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Volatile.Write(ref _fileModeExited, tcs);
        if (ct.CanBeCanceled)
        {
            ct.Register(() => tcs.TrySetCanceled(ct));
        }

        return tcs.Task;
    }

    public void Start()
    {
        // Calling Start again while the loop exists does nothing; after StopAsync clears _loop,
        // Start can run again.
        if (_loop is not null)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    public async Task StopAsync()
    {
        if (_cts is null)
        {
            return;
        }

        // Cancel first so the loop's catch paths see the request and skip the disconnect callback.
        _cts.Cancel();
        try
        {
            if (_loop is not null)
            {
                await _loop.ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }

        _cts.Dispose();
        _cts = null;
        _loop = null;
        // Leaving file mode here also cancels any still-pending ready waiter.
        EndFileMode();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var (kind, payload) = await _channel.ReceiveFrameAsync(ct).ConfigureAwait(false);
                if (kind == FrameKind.Control)
                {
                    if (!FrameChannel.TryParseControl(payload, out var control))
                    {
                        continue;
                    }

                    // A bye control calls the disconnect callback and ends the loop.
                    if (control.IsBye)
                    {
                        _onDisconnected?.Invoke();
                        break;
                    }

                    if (control.IsFileModeReady)
                    {
                        Volatile.Read(ref _fileModeReady)?.TrySetResult();
                    }

                    // The mode is turned off before the exit waiter completes, so code resuming
                    // after WaitFileModeExitedAsync already sees IsFileMode as false.
                    if (control.IsFileModeExited)
                    {
                        EndFileMode();
                        Interlocked.Exchange(ref _fileModeExited, null)?.TrySetResult();
                    }

                    continue;
                }

                if (kind == FrameKind.File)
                {
                    if (IsFileMode)
                    {
                        _onFileFrame?.Invoke(payload);
                    }

                    continue;
                }

                // Video frames received while in file mode are skipped entirely.
                if (IsFileMode)
                {
                    continue;
                }

                if (kind == FrameKind.VideoJpegFull)
                {
                    if (!VideoFrameHeader.TryParseFull(payload, out var fw, out var fh, out var tileSize, out _, out _, out var jpeg))
                    {
                        continue;
                    }

                    _tileSize = tileSize;
                    // A full frame supersedes every queued tile, so they are dropped before it is
                    // painted.
                    _pendingTiles.Clear();
                    ApplyFull((int)fw, (int)fh, jpeg);
                    continue;
                }

                if (kind == FrameKind.VideoJpegTile)
                {
                    if (!VideoFrameHeader.TryParseTile(
                            payload,
                            out var fw,
                            out var fh,
                            out var tx,
                            out var ty,
                            out _,
                            out _,
                            out _,
                            out var jpeg))
                    {
                        continue;
                    }

                    // The tile's pixel rectangle is computed from the frame size in the tile
                    // header and the tile size from the last full frame.
                    var layout = new VideoTileLayout((int)fw, (int)fh, _tileSize);
                    var (x, y, w, h) = layout.GetTileRect(tx, ty);
                    _pendingTiles[(tx, ty)] = new PendingTile((int)fw, (int)fh, x, y, w, h, jpeg);
                    ScheduleTileFlush();
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (EndOfStreamException)
            {
                // The disconnect callback runs only when the stream ended without a stop request,
                // so StopAsync does not report a disconnect.
                if (!ct.IsCancellationRequested)
                {
                    _onDisconnected?.Invoke();
                }

                break;
            }
            catch (IOException)
            {
                if (!ct.IsCancellationRequested)
                {
                    _onDisconnected?.Invoke();
                }

                break;
            }
            catch (ObjectDisposedException)
            {
                // Cancellation and disposal end the loop silently; any other exception is ignored
                // and reading continues.
                break;
            }
            catch
            {
            }
        }
    }

    private void ApplyFull(int w, int h, byte[] jpeg)
    {
        // With no current WPF application the frame is dropped.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        // Invoke blocks the receive loop until the frame is painted, so tiles read afterwards
        // always land on top of it.
        dispatcher.Invoke(
            () =>
            {
                _canvas.EnsureSize(w, h);
                _canvas.ApplyFullJpeg(jpeg);
                _canvasW = w;
                _canvasH = h;
                _frameIndex++;
                if (_canvas.Bitmap is { } bmp)
                {
                    // The label shows size and running count, such as "1920x1080 · #42".
                    _onFrame(bmp, $"{w}x{h} · #{_frameIndex}");
                }
            },
            System.Windows.Threading.DispatcherPriority.Render);
    }

    private void ScheduleTileFlush()
    {
        // Only the call that moves the flag from 0 to 1 queues a flush; later callers return
        // because that flush will pick up their tiles.
        if (Interlocked.CompareExchange(ref _flushScheduled, 1, 0) != 0)
        {
            return;
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            // The flag is reset so a later tile can retry scheduling.
            Interlocked.Exchange(ref _flushScheduled, 0);
            return;
        }

        dispatcher.BeginInvoke(() =>
        {
            try
            {
                FlushPendingTiles();
            }
            finally
            {
                // The flag is cleared before the emptiness check, so tiles that arrived during the
                // flush, whose callers saw the flag set and returned, get a new flush.
                Interlocked.Exchange(ref _flushScheduled, 0);
                if (!_pendingTiles.IsEmpty)
                {
                    ScheduleTileFlush();
                }
            }
        }, System.Windows.Threading.DispatcherPriority.Render);
    }

    private void FlushPendingTiles()
    {
        if (IsFileMode || _pendingTiles.IsEmpty)
        {
            return;
        }

        // Works on a snapshot of the keys; a tile removed in between by a full frame or file-mode
        // switch fails TryRemove and is skipped.
        var keys = _pendingTiles.Keys.ToArray();
        var applied = 0;
        foreach (var key in keys)
        {
            if (!_pendingTiles.TryRemove(key, out var tile))
            {
                continue;
            }

            // Each tile carries its frame size, so the canvas is resized when the remote frame
            // size changes between full frames.
            if (_canvas.Width != tile.FrameW || _canvas.Height != tile.FrameH)
            {
                _canvas.EnsureSize(tile.FrameW, tile.FrameH);
            }

            // A tile that fails to apply is skipped and the rest of the batch is still painted.
            try
            {
                _canvas.ApplyTileJpeg(tile.X, tile.Y, tile.W, tile.H, tile.Jpeg);
                applied++;
            }
            catch
            {
            }
        }

        if (applied == 0)
        {
            return;
        }

        // One batch counts as one frame: five tiles flushed together raise the counter once and
        // call the frame callback once.
        _frameIndex++;
        if (_canvas.Bitmap is { } bmp)
        {
            _canvasW = bmp.PixelWidth;
            _canvasH = bmp.PixelHeight;
            _onFrame(bmp, $"{_canvasW}x{_canvasH} · #{_frameIndex}");
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Holds everything needed to paint one tile later on the UI thread, including the frame size
    /// for resizing the canvas.
    /// </summary>
    private sealed record PendingTile(int FrameW, int FrameH, int X, int Y, int W, int H, byte[] Jpeg);
}
