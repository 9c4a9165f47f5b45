namespace Fenlavia.Desktop.Shared;

/// <summary>Hello 의 프로토콜 버전은 정확히 같아야 한다(엄격 매칭).</summary>
public static class ProtocolHello
{
    public static void EnsureCompatible(HelloMessage local, HelloMessage peer)
    {
        // Ordinal string comparison with no version parsing, so "0.3" and "0.3.0" count as
        // different.
        if (!string.Equals(local.Version, peer.Version, StringComparison.Ordinal))
            throw new InvalidOperationException($"프로토콜 버전이 다릅니다 (이 PC {local.Version}, 상대 {peer.Version}).");
    }
}
