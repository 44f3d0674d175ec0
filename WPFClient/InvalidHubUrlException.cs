using System;

/// <summary>
/// Raised when a hub URL in hub.cfg is not an absolute URL.
/// </summary>
public sealed class InvalidHubUrlException : Exception
{
    public InvalidHubUrlException()
    {
    }
}
