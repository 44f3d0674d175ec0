using Newtonsoft.Json;

namespace OBMETRO.SmartCard.Synchronisation.API
{
    /// <summary>
    /// Parameters passed in to CheckSyncStatus function.
    /// </summary>
    public class CheckSyncStatusParams
    {
        /// <summary>
        /// The Answer to Reset (ATR) of the inserted card.
        /// </summary>
        [JsonProperty("CardATR")]
        public string CardATR;

        /// <summary>
        /// Identifier for the card reader the card was inserted into.
        /// </summary>
        [JsonProperty("CardReaderID")]
        public string CardReaderID;

        /// <summary>
        /// Serial number of the card.
        /// </summary>
        [JsonProperty("CardSerialNo")]
        public string CardSerialNo;

        /// <summary>
        /// Unique identifier for the station. Allows service to log which station the data came from.
        /// </summary>
        [JsonProperty("StationID")]
        public string StationID;

        /// <summary>
        /// Optional checksum fields. They stay null unless the caller sets them.
        /// </summary>
        [JsonProperty("DS1CheckSumCommandRX")]
        public string DS1CheckSumCommandRX = null;

        [JsonProperty("DS2CheckSumCommandRX")]
        public string DS2CheckSumCommandRX = null;
    }

    /// <summary>
    /// Response to the CheckSyncStatus function.
    /// </summary>
    public class CheckSyncStatusResponse
    {
        /// <summary>
        /// True if service requires card synchronisation, false if card is up-to-date.
        /// </summary>
        [JsonProperty("SyncRequired")]
        public bool SyncRequired;

        /// <summary>
        /// Error message sent from the service if something failed.
        /// </summary>
        [JsonProperty("ErrorMessage")]
        public string ErrorMessage;
    }
}
