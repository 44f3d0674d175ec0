/*
 * Works with PC/SC card readers through one shared context, which only Start creates, so Start
 * must run before any other call. Each card operation goes through UseCard, which connects a fresh
 * reader, runs the work, disconnects, and turns any exception into a ReportError call. The work
 * builds APDUs and sends them with Send, which returns the raw answer, or with Transmit, which
 * returns the data only and throws unless the card answers 90 00. Results go out through the
 * caller's delegates. Monitoring is optional and forwards insert and remove events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OBMETRO.SmartCard.Communication.API;
using PCSC;

namespace OBMETRO.SmartCard.Communication
{
    /// <summary>
    /// Talks to the PC's card readers: lists them, watches them for cards, reads cards and sends
    /// them APDUs. Every result and failure goes out through the delegates the caller sets; a
    /// failure on a reader is reported through ReportError, never thrown.
    /// </summary>
    public class SmartCardCommunicator
    {
        /// <summary>
        /// The status word 90 00, which Transmit requires and which SendAPDUs accepts when a
        /// command lists no success values.
        /// </summary>
        private static readonly byte[] success = { 0x90, 0x00 };
        private SCardContext context;
        private SCardMonitor monitor;

        public EventHandler CommunicatorReady { get; set; }
        public EventHandler<CardStatusEventArgs> CardInserted { get; set; }
        public EventHandler<CardStatusEventArgs> CardRemoved { get; set; }
        public EventHandler<ReportProgressEventArgs> ReportProgress { get; set; }
        public EventHandler<ReportErrorEventArgs> ReportError { get; set; }
        public EventHandler<ReceiveCardDataEventArgs> ReceiveCardData { get; set; }
        public EventHandler<ReceiveAppletDataEventArgs> ReceiveAppletData { get; set; }
        public EventHandler<ReceiveDatastoreStatusesEventArgs> ReceiveDataStoreStatuses { get; set; }
        public EventHandler<CommandsProcessedEventArgs> CommandsProcessed { get; set; }

        public bool IsMonitoring { get; private set; }

        /// <summary>
        /// Makes the reader context and raises CommunicatorReady; monitoring starts at once only
        /// when asked.
        /// </summary>
        public void Start(bool startMonitoring)
        {
            context = new SCardContext();
            context.Establish();
            if (startMonitoring)
            {
                StartMonitoring();
            }
            CommunicatorReady?.Invoke(this, EventArgs.Empty);
        }

        public string[] ListCardReaders()
        {
            return context.GetReaders();
        }

        public void StartMonitoring()
        {
            monitor = new SCardMonitor();
            // The caller's delegate is read when the event fires, so handlers set after monitoring
            // starts still get events, with this communicator as sender.
            monitor.CardInserted += (sender, args) => CardInserted?.Invoke(this, args);
            monitor.CardRemoved += (sender, args) => CardRemoved?.Invoke(this, args);
            // Only readers present now are watched; a reader attached later is not.
            monitor.Start(ListCardReaders());
            IsMonitoring = true;
        }

        public void StopMonitoring()
        {
            // The null check means nothing happens to the monitor when monitoring never started.
            monitor?.Cancel();
            monitor = null;
            IsMonitoring = false;
        }

        /// <summary>
        /// Raises ReceiveCardData with the card's ATR, its serial number from GET DATA and the
        /// protocol.
        /// </summary>
        public void ReadCardData(string readerName)
        {
            UseCard(readerName, reader =>
            {
                // GET DATA (00 CA 00 00, Le 00). Transmit strips the status word, so serial holds
                // only data, and a failing status throws into UseCard's catch.
                byte[] serial = Transmit(reader, new byte[] { 0x00, 0xCA, 0x00, 0x00, 0x00 });
                // BitConverter.ToString joins the bytes with dashes, so 12 AB becomes "12-AB".
                ReceiveCardData?.Invoke(this, new ReceiveCardDataEventArgs(readerName, reader.Atr, BitConverter.ToString(serial), reader.ActiveProtocol));
            });
        }

        /// <summary>
        /// Selects each applet given and reads its datastores' statuses, then raises
        /// ReceiveDataStoreStatuses with them.
        /// </summary>
        public void ReadDatastoreStatuses(string readerName, byte[] atr, string serialNumber, SCardProtocol protocol, AppletMetadata primaryApplet,
            bool hasSecondApplet, AppletMetadata secondApplet, bool hasThirdApplet, AppletMetadata thirdApplet)
        {
            UseCard(readerName, reader =>
            {
                var statuses = new List<DataStoreStatus>();
                foreach (AppletMetadata applet in Applets(primaryApplet, hasSecondApplet, secondApplet, hasThirdApplet, thirdApplet))
                {
                    // Each applet is selected before its datastores, so the reads go to it.
                    Select(reader, applet);
                    foreach (byte dataStore in applet.DataStores)
                    {
                        // Send is used rather than Transmit, so a refused read does not throw and
                        // its status word is recorded; answer 6A 82 gives StatusRX "6A82".
                        byte[] answer = Send(reader, ReadBinary(dataStore));
                        statuses.Add(new DataStoreStatus { AID = applet.AID, DataStore = dataStore, StatusRX = BitConverter.ToString(answer).Replace("-", "") });
                    }
                }
                ReceiveDataStoreStatuses?.Invoke(this, new ReceiveDatastoreStatusesEventArgs(readerName, atr, serialNumber, protocol, statuses));
            });
        }

        /// <summary>
        /// Reads the data of every datastore of the applets given, then raises ReceiveAppletData.
        /// </summary>
        public void ReadAppletData(string readerName, AppletMetadata primaryApplet, bool hasSecondApplet, AppletMetadata secondApplet, bool hasThirdApplet, AppletMetadata thirdApplet)
        {
            UseCard(readerName, reader =>
            {
                var appletData = new Dictionary<string, List<byte[]>>();
                foreach (AppletMetadata applet in Applets(primaryApplet, hasSecondApplet, secondApplet, hasThirdApplet, thirdApplet))
                {
                    Select(reader, applet);
                    // Transmit is used here, so one refused read throws and ReceiveAppletData is
                    // not raised for any applet. An AID given twice keeps only its last list.
                    appletData[applet.AID] = applet.DataStores.Select(dataStore => Transmit(reader, ReadBinary(dataStore))).ToList();
                }
                ReceiveAppletData?.Invoke(this, new ReceiveAppletDataEventArgs(readerName, appletData));
            });
        }

        /// <summary>
        /// Sends each CardAccess command's APDU and fills in the card's answer. A status word
        /// outside the command's PositiveReturnValues (or 90 00 where it has none) is reported and
        /// stops the commands after it; CommandsProcessed is raised with all the commands.
        /// </summary>
        public void SendAPDUs(string readerName, string serialNumber, byte[] atr, List<SmartCardCommand> commands)
        {
            UseCard(readerName, reader =>
            {
                int completed = 0;
                foreach (SmartCardCommand command in commands)
                {
                    // Commands of other types are not sent but still count towards progress.
                    if (command.CommandType == "CardAccess")
                    {
                        byte[] apdu = BuildApdu(command.APDU);
                        byte[] answer = Send(reader, apdu);
                        command.ReturnCommandHex = BitConverter.ToString(answer).Replace("-", "");
                        command.ReturnCommandEncoded = Convert.ToBase64String(answer);
                        byte[][] positive = command.APDU.PositiveReturnValues == null || command.APDU.PositiveReturnValues.Length == 0
                            ? new[] { success } : command.APDU.PositiveReturnValues;
                        // Compares the answer's last two bytes with each accepted status word.
                        if (!positive.Any(value => answer.Skip(answer.Length - 2).SequenceEqual(value)))
                        {
                            ReportError?.Invoke(this, new ReportErrorEventArgs(readerName, "The card answered " + command.ReturnCommandHex.Substring(command.ReturnCommandHex.Length - 4) + " to " + BitConverter.ToString(apdu)));
                            // Stops here. The failing command gets no progress report, later
                            // commands keep no answer, and CommandsProcessed below still runs.
                            break;
                        }
                    }
                    // The pre-increment reports 1 of N for the first command, so three commands
                    // report 1/3, 2/3 and 3/3.
                    ReportProgress?.Invoke(this, new ReportProgressEventArgs(readerName, ++completed, commands.Count));
                }
                CommandsProcessed?.Invoke(this, new CommandsProcessedEventArgs(readerName, commands));
            });
        }

        /// <summary>
        /// Yields the primary applet, then the second and third only when their flags are set, in
        /// that order.
        /// </summary>
        private static IEnumerable<AppletMetadata> Applets(AppletMetadata primaryApplet, bool hasSecondApplet, AppletMetadata secondApplet, bool hasThirdApplet, AppletMetadata thirdApplet)
        {
            yield return primaryApplet;
            if (hasSecondApplet)
            {
                yield return secondApplet;
            }
            if (hasThirdApplet)
            {
                yield return thirdApplet;
            }
        }

        private static byte[] BuildApdu(ApduCommandData apdu)
        {
            var stream = new MemoryStream();
            stream.Write(new[] { apdu.Class, apdu.Instruction, apdu.Parameter1, apdu.Parameter2 }, 0, 4);
            // A LengthIn of zero leaves out Lc and the data; Le is appended either way. For
            // example, 00 A4 04 00 with LengthIn 2, data AA BB and LengthExpected 0 gives 00 A4 04
            // 00 02 AA BB 00.
            if (apdu.LengthIn != 0)
            {
                stream.WriteByte(apdu.LengthIn);
                stream.Write(apdu.TXData, 0, apdu.TXData.Length);
            }
            stream.WriteByte(apdu.LengthExpected);
            return stream.ToArray();
        }

        private static byte[] ReadBinary(byte dataStore)
        {
            // READ BINARY with the datastore number as P1, offset 0 and Le 00; datastore 2 gives
            // 00 B0 02 00 00.
            return new byte[] { 0x00, 0xB0, dataStore, 0x00, 0x00 };
        }

        private static void Select(SCardReader reader, AppletMetadata applet)
        {
            // Turns the AID's hex pairs into bytes; 14 characters give 7 bytes.
            byte[] aid = Enumerable.Range(0, applet.AID.Length / 2).Select(i => Convert.ToByte(applet.AID.Substring(i * 2, 2), 16)).ToArray();
            // SELECT by name (P1 04), with Lc set to the AID's length and no Le. Transmit throws
            // if the card does not answer 90 00.
            Transmit(reader, new byte[] { 0x00, 0xA4, 0x04, 0x00, (byte)aid.Length }.Concat(aid).ToArray());
        }

        /// <summary>
        /// Sends an APDU and gives the data of an answer that ends in 90 00; any other answer
        /// throws.
        /// </summary>
        private static byte[] Transmit(SCardReader reader, byte[] apdu)
        {
            byte[] answer = Send(reader, apdu);
            if (!answer.Skip(answer.Length - 2).SequenceEqual(success))
            {
                throw new InvalidOperationException("The card answered " + BitConverter.ToString(answer, answer.Length - 2) + " to " + BitConverter.ToString(apdu));
            }
            // Drops the status word, so answer 01 02 90 00 returns 01 02.
            return answer.Take(answer.Length - 2).ToArray();
        }

        private static byte[] Send(SCardReader reader, byte[] apdu)
        {
            // Throws only when the reader transfer itself fails; any status word the card sends
            // comes back in the answer.
            SCardError error = reader.Transmit(apdu, out byte[] answer);
            if (error != SCardError.Success)
            {
                throw new InvalidOperationException("Transmit failed: " + error);
            }
            return answer;
        }

        /// <summary>
        /// Connects to the card in the reader for the work, and reports any failure.
        /// </summary>
        private void UseCard(string readerName, Action<SCardReader> work)
        {
            // A new reader on the shared context for each operation.
            var reader = new SCardReader(context);
            try
            {
                // SCardProtocol.Any lets the reader negotiate the card's protocol, which later
                // shows in ActiveProtocol.
                SCardError error = reader.Connect(readerName, SCardProtocol.Any);
                if (error != SCardError.Success)
                {
                    ReportError?.Invoke(this, new ReportErrorEventArgs(readerName, "Could not connect to the card: " + error));
                    // Returning here still runs the finally block, so Disconnect is called after a
                    // failed connect too.
                    return;
                }
                work(reader);
            }
            catch (Exception ex)
            {
                // Catches exceptions from the work, including those from handlers it invokes, and
                // reports them instead of throwing.
                ReportError?.Invoke(this, new ReportErrorEventArgs(readerName, ex.Message, ex));
            }
            finally
            {
                reader.Disconnect();
            }
        }
    }
}
