namespace Brilara.Honeypot.Exceptions;

/// <summary>
///     Thrown when an IPC message breaks the protocol.
/// </summary>
public class IpcProtocolException : Exception
{
    public IpcProtocolException()
    {
    }

    public IpcProtocolException(string message) : base(message)
    {
    }
}
