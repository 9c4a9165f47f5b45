using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop.Host;

/// <summary>
/// 캡처 루프(생산자)와 SendQueue(소비자) 사이의 큐.
/// 전 full 프레임 공유 1슬롯 + 타일 키별 1슬롯 (최신값으로 덮어쓰기).
/// </summary>
public sealed class TileSendQueue : IAsyncDisposable
{
    private readonly FrameChannel _channel;
    private readonly CancellationTokenSource _cts = new();

    private readonly object _fullLock = new();
    private PendingFull? _pendingFull;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(int Col, int Row), PendingTile> _tiles = new();

    private readonly SemaphoreSlim _signal = new(0, int.MaxValue);
    private Task? _drain;

    public TileSendQueue(FrameChannel channel)
    {
        _channel = channel;
    }

    public void Start()
    {
        _drain = Task.Run(() => DrainAsync(_cts.Token));
    }

    public void Clear()
    {
        _tiles.Clear();
        lock (_fullLock)
            _pendingFull = null;
    }

    public void OfferFull(byte[] payload)
    {
        _tiles.Clear();
        lock (_fullLock)
            _pendingFull = new PendingFull(payload);
        _signal.Release();
    }

    public void OfferTile(int col, int row, byte[] payload)
    {
        lock (_fullLock)
        {
            if (_pendingFull is not null)
            {
                _tiles[(col, row)] = new PendingTile(payload);
                _signal.Release();
                return;
            }
        }

        _tiles[(col, row)] = new PendingTile(payload);
        _signal.Release();
    }

    private async Task DrainAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await _signal.WaitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            PendingFull? full;
            lock (_fullLock)
            {
                full = _pendingFull;
                _pendingFull = null;
            }

            if (full is not null)
            {
                try
                {
                    await _channel.SendVideoJpegFullAsync(full.Payload, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
                catch (IOException) { break; }
                catch (ObjectDisposedException) { break; }
                catch { }
                continue;
            }

            if (_tiles.IsEmpty)
                continue;

            var keys = _tiles.Keys.ToArray();
            foreach (var key in keys)
            {
                lock (_fullLock)
                {
                    if (_pendingFull is not null)
                        break;
                }

                if (_tiles.TryRemove(key, out var tile))
                {
                    try
                    {
                        await _channel.SendVideoJpegTileAsync(tile.Payload, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { return; }
                    catch (IOException) { return; }
                    catch (ObjectDisposedException) { return; }
                    catch { }
                }
            }
        }
    }

    public async Task StopAsync()
    {
        _cts.Cancel();
        _signal.Release();
        if (_drain is not null)
        {
            try
            {
                await _drain.ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch { }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }

    private sealed record PendingFull(byte[] Payload);
    private sealed record PendingTile(byte[] Payload);
}
