using System.Net;
using System.Net.Sockets;
using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop.Tests;

/// <summary>루프백 TCP 위의 Host·Viewer FrameChannel 한 쌍.</summary>
internal sealed class Loopback : IAsyncDisposable
{
    private readonly TcpClient _hostTcp;
    private readonly TcpClient _viewerTcp;

    private Loopback(TcpClient hostTcp, TcpClient viewerTcp)
    {
        _hostTcp = hostTcp;
        _viewerTcp = viewerTcp;
        Host = new FrameChannel(hostTcp.GetStream());
        Viewer = new FrameChannel(viewerTcp.GetStream());
    }

    public FrameChannel Host { get; }
    public FrameChannel Viewer { get; }

    public static async Task<Loopback> OpenAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Accepting starts before connecting, and port 0 lets the system pick a free port.
        var accept = listener.AcceptTcpClientAsync();
        var viewer = new TcpClient();
        await viewer.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var host = await accept;
        // Only the listener stops. The accepted connection stays open.
        listener.Stop();
        return new Loopback(host, viewer);
    }

    public async ValueTask DisposeAsync()
    {
        // The channels are disposed before the TcpClients that own their streams.
        await Host.DisposeAsync();
        await Viewer.DisposeAsync();
        _hostTcp.Dispose();
        _viewerTcp.Dispose();
    }
}
