using System;

/// <summary>
/// Raised when the hub's token endpoint answers the password grant with an HTTP error.
/// </summary>
public sealed class ConnectionTimeoutException : Exception
{
    public ConnectionTimeoutException()
    {
    }
}
