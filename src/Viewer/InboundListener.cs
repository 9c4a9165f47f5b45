using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Fenlavia.Desktop.Host;
using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop.Viewer;

/// <summary>뷰어 쪽 리스너. 호스트의 접속을 받아들인다.</summary>
public sealed class InboundListener : IAsyncDisposable
{
    private TcpListener? _listener;

    public int BoundPort { get; private set; }

    /// <summary>
    /// 우선 IPv6 DualMode(듀얼스택)로 [::]에 바인드한다.
    /// IPv6가 막힌 환경이면 IPv4 전용으로 폴백. 포트 점유면 0(자동 배정)으로 재시도.
    /// </summary>
    public void Start(int preferredPort)
    {
        // Binding is tried in order: dual-stack on the preferred port, then IPv4-only on the same
        // port, then dual-stack on an OS-chosen port.
        try
        {
            _listener = new TcpListener(IPAddress.IPv6Any, preferredPort);
            _listener.Server.DualMode = true;
            _listener.Start();
        }
        catch (SocketException)
        {
            // IPv6/듀얼스택이 막힌 환경 → IPv4 전용 폴백
            _listener?.Dispose();
            try
            {
                _listener = new TcpListener(IPAddress.Any, preferredPort);
                _listener.Start();
            }
            catch (SocketException)
            {
                _listener?.Dispose();
                // Port 0 lets the OS choose any free port, so this last attempt does not depend on
                // preferredPort.
                _listener = new TcpListener(IPAddress.IPv6Any, 0);
                // A DualMode failure is ignored, so the listener still starts IPv6-only.
                try { _listener.Server.DualMode = true; } catch { }
                _listener.Start();
            }
        }
        // This is read after Start, so after a port-0 fallback it holds the port the OS assigned,
        // not preferredPort.
        BoundPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    /// <summary>호스트의 접속을 기다려 채널을 만들고, 호스트의 Hello를 받은 뒤 뷰어 Hello로 답한다.</summary>
    public async Task<(TcpClient Client, HelloMessage PeerHello)> AcceptAndHelloAsync(string protocolVersion, CancellationToken ct)
    {
        if (_listener is null) throw new InvalidOperationException("Listener not started.");
        var tcp = await _listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
        // Any failure during the handshake disposes the accepted client; on success the caller
        // owns it.
        try
        {
            TcpSession.Configure(tcp);
            var channel = new FrameChannel(tcp.GetStream());

            // 호스트가 Hello를 먼저 보낸다
            var hostHello = await channel.ReceiveJsonAsync(AppJsonContext.Default.HelloMessage, ct).ConfigureAwait(false);
            var peer = hostHello ?? throw new InvalidOperationException("Empty hello from host.");

            // 버전 확인 뒤 뷰어 Hello를 답한다
            ProtocolHello.EnsureCompatible(new HelloMessage { Role = "Viewer", Version = protocolVersion }, peer);
            await channel.SendJsonAsync(new HelloMessage { Role = "Viewer", Version = protocolVersion }, AppJsonContext.Default.HelloMessage, ct).ConfigureAwait(false);

            return (tcp, peer);
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }

    public void Stop()
    {
        try { _listener?.Stop(); } catch { }
        _listener = null;
    }

    public ValueTask DisposeAsync() { Stop(); return ValueTask.CompletedTask; }
}
