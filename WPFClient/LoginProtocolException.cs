using System;

/// <summary>
/// Raised when the hub's token endpoint refuses the login.
/// </summary>
public sealed class LoginProtocolException : Exception
{
    public LoginProtocolException()
    {
    }
}
