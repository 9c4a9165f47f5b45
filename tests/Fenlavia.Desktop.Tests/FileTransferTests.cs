using Fenlavia.Desktop.Host;
using Fenlavia.Desktop.Shared;
using Fenlavia.Desktop.Viewer;

namespace Fenlavia.Desktop.Tests;

public sealed class FileTransferTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own temp root.
    /// DisposeAsync deletes it.
    /// </summary>
    private readonly string _hostRoot = Directory.CreateTempSubdirectory("fenlavia-host-").FullName;
    private Loopback _pair = null!;
    private HostFileService _hostFiles = null!;
    private HostInputReceiver _hostReceiver = null!;
    private FileTransferSession _viewer = null!;

    public async Task InitializeAsync()
    {
        _pair = await Loopback.OpenAsync();
        // Host: MainWindow.StartAsHostAsync 처럼 HostInputReceiver 가 파일 프레임을 HostFileService 로 넘긴다.
        _hostFiles = new HostFileService(_pair.Host);
        _hostReceiver = new HostInputReceiver(_pair.Host, _hostFiles, () => Task.CompletedTask, () => { }, () => { });
        _hostReceiver.Start();
        _viewer = new FileTransferSession(_pair.Viewer);
        // Stands in for the viewer's receive loop and forwards only File frames. The loop ends by
        // throwing once the channel closes in DisposeAsync.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var (kind, payload) = await _pair.Viewer.ReceiveFrameAsync(CancellationToken.None);
                // TileVideoReceiver 처럼 기다리지 않고 넘긴다.
                if (kind == FrameKind.File)
                    _ = _viewer.HandlePayloadAsync(payload);
            }
        });
    }

    public async Task DisposeAsync()
    {
        // Everything that uses the channels is disposed before the pair closes them, and the temp
        // root is deleted last.
        await _hostReceiver.DisposeAsync();
        await _viewer.DisposeAsync();
        await _hostFiles.DisposeAsync();
        await _pair.DisposeAsync();
        Directory.Delete(_hostRoot, recursive: true);
    }

    [Fact]
    public async Task ListUploadMkdirDownloadSmoke() =>
        Assert.Equal(0, await SmokeTests.RunFileTransferAsync());

    [Fact]
    public async Task SmallDownloadsInARowAllEndWithTheirContent()
    {
        // Twenty back-to-back downloads. Each must finish within 5 s with its own content before
        // the next one starts.
        for (var i = 0; i < 20; i++)
        {
            await File.WriteAllTextAsync(Path.Combine(_hostRoot, $"note {i}"), $"content {i}");
            // The down folder is never created by the test, so the download itself has to create
            // it.
            var local = Path.Combine(_hostRoot, "down", $"note {i}");
            var download = _viewer.DownloadFileAsync(Guid.NewGuid(), _hostRoot, $"note {i}", local, CancellationToken.None);
            await download.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal($"content {i}", await File.ReadAllTextAsync(local));
        }
    }

    [Fact]
    public async Task DisposingTheSessionEndsAnAcceptedDownload()
    {
        // 16 << 20 is 16 MiB of zeros, large enough to still be running when the first progress
        // event fires.
        await File.WriteAllBytesAsync(Path.Combine(_hostRoot, "big.bin"), new byte[16 << 20]);
        var local = Path.Combine(_hostRoot, "down", "big.bin");
        // 세션이 끝나면(MainWindow 의 정리) 받던 다운로드도 끝나야 한다: 첫 청크를 쓴 뒤 닫는다.
        _viewer.DownloadProgress += (_, _, _) => _ = _viewer.DisposeAsync();
        var download = _viewer.DownloadFileAsync(Guid.NewGuid(), _hostRoot, "big.bin", local, CancellationToken.None);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => download.WaitAsync(TimeSpan.FromSeconds(5)));
        // A cancelled download must not leave its partial file behind.
        Assert.False(File.Exists(local + ".fenlavia.partial"));
    }

    [Fact]
    public async Task DeleteRenameAndCopyOnHost()
    {
        var a = Path.Combine(_hostRoot, "a.txt");
        var sub = Path.Combine(_hostRoot, "sub");
        await File.WriteAllTextAsync(a, "A");
        await File.WriteAllTextAsync(Path.Combine(_hostRoot, "gone.txt"), "x");
        Directory.CreateDirectory(sub);
        await File.WriteAllTextAsync(Path.Combine(sub, "a.txt"), "old");

        await _viewer.DeleteHostAsync(Path.Combine(_hostRoot, "gone.txt"), CancellationToken.None);
        // The copy runs before the rename while sub already holds an a.txt, so it must land as "a
        // (1).txt" without overwriting.
        await _viewer.CopyHostAsync(a, sub, CancellationToken.None);
        await _viewer.RenameHostAsync(a, "b.txt", CancellationToken.None);
        // 폴더를 그 안으로 붙여넣으면 끝없이 중첩되지 않고 거절된다.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _viewer.CopyHostAsync(sub, sub, CancellationToken.None));
        Assert.False(Directory.Exists(Path.Combine(sub, "sub")));

        var names = (await _viewer.ListHostAsync(_hostRoot, CancellationToken.None)).Select(e => e.Name);
        // Assert.Equal compares order: the folder comes before the file even though "b.txt" sorts
        // first.
        Assert.Equal(["sub", "b.txt"], names);
        Assert.Equal("A", await File.ReadAllTextAsync(Path.Combine(sub, "a (1).txt")));
        Assert.Equal("old", await File.ReadAllTextAsync(Path.Combine(sub, "a.txt")));
    }

    [Fact]
    public async Task HostErrorsComeBackAsExceptions()
    {
        var local = Path.Combine(_hostRoot, "local.txt");
        var finished = new List<Guid>();
        _viewer.JobFinished += (id, _, _) => { lock (finished) finished.Add(id); };
        var download = Guid.NewGuid();
        var upload = Guid.NewGuid();
        // Each host-side failure must come back to the viewer as InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _viewer.DownloadFileAsync(download, _hostRoot, "missing.txt", local, CancellationToken.None));
        await File.WriteAllTextAsync(Path.Combine(_hostRoot, "up.txt"), "x");
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _viewer.UploadFileAsync(upload, Path.Combine(_hostRoot, "up.txt"), _hostRoot, "..", CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _viewer.MkdirHostAsync(_hostRoot, "..", CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _viewer.DeleteHostAsync(Path.Combine(_hostRoot, "missing.txt"), CancellationToken.None));
        // A refused download leaves neither the file nor its partial file.
        Assert.False(File.Exists(local));
        Assert.False(File.Exists(local + ".fenlavia.partial"));
        // 거절·오류로 끝난 작업마다 JobFinished 는 한 번이다 (뒤의 Mkdir·Delete 응답 전에 모두 처리된다).
        Assert.Equal([download, upload], finished);
    }
}
