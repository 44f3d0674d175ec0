using System;
using System.Collections.Generic;

namespace OBMETRO.SmartCard.Communication.API
{
    /// <summary>
    /// What reading an applet needs: its AID as hex pairs and the numbers of its datastores.
    /// </summary>
    public class AppletMetadata
    {
        public string AID { get; set; }
        public byte[] DataStores { get; set; }
    }

    /// <summary>
    /// One datastore's status: the card's whole answer to reading it, as hex pairs.
    /// </summary>
    public class DataStoreStatus
    {
        public string AID { get; set; }
        public byte DataStore { get; set; }
        public string StatusRX { get; set; }
    }

    /// <summary>
    /// The data read from a card's applets: each applet's datastores by its AID.
    /// </summary>
    public class ReceiveAppletDataEventArgs : EventArgs
    {
        public ReceiveAppletDataEventArgs(string readerName, Dictionary<string, List<byte[]>> appletData)
        {
            ReaderName = readerName;
            AppletData = appletData;
        }

        public string ReaderName { get; }
        public Dictionary<string, List<byte[]>> AppletData { get; }
    }
}
