namespace OBMETRO.SmartCard.Communication.API
{
    /// <summary>
    /// One command for a card, with its APDU and, once sent, the card's answer.
    /// </summary>
    public class SmartCardCommand
    {
        public string CommandID { get; set; }
        public string CommandType { get; set; }
        public string CommandEncoded { get; set; }
        public string CommandHex { get; set; }
        public string Message { get; set; }
        public string TransactionID { get; set; }
        public ApduCommandData APDU { get; set; }

        /// <summary>
        /// The card's answer, data and status word, as hex pairs without separators.
        /// </summary>
        public string ReturnCommandHex { get; set; }

        /// <summary>
        /// The card's answer in base64.
        /// </summary>
        public string ReturnCommandEncoded { get; set; }
    }

    /// <summary>
    /// The fields of an APDU, and the status words that count as success.
    /// </summary>
    public class ApduCommandData
    {
        public byte Class { get; set; }
        public byte Instruction { get; set; }
        public byte Parameter1 { get; set; }
        public byte Parameter2 { get; set; }
        public byte LengthIn { get; set; }
        public byte LengthExpected { get; set; }
        public int NumReturnBytes { get; set; }
        public byte[] TXData { get; set; }
        public byte[] RXData { get; set; }
        public byte[][] PositiveReturnValues { get; set; }
    }
}
