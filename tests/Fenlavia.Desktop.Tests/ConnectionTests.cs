using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop.Tests;

public sealed class ConnectionTests
{
    [Fact]
    public async Task HostConnectsToViewerAndHellosMeet() =>
        Assert.Equal(0, await SmokeTests.RunT2aAsync());

    [Fact]
    public async Task JpegRoundTripsAndVersionMismatchIsRefused() =>
        Assert.Equal(0, await SmokeTests.RunT7Async());

    [Fact]
    public async Task MouseFrameCrossesTcp() =>
        Assert.Equal(0, await SmokeTests.RunT4Async());

    [Fact]
    public async Task KeyAndHangulFramesCrossTcp() =>
        Assert.Equal(0, await SmokeTests.RunT5Async());

    [Fact]
    public async Task ViewerClickMapsToHostScreen() =>
        Assert.Equal(0, await SmokeTests.RunT6Async());

    [Fact]
    public async Task ClosedStreamEndsReceiveWithEndOfStream()
    {
        await using var pair = await Loopback.OpenAsync();
        var receive = pair.Viewer.ReceiveFrameAsync(CancellationToken.None);
        await pair.Host.DisposeAsync();
        await Assert.ThrowsAsync<EndOfStreamException>(() => receive);
    }
}
