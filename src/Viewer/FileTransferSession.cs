/*
 * Runs host file operations and file transfers over the file frames of a FrameChannel: control
 * messages travel as request/reply pairs matched by request id, and data travels as chunks tagged
 * with job id and byte offset. Request methods register a pending TaskCompletionSource, send, and
 * await the reply that HandlePayloadAsync completes. Incoming payloads are handled one at a time
 * under a receive gate, and all outgoing frames share a send gate. Uploads stream the local file
 * after the host accepts; downloads write chunks into a partial file that is renamed on
 * TransferDone. Each job's state sits in a dictionary keyed by job id, and the Finish helpers
 * remove that entry and raise JobFinished.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop.Viewer;

/// <summary>
/// FRAME_FILE 상의 파일 전송 세션.
/// </summary>
public sealed class FileTransferSession : IAsyncDisposable
{
    private readonly FrameChannel _channel;
    /// <summary>
    /// Serializes SendRawAsync, so only one SendFileAsync call runs on the channel at a time,
    /// whether it carries a control message or an upload chunk.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    /// <summary>
    /// Serializes HandlePayloadAsync, so one payload is decoded and acted on at a time; the
    /// ExpectedSize note in DownloadState relies on the accept reply being handled before the
    /// chunks that follow it.
    /// </summary>
    private readonly SemaphoreSlim _recvGate = new(1, 1);
    /// <summary>
    /// Requests awaiting a reply, keyed by their "N"-format request id; HandlePayloadAsync removes
    /// an entry when a message with that id arrives.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<FileControlMessage>> _pending = new();
    private readonly ConcurrentDictionary<Guid, DownloadState> _downloads = new();
    private readonly ConcurrentDictionary<Guid, UploadState> _uploads = new();
    /// <summary>
    /// Holds 0 while live and 1 after DisposeAsync; Interlocked.Exchange lets only the first
    /// DisposeAsync call do the cleanup.
    /// </summary>
    private int _disposed;

    public event Action<Guid, long, long>? UploadProgress;   // sent, total
    public event Action<Guid, long, long>? DownloadProgress; // written, expectedSize
    /// <summary>
    /// Arguments are job id, success flag and error text; raised by FinishDownload, FinishUpload
    /// and DisposeAsync.
    /// </summary>
    public event Action<Guid, bool, string?>? JobFinished;

    public FileTransferSession(FrameChannel channel)
    {
        _channel = channel;
    }

    /// <summary>수신 루프의 FRAME_FILE payload를 전달.</summary>
    public void HandlePayload(byte[] payload) => _ = HandlePayloadAsync(payload);

    public async Task HandlePayloadAsync(byte[] payload)
    {
        // Payloads that arrive after disposal are dropped.
        if (Volatile.Read(ref _disposed) != 0) return;
        await _recvGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Chunks are checked before control messages, and a chunk that fails to decode is
            // dropped without further checks.
            if (FileFrameCodec.IsChunkPayload(payload))
            {
                if (FileFrameCodec.TryDecodeChunk(payload, out var jobId, out var offset, out var data))
                    await HandleChunkAsync(jobId, offset, data).ConfigureAwait(false);
                return;
            }

            if (!FileFrameCodec.TryDecodeControl(payload, out var msg)) return;

            // The reply completes its request before the Op checks below, so a TransferReject that
            // carries a request id both wakes UploadFileAsync and removes the upload state. The
            // FinishUpload call in UploadFileAsync then finds no entry and raises no second event.
            // RunContinuationsAsynchronously keeps the awaiting code from running inside the
            // receive gate.
            if (!string.IsNullOrEmpty(msg.RequestId) && _pending.TryRemove(msg.RequestId, out var tcs))
                tcs.TrySetResult(msg);

            // A host TransferDone only ends downloads; an upload ends when this side sends its own
            // TransferDone.
            if (msg.Op == "TransferDone" && Guid.TryParse(msg.JobId, out var doneId))
            {
                FinishDownload(doneId, true, null);
                return;
            }
            if (msg.Op == "TransferError" && Guid.TryParse(msg.JobId, out var errId))
            {
                // The job id could be either kind, so both Finish calls run; the one with no
                // matching entry does nothing.
                FinishDownload(errId, false, msg.Error);
                FinishUpload(errId, false, msg.Error);
                return;
            }
            if (msg.Op == "TransferReject" && Guid.TryParse(msg.JobId, out var rejId))
                FinishUpload(rejId, false, msg.Error ?? "rejected");
        }
        finally
        {
            _recvGate.Release();
        }
    }

    /// <summary>호스트 디렉터리 목록.</summary>
    public async Task<IReadOnlyList<FileEntryDto>> ListHostAsync(string path, CancellationToken ct)
    {
        var reqId = Guid.NewGuid().ToString("N");
        var tcs = NewPending(reqId);
        // The request is registered in NewPending before it is sent, so a fast reply always finds
        // it. A null path is sent as an empty string, and null Entries comes back as an empty
        // list.
        await SendControlAsync(new FileControlMessage { Op = "ListRequest", RequestId = reqId, Path = path ?? "" }, ct).ConfigureAwait(false);
        var resp = await WaitAsync(tcs, ct).ConfigureAwait(false);
        if (!resp.Ok) throw new InvalidOperationException(resp.Error ?? "list failed");
        return resp.Entries ?? new List<FileEntryDto>();
    }

    public async Task MkdirHostAsync(string parentPath, string name, CancellationToken ct)
    {
        var reqId = Guid.NewGuid().ToString("N");
        var tcs = NewPending(reqId);
        await SendControlAsync(new FileControlMessage { Op = "MkdirRequest", RequestId = reqId, Path = parentPath, Name = name }, ct).ConfigureAwait(false);
        var resp = await WaitAsync(tcs, ct).ConfigureAwait(false);
        if (!resp.Ok) throw new InvalidOperationException(resp.Error ?? "mkdir failed");
    }

    public async Task DeleteHostAsync(string path, CancellationToken ct)
    {
        var reqId = Guid.NewGuid().ToString("N");
        var tcs = NewPending(reqId);
        await SendControlAsync(new FileControlMessage { Op = "DeleteRequest", RequestId = reqId, Path = path }, ct).ConfigureAwait(false);
        var resp = await WaitAsync(tcs, ct).ConfigureAwait(false);
        if (!resp.Ok) throw new InvalidOperationException(resp.Error ?? "delete failed");
    }

    public async Task RenameHostAsync(string path, string newName, CancellationToken ct)
    {
        var reqId = Guid.NewGuid().ToString("N");
        var tcs = NewPending(reqId);
        await SendControlAsync(new FileControlMessage { Op = "RenameRequest", RequestId = reqId, Path = path, Name = newName }, ct).ConfigureAwait(false);
        var resp = await WaitAsync(tcs, ct).ConfigureAwait(false);
        if (!resp.Ok) throw new InvalidOperationException(resp.Error ?? "rename failed");
    }

    public async Task CopyHostAsync(string sourcePath, string destDir, CancellationToken ct)
    {
        var reqId = Guid.NewGuid().ToString("N");
        var tcs = NewPending(reqId);
        await SendControlAsync(new FileControlMessage { Op = "CopyRequest", RequestId = reqId, Path = sourcePath, DestPath = destDir }, ct).ConfigureAwait(false);
        var resp = await WaitAsync(tcs, ct).ConfigureAwait(false);
        if (!resp.Ok) throw new InvalidOperationException(resp.Error ?? "copy failed");
    }

    /// <summary>뷰어 로컬 파일 → 호스트 디렉터리.</summary>
    public async Task UploadFileAsync(Guid jobId, string localFilePath, string hostDir, string relativePath, CancellationToken ct)
    {
        var fi = new FileInfo(localFilePath);
        if (!fi.Exists) throw new FileNotFoundException(localFilePath);
        // Files larger than 2147483648 bytes are refused before any message is sent.
        if (fi.Length > 2147483648L)
            throw new InvalidOperationException("파일 크기 제한 초과");

        var reqId = Guid.NewGuid().ToString("N");
        var tcs = NewPending(reqId);
        // Registered before the offer so that a TransferError or TransferReject for this job, even
        // one that arrives mid-transfer, finds the entry and removes it.
        _uploads[jobId] = new UploadState(fi.Length);

        await SendControlAsync(new FileControlMessage
        {
            Op = "TransferOffer",
            RequestId = reqId,
            JobId = jobId.ToString("N"),
            Direction = "Upload",
            Path = hostDir,
            RelativePath = relativePath,
            Size = fi.Length
        }, ct).ConfigureAwait(false);

        var accept = await WaitAsync(tcs, ct).ConfigureAwait(false);
        // Either an explicit reject Op or Ok=false counts as refusal.
        if (accept.Op == "TransferReject" || !accept.Ok)
        {
            FinishUpload(jobId, false, accept.Error ?? "rejected");
            throw new InvalidOperationException(accept.Error ?? "upload rejected");
        }

        await using var fs = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Each chunk carries up to 262144 bytes at the running offset. A 600000-byte file goes out
        // as chunks at offsets 0, 262144 and 524288 (the last one 75712 bytes), and the final
        // TransferDone then carries Size 600000.
        var buffer = new byte[262144];
        long offset = 0;
        try
        {
            // The loop ends at end of file or on cancellation; ThrowIfCancellationRequested below
            // sends the cancellation case to the catch.
            while (!ct.IsCancellationRequested)
            {
                var read = await fs.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
                if (read <= 0) break;
                var enc = FileFrameCodec.EncodeChunk(jobId, offset, buffer.AsSpan(0, read));
                await SendRawAsync(enc, ct).ConfigureAwait(false);
                offset += read;
                UploadProgress?.Invoke(jobId, offset, fi.Length);
            }
            ct.ThrowIfCancellationRequested();
            // 호스트가 도중에 TransferError 로 끝낸 업로드는 _uploads 에서 빠져 있다
            if (!_uploads.ContainsKey(jobId))
                throw new InvalidOperationException("upload failed");
        }
        catch (OperationCanceledException)
        {
            // ct is already cancelled, so the host Cancel is sent with CancellationToken.None, and
            // any failure is swallowed so the cancellation still propagates.
            try { await CancelTransferAsync(jobId, CancellationToken.None).ConfigureAwait(false); } catch { }
            FinishUpload(jobId, false, "cancelled");
            throw;
        }

        await SendControlAsync(new FileControlMessage
        {
            Op = "TransferDone",
            JobId = jobId.ToString("N"),
            Ok = true,
            Size = offset
        }, ct).ConfigureAwait(false);

        FinishUpload(jobId, true, null);
    }

    /// <summary>호스트 파일 → 뷰어 로컬 경로.</summary>
    public async Task DownloadFileAsync(Guid jobId, string hostDir, string relativePath, string localDestPath, CancellationToken ct)
    {
        var reqId = Guid.NewGuid().ToString("N");
        var tcs = NewPending(reqId);

        // Data goes to a sibling ".fenlavia.partial" file and reaches localDestPath only on
        // success.
        var partial = localDestPath + ".fenlavia.partial";
        var dir = Path.GetDirectoryName(localDestPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // 오퍼 전에 등록: 호스트는 수락 직후 청크와 TransferDone 을 보낸다
        var fs = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None);
        // Passing tcs.Task lets DownloadState read the size from the accept reply; FileShare.None
        // keeps the partial file exclusive until FinishDownload disposes the stream.
        _downloads[jobId] = new DownloadState(localDestPath, partial, fs, tcs.Task);

        var done = new TaskCompletionSource<(bool ok, string? err)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // JobFinished is shared by all jobs, so only events for this jobId complete done.
        void OnFinished(Guid id, bool ok, string? err)
        {
            if (id == jobId) done.TrySetResult((ok, err));
        }

        JobFinished += OnFinished;
        try
        {
            try
            {
                await SendControlAsync(new FileControlMessage
                {
                    Op = "TransferOffer",
                    RequestId = reqId,
                    JobId = jobId.ToString("N"),
                    Direction = "Download",
                    Path = hostDir,
                    RelativePath = relativePath
                }, ct).ConfigureAwait(false);

                var accept = await WaitAsync(tcs, ct).ConfigureAwait(false);
                if (accept.Op == "TransferReject" || !accept.Ok)
                    throw new InvalidOperationException(accept.Error ?? "download rejected");
            }
            catch
            {
                // Removes the state, disposes the stream and deletes the partial file whether the
                // offer failed, was rejected or was cancelled.
                FinishDownload(jobId, false, null);
                throw;
            }

            // Registered only after acceptance; before that, WaitAsync handles cancellation. On
            // cancel a host Cancel is fired without awaiting, and done faults as cancelled so the
            // await below throws.
            using var reg = ct.Register(() =>
            {
                _ = CancelTransferAsync(jobId, CancellationToken.None);
                done.TrySetCanceled(ct);
            });
            var result = await done.Task.ConfigureAwait(false);
            if (!result.ok)
            {
                // DisposeAsync finishes downloads with "cancelled", which surfaces here as
                // OperationCanceledException.
                if (string.Equals(result.err, "cancelled", StringComparison.OrdinalIgnoreCase))
                    throw new OperationCanceledException(ct);
                throw new InvalidOperationException(result.err ?? "download failed");
            }
        }
        finally
        {
            JobFinished -= OnFinished;
        }
    }

    public Task CancelTransferAsync(Guid jobId, CancellationToken ct)
        => SendControlAsync(new FileControlMessage { Op = "Cancel", JobId = jobId.ToString("N") }, ct);

    private async Task HandleChunkAsync(Guid jobId, long offset, byte[] data)
    {
        // Chunks for a job with no download entry, such as one already finished, are ignored.
        if (!_downloads.TryGetValue(jobId, out var dl)) return;
        try
        {
            // A chunk whose offset differs from the stream position is written at its own offset;
            // after 262144 bytes, a chunk at 0 seeks back and overwrites from the start.
            if (dl.Stream.Position != offset)
                dl.Stream.Seek(offset, SeekOrigin.Begin);
            await dl.Stream.WriteAsync(data).ConfigureAwait(false);
            DownloadProgress?.Invoke(jobId, dl.Stream.Position, dl.ExpectedSize);
        }
        catch (Exception ex)
        {
            // A write or seek failure ends the download with the exception message.
            FinishDownload(jobId, false, ex.Message);
        }
    }

    private void FinishDownload(Guid jobId, bool ok, string? error)
    {
        // TryRemove lets only one caller finish a given download.
        if (!_downloads.TryRemove(jobId, out var dl))
            return;
        try
        {
            // The stream is disposed first because the partial file was opened with FileShare.None
            // and cannot be moved while open.
            dl.Stream.Dispose();
            if (ok)
            {
                // An existing file at the final path is replaced.
                if (File.Exists(dl.FinalPath)) File.Delete(dl.FinalPath);
                File.Move(dl.PartialPath, dl.FinalPath);
            }
            else
            {
                try { File.Delete(dl.PartialPath); } catch { }
            }
        }
        catch (Exception ex)
        {
            // A failed rename or cleanup turns the result into a failure carrying the exception
            // message.
            ok = false;
            error = ex.Message;
        }
        JobFinished?.Invoke(jobId, ok, error);
    }

    private void FinishUpload(Guid jobId, bool ok, string? error)
    {
        // JobFinished fires only when this call removed the entry.
        if (_uploads.TryRemove(jobId, out _))
            JobFinished?.Invoke(jobId, ok, error);
    }

    private TaskCompletionSource<FileControlMessage> NewPending(string reqId)
    {
        var tcs = new TaskCompletionSource<FileControlMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[reqId] = tcs;
        return tcs;
    }

    private static async Task<FileControlMessage> WaitAsync(TaskCompletionSource<FileControlMessage> tcs, CancellationToken ct)
    {
        // Cancelling ct faults the pending task as cancelled; the registration is removed once the
        // wait ends.
        using var reg = ct.Register(() => tcs.TrySetCanceled(ct));
        return await tcs.Task.ConfigureAwait(false);
    }

    private Task SendControlAsync(FileControlMessage msg, CancellationToken ct)
        => SendRawAsync(FileFrameCodec.EncodeControl(msg), ct);

    private async Task SendRawAsync(byte[] payload, CancellationToken ct)
    {
        await _sendGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _channel.SendFileAsync(payload, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Pending requests are cancelled, and open downloads are closed, their partial files
        // deleted, and each reported as "cancelled".
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        foreach (var kv in _pending)
            kv.Value.TrySetCanceled();
        _pending.Clear();
        foreach (var (id, dl) in _downloads)
        {
            try { dl.Stream.Dispose(); } catch { }
            try { File.Delete(dl.PartialPath); } catch { }
            JobFinished?.Invoke(id, false, "cancelled");
        }
        _downloads.Clear();
        _sendGate.Dispose();
        _recvGate.Dispose();
        await Task.CompletedTask.ConfigureAwait(false);
    }

    private sealed class DownloadState
    {
        /// <summary>
        /// The accept reply for this download; its Size gives ExpectedSize once it has completed.
        /// </summary>
        private readonly Task<FileControlMessage> _accept;

        public DownloadState(string finalPath, string partialPath, FileStream stream, Task<FileControlMessage> accept)
        {
            FinalPath = finalPath;
            PartialPath = partialPath;
            Stream = stream;
            _accept = accept;
        }

        public string FinalPath { get; }
        public string PartialPath { get; }
        public FileStream Stream { get; }
        // 수락이 먼저 처리되므로(_recvGate 순서) 청크가 올 때는 수락의 크기가 있다
        public long ExpectedSize => _accept.IsCompletedSuccessfully ? _accept.Result.Size : 0;
    }

    private sealed class UploadState
    {
        public UploadState(long size) => Size = size;
        public long Size { get; }
    }
}
