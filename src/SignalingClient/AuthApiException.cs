/*
 * Exception that carries a machine-readable error code alongside its message, catchable as
 * InvalidOperationException.
 */
namespace Fenlavia.Desktop.SignalingClient;

public sealed class AuthApiException : InvalidOperationException
{
    public AuthApiException(string errorCode, string message)
        : base(message)
    {
        ErrorCode = errorCode;
    }

    public string ErrorCode { get; }
}
