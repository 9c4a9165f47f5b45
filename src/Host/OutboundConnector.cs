using System.Net;
using System.Net.Sockets;
using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop.Host;

/// <summary>호스트 쪽 연결. 뷰어 리스너로 접속해 Hello 를 먼저 보내고 뷰어의 Hello 를 받는다.</summary>
public static class OutboundConnector
{
    /// <summary>서버가 알려 준 주소([::1], ::ffff:1.2.3.4 등)를 접속 가능한 형태로.</summary>
    public static string NormalizeHost(string host)
    {
        var h = host.Trim();
        if (h.StartsWith('[') && h.EndsWith(']'))
            h = h[1..^1];
        if (IPAddress.TryParse(h, out var ip) && ip.IsIPv4MappedToIPv6)
            return ip.MapToIPv4().ToString();
        return h;
    }

    public static async Task<(TcpClient Client, HelloMessage PeerHello)> ConnectAndHelloAsync(
        string host,
        int port,
        string protocolVersion,
        CancellationToken ct)
    {
        // The host sends its Hello first and then waits for the viewer's reply.
        var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(NormalizeHost(host), port, ct).ConfigureAwait(false);
            TcpSession.Configure(tcp);
            var channel = new FrameChannel(tcp.GetStream());
            var local = new HelloMessage { Role = "Host", Version = protocolVersion };
            await channel.SendJsonAsync(local, AppJsonContext.Default.HelloMessage, ct).ConfigureAwait(false);
            var peer = await channel.ReceiveJsonAsync(AppJsonContext.Default.HelloMessage, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Empty hello from viewer.");
            ProtocolHello.EnsureCompatible(local, peer);
            return (tcp, peer);
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }
}
