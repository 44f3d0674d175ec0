using System;

/// <summary>
/// Raised when the hub's token endpoint answers the refresh-token grant with an HTTP error.
/// </summary>
public sealed class ConnectionFaultException : Exception
{
    public ConnectionFaultException()
    {
    }
}
