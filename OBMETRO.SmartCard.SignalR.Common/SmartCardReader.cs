/*
 * A plain settable data holder for a reader's identity, host, card serial number, ATR and
 * protocol.
 */
using System;

namespace OBMETRO.SmartCard.SignalR.Common
{
    public class SmartCardReader
    {
        /// <summary>
        /// Leaves ReaderID as Guid.Empty and every string and the byte array null.
        /// </summary>
        public SmartCardReader()
        {

        }

        public SmartCardReader(Guid readerID, string readerDescription, string host)
        {
            this.ReaderID = readerID;
            this.ReaderDescription = readerDescription;
            this.Host = host;
        }

        public Guid ReaderID { get; set; }
        public string ReaderDescription { get; set; }
        public string Host { get; set; } 
        public string CardSerialNumber { get; set; } 
        public string CardATR { get; set; } 
        /// <summary>
        /// Nothing here keeps this array in step with the CardATR string.
        /// </summary>
        public byte[] ATR { get; set; }
        public string Protocol { get; set; }
    }
}
