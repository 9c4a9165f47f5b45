/*
 * Exception carrying only a message, catchable as InvalidOperationException.
 */
namespace Fenlavia.Desktop.SignalingClient;

public sealed class SessionNotFoundException : InvalidOperationException
{
    public SessionNotFoundException(string message)
        : base(message)
    {
    }
}
