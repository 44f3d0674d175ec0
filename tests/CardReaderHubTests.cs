/*
 * Tests CardReaderHub, the SignalR client, against a HubServer started on a free port. xUnit
 * builds a new instance for each test and calls Dispose after it, so each test gets its own server
 * and its own event queue. Connected takes tokens from the server's oauth/token endpoint by
 * password grant, attaches every client event to the one queue and then calls RefreshSession. Next
 * takes events from that queue and drops those of other types, while Invoked waits for the server
 * to record a named method call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using OBMETRO.SmartCard.Communication.API;
using OBMETRO.SmartCard.SignalR.Common;
using Xunit;

public class CardReaderHubTests : IDisposable
{
    /// <summary>
    /// The last argument is false here; the proxy test passes true to get a server at which
    /// TestProxyConnection throws ProxyAuthenticationException.
    /// </summary>
    private readonly HubServer hub = new HubServer(Helpers.FreePort(), "card", "pin", false);
    /// <summary>
    /// BlockingCollection lets handlers add events while the test thread blocks in Next waiting to
    /// take one.
    /// </summary>
    private readonly BlockingCollection<object> events = new BlockingCollection<object>();
    private readonly SmartCardReader reader = new SmartCardReader(Guid.NewGuid(), "Reader A", "PC");

    public CardReaderHubTests()
    {
        hub.Start();
    }

    public void Dispose()
    {
        hub.Stop();
    }

    private CardReaderHub Connected()
    {
        JObject tokens = JObject.Parse(new WebClient().UploadString(hub.Url + "oauth/token", "grant_type=password&username=card&password=pin"));
        // The expiry given is an hour ahead; the hub name AutoConnect and the connection name Test
        // connection are what later asserts expect the server to see.
        var client = new CardReaderHub(Guid.NewGuid(), "AutoConnect", hub.Url, "Test connection", (string)tokens["access_token"], (string)tokens["refresh_token"], DateTime.Now.AddHours(1), null, null);
        // Handlers are attached before RefreshSession, so events raised while connecting are
        // queued and not missed.
        client.AddLogMessage((s, e) => events.Add(e));
        client.AddStateChanged((s, e) => events.Add(e));
        client.AddCommandsReceived((s, e) => events.Add(e));
        client.AddReaderCommandReceived((s, e) => events.Add(e));
        client.AddAppletMetadataChanged((s, e) => events.Add(e));
        client.AddMonitoringChanged((s, e) => events.Add(e));
        client.RefreshSession();
        return client;
    }

    private T Next<T>()
    {
        object item;
        // Each take waits up to 20 seconds. An item of another type is dropped for good, so a
        // later Next for that type will not see it.
        while (events.TryTake(out item, 20000))
        {
            if (item is T found)
            {
                return found;
            }
        }
        throw new TimeoutException(typeof(T).Name);
    }

    private void WaitForState(ConnectionState wanted)
    {
        // Consumes state events until the wanted one arrives; 20 quiet seconds end the wait with
        // the TimeoutException from Next.
        while (Next<ConnectionStateEventArgs>().State != wanted)
        {
        }
    }

    private Invocation Invoked(string method)
    {
        lock (hub.Invocations)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            Invocation found;
            while ((found = hub.Invocations.FirstOrDefault(x => x.Method == method)) == null && DateTime.Now < end)
            {
                // Monitor.Wait gives up the lock for up to a second so the server can add to the
                // list, then the search runs again. Only the first recorded call of the method is
                // found, and null comes back after 20 seconds.
                Monitor.Wait(hub.Invocations, 1000);
            }
            return found;
        }
    }

    [Fact]
    public void TestProxyConnectionTellsReachableProxyAndFailedHubs()
    {
        // Against a normal hub the check only has to return without throwing.
        new CardReaderHub(Guid.NewGuid(), "AutoConnect", hub.Url, "", null, null, null, null, null).TestProxyConnection();

        var proxyHub = new HubServer(Helpers.FreePort(), "card", "pin", true);
        proxyHub.Start();
        Assert.Throws<ProxyAuthenticationException>(() => new CardReaderHub(Guid.NewGuid(), "AutoConnect", proxyHub.Url, "", null, null, null, null, null).TestProxyConnection());
        proxyHub.Stop();

        // FreePort releases the port it finds, so nothing listens at this address and the check
        // must fail with ConnectFailedException.
        string nothing = "http://127.0.0.1:" + Helpers.FreePort() + "/";
        Assert.Throws<ConnectFailedException>(() => new CardReaderHub(Guid.NewGuid(), "AutoConnect", nothing, "", null, null, null, null, null).TestProxyConnection());
    }

    [Fact]
    public void StoredTokenConnectsAndReadersReachTheHub()
    {
        CardReaderHub client = Connected();
        Assert.True(client.IsConnected);
        WaitForState(ConnectionState.Connected);

        client.SendReaders(new List<SmartCardReader> { reader });
        Invocation invocation = Invoked("ReceiveReaderList");
        Assert.Equal("AutoConnect", invocation.Hub);
        // Argument 0 is the connection name and argument 1 is the reader list, serialized as a
        // JSON array.
        Assert.Equal("Test connection", (string)invocation.Arguments[0]);
        Assert.Equal(reader.ReaderID, (Guid)invocation.Arguments[1][0]["ReaderID"]);
    }

    [Fact]
    public void ReportsReachTheHubUnderTheirMethodNames()
    {
        CardReaderHub client = Connected();
        var commands = new List<SmartCardCommand> { new SmartCardCommand { CommandType = "CardAccess", ReturnCommandHex = "9000" } };
        // The two SendDataStoreStatus overloads reach different hub methods: commands go to
        // ReceiveAppletCommand, and datastore statuses go to ReceiveReaderStatus.
        client.SendDataStoreStatus(reader, commands);
        client.SendDataStoreStatus(reader, new List<DataStoreStatus> { new DataStoreStatus { AID = "F0", DataStore = 1, StatusRX = "019000" } });
        client.ReportReaderCommands(reader, commands);
        client.SendAppletData(reader, new ReceiveAppletDataEventArgs("Reader A", new Dictionary<string, List<byte[]>> { { "F0", new List<byte[]> { new byte[] { 1 } } } }));
        client.SendReader(reader);
        client.ReportStatus("Test connection", "status");
        client.ReportMessage("Test connection", "message");

        // All reports are sent first and each Invoked then waits for its own method, so the order
        // in which the server records them does not matter.
        Assert.Equal("9000", (string)Invoked("ReceiveAppletCommand").Arguments[1][0]["ReturnCommandHex"]);
        Assert.Equal("019000", (string)Invoked("ReceiveReaderStatus").Arguments[1][0]["StatusRX"]);
        Assert.Equal("CardAccess", (string)Invoked("UpdateCommand").Arguments[1][0]["CommandType"]);
        // The byte array holding 01 arrives base64-encoded as AQ==.
        Assert.Equal("AQ==", (string)Invoked("ReceiveAppletData").Arguments[1]["AppletData"]["F0"][0]);
        Assert.Equal("Reader A", (string)Invoked("RequestReaderStatus").Arguments[0]["ReaderDescription"]);
        Assert.Equal("status", (string)Invoked("SetPartnerSessionStatus").Arguments[1]);
        Assert.Equal("message", (string)Invoked("SetMonitoringStatus").Arguments[1]);
    }

    [Fact]
    public void HubCallsRaiseTheirEvents()
    {
        CardReaderHub client = Connected();
        var commands = new[] { new SmartCardCommand { CommandType = "CardAccess", APDU = new ApduCommandData { Instruction = 0xB0 } } };
        var applet = new AppletMetadata { AID = "F0", DataStores = new byte[] { 1 } };
        string readerId = reader.ReaderID.ToString();

        hub.CallClient("updateCommand", readerId, commands);
        ReaderCommandEventArgs update = Next<ReaderCommandEventArgs>();
        Assert.Equal(readerId, update.ReaderId);
        Assert.Equal("Test connection", update.HubName);
        // Guid.Parse throws unless the hub id is a GUID, which fails the test.
        Guid.Parse(update.HubId);
        Assert.Equal(0xB0, update.Commands[0].APDU.Instruction);

        hub.CallClient("receiveCommandExecuted", readerId, commands);
        CommandsEventArgs executed = Next<CommandsEventArgs>();
        Assert.Equal(readerId, executed.readerId);
        Assert.Equal("Test connection", executed.hubName);
        Assert.Equal(update.HubId, executed.hubId);
        Assert.Equal("CardAccess", executed.commands[0].CommandType);

        // The middle applet is null, and the event must keep it null as SecondaryApplet.
        hub.CallClient("receiveApplets", readerId, applet, null, applet);
        AppletMetadataChangedEventArgs applets = Next<AppletMetadataChangedEventArgs>();
        Assert.Equal(readerId, applets.ReaderId);
        Assert.Equal("Test connection", applets.HubName);
        Assert.Equal("F0", applets.PrimaryApplet.AID);
        Assert.Null(applets.SecondaryApplet);
        Assert.Equal(new byte[] { 1 }, applets.ThirdApplet.DataStores);

        hub.CallClient("receiveMonitoringStatus", true);
        Assert.True(Next<MonitoringChangedEventArgs>().Enabled);
        Assert.True(client.IsMonitoring);

        hub.Stop();
        WaitForState(ConnectionState.Disconnected);
        Assert.False(client.IsMonitoring);

        while (Next<LogMessageEventArgs>().Message != "Connection Closed!")
        {
        }
        Thread.Sleep(500);
        client.ClearTokens();
        // Nothing is asserted here: reporting after the connection closed and the tokens were
        // cleared only has to not throw.
        client.ReportMessage("Test connection", "after closing");
    }

    [Fact]
    public void RefreshAccessTokenSendsTheRefreshTokenFormEncoded()
    {
        var server = new JsonServer();
        server.Answers["token"] = "{\"access_token\":\"a\",\"refresh_token\":\"r\",\"expires_in\":\"3600\"}";
        // JsonServer's Url has no trailing slash, so one is added. The refresh token holds +, /
        // and =, which form encoding must escape.
        var client = new CardReaderHub(Guid.NewGuid(), "AutoConnect", server.Url + "/", "", null, "a+b/c=", null, null, null);
        client.AddLogMessage((s, e) => { });
        client.RefreshAccessToken();
        // Traced: a+b/c= becomes a%2Bb%2Fc%3D, last in the posted body.
        Assert.EndsWith("&refresh_token=a%2Bb%2Fc%3D", server.Posted["token"]);
    }
}
