using System.Net.Sockets;

namespace Fenlavia.Desktop.Host;

/// <summary>원격 조작용 TCP 소켓 옵션.</summary>
public static class TcpSession
{
    /// <summary>
    /// Call right after connecting, before the stream is wrapped in a FrameChannel.
    /// </summary>
    public static void Configure(TcpClient client)
    {
        // 입력·작은 제어 프레임이 Nagle 로 지연되지 않게 하고, 끊긴 회선은 keep-alive 로 감지한다.
        client.NoDelay = true;
        client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
    }
}
