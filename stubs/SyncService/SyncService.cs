// Stand-in for the BRARIVEL sync service, a server that hands out the commands that rewrite cards.
// It serves CheckSyncStatus, CardInserted and ProcessCommandListResponse on 127.0.0.1 in the JSON
// shapes of OBMETRO.SmartCard.Synchronisation.API, computing each answer from the request and from
// what each card's datastores should hold, given at its start:
//     SyncService PORT SERIAL=AID:HEX[,HEX...] [SERIAL=AID:HEX[,HEX...] ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBMETRO.SmartCard.Synchronisation.API;
using OBMETRO.SmartCard.Utils;

/// <summary>
/// The applet and the datastore contents (hex pairs, datastore 1 first) a card should hold.
/// </summary>
public class WantedCard
{
    public string AID;
    public string[] DataStores;
}

public class SyncService
{
    private static readonly string ok = Convert.ToBase64String(new byte[] { 0x90, 0x00 });
    private readonly HttpListener listener = new HttpListener();
    private readonly Dictionary<string, WantedCard> cards;

    public SyncService(int port, Dictionary<string, WantedCard> cards)
    {
        this.cards = cards.ToDictionary(x => Normalise(x.Key), x => x.Value);
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    }

    public static void Main(string[] args)
    {
        var cards = args.Skip(1).Select(x => x.Split('=', ':')).ToDictionary(x => x[0], x => new WantedCard { AID = x[1], DataStores = x[2].Split(',') });
        new SyncService(int.Parse(args[0]), cards).Start();
        Console.WriteLine("Sync service stand-in listening on http://127.0.0.1:{0}/", args[0]);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        listener.Close();
    }

    private void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception)
            {
                return;
            }
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            object answer;
            switch (context.Request.Url.Segments.Last())
            {
                case "CheckSyncStatus":
                    answer = CheckSyncStatus(JsonConvert.DeserializeObject<CheckSyncStatusParams>(body));
                    break;
                case "CardInserted":
                    answer = CardInserted(JsonConvert.DeserializeObject<BRARIVELCardInsertedParams>(body));
                    break;
                case "ProcessCommandListResponse":
                    answer = ProcessCommandListResponse(JObject.Parse(body)["CompletedCommandList"].ToObject<List<BRARIVELSmartcardCommandWrapper>>());
                    break;
                default:
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    private CheckSyncStatusResponse CheckSyncStatus(CheckSyncStatusParams request)
    {
        if (!cards.TryGetValue(Normalise(request.CardSerialNo), out WantedCard card))
        {
            return new CheckSyncStatusResponse { ErrorMessage = "Unknown card " + request.CardSerialNo };
        }
        string[] statuses = { request.DS1CheckSumCommandRX, request.DS2CheckSumCommandRX };
        bool differs = card.DataStores.Take(2).Where((data, i) => !string.Equals(statuses[i], data + "9000", StringComparison.OrdinalIgnoreCase)).Any();
        return new CheckSyncStatusResponse { SyncRequired = differs };
    }

    /// <summary>
    /// The commands that select the applet and write each datastore; EndConversation when there
    /// is nothing to write.
    /// </summary>
    private List<BRARIVELSmartcardCommandWrapper> CardInserted(BRARIVELCardInsertedParams request)
    {
        if (!cards.TryGetValue(Normalise(request.CardSerialNo), out WantedCard card))
        {
            return new List<BRARIVELSmartcardCommandWrapper> { Command(CommandType.Message_Error, "Unknown card " + request.CardSerialNo, 0, 0, new byte[0]) };
        }
        if (card.DataStores.Length == 0)
        {
            return new List<BRARIVELSmartcardCommandWrapper> { Command(CommandType.EndConversation, null, 0, 0, new byte[0]) };
        }
        var commands = new List<BRARIVELSmartcardCommandWrapper> { Command(CommandType.CardAccess, "Select applet", 0xA4, 0x04, ByteUtils.GetByteArrayFromHexPairs(card.AID)) };
        for (int i = 0; i < card.DataStores.Length; ++i)
        {
            commands.Add(Command(CommandType.CardAccess, "Write datastore " + (i + 1), 0xD6, (byte)(i + 1), ByteUtils.GetByteArrayFromHexPairs(card.DataStores[i])));
        }
        return commands;
    }

    /// <summary>
    /// ProductionJobOK when every card command was answered with one of its positive status
    /// words, else Message_Error naming the first that was not.
    /// </summary>
    private List<BRARIVELSmartcardCommandWrapper> ProcessCommandListResponse(List<BRARIVELSmartcardCommandWrapper> completed)
    {
        foreach (var command in completed.Where(x => x.CommandType == CommandType.CardAccess.ToString()))
        {
            byte[] rx = Convert.FromBase64String(command.RXData ?? "");
            string status = Convert.ToBase64String(rx.Skip(rx.Length - 2).ToArray());
            if (rx.Length < 2 || !(command.PositiveReturnValues ?? new[] { ok }).Contains(status))
            {
                string answer = rx.Length < 2 ? "no status" : BitConverter.ToString(rx, rx.Length - 2).Replace("-", "");
                return new List<BRARIVELSmartcardCommandWrapper> { Command(CommandType.Message_Error, command.Message + " failed: " + answer, 0, 0, new byte[0]) };
            }
        }
        return new List<BRARIVELSmartcardCommandWrapper> { Command(CommandType.ProductionJobOK, null, 0, 0, new byte[0]) };
    }

    private static BRARIVELSmartcardCommandWrapper Command(CommandType type, string message, byte instruction, byte parameter1, byte[] data)
    {
        return new BRARIVELSmartcardCommandWrapper
        {
            CommandType = type.ToString(),
            Message = message,
            TransactionID = Guid.NewGuid().ToString(),
            Class = Convert.ToBase64String(new byte[] { 0x00 }),
            Instruction = Convert.ToBase64String(new[] { instruction }),
            Parameter1 = Convert.ToBase64String(new[] { parameter1 }),
            Parameter2 = Convert.ToBase64String(new byte[] { 0x00 }),
            LengthIn = Convert.ToBase64String(new[] { (byte)data.Length }),
            TXData = Convert.ToBase64String(data),
            LengthExpected = Convert.ToBase64String(new byte[] { 0x00 }),
            RXData = "",
            PositiveReturnValues = type == CommandType.CardAccess ? new[] { ok } : null
        };
    }

    private static string Normalise(string serialNumber)
    {
        return (serialNumber ?? "").Replace("-", "").ToUpperInvariant();
    }
}
