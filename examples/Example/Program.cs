/*
 * Runs a console demo. With sync as the first argument it hands the URL to Sync.Run. Otherwise it
 * creates and validates API keys, prints three checksums of TEXT, reads a setting and a connection
 * string, and logs TEXT to a file. It also checks a proxy when URL and PROXY are given, and reads
 * datastore statuses back from a virtual card holding TEXT. The reader is added before the card is
 * inserted, because inserting into an unknown reader throws.
 */
using System;
using System.Text;
using OBMETRO.Configuration;
using OBMETRO.Logging;
using OBMETRO.Net.Proxy;
using OBMETRO.Security.Cryptography.ApiKeys;
using OBMETRO.Security.Cryptography.Checksums;
using OBMETRO.SmartCard.Communication;
using OBMETRO.SmartCard.Communication.API;
using PCSC;

/// <summary>
/// Shows the libraries at work: Example TEXT USER [URL PROXY], or Example sync URL
/// </summary>
static class Program
{
    static void Main(string[] args)
    {
        // Both forms need at least two arguments, so fewer only prints the usage.
        if (args.Length < 2)
        {
            Console.WriteLine("usage: Example TEXT USER [URL PROXY], or Example sync URL");
            return;
        }
        if (args[0] == "sync")
        {
            Sync.Run(args[1]);
            return;
        }
        string text = args[0], user = args[1];

        string key = ApiKey.Create();
        string userKey = ApiKey.Create(user);
        Console.WriteLine("API key {0} valid: {1}", key, ApiKey.Validate(key));
        // The user key is checked for the user and for the name with x appended, which shows
        // whether it is bound to that one user.
        Console.WriteLine("API key for {0}: {1} valid: {2}, valid for {0}x: {3}", user, userKey, ApiKey.Validate(userKey, user), ApiKey.Validate(userKey, user + "x"));

        // ASCII turns each non-ASCII character into a question mark, so the checksums cover those
        // substituted bytes.
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        Console.WriteLine("CRC16 {0:X4}  CCITT {1:X4}  CRC32 {2}", CRC16.ComputeChecksum(bytes), CRC16.ComputeChecksumCcitt(bytes), CRC32.ComputeChecksum(bytes));

        Console.WriteLine("StationName setting: {0}", AppSettings.Get<string>("StationName"));
        Console.WriteLine("Store connection string: {0}", ConnectionStrings.Get("Store"));

        Log.ToFile(text);
        Console.WriteLine("Logged the text to the day's file");

        if (args.Length >= 4)
        {
            var proxy = new Proxy(args[3]);
            Console.WriteLine("{0} usable through {1}: {2}, asks for authentication: {3}", args[2], args[3], proxy.IsProxyUsableFor(args[2]), proxy.RequiresAuthenticationFor(args[2]));
        }

        // A virtual reader with a card whose first datastore holds TEXT.
        var card = new VirtualCard(new byte[] { 0x3B, 0x80, 0x80, 0x01, 0x01 }, new byte[] { 0x12, 0x34, 0x56, 0x78 }, SCardProtocol.T1);
        // Datastore 1 holds TEXT's bytes and datastore 2 is empty; the AID key is upper-case hex
        // because SELECT looks applets up in that form.
        card.Applets["F0000000010001"] = new System.Collections.Generic.List<byte[]> { bytes, new byte[0] };
        VirtualDevice.AddReader("Virtual Reader 0");
        VirtualDevice.InsertCard("Virtual Reader 0", card);
        var communicator = new SmartCardCommunicator
        {
            ReportError = (s, e) => Console.WriteLine("{0}: {1}", e.ReaderName, e.Message),
            ReceiveCardData = (s, e) => Console.WriteLine("{0}: ATR {1}, serial {2}, {3}", e.ReaderName, BitConverter.ToString(e.Atr), e.SerialNumber, e.Protocol),
            ReceiveDataStoreStatuses = (s, e) => e.DataStoreStatuses.ForEach(x => Console.WriteLine("applet {0} datastore {1}: {2}", x.AID, x.DataStore, x.StatusRX)),
        };
        communicator.Start(false);
        communicator.ReadCardData("Virtual Reader 0");
        communicator.ReadDatastoreStatuses("Virtual Reader 0", card.Atr, "12-34-56-78", card.Protocol, new AppletMetadata { AID = "F0000000010001", DataStores = new byte[] { 1, 2 } }, false, null, false, null);
    }
}
