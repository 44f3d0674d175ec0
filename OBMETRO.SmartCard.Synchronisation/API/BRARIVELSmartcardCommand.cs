/*
 * Defines the wire form of one smart card command exchanged with the service, and the enum of
 * command kinds. SmartCardSyncer converts between this wrapper and SmartCardCommand: APDU header
 * fields travel as base64 strings holding one byte each, data fields as base64 byte strings, and
 * CommandType as an enum member's name.
 */
using Newtonsoft.Json;

namespace OBMETRO.SmartCard.Synchronisation.API
{
    public class BRARIVELSmartcardCommandWrapper
    {
        [JsonProperty("Class")]
        public string Class;

        [JsonProperty("CommandType")]
        public string CommandType = null;

        [JsonProperty("Done")]
        public bool Done;

        [JsonProperty("HaltOnError")]
        public bool HaltOnError = false;

        [JsonProperty("Instruction")]
        public string Instruction;

        [JsonProperty("LeaveCardOpen")]
        public bool LeaveCardOpen;

        /// <summary>
        /// Base64; when the APDU is assembled, every decoded byte of this field is appended, not
        /// just the first.
        /// </summary>
        [JsonProperty("LengthExpected")]
        public string LengthExpected;

        [JsonProperty("LengthIn")]
        public string LengthIn;

        [JsonProperty("Message")]
        public string Message;

        [JsonProperty("NumReturnBytes")]
        public int NumReturnBytes;

        [JsonProperty("Parameter1")]
        public string Parameter1;

        [JsonProperty("Parameter2")]
        public string Parameter2;

        [JsonProperty("PositiveReturnValues")]
        public string[] PositiveReturnValues;

        [JsonProperty("RXData")]
        public string RXData;

        [JsonProperty("RewindPoint")]
        public bool RewindPoint = false;

        [JsonProperty("SerialNumber")]
        public string SerialNumber = null;

        [JsonProperty("TXData")]
        public string TXData;

        [JsonProperty("TransactionID")]
        public string TransactionID;
    }

    /// <summary>
    /// Members are matched against the wrapper's CommandType string through ToString, so renaming a
    /// member changes which wire value it matches.
    /// </summary>
    public enum CommandType
    {
        None,
        CardAccess,
        Message_Error,
        AbortProcessing,
        EndConversation,
        Message_Info, 
        Command_LaunchURL,
        General,   
        ProductionJobOK,
        Get_Skin,
        Authentication
    }
}
