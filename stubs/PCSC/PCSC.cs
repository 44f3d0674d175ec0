// Stand-in for pcsc-sharp (the PCSC namespace), which NuGet does not serve here, and for the
// card-reader device itself. Its readers and cards are virtual: a caller adds readers with
// VirtualDevice and inserts or removes VirtualCards; each card answers APDUs from its own state.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PCSC
{
    public enum SCardProtocol
    {
        Unset = 0,
        T0 = 1,
        T1 = 2,
        Any = T0 | T1
    }

    public enum SCRState
    {
        Unknown = 0,
        Absent = 2,
        Present = 4
    }

    public enum SCardError
    {
        Success,
        UnknownReader,
        NoSmartcard,
        RemovedCard,
        NotConnected
    }

    /// <summary>
    /// A reader's name and the state it changed to.
    /// </summary>
    public class CardStatusEventArgs : EventArgs
    {
        public CardStatusEventArgs(string readerName, SCRState state)
        {
            ReaderName = readerName;
            State = state;
        }

        public string ReaderName { get; }
        public SCRState State { get; }
    }

    /// <summary>
    /// The virtual readers of this machine and the cards in them.
    /// </summary>
    public static class VirtualDevice
    {
        private static readonly Dictionary<string, VirtualCard> readers = new Dictionary<string, VirtualCard>();

        internal static event EventHandler<CardStatusEventArgs> StateChanged;

        public static void AddReader(string readerName)
        {
            lock (readers)
            {
                readers[readerName] = null;
            }
        }

        public static void InsertCard(string readerName, VirtualCard card)
        {
            SetCard(readerName, card, SCRState.Present);
        }

        public static void RemoveCard(string readerName)
        {
            SetCard(readerName, null, SCRState.Absent);
        }

        internal static string[] Readers
        {
            get
            {
                lock (readers)
                {
                    return readers.Keys.ToArray();
                }
            }
        }

        internal static bool TryGetCard(string readerName, out VirtualCard card)
        {
            lock (readers)
            {
                return readers.TryGetValue(readerName, out card);
            }
        }

        private static void SetCard(string readerName, VirtualCard card, SCRState state)
        {
            lock (readers)
            {
                if (!readers.ContainsKey(readerName))
                {
                    throw new ArgumentException("Unknown reader " + readerName);
                }
                readers[readerName] = card;
            }
            StateChanged?.Invoke(null, new CardStatusEventArgs(readerName, state));
        }
    }

    /// <summary>
    /// A card with an ATR, a serial number and applets, each applet a list of datastores numbered
    /// from 1. It answers SELECT by AID, READ BINARY and UPDATE BINARY on the selected applet's
    /// datastore P1 at offset P2 (the datastore then ends after what was written), and GET DATA
    /// with its serial number.
    /// </summary>
    public class VirtualCard
    {
        private static readonly byte[] ok = { 0x90, 0x00 };
        private List<byte[]> selected;

        public VirtualCard(byte[] atr, byte[] serialNumber, SCardProtocol protocol)
        {
            Atr = atr;
            SerialNumber = serialNumber;
            Protocol = protocol;
        }

        public byte[] Atr { get; }
        public byte[] SerialNumber { get; }
        public SCardProtocol Protocol { get; }

        /// <summary>
        /// The applets by AID in upper-case hex, each with its datastores' bytes.
        /// </summary>
        public Dictionary<string, List<byte[]>> Applets { get; } = new Dictionary<string, List<byte[]>>();

        public byte[] Answer(byte[] apdu)
        {
            if (apdu.Length < 4)
            {
                return new byte[] { 0x67, 0x00 };
            }
            byte p1 = apdu[2], p2 = apdu[3];
            byte[] data = apdu.Length > 5 ? apdu.Skip(5).Take(apdu[4]).ToArray() : new byte[0];
            int le = apdu.Length == 5 ? apdu[4] : apdu.Length > 5 + data.Length ? apdu[5 + data.Length] : 0;
            switch (apdu[1])
            {
                case 0xA4:
                    string aid = BitConverter.ToString(data).Replace("-", "");
                    if (p1 != 0x04 || !Applets.ContainsKey(aid))
                    {
                        return new byte[] { 0x6A, 0x82 };
                    }
                    selected = Applets[aid];
                    return ok;
                case 0xB0:
                case 0xD6:
                    if (selected == null)
                    {
                        return new byte[] { 0x69, 0x85 };
                    }
                    if (p1 < 1 || p1 > selected.Count)
                    {
                        return new byte[] { 0x6A, 0x82 };
                    }
                    byte[] store = selected[p1 - 1];
                    if (apdu[1] == 0xD6)
                    {
                        selected[p1 - 1] = store.Take(p2).Concat(new byte[Math.Max(0, p2 - store.Length)]).Concat(data).ToArray();
                        return ok;
                    }
                    if (p2 > store.Length)
                    {
                        return new byte[] { 0x6B, 0x00 };
                    }
                    return store.Skip(p2).Take(le == 0 ? store.Length : le).Concat(ok).ToArray();
                case 0xCA:
                    return SerialNumber.Concat(ok).ToArray();
                default:
                    return new byte[] { 0x6D, 0x00 };
            }
        }
    }

    /// <summary>
    /// A session with the reader service.
    /// </summary>
    public class SCardContext
    {
        public bool IsValid { get; private set; }

        public void Establish()
        {
            IsValid = true;
        }

        public void Release()
        {
            IsValid = false;
        }

        public string[] GetReaders()
        {
            return VirtualDevice.Readers;
        }
    }

    /// <summary>
    /// A connection to the card in one reader.
    /// </summary>
    public class SCardReader
    {
        private readonly SCardContext context;
        private VirtualCard card;
        private string readerName;

        public SCardReader(SCardContext context)
        {
            this.context = context;
        }

        public byte[] Atr => card?.Atr;

        public SCardProtocol ActiveProtocol => card == null ? SCardProtocol.Unset : card.Protocol;

        public SCardError Connect(string name, SCardProtocol preferredProtocol)
        {
            if (!context.IsValid || !VirtualDevice.TryGetCard(name, out VirtualCard inserted))
            {
                return SCardError.UnknownReader;
            }
            if (inserted == null || (inserted.Protocol & preferredProtocol) == 0)
            {
                return SCardError.NoSmartcard;
            }
            readerName = name;
            card = inserted;
            return SCardError.Success;
        }

        public SCardError Transmit(byte[] sendBuffer, out byte[] receiveBuffer)
        {
            receiveBuffer = null;
            if (card == null)
            {
                return SCardError.NotConnected;
            }
            if (!VirtualDevice.TryGetCard(readerName, out VirtualCard current) || current != card)
            {
                return SCardError.RemovedCard;
            }
            receiveBuffer = card.Answer(sendBuffer);
            return SCardError.Success;
        }

        public void Disconnect()
        {
            card = null;
        }
    }

    /// <summary>
    /// Watches readers and raises CardInserted and CardRemoved for them.
    /// </summary>
    public class SCardMonitor
    {
        private string[] watched = new string[0];

        public event EventHandler<CardStatusEventArgs> CardInserted;
        public event EventHandler<CardStatusEventArgs> CardRemoved;

        public void Start(string[] readerNames)
        {
            watched = readerNames;
            VirtualDevice.StateChanged += OnStateChanged;
        }

        public void Cancel()
        {
            VirtualDevice.StateChanged -= OnStateChanged;
        }

        private void OnStateChanged(object sender, CardStatusEventArgs e)
        {
            if (watched.Contains(e.ReaderName))
            {
                (e.State == SCRState.Present ? CardInserted : CardRemoved)?.Invoke(this, e);
            }
        }
    }
}
