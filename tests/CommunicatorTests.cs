/*
 * Drives SmartCardCommunicator against the readers and cards of VirtualDevice. Each test uses a
 * new reader name, so tests that share the static device do not meet. Each inserted card holds one
 * applet with two datastores. Errors the communicator reports are gathered as text in events,
 * which several tests expect to hold exactly one entry or none.
 */
using System;
using System.Collections.Generic;
using OBMETRO.SmartCard.Communication;
using OBMETRO.SmartCard.Communication.API;
using PCSC;
using Xunit;

public class CommunicatorTests
{
    private const string Aid = "F0000000010001";
    private readonly string readerName = "Reader " + Guid.NewGuid();
    private readonly List<string> events = new List<string>();
    private readonly SmartCardCommunicator communicator;

    public CommunicatorTests()
    {
        VirtualDevice.AddReader(readerName);
        communicator = new SmartCardCommunicator { ReportError = (s, e) => events.Add("error " + e.ReaderName + ": " + e.Message) };
        communicator.Start(false);
    }

    private VirtualCard InsertCard()
    {
        var card = new VirtualCard(new byte[] { 0x3B, 0x8F, 0x80, 0x01 }, new byte[] { 0x01, 0xA2 }, SCardProtocol.T1);
        // Datastore 1 holds 11 22 and datastore 2 is empty; there is no datastore 3, which the
        // status test expects to answer 6A82.
        card.Applets[Aid] = new List<byte[]> { new byte[] { 0x11, 0x22 }, new byte[0] };
        VirtualDevice.InsertCard(readerName, card);
        return card;
    }

    /// <summary>
    /// positive goes to PositiveReturnValues; through params it is an empty array when no status
    /// word is given.
    /// </summary>
    private static SmartCardCommand Command(byte instruction, byte p1, byte[] data, params byte[][] positive)
    {
        return new SmartCardCommand
        {
            CommandType = "CardAccess",
            APDU = new ApduCommandData { Instruction = instruction, Parameter1 = p1, LengthIn = (byte)data.Length, TXData = data, PositiveReturnValues = positive }
        };
    }

    [Fact]
    public void MonitoringRaisesInsertedThenRemoved()
    {
        communicator.CardInserted = (s, e) => events.Add("in " + e.ReaderName + " " + e.State);
        communicator.CardRemoved = (s, e) => events.Add("out " + e.ReaderName + " " + e.State);
        communicator.StartMonitoring();
        Assert.True(communicator.IsMonitoring);
        InsertCard();
        // The removal happens while monitoring. The insertion after StopMonitoring must add
        // nothing, so events holds just the two entries and no error.
        VirtualDevice.RemoveCard(readerName);
        communicator.StopMonitoring();
        InsertCard();

        Assert.Equal(new[] { "in " + readerName + " Present", "out " + readerName + " Absent" }, events);
    }

    [Fact]
    public void ReadCardDataGivesAtrSerialAndProtocol()
    {
        InsertCard();
        ReceiveCardDataEventArgs data = null;
        communicator.ReceiveCardData = (s, e) => data = e;
        communicator.ReadCardData(readerName);

        Assert.Equal(new byte[] { 0x3B, 0x8F, 0x80, 0x01 }, data.Atr);
        // The serial bytes 01 A2 come back as hyphenated hex.
        Assert.Equal("01-A2", data.SerialNumber);
        Assert.Equal(SCardProtocol.T1, data.Protocol);
    }

    [Fact]
    public void ReadDatastoreStatusesGivesEachDatastoresStatus()
    {
        InsertCard();
        ReceiveDatastoreStatusesEventArgs statuses = null;
        communicator.ReceiveDataStoreStatuses = (s, e) => statuses = e;
        var applet = new AppletMetadata { AID = Aid, DataStores = new byte[] { 1, 2, 3 } };
        communicator.ReadDatastoreStatuses(readerName, new byte[] { 0x3B }, "01-A2", SCardProtocol.T1, applet, false, null, false, null);

        // Each status is the datastore's bytes followed by the status word: 1122 plus 9000,
        // nothing plus 9000, and 6A82 for the missing datastore 3.
        Assert.Equal(new[] { "11229000", "9000", "6A82" }, statuses.DataStoreStatuses.ConvertAll(x => x.StatusRX));
        Assert.Equal(new byte[] { 1, 2, 3 }, statuses.DataStoreStatuses.ConvertAll(x => x.DataStore));
        Assert.Equal("01-A2", statuses.SerialNumber);
    }

    [Fact]
    public void SendApdusWritesReadsBackAndReportsErrorStatus()
    {
        VirtualCard card = InsertCard();
        List<SmartCardCommand> processed = null;
        communicator.CommandsProcessed = (s, e) => processed = e.Commands;
        // The list selects the applet whose AID is Aid, writes CA FE to datastore 2 and reads it
        // back. It then reads the absent datastore 9 while allowing only 62 00, and last reads
        // datastore 1.
        var commands = new List<SmartCardCommand>
        {
            Command(0xA4, 0x04, new byte[] { 0xF0, 0, 0, 0, 0x01, 0x00, 0x01 }),
            Command(0xD6, 0x02, new byte[] { 0xCA, 0xFE }),
            Command(0xB0, 0x02, new byte[0]),
            Command(0xB0, 0x09, new byte[0], new byte[] { 0x62, 0x00 }),
            Command(0xB0, 0x01, new byte[0]),
        };
        communicator.SendAPDUs(readerName, "01-A2", card.Atr, commands);

        // The write replaced datastore 2, which is index 1.
        Assert.Equal(new byte[] { 0xCA, 0xFE }, card.Applets[Aid][1]);
        Assert.Equal("CAFE9000", processed[2].ReturnCommandHex);
        Assert.Equal(Convert.ToBase64String(new byte[] { 0xCA, 0xFE, 0x90, 0x00 }), processed[2].ReturnCommandEncoded);
        // 6A82 is not the allowed 62 00, so one error is reported. The fifth command is expected
        // to have no ReturnCommandHex, so the run stops at the failure.
        Assert.Equal("6A82", processed[3].ReturnCommandHex);
        Assert.Null(processed[4].ReturnCommandHex);
        Assert.Equal("error " + readerName + ": The card answered 6A82 to 00-B0-09-00-00", Assert.Single(events));
    }

    [Fact]
    public void CommandForReaderWithoutCardIsReported()
    {
        // No card was inserted in this reader, so connecting fails and the error text ends in
        // NoSmartcard.
        communicator.ReadCardData(readerName);
        Assert.Equal("error " + readerName + ": Could not connect to the card: NoSmartcard", Assert.Single(events));
    }
}
