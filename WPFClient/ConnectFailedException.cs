using System;

/// <summary>
/// Raised when the hub can't be reached or its connection doesn't start.
/// </summary>
public sealed class ConnectFailedException : Exception
{
    public ConnectFailedException()
    {
    }
}
