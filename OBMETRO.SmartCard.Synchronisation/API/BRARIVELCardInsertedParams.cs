using Newtonsoft.Json;

namespace OBMETRO.SmartCard.Synchronisation.API
{
    /// <summary>
    /// The parameters required to start card synchronisation with the Service.
    /// </summary>
    public class BRARIVELCardInsertedParams
    {
        /// <summary>
        /// The ATR of the inserted card. Required.
        /// </summary>
        [JsonProperty("CardATR")]
        public string CardATR;

        /// <summary>
        /// Identifier for the card reader that the card was inserted into. This identifier must
        /// be unique, and must always remain the same for a physical device.
        /// </summary>
        [JsonProperty("CardReaderID")]
        public string CardReaderID;

        /// <summary>
        /// SerialNumber is passed if the product has a separate serial number on the card.
        /// (Not Required)
        /// </summary>
        [JsonProperty("CardSerialNo")]
        public string CardSerialNo;

        /// <summary>
        /// Unique identifier for the station. Allows service to log which station the data came from.
        /// (Required)
        /// </summary>
        [JsonProperty("StationID")]
        public string StationID;
    }
}
