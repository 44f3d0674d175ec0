/*
 * Checks shared library pieces one at a time: creating and validating API keys, CRC check values,
 * reading app settings and connection strings from the test's config file, file logging, and
 * probing an HTTP proxy through a small fake server.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using OBMETRO.Configuration;
using OBMETRO.Logging;
using OBMETRO.Net.Proxy;
using OBMETRO.Security.Cryptography.ApiKeys;
using OBMETRO.Security.Cryptography.Checksums;
using Xunit;

public class LibraryTests
{
    [Fact]
    public void CreatedApiKeysValidateAndChangesFail()
    {
        string key = ApiKey.Create();
        Assert.Equal(64, key.Length);
        Assert.True(ApiKey.Validate(key));
        // Picking 1 when the character is 0 makes sure the one changed character really differs.
        char changed = key[20] == '0' ? '1' : '0';
        Assert.False(ApiKey.Validate(key.Substring(0, 20) + changed + key.Substring(21)));

        // A key made for a user validates only with that user's name.
        string userKey = ApiKey.Create("alice");
        Assert.True(ApiKey.Validate(userKey, "alice"));
        Assert.False(ApiKey.Validate(userKey, "bob"));
        Assert.False(ApiKey.Validate(key.Substring(0, 20)));
        Assert.False(ApiKey.Validate(null));
        Assert.False(ApiKey.Validate("abc", "alice"));
    }

    [Fact]
    public void ChecksumsMatchTheirCheckValues()
    {
        // 123456789 is the usual CRC check input. 0xBB3D is the CRC-16/ARC check value, 0x29B1 the
        // CRC-16/CCITT-FALSE one, and cbf43926 the CRC-32 one as lowercase hex.
        byte[] bytes = Encoding.ASCII.GetBytes("123456789");
        Assert.Equal(0xBB3D, CRC16.ComputeChecksum(bytes));
        Assert.Equal(0x29B1, CRC16.ComputeChecksumCcitt(bytes));
        Assert.Equal("cbf43926", CRC32.ComputeChecksum(bytes));
    }

    [Fact]
    public void AppSettingsReadPresentMissingAndGuidValues()
    {
        // The config file must hold Present as 42 and Station as that GUID, and no Missing key.
        // The two-argument Get gives its default where the one-argument Get throws.
        Assert.Equal(42, AppSettings.Get<int>("Present"));
        Assert.Throws<ConfigurationErrorsException>(() => AppSettings.Get<int>("Missing"));
        Assert.Equal(7, AppSettings.Get("Missing", 7));
        Assert.Equal(new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"), AppSettings.Get<Guid>("Station"));
    }

    [Fact]
    public void ConnectionStringsRefuseMissingAndBlankEntries()
    {
        Assert.Throws<ConfigurationErrorsException>(() => ConnectionStrings.Get("Missing"));
        // An entry that exists but is blank must be refused like a missing one.
        Assert.Throws<ConfigurationErrorsException>(() => ConnectionStrings.Get("Blank"));
    }

    [Fact]
    public void LogToFileWritesLevelTimeAndMessage()
    {
        string message = "logged " + Guid.NewGuid();
        Log.ToFile(message, Level.Warning);
        // Twenty writes at once check that each message lands whole and ends with a newline.
        Parallel.For(0, 20, i => Log.ToFile(message + " at once " + i));

        string name = Assembly.GetEntryAssembly() != null ? Assembly.GetEntryAssembly().FullName : AppDomain.CurrentDomain.FriendlyName;
        // The log goes under C:\Logs, in a folder named after the entry assembly (or the app
        // domain when there is none), in a file named by the UTC date as yyyyMMdd.
        string file = Path.Combine(Path.Combine(@"C:\Logs", name), DateTime.UtcNow.ToString("yyyyMMdd") + ".log");
        string text = File.ReadAllText(file);
        int at = text.IndexOf(message);
        Assert.True(at > 0);
        string[] head = text.Substring(0, at).TrimEnd().Split('\n');
        // The two lines before the message must be the level and a timestamp from today in UTC.
        Assert.Equal("Warning", head[head.Length - 2].Trim());
        Assert.Equal(DateTime.UtcNow.Date, DateTime.Parse(head[head.Length - 1]).Date);
        Assert.All(Enumerable.Range(0, 20), i => Assert.Contains(message + " at once " + i + Environment.NewLine, text));
    }

    [Fact]
    public void ProxyIsUsableThenAsksForAuthentication()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The fake proxy serves two connections. It reads each request's headers up to the blank
        // line, then answers 200 to the first and 407 to the second.
        Task server = Task.Run(() =>
        {
            foreach (string status in new[] { "200 OK", "407 Proxy Authentication Required" })
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream);
                    while (reader.ReadLine() != string.Empty) { }
                    byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(answer, 0, answer.Length);
                }
            }
        });
        var proxy = new Proxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");

        // The 200 makes the proxy usable; the second probe gets 407, so it must report that
        // authentication is required.
        Assert.True(proxy.IsProxyUsableFor("http://hub.example/"));
        Assert.True(proxy.RequiresAuthenticationFor("http://hub.example/"));
        server.Wait(5000);
        listener.Stop();
    }
}
