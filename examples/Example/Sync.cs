/*
 * Runs two synchronisations of virtual BRARIVEL cards against one service URL and prints datastore
 * statuses before and after each. The first plays the hub's side: a BRARIVELSmartCardSyncer turns
 * the card's statuses into command lists, which are sent to the card and reported back until
 * ContinueSync is false. The second uses SmartCardSyncer on a new card: it checks whether a sync
 * is required and, if so, loops sending commands until SendCommandsToCard returns false. The
 * communicator's status callback writes the shared statuses field, which Show prints and the sync
 * calls read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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

/// <summary>
/// Syncs two virtual BRARIVEL cards with the sync service at a URL: Example sync URL
/// </summary>
static class Sync
{
    /// <summary>
    /// Four fixed bytes followed by the ASCII of BRARIVEL, twelve bytes in all; both cards share
    /// this ATR.
    /// </summary>
    private static readonly byte[] atr = new byte[] { 0x3B, 0x8F, 0x80, 0x01 }.Concat(System.Text.Encoding.ASCII.GetBytes("BRARIVEL")).ToArray();
    private static readonly AppletMetadata applet = new BRARIVELMetadata().PrimaryAppletMetadata;
    /// <summary>
    /// Null until the communicator first reports statuses; each report replaces the whole list.
    /// </summary>
    private static List<DataStoreStatus> statuses;

    public static void Run(string url)
    {
        var communicator = new SmartCardCommunicator
        {
            ReportError = (s, e) => Console.WriteLine("{0}: {1}", e.ReaderName, e.Message),
            ReceiveDataStoreStatuses = (s, e) => statuses = e.DataStoreStatuses,
        };
        communicator.Start(false);
        string station = Guid.NewGuid().ToString(), readerId = Guid.NewGuid().ToString();

        // The hub's part: the BRARIVEL plug-ins decide and relay, the hub sends the commands.
        string reader = Insert("Hub Reader", "0102030405060708");
        var metadata = new BRARIVELCardReadMetadata();
        var host = new BRARIVELSmartCardSyncer(url, Guid.Parse(station), Guid.Parse(readerId));
        // BitConverter gives 3B-8F-80-01-…, and dropping the dashes leaves 3B8F8001 followed by
        // BRARIVEL's hex.
        string atrHex = BitConverter.ToString(atr).Replace("-", "");
        Console.WriteLine("CanReadCard {0}, CanSyncCard {1}", metadata.CanReadCard(atrHex), host.CanSyncCard(atrHex));
        Show(communicator, reader);
        // Relies on the Show call just before having set statuses with at least two entries;
        // .Result blocks until the hub syncer answers.
        ISyncResponse response = host.CardInserted("0102030405060708", atrHex, "T1", statuses[0].StatusRX, statuses[1].StatusRX).Result;
        while (response.ContinueSync)
        {
            communicator.SendAPDUs(reader, "0102030405060708", atr, response.Commands);
            // The command list just sent to the card is handed back to the syncer, which returns
            // the next response.
            response = host.CommandsProcessed("0102030405060708", atrHex, response.Commands);
        }
        // An error message is printed if one is set; otherwise the command types of the final list
        // are printed.
        Console.WriteLine("Hub sync ended: {0}", response.ErrorMessage ?? string.Join(", ", response.Commands.Select(x => x.CommandType)));
        Show(communicator, reader);

        // SmartCardSyncer's own job on the PC.
        reader = Insert("PC Reader", "1112131415161718");
        var syncer = new SmartCardSyncer(communicator, new BRARIVELMetadata(), new ServiceConnection { Url = url });
        Show(communicator, reader);
        // The statuses used are the ones Show just read from the second card, while the station
        // and reader IDs are the same ones the hub run used.
        CheckSyncStatusResponse status = syncer.CheckSyncStatus(new CheckSyncStatusParams { CardATR = atrHex, CardSerialNo = "1112131415161718", CardReaderID = readerId, StationID = station, DS1CheckSumCommandRX = statuses[0].StatusRX, DS2CheckSumCommandRX = statuses[1].StatusRX }, SCardProtocol.T1);
        Console.WriteLine("Sync required: {0} {1}", status.SyncRequired, status.ErrorMessage);
        if (status.SyncRequired)
        {
            List<SmartCardCommand> commands = syncer.CardInserted(new BRARIVELCardInsertedParams { CardATR = atrHex, CardSerialNo = "1112131415161718", CardReaderID = readerId, StationID = station }, SCardProtocol.T1);
            // Each list sent to the card goes to ProcessCommandListResponse, whose reply is sent
            // next; the list left when SendCommandsToCard returns false is printed.
            while (syncer.SendCommandsToCard(reader, "1112131415161718", atr, commands))
            {
                commands = syncer.ProcessCommandListResponse(new BRARIVELProcessCommandListResponseParameters { CardReaderID = readerId, StationID = station, CompletedCommandList = commands, SerialNumber = "1112131415161718" });
            }
            Console.WriteLine("PC sync ended: {0}", string.Join(", ", commands.Select(x => x.CommandType + " " + x.Message)));
        }
        Show(communicator, reader);
    }

    private static string Insert(string reader, string serialNumber)
    {
        var card = new VirtualCard(atr, OBMETRO.SmartCard.Utils.ByteUtils.GetByteArrayFromHexPairs(serialNumber), SCardProtocol.T1);
        card.Applets[applet.AID] = new List<byte[]> { new byte[0], new byte[0] };
        VirtualDevice.AddReader(reader);
        VirtualDevice.InsertCard(reader, card);
        return reader;
    }

    private static void Show(SmartCardCommunicator communicator, string reader)
    {
        communicator.ReadDatastoreStatuses(reader, atr, null, SCardProtocol.T1, applet, false, null, false, null);
        Console.WriteLine("{0} datastores: {1}", reader, string.Join(" ", statuses.Select(x => x.StatusRX)));
    }
}
