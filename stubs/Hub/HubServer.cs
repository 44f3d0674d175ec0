// Stand-in for a card hub: an ASP.NET SignalR 2 hub at /signalr with an OAuth token endpoint at
// /oauth/token. The SignalR 2 server packages and Owin are not served here, and a hub is a server
// that commands other machines, so this serves only what the SignalR 2 .NET client needs over long
// polling (negotiate, connect, start, send, poll, abort), refusing WebSockets and server-sent
// events. It records each hub method a client invokes and can call client methods.
//     Hub PORT USER PASSWORD [--require-proxy-authentication]
// Each line read from standard input, "method [json arguments]", calls that client method.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// A hub method a client invoked, with its arguments.
/// </summary>
public class Invocation
{
    public string Hub;
    public string Method;
    public JArray Arguments;
}

public class HubServer
{
    private readonly HttpListener listener = new HttpListener();
    private readonly string user;
    private readonly string password;
    private readonly bool requireProxyAuthentication;
    private readonly HashSet<string> accessTokens = new HashSet<string>();
    private readonly HashSet<string> refreshTokens = new HashSet<string>();
    private readonly Dictionary<string, ClientConnection> connections = new Dictionary<string, ClientConnection>();

    public HubServer(int port, string user, string password, bool requireProxyAuthentication)
    {
        this.user = user;
        this.password = password;
        this.requireProxyAuthentication = requireProxyAuthentication;
        Url = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Url);
    }

    public string Url { get; }

    /// <summary>
    /// What the clients invoked, oldest first; Monitor.PulseAll on it tells of each new one.
    /// </summary>
    public List<Invocation> Invocations { get; } = new List<Invocation>();

    public static void Main(string[] args)
    {
        var hub = new HubServer(int.Parse(args[0]), args[1], args[2], args.Contains("--require-proxy-authentication"));
        hub.Start();
        Console.WriteLine("Hub stand-in listening on {0}", hub.Url);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] parts = line.Split(new[] { ' ' }, 2);
            hub.CallClient(parts[0], parts.Length > 1 ? JArray.Parse(parts[1]).ToArray<object>() : new object[0]);
        }
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    Task.Run(() => Serve(context));
                }
                catch (Exception)
                {
                    return;
                }
            }
        }) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        listener.Close();
    }

    /// <summary>
    /// Calls a client method on every connected client.
    /// </summary>
    public void CallClient(string method, params object[] arguments)
    {
        lock (connections)
        {
            foreach (ClientConnection connection in connections.Values)
            {
                connection.Send(new JObject { ["H"] = connection.Hub, ["M"] = method, ["A"] = JArray.FromObject(arguments) });
            }
        }
    }

    private void Serve(HttpListenerContext context)
    {
        try
        {
            HttpListenerRequest request = context.Request;
            string body = new StreamReader(request.InputStream).ReadToEnd();
            string path = request.Url.AbsolutePath.Trim('/');
            if (requireProxyAuthentication)
            {
                context.Response.AddHeader("Proxy-Authenticate", "Basic realm=\"proxy\"");
                Answer(context, 407, "");
            }
            else if (path == "oauth/token")
            {
                Token(context, Form(body));
            }
            else if (!path.StartsWith("signalr/"))
            {
                Answer(context, 200, "Hub");
            }
            else if (!IsIssued(request.Headers["Authorization"]))
            {
                Answer(context, 401, "");
            }
            else
            {
                SignalR(context, path.Substring("signalr/".Length), body);
            }
        }
        catch (Exception)
        {
            context.Response.Abort();
        }
    }

    private void Token(HttpListenerContext context, Dictionary<string, string> form)
    {
        form.TryGetValue("grant_type", out string grant);
        bool granted;
        lock (refreshTokens)
        {
            granted = grant == "password" ? form["username"] == user && form["password"] == password
                : grant == "refresh_token" && refreshTokens.Remove(form["refresh_token"]);
        }
        if (!granted)
        {
            Answer(context, 400, "{\"error\":\"invalid_grant\"}");
            return;
        }
        string accessToken = Guid.NewGuid().ToString("N"), refreshToken = Guid.NewGuid().ToString("N");
        lock (refreshTokens)
        {
            accessTokens.Add(accessToken);
            refreshTokens.Add(refreshToken);
        }
        Answer(context, 200, new JObject { ["access_token"] = accessToken, ["refresh_token"] = refreshToken, ["expires_in"] = 3600 }.ToString());
    }

    private bool IsIssued(string authorization)
    {
        lock (refreshTokens)
        {
            return authorization != null && authorization.StartsWith("Bearer ") && accessTokens.Contains(authorization.Substring(7));
        }
    }

    private void SignalR(HttpListenerContext context, string operation, string body)
    {
        var query = context.Request.QueryString;
        string token = query["connectionToken"];
        ClientConnection connection = null;
        if (token != null)
        {
            lock (connections)
            {
                connections.TryGetValue(token, out connection);
            }
        }
        if (operation == "negotiate")
        {
            string id = Guid.NewGuid().ToString();
            lock (connections)
            {
                // Only the first hub named in connectionData is kept, and CallClient addresses
                // every message to it, whereas a real SignalR client may list several hubs on one
                // connection.
                connections[id] = new ClientConnection { Hub = (string)JArray.Parse(query["connectionData"])[0]["Name"] };
            }
            Answer(context, 200, new JObject
            {
                ["Url"] = "/signalr", ["ConnectionToken"] = id, ["ConnectionId"] = id, ["KeepAliveTimeout"] = null,
                ["DisconnectTimeout"] = 6.0, ["ConnectionTimeout"] = 10.0, ["TryWebSockets"] = false,
                ["ProtocolVersion"] = query["clientProtocol"], ["TransportConnectTimeout"] = 5.0, ["LongPollDelay"] = 0.0
            }.ToString());
        }
        else if (connection == null || (query["transport"] != null && query["transport"] != "longPolling"))
        {
            Answer(context, 400, "");
        }
        else if (operation == "connect")
        {
            Answer(context, 200, "{\"C\":\"0\",\"S\":1,\"M\":[]}");
        }
        else if (operation == "start")
        {
            Answer(context, 200, "{\"Response\":\"started\"}");
        }
        else if (operation == "poll" || operation == "reconnect")
        {
            Answer(context, 200, connection.Poll().ToString(Formatting.None));
        }
        else if (operation == "send")
        {
            JObject message = JObject.Parse(Form(body)["data"]);
            lock (Invocations)
            {
                Invocations.Add(new Invocation { Hub = (string)message["H"], Method = (string)message["M"], Arguments = (JArray)message["A"] });
                Monitor.PulseAll(Invocations);
            }
            // Only the invocation ID comes back: no hub method runs here, so unlike a real SignalR
            // hub, no result (R) or error (E) is ever returned to the caller.
            Answer(context, 200, new JObject { ["I"] = message["I"] }.ToString());
        }
        else if (operation == "abort")
        {
            lock (connections)
            {
                connections.Remove(token);
            }
            Answer(context, 200, "");
        }
        else
        {
            Answer(context, 404, "");
        }
    }

    private static Dictionary<string, string> Form(string body)
    {
        return body.Split('&').Select(x => x.Split(new[] { '=' }, 2)).Where(x => x.Length == 2)
            .ToDictionary(x => WebUtility.UrlDecode(x[0]), x => WebUtility.UrlDecode(x[1]));
    }

    private static void Answer(HttpListenerContext context, int status, string body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    /// <summary>
    /// One client's queue of messages, handed out by its polls.
    /// </summary>
    private sealed class ClientConnection
    {
        private readonly List<JObject> pending = new List<JObject>();
        private int messageId;

        public string Hub;

        public void Send(JObject message)
        {
            lock (pending)
            {
                pending.Add(message);
                Monitor.PulseAll(pending);
            }
        }

        /// <summary>
        /// Waits up to five seconds for messages and hands out all that are waiting.
        /// </summary>
        public JObject Poll()
        {
            lock (pending)
            {
                if (pending.Count == 0)
                {
                    Monitor.Wait(pending, 5000);
                }
                var messages = new JArray(pending);
                pending.Clear();
                return new JObject { ["C"] = (++messageId).ToString(), ["M"] = messages };
            }
        }
    }
}
