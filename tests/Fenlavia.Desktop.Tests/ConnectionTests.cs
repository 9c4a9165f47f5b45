using Fenlavia.Desktop.Host;
using Fenlavia.Desktop.Shared;
using Fenlavia.Desktop.Viewer;

namespace Fenlavia.Desktop.Tests;

public sealed class ConnectionTests
{
    [Fact]
    public async Task HostConnectsToViewerAndHellosMeet() =>
        Assert.Equal(0, await SmokeTests.RunDirectHelloAsync());

    [Fact]
    public async Task JpegRoundTripsAndVersionMismatchIsRefused() =>
        Assert.Equal(0, await SmokeTests.RunJpegAndVersionAsync());

    [Fact]
    public async Task VersionMismatchEndsTheHostsHelloToo()
    {
        await using var listener = new InboundListener();
        listener.Start(0);
        // The viewer's accept starts first and is not awaited, so both hellos run at once with
        // different versions.
        var viewer = listener.AcceptAndHelloAsync("9.9.9", CancellationToken.None);
        var host = OutboundConnector.ConnectAndHelloAsync("127.0.0.1", listener.BoundPort, "0.3.0", CancellationToken.None);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => viewer);
        Assert.Contains("프로토콜 버전", refused.Message);
        // 뷰어가 연결을 닫으면 호스트의 Hello 대기가 곧 끝난다 (시간 초과가 아니다)
        await Assert.ThrowsAsync<EndOfStreamException>(() => host.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task MouseFrameCrossesTcp() =>
        Assert.Equal(0, await SmokeTests.RunMouseFrameAsync());

    [Fact]
    public async Task KeyAndHangulFramesCrossTcp() =>
        Assert.Equal(0, await SmokeTests.RunKeyboardFrameAsync());

    [Fact]
    public async Task ViewerClickMapsToHostScreen() =>
        Assert.Equal(0, await SmokeTests.RunClickMappingAsync());

    [Fact]
    public async Task ClosedStreamEndsReceiveWithEndOfStream()
    {
        await using var pair = await Loopback.OpenAsync();
        // The read is pending before the host side closes, so this covers a read that is already
        // waiting, not one started on a closed stream.
        var receive = pair.Viewer.ReceiveFrameAsync(CancellationToken.None);
        await pair.Host.DisposeAsync();
        await Assert.ThrowsAsync<EndOfStreamException>(() => receive);
    }
}
