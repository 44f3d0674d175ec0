/*
 * Thrown by TestProxyConnection when the proxy answers with status 407.
 */
using System;

public sealed class ProxyAuthenticationException : Exception
{
    public ProxyAuthenticationException()
    {
    }
}
