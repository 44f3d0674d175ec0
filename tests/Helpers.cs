/*
 * FreePort finds an unused loopback port. JsonServer is an HTTP server with canned answers: tests
 * point clients at it and then read what they posted.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

static class Helpers
{
    public static int FreePort()
    {
        // Port 0 lets the OS pick an unused port; the listener is stopped so the caller can bind
        // the port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// Answers each operation (the URL's last segment) with the JSON it is given, and keeps the bodies
/// posted to it.
/// </summary>
sealed class JsonServer
{
    private readonly HttpListener listener = new HttpListener();
    public readonly Dictionary<string, string> Answers = new Dictionary<string, string>();
    public readonly Dictionary<string, string> Posted = new Dictionary<string, string>();
    public readonly string Url;

    public JsonServer()
    {
        // Url has no trailing slash; the listener prefix adds one, as HttpListener prefixes
        // require.
        Url = "http://127.0.0.1:" + Helpers.FreePort();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string operation = context.Request.Url.Segments.Last();
                // Posted keeps only the latest body for each operation, keyed like Answers by the
                // URL's last segment.
                Posted[operation] = new StreamReader(context.Request.InputStream).ReadToEnd();
                byte[] bytes = Encoding.UTF8.GetBytes(Answers[operation]);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }
}
