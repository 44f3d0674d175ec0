using System;
using System.Collections.Generic;
using OBMETRO.SmartCard.Communication.API;
using PCSC;

namespace OBMETRO.SmartCard.Communication
{
    /// <summary>
    /// The messages the communicator and its callers report.
    /// </summary>
    public static class CommunicatorMessages
    {
        public const string API_COMMANDS = "The card commands could not be processed.";
    }

    /// <summary>
    /// A card's ATR, its serial number as dash-separated hex pairs, and the protocol in use.
    /// </summary>
    public class ReceiveCardDataEventArgs : EventArgs
    {
        public ReceiveCardDataEventArgs(string readerName, byte[] atr, string serialNumber, SCardProtocol protocol)
        {
            ReaderName = readerName;
            Atr = atr;
            SerialNumber = serialNumber;
            Protocol = protocol;
        }

        public string ReaderName { get; }
        public byte[] Atr { get; }
        public string SerialNumber { get; }
        public SCardProtocol Protocol { get; }
    }

    /// <summary>
    /// The card's data with the statuses of the datastores read.
    /// </summary>
    public class ReceiveDatastoreStatusesEventArgs : ReceiveCardDataEventArgs
    {
        public ReceiveDatastoreStatusesEventArgs(string readerName, byte[] atr, string serialNumber, SCardProtocol protocol, List<DataStoreStatus> dataStoreStatuses)
            : base(readerName, atr, serialNumber, protocol)
        {
            DataStoreStatuses = dataStoreStatuses;
        }

        public List<DataStoreStatus> DataStoreStatuses { get; }
    }

    /// <summary>
    /// The commands sent to a card, with the card's answers filled in.
    /// </summary>
    public class CommandsProcessedEventArgs : EventArgs
    {
        public CommandsProcessedEventArgs(string readerName, List<SmartCardCommand> commands)
        {
            ReaderName = readerName;
            Commands = commands;
        }

        public string ReaderName { get; }
        public List<SmartCardCommand> Commands { get; }
    }

    /// <summary>
    /// A failure on a reader, with the exception behind it where there is one.
    /// </summary>
    public class ReportErrorEventArgs : EventArgs
    {
        public ReportErrorEventArgs(string readerName, string message)
            : this(readerName, message, null)
        {
        }

        public ReportErrorEventArgs(string readerName, string message, Exception exception)
        {
            ReaderName = readerName;
            Message = message;
            Exception = exception;
        }

        public string ReaderName { get; }
        public string Message { get; }
        public Exception Exception { get; }
    }

    /// <summary>
    /// How many of a reader's commands have been sent.
    /// </summary>
    public class ReportProgressEventArgs : EventArgs
    {
        public ReportProgressEventArgs(string readerName, int completed, int total)
        {
            ReaderName = readerName;
            Completed = completed;
            Total = total;
        }

        public string ReaderName { get; }
        public int Completed { get; }
        public int Total { get; }
    }
}
