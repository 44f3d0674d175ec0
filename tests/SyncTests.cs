/*
 * Tests the client side of card synchronisation. SmartCardSyncer asks a sync service over HTTP and
 * sends the commands it gets through the communicator; BRARIVELSmartCardSyncer answers a hub with
 * an ISyncResponse. Some tests run against SyncService, which works out commands from the
 * datastore contents it is told the card should hold. Others use JsonServer to give fixed answers
 * and to read what was posted. Every test gets a new virtual reader holding a card with serial
 * 0A0B0C0D, whose primary applet holds 01 in datastore 1 and nothing in datastore 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using OBMETRO.SmartCard.Communication;
using OBMETRO.SmartCard.Communication.API;
using OBMETRO.SmartCard.Metadata.BRARIVEL;
using OBMETRO.SmartCard.SignalR.Hub.Interfaces;
using OBMETRO.SmartCard.SignalR.Hub.Metadata.BRARIVEL.CardMetadata;
using OBMETRO.SmartCard.SignalR.Hub.Metadata.BRARIVEL.Sync;
using OBMETRO.SmartCard.Synchronisation;
using OBMETRO.SmartCard.Synchronisation.API;
using OBMETRO.SmartCard.Utils.API;
using PCSC;
using Xunit;

public class SyncTests
{
    private const string Serial = "0A0B0C0D";
    /// <summary>
    /// The AID comes from the metadata, so the card, the service and the syncers all use the same
    /// one.
    /// </summary>
    private static readonly string Aid = new BRARIVELMetadata().PrimaryAppletMetadata.AID;
    private static readonly byte[] Atr = { 0x3B, 0x8F, 0x80, 0x01, 0x42, 0x52, 0x41, 0x52, 0x49, 0x56, 0x45, 0x4C };
    /// <summary>
    /// The same bytes as Atr, written as hex.
    /// </summary>
    private const string AtrHex = "3B8F8001425241524956454C";
    private readonly string reader = "Sync Reader " + Guid.NewGuid();
    private readonly VirtualCard card = new VirtualCard(Atr, new byte[] { 0x0A, 0x0B, 0x0C, 0x0D }, SCardProtocol.T1);
    private readonly List<string> errors = new List<string>();
    private readonly SmartCardCommunicator communicator;

    public SyncTests()
    {
        // These contents read as statuses 019000 and 9000, which differ from the CAFE and BEEF01
        // the service wants.
        card.Applets[Aid] = new List<byte[]> { new byte[] { 0x01 }, new byte[0] };
        VirtualDevice.AddReader(reader);
        VirtualDevice.InsertCard(reader, card);
        communicator = new SmartCardCommunicator { ReportError = (s, e) => errors.Add(e.Message) };
        communicator.Start(false);
    }

    private static string StartService()
    {
        int port = Helpers.FreePort();
        // The serial is given with hyphens; SyncService drops them and uppercases, so it matches
        // 0A0B0C0D.
        new SyncService(port, new Dictionary<string, WantedCard> { { "0A-0B-0C-0D", new WantedCard { AID = Aid, DataStores = new[] { "CAFE", "BEEF01" } } } }).Start();
        return "http://127.0.0.1:" + port;
    }

    private static string Wrappers(params string[] types)
    {
        // Each wrapper's fields are base64 bytes; a CardAccess wrapper built here becomes the
        // command 00-B0-01-00-00 that the conversion test expects.
        return new JArray(types.Select(type => new JObject { ["CommandType"] = type, ["Message"] = type + " message", ["Class"] = "AA==", ["Instruction"] = "sA==", ["Parameter1"] = "AQ==", ["Parameter2"] = "AA==", ["LengthIn"] = "AA==", ["LengthExpected"] = "AA==", ["TXData"] = "", ["RXData"] = "" })).ToString();
    }

    private static SmartCardCommand Write(byte dataStore, params byte[] data)
    {
        // An Update Binary to the given datastore, with no positive status words set.
        return new SmartCardCommand { CommandType = "CardAccess", APDU = new ApduCommandData { Instruction = 0xD6, Parameter1 = dataStore, LengthIn = (byte)data.Length, TXData = data } };
    }

    [Fact]
    public void SmartCardSyncerWritesTheCardTheServiceWants()
    {
        var syncer = new SmartCardSyncer(communicator, new BRARIVELMetadata(), new ServiceConnection { Url = StartService() });
        var check = new CheckSyncStatusParams { CardATR = AtrHex, CardSerialNo = Serial, DS1CheckSumCommandRX = "019000", DS2CheckSumCommandRX = "9000" };
        // 019000 differs from CAFE9000, so the service asks for a sync.
        Assert.True(syncer.CheckSyncStatus(check, SCardProtocol.T1).SyncRequired);

        List<SmartCardCommand> commands = syncer.CardInserted(new BRARIVELCardInsertedParams { CardATR = AtrHex, CardSerialNo = Serial }, SCardProtocol.T1);
        // SendCommandsToCard returns true while another round is due. The service first answers
        // with a select and two writes. Its answer to those is a lone ProductionJobOK, which ends
        // the loop.
        while (syncer.SendCommandsToCard(reader, Serial, Atr, commands))
        {
            commands = syncer.ProcessCommandListResponse(new BRARIVELProcessCommandListResponseParameters { CompletedCommandList = commands, SerialNumber = Serial });
        }

        Assert.Equal("ProductionJobOK", Assert.Single(commands).CommandType);
        Assert.Equal(new byte[] { 0xCA, 0xFE }, card.Applets[Aid][0]);
        Assert.Equal(new byte[] { 0xBE, 0xEF, 0x01 }, card.Applets[Aid][1]);
        // SyncService compares statuses ignoring case, so lowercase beef019000 matches BEEF01
        // followed by 9000.
        check = new CheckSyncStatusParams { CardATR = AtrHex, CardSerialNo = Serial, DS1CheckSumCommandRX = "CAFE9000", DS2CheckSumCommandRX = "beef019000" };
        Assert.False(syncer.CheckSyncStatus(check, SCardProtocol.T1).SyncRequired);
        Assert.Empty(errors);
    }

    [Fact]
    public void HubSyncerRelaysUntilTheCardIsWritten()
    {
        var host = new BRARIVELSmartCardSyncer(StartService(), Guid.NewGuid(), Guid.NewGuid());
        ISyncResponse response = host.CardInserted(Serial, AtrHex, "T1", "019000", "9000").Result;
        int rounds = 0;
        // rounds++ runs only while ContinueSync is true. One round of select and writes is sent,
        // then ContinueSync is false and short-circuits the check, leaving rounds at 1. The cap of
        // five rounds keeps an answer that loops from hanging the test.
        while (response.ContinueSync && rounds++ < 5)
        {
            communicator.SendAPDUs(reader, Serial, Atr, response.Commands);
            response = host.CommandsProcessed(Serial, AtrHex, response.Commands);
        }

        Assert.Null(response.ErrorMessage);
        Assert.Equal(1, rounds);
        Assert.Equal(new byte[] { 0xCA, 0xFE }, card.Applets[Aid][0]);
        response = host.CardInserted(Serial, AtrHex, "T1", "CAFE9000", "BEEF019000").Result;
        Assert.False(response.ContinueSync);
        // For this card, SyncService's CardInserted would return a select and two writes, so the
        // single EndConversation follows from the service reporting that no sync is required.
        Assert.Equal("EndConversation", Assert.Single(response.Commands).CommandType);
    }

    [Fact]
    public void ServiceReportsFailedCommandsAndUnknownCards()
    {
        var host = new BRARIVELSmartCardSyncer(StartService(), Guid.NewGuid(), Guid.NewGuid());
        ISyncResponse response = host.CardInserted(Serial, AtrHex, "T1", "019000", "9000").Result;
        // Clearing the applets after the commands were fetched makes the select answer 6A82.
        card.Applets.Clear();
        communicator.SendAPDUs(reader, Serial, Atr, response.Commands);
        response = host.CommandsProcessed(Serial, AtrHex, response.Commands);
        Assert.False(response.ContinueSync);
        // SyncService names the first card command whose status word is not positive, here the
        // select.
        Assert.Equal("Select applet failed: 6A82", response.ErrorMessage);

        var syncer = new SmartCardSyncer(communicator, new BRARIVELMetadata(), new ServiceConnection { Url = StartService() });
        // Serial 01 is not among SyncService's cards, so both calls return its Unknown card error.
        Assert.Equal("Unknown card 01", syncer.CheckSyncStatus(new CheckSyncStatusParams { CardATR = AtrHex, CardSerialNo = "01" }, SCardProtocol.T1).ErrorMessage);
        Assert.Equal("Message_Error", Assert.Single(syncer.CardInserted(new BRARIVELCardInsertedParams { CardATR = AtrHex, CardSerialNo = "01" }, SCardProtocol.T1)).CommandType);
    }

    [Fact]
    public void AtrIsRewrittenForT0AndT1Only()
    {
        var server = new JsonServer();
        server.Answers["CheckSyncStatus"] = "{}";
        server.Answers["CardInserted"] = "[]";
        var syncer = new SmartCardSyncer(communicator, new BRARIVELMetadata(), new ServiceConnection { Url = server.Url });

        var check = new CheckSyncStatusParams { CardATR = AtrHex };
        syncer.CheckSyncStatus(check, SCardProtocol.T0);
        // Traced for T0: the first four bytes 3B 8F 80 01 are replaced by 80, and the changed
        // value is both written back into check and posted.
        Assert.Equal("80425241524956454C", check.CardATR);
        Assert.Equal(check.CardATR, (string)JObject.Parse(server.Posted["CheckSyncStatus"])["CardATR"]);

        var inserted = new BRARIVELCardInsertedParams { CardATR = AtrHex };
        syncer.CardInserted(inserted, SCardProtocol.T1);
        // For T1, 81 takes their place.
        Assert.Equal("81425241524956454C", (string)JObject.Parse(server.Posted["CardInserted"])["CardATR"]);

        check = new CheckSyncStatusParams { CardATR = AtrHex };
        syncer.CheckSyncStatus(check, SCardProtocol.Unset);
        // Unset leaves the ATR unchanged.
        Assert.Equal(AtrHex, check.CardATR);
    }

    [Fact]
    public void WrappersBecomeCommandsAndCompletedCommandsGoBack()
    {
        var server = new JsonServer();
        JArray wrappers = JArray.Parse(Wrappers("CardAccess", "CardAccess", "Message_Info"));
        wrappers[1]["Instruction"] = "pA==";
        wrappers[1]["Parameter1"] = "BA==";
        wrappers[1]["LengthIn"] = "Ag==";
        wrappers[1]["TXData"] = "PwA=";
        wrappers[1]["PositiveReturnValues"] = new JArray("kAA=", "YgA=");
        // TXData that is not base64 must give empty data, not an exception.
        wrappers[0]["TXData"] = "not base64";
        server.Answers["CardInserted"] = wrappers.ToString();
        server.Answers["ProcessCommandListResponse"] = "[]";
        var syncer = new SmartCardSyncer(communicator, new BRARIVELMetadata(), new ServiceConnection { Url = server.Url });

        List<SmartCardCommand> commands = syncer.CardInserted(new BRARIVELCardInsertedParams { CardATR = AtrHex }, SCardProtocol.T1);
        Assert.Equal("00-B0-01-00-00", commands[0].CommandHex);
        Assert.Empty(commands[0].APDU.TXData);
        // Class, instruction, P1 and P2, then Lc 02, the data 3F 00 and a final 00.
        Assert.Equal("00-A4-04-00-02-3F-00-00", commands[1].CommandHex);
        Assert.Equal(Convert.ToBase64String(new byte[] { 0x00, 0xA4, 0x04, 0x00, 0x02, 0x3F, 0x00, 0x00 }), commands[1].CommandEncoded);
        Assert.Equal(new byte[] { 0x3F, 0x00 }, commands[1].APDU.TXData);
        Assert.Equal(new byte[] { 0x62, 0x00 }, commands[1].APDU.PositiveReturnValues[1]);
        // Message_Info is not a card command and gets an empty CommandHex.
        Assert.Equal("", commands[2].CommandHex);

        commands[0].ReturnCommandHex = "CAFE9000";
        // SerialNumber 0A-0B is posted as the base64 of the bytes 0A 0B.
        syncer.ProcessCommandListResponse(new BRARIVELProcessCommandListResponseParameters { CompletedCommandList = commands, SerialNumber = "0A-0B" });
        Assert.Equal(new byte[] { 0xCA, 0xFE, 0x90, 0x00 }, commands[0].APDU.RXData);
        // A command with no ReturnCommandHex keeps null RXData locally and posts an empty string.
        Assert.Null(commands[1].APDU.RXData);
        JToken posted = JObject.Parse(server.Posted["ProcessCommandListResponse"])["CompletedCommandList"];
        Assert.Equal("yv6QAA==", (string)posted[0]["RXData"]);
        Assert.Equal("", (string)posted[1]["RXData"]);
        Assert.Equal("Cgs=", (string)posted[1]["SerialNumber"]);
        // The wrapper's own fields, such as Instruction, go back unchanged.
        Assert.Equal("pA==", (string)posted[1]["Instruction"]);
    }

    [Fact]
    public void SendCommandsToCardStopsOnEndProductionJobOkAndError()
    {
        var syncer = new SmartCardSyncer(communicator, new BRARIVELMetadata(), new ServiceConnection());
        foreach (string stop in new[] { "EndConversation", "ProductionJobOK", "Message_Error" })
        {
            var commands = new List<SmartCardCommand> { Write(1, 0x55), new SmartCardCommand { CommandType = stop, Message = "stopped" } };
            // Each stop type makes SendCommandsToCard return false without sending the write
            // before it, since datastore 1 still holds 01 afterwards.
            Assert.False(syncer.SendCommandsToCard(reader, Serial, Atr, commands));
        }
        Assert.False(syncer.SendCommandsToCard(reader, Serial, Atr, new List<SmartCardCommand> { new SmartCardCommand { CommandType = "Message_Error", Message = "Unknown Error Exception: Input string was not in a correct format." } }));
        Assert.Equal(new byte[] { 0x01 }, card.Applets[Aid][0]);
        // Only the Message_Error whose message is stopped is reported. EndConversation,
        // ProductionJobOK and the Message_Error about an input string format are not.
        Assert.Equal(new[] { "stopped" }, errors);

        Assert.True(syncer.SendCommandsToCard(reader, Serial, Atr, new List<SmartCardCommand> { Write(1, 0x55) }));
        // A list without a stop command, and a null list, both mean another round is due.
        Assert.True(syncer.SendCommandsToCard(reader, Serial, Atr, null));
    }

    [Fact]
    public void HubSyncerSetsContinueSyncAndErrorMessage()
    {
        var server = new JsonServer();
        var host = new BRARIVELSmartCardSyncer(server.Url, Guid.NewGuid(), Guid.NewGuid());
        server.Answers["CheckSyncStatus"] = "{\"SyncRequired\":true}";
        // A lone EndConversation stops, while two EndConversation commands continue. A
        // Message_Error stops and gives its wrapper's Message as ErrorMessage.
        var cases = new[]
        {
            new { Answer = Wrappers("CardAccess"), Continue = true, Error = (string)null },
            new { Answer = Wrappers("EndConversation"), Continue = false, Error = (string)null },
            new { Answer = Wrappers("EndConversation", "EndConversation"), Continue = true, Error = (string)null },
            new { Answer = Wrappers("CardAccess", "Message_Error"), Continue = false, Error = "Message_Error message" },
        };
        foreach (var test in cases)
        {
            server.Answers["CardInserted"] = test.Answer;
            ISyncResponse response = host.CardInserted(Serial, AtrHex, "T1", null, null).Result;
            Assert.Equal(test.Continue, response.ContinueSync);
            Assert.Equal(test.Error, response.ErrorMessage);
        }
        // CommandsProcessed must treat the same answers alike, and must also stop on a lone
        // ProductionJobOK.
        foreach (var test in cases.Concat(new[] { new { Answer = Wrappers("ProductionJobOK"), Continue = false, Error = (string)null } }))
        {
            server.Answers["ProcessCommandListResponse"] = test.Answer;
            ISyncResponse response = host.CommandsProcessed(Serial, AtrHex, new List<SmartCardCommand>());
            Assert.Equal(test.Continue, response.ContinueSync);
            Assert.Equal(test.Error, response.ErrorMessage);
        }

        server.Answers["CheckSyncStatus"] = "{\"SyncRequired\":false}";
        // With no sync required, the hub syncer stops whatever CardInserted answer is set.
        Assert.False(host.CardInserted(Serial, AtrHex, "T1", null, null).Result.ContinueSync);
    }

    [Fact]
    public void OnlyBrarivelAtrsAreClaimed()
    {
        var host = new BRARIVELSmartCardSyncer("http://127.0.0.1:1", Guid.NewGuid(), Guid.NewGuid());
        var metadata = new BRARIVELCardReadMetadata();
        // Both classes claim the ATR of the card used here and refuse a different one.
        Assert.True(host.CanSyncCard(AtrHex));
        Assert.True(metadata.CanReadCard(AtrHex));
        Assert.False(host.CanSyncCard("3B8F80014F54484552"));
        Assert.False(metadata.CanReadCard("3B8F80014F54484552"));
    }
}
