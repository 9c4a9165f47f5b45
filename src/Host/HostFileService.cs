using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop.Host;

public sealed class HostFileService : IAsyncDisposable
{
    private readonly FrameChannel _channel;
    private readonly ConcurrentDictionary<Guid, IncomingUpload> _uploads = new();
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _sendJobs = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private int _disposed;

    public HostFileService(FrameChannel channel)
    {
        _channel = channel;
    }

    public async Task HandlePayloadAsync(byte[] payload)
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;

        if (FileFrameCodec.IsChunkPayload(payload))
        {
            if (FileFrameCodec.TryDecodeChunk(payload, out var jobId, out var offset, out var data))
                await HandleChunkAsync(jobId, offset, data).ConfigureAwait(false);
            return;
        }

        if (!FileFrameCodec.TryDecodeControl(payload, out var msg))
            return;

        if (msg.Op == "TransferOffer" && string.Equals(msg.Direction, "Download", StringComparison.OrdinalIgnoreCase))
        {
            _ = Task.Run(() => HandleControlAsync(msg));
            return;
        }

        await HandleControlAsync(msg).ConfigureAwait(false);
    }

    public void HandlePayload(byte[] payload)
    {
        _ = HandlePayloadAsync(payload);
    }

    private async Task HandleControlAsync(FileControlMessage msg)
    {
        try
        {
            switch (msg.Op)
            {
                case "ListRequest":
                    await ListAsync(msg).ConfigureAwait(false);
                    break;
                case "MkdirRequest":
                    await MkdirAsync(msg).ConfigureAwait(false);
                    break;
                case "DeleteRequest":
                    await DeleteAsync(msg).ConfigureAwait(false);
                    break;
                case "RenameRequest":
                    await RenameAsync(msg).ConfigureAwait(false);
                    break;
                case "CopyRequest":
                    await CopyAsync(msg).ConfigureAwait(false);
                    break;
                case "TransferOffer":
                    await OfferAsync(msg).ConfigureAwait(false);
                    break;
                case "Cancel":
                    CancelJob(msg.JobId);
                    break;
                case "TransferDone":
                    HandleUploadDone(msg.JobId);
                    break;
            }
        }
        catch (Exception ex)
        {
            await SendControlAsync(new FileControlMessage
            {
                Op = "TransferError",
                RequestId = msg.RequestId,
                JobId = msg.JobId,
                Ok = false,
                Error = ex.Message
            }).ConfigureAwait(false);
        }
    }

    private async Task ListAsync(FileControlMessage msg)
    {
        var path = msg.Path ?? "";
        var (ok, error, entries) = await Task.Run(() => ListEntries(path)).ConfigureAwait(false);
        await SendControlAsync(new FileControlMessage
        {
            Op = "ListResponse",
            RequestId = msg.RequestId,
            Path = path,
            Ok = ok,
            Error = error,
            Entries = entries
        }).ConfigureAwait(false);
    }

    private static (bool ok, string? error, List<FileEntryDto> entries) ListEntries(string path)
    {
        var entries = new List<FileEntryDto>();
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                foreach (var drive in DriveListing.GetReadyDrives(TimeSpan.FromSeconds(1.5)))
                {
                    entries.Add(new FileEntryDto
                    {
                        Name = drive.Name.TrimEnd('\\'),
                        IsDirectory = true,
                        Size = 0,
                        ModifiedUtcTicks = 0
                    });
                }

                return (true, null, entries);
            }

            var full = FilePathUtil.NormalizeExisting(path);
            if (!Directory.Exists(full))
                return (false, "경로를 찾을 수 없습니다.", entries);

            foreach (var dir in Directory.EnumerateDirectories(full))
            {
                var di = new DirectoryInfo(dir);
                entries.Add(new FileEntryDto
                {
                    Name = di.Name,
                    IsDirectory = true,
                    Size = 0,
                    ModifiedUtcTicks = di.LastWriteTimeUtc.Ticks
                });
            }

            foreach (var file in Directory.EnumerateFiles(full))
            {
                var fi = new FileInfo(file);
                entries.Add(new FileEntryDto
                {
                    Name = fi.Name,
                    IsDirectory = false,
                    Size = fi.Length,
                    ModifiedUtcTicks = fi.LastWriteTimeUtc.Ticks
                });
            }

            entries.Sort((a, b) =>
            {
                var d = b.IsDirectory.CompareTo(a.IsDirectory);
                return d != 0 ? d : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });

            return (true, null, entries);
        }
        catch (Exception ex)
        {
            return (false, ex.Message, entries);
        }
    }

    private async Task MkdirAsync(FileControlMessage msg)
    {
        try
        {
            var parent = FilePathUtil.NormalizeExisting(msg.Path);
            var name = FilePathUtil.SanitizeName(msg.Name);
            var dest = Path.Combine(parent, name);
            Directory.CreateDirectory(dest);
            await SendControlAsync(new FileControlMessage
            {
                Op = "MkdirResponse",
                RequestId = msg.RequestId,
                Path = dest,
                Ok = true
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await SendControlAsync(new FileControlMessage
            {
                Op = "MkdirResponse",
                RequestId = msg.RequestId,
                Ok = false,
                Error = ex.Message
            }).ConfigureAwait(false);
        }
    }

    private async Task DeleteAsync(FileControlMessage msg)
    {
        try
        {
            var path = FilePathUtil.NormalizeExisting(msg.Path);
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
            else if (File.Exists(path))
                File.Delete(path);
            else
                throw new FileNotFoundException(path);

            await SendControlAsync(new FileControlMessage
            {
                Op = "DeleteResponse",
                RequestId = msg.RequestId,
                Path = path,
                Ok = true
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await SendControlAsync(new FileControlMessage
            {
                Op = "DeleteResponse",
                RequestId = msg.RequestId,
                Ok = false,
                Error = ex.Message
            }).ConfigureAwait(false);
        }
    }

    private async Task RenameAsync(FileControlMessage msg)
    {
        try
        {
            var src = FilePathUtil.NormalizeExisting(msg.Path);
            var name = FilePathUtil.SanitizeName(msg.Name);
            var dest = Path.Combine(Path.GetDirectoryName(src.TrimEnd('\\')) ?? throw new InvalidOperationException("invalid path"), name);
            if (Directory.Exists(src))
                Directory.Move(src, dest);
            else if (File.Exists(src))
                File.Move(src, dest);
            else
                throw new FileNotFoundException(src);

            await SendControlAsync(new FileControlMessage
            {
                Op = "RenameResponse",
                RequestId = msg.RequestId,
                Path = dest,
                Ok = true
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await SendControlAsync(new FileControlMessage
            {
                Op = "RenameResponse",
                RequestId = msg.RequestId,
                Ok = false,
                Error = ex.Message
            }).ConfigureAwait(false);
        }
    }

    private async Task CopyAsync(FileControlMessage msg)
    {
        try
        {
            var src = FilePathUtil.NormalizeExisting(msg.Path);
            var destDir = FilePathUtil.NormalizeExisting(msg.DestPath);
            var name = Path.GetFileName(src.TrimEnd('\\'));
            if (string.IsNullOrEmpty(name))
                throw new InvalidOperationException("invalid source");
            if (Directory.Exists(src) && FilePathUtil.IsSameOrInside(destDir, src))
                throw new InvalidOperationException("폴더를 그 안으로 복사할 수 없습니다.");

            var dest = Path.Combine(destDir, name);
            dest = FilePathUtil.UniquePath(dest);

            if (Directory.Exists(src))
                CopyDirectory(src, dest);
            else if (File.Exists(src))
            {
                var dir = Path.GetDirectoryName(dest);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                File.Copy(src, dest);
            }
            else
                throw new FileNotFoundException(src);

            await SendControlAsync(new FileControlMessage
            {
                Op = "CopyResponse",
                RequestId = msg.RequestId,
                Path = dest,
                Ok = true
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await SendControlAsync(new FileControlMessage
            {
                Op = "CopyResponse",
                RequestId = msg.RequestId,
                Ok = false,
                Error = ex.Message
            }).ConfigureAwait(false);
        }
    }

    private static void CopyDirectory(string src, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.EnumerateFiles(src))
        {
            var dst = Path.Combine(dest, Path.GetFileName(file));
            File.Copy(file, dst);
        }

        foreach (var dir in Directory.EnumerateDirectories(src))
        {
            var dst = Path.Combine(dest, Path.GetFileName(dir));
            CopyDirectory(dir, dst);
        }
    }

    private async Task OfferAsync(FileControlMessage msg)
    {
        if (!Guid.TryParse(msg.JobId, out var jobId))
            throw new InvalidOperationException("invalid jobId");

        if (string.Equals(msg.Direction, "Upload", StringComparison.OrdinalIgnoreCase))
        {
            if (msg.Size < 0 || msg.Size > 2147483648L)
            {
                await RejectAsync(msg, "파일 크기 제한 초과").ConfigureAwait(false);
                return;
            }

            var destDir = FilePathUtil.NormalizeExisting(msg.Path);
            var rel = FilePathUtil.SanitizeRelative(msg.RelativePath);
            var finalPath = Path.Combine(destDir, rel);
            var parent = Path.GetDirectoryName(finalPath);
            if (!string.IsNullOrEmpty(parent))
                Directory.CreateDirectory(parent);

            var partial = finalPath + ".fenlavia.partial";
            if (File.Exists(finalPath) || File.Exists(partial))
            {
                try
                {
                    File.Delete(partial);
                }
                catch
                {
                    // ignore
                }
            }

            var fs = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None);
            _uploads[jobId] = new IncomingUpload(finalPath, partial, fs, msg.Size);

            await SendControlAsync(new FileControlMessage
            {
                Op = "TransferAccept",
                RequestId = msg.RequestId,
                JobId = msg.JobId,
                Ok = true
            }).ConfigureAwait(false);
            return;
        }

        if (string.Equals(msg.Direction, "Download", StringComparison.OrdinalIgnoreCase))
        {
            var src = FilePathUtil.NormalizeExisting(Path.Combine(msg.Path, msg.RelativePath));
            if (!File.Exists(src))
            {
                await RejectAsync(msg, "파일을 찾을 수 없습니다.").ConfigureAwait(false);
                return;
            }

            var fi = new FileInfo(src);
            if (fi.Length > 2147483648L)
            {
                await RejectAsync(msg, "파일 크기 제한 초과").ConfigureAwait(false);
                return;
            }

            await SendControlAsync(new FileControlMessage
            {
                Op = "TransferAccept",
                RequestId = msg.RequestId,
                JobId = msg.JobId,
                Ok = true,
                Size = fi.Length
            }).ConfigureAwait(false);

            var cts = new CancellationTokenSource();
            _sendJobs[jobId] = cts;
            _ = Task.Run(() => SendFileAsync(jobId, src, cts.Token));
            return;
        }

        await RejectAsync(msg, "알 수 없는 방향").ConfigureAwait(false);
    }

    private async Task RejectAsync(FileControlMessage msg, string error)
    {
        await SendControlAsync(new FileControlMessage
        {
            Op = "TransferReject",
            RequestId = msg.RequestId,
            JobId = msg.JobId,
            Ok = false,
            Error = error
        }).ConfigureAwait(false);
    }

    private async Task HandleChunkAsync(Guid jobId, long offset, byte[] data)
    {
        if (!_uploads.TryGetValue(jobId, out var up))
            return;

        string? error = null;
        await up.WriteLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (up.Stream.Position != offset)
                up.Stream.Seek(offset, SeekOrigin.Begin);

            await up.Stream.WriteAsync(data).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            up.WriteLock.Release();
        }

        if (error != null)
            await FailUploadAsync(jobId, error).ConfigureAwait(false);
    }

    public async Task CompleteUploadAsync(Guid jobId)
    {
        if (!_uploads.TryRemove(jobId, out var up))
            return;

        try
        {
            await up.WriteLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await up.Stream.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                up.WriteLock.Release();
            }

            up.WriteLock.Dispose();

            if (File.Exists(up.FinalPath))
                File.Delete(up.FinalPath);

            File.Move(up.PartialPath, up.FinalPath);
        }
        catch (Exception ex)
        {
            try
            {
                File.Delete(up.PartialPath);
            }
            catch
            {
                // ignore
            }

            try
            {
                up.WriteLock.Dispose();
            }
            catch
            {
                /* ignore */
            }

            await SendControlAsync(new FileControlMessage
            {
                Op = "TransferError",
                JobId = jobId.ToString("N"),
                Ok = false,
                Error = ex.Message
            }).ConfigureAwait(false);
        }
    }

    private async Task FailUploadAsync(Guid jobId, string error)
    {
        if (_uploads.TryRemove(jobId, out var up))
        {
            try
            {
                await up.WriteLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    await up.Stream.DisposeAsync().ConfigureAwait(false);
                }
                finally
                {
                    up.WriteLock.Release();
                }
            }
            catch
            {
                // ignore
            }
            try
            {
                up.WriteLock.Dispose();
            }
            catch
            {
                // ignore
            }

            try
            {
                File.Delete(up.PartialPath);
            }
            catch
            {
                // ignore
            }
        }

        await SendControlAsync(new FileControlMessage
        {
            Op = "TransferError",
            JobId = jobId.ToString("N"),
            Ok = false,
            Error = error
        }).ConfigureAwait(false);
    }

    private async Task SendFileAsync(Guid jobId, string path, CancellationToken ct)
    {
        try
        {
            await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var buffer = new byte[262144];
            long offset = 0;
            while (!ct.IsCancellationRequested)
            {
                var read = await fs.ReadAsync(buffer, ct).ConfigureAwait(false);
                if (read <= 0)
                    break;

                var frame = FileFrameCodec.EncodeChunk(jobId, offset, buffer.AsSpan(0, read));
                await SendRawAsync(frame, ct).ConfigureAwait(false);
                offset += read;
            }
            ct.ThrowIfCancellationRequested();

            await SendControlAsync(new FileControlMessage
            {
                Op = "TransferDone",
                JobId = jobId.ToString("N"),
                Ok = true,
                Size = offset
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                await SendControlAsync(new FileControlMessage
                {
                    Op = "TransferError",
                    JobId = jobId.ToString("N"),
                    Ok = false,
                    Error = "cancelled"
                }).ConfigureAwait(false);
            }
            catch
            {
                // ignore
            }
        }
        catch (Exception ex)
        {
            await SendControlAsync(new FileControlMessage
            {
                Op = "TransferError",
                JobId = jobId.ToString("N"),
                Ok = false,
                Error = ex.Message
            }).ConfigureAwait(false);
        }
        finally
        {
            if (_sendJobs.TryRemove(jobId, out var cts))
                cts.Dispose();
        }
    }

    private void CancelJob(string jobIdText)
    {
        if (!Guid.TryParse(jobIdText, out var jobId))
            return;

        if (_sendJobs.TryRemove(jobId, out var cts))
        {
            try
            {
                cts.Cancel();
            }
            catch
            {
                // ignore
            }
            cts.Dispose();
            return;
        }

        if (_uploads.ContainsKey(jobId))
            _ = FailUploadAsync(jobId, "cancelled");
    }

    public void HandleUploadDone(string jobIdText)
    {
        if (Guid.TryParse(jobIdText, out var jobId))
            _ = CompleteUploadAsync(jobId);
    }

    private Task SendControlAsync(FileControlMessage msg)
    {
        var payload = FileFrameCodec.EncodeControl(msg);
        return SendRawAsync(payload, CancellationToken.None);
    }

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

    private sealed class IncomingUpload
    {
        public IncomingUpload(string finalPath, string partialPath, FileStream stream, long expectedSize)
        {
            FinalPath = finalPath;
            PartialPath = partialPath;
            Stream = stream;
            ExpectedSize = expectedSize;
            WriteLock = new SemaphoreSlim(1, 1);
        }

        public string FinalPath { get; }
        public string PartialPath { get; }
        public FileStream Stream { get; }
        public long ExpectedSize { get; }
        public SemaphoreSlim WriteLock { get; }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        foreach (var job in _sendJobs)
        {
            try
            {
                job.Value.Cancel();
            }
            catch
            {
                // ignore
            }
            job.Value.Dispose();
        }

        _sendJobs.Clear();

        foreach (var up in _uploads)
        {
            try
            {
                await up.Value.Stream.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // ignore
            }

            try
            {
                up.Value.WriteLock.Dispose();
            }
            catch
            {
                // ignore
            }

            try
            {
                File.Delete(up.Value.PartialPath);
            }
            catch
            {
                // ignore
            }
        }

        _uploads.Clear();
        _sendGate.Dispose();
    }
}
