using System.Collections.Generic;
using OBMETRO.SmartCard.Communication.API;
using Newtonsoft.Json;

namespace OBMETRO.SmartCard.Synchronisation.API
{
    /// <summary>
    /// Input to ProcessCommandListResponse. Each completed command must have a non-null APDU, and
    /// ReturnCommandHex holds the card's reply as hex pairs.
    /// </summary>
    public class BRARIVELProcessCommandListResponseParameters
    {
        /// <summary>
        /// Identifier for the card reader the card was inserted into.
        /// </summary>
        [JsonProperty("CardReaderID")]
        public string CardReaderID;

        /// <summary>
        /// Collection of commands for processing
        /// </summary>
        [JsonProperty("CompletedCommandList")]
        public List<SmartCardCommand> CompletedCommandList;

        /// <summary>
        /// Unique identifier for the station. Allows service to log which station the data came from.
        /// </summary>
        [JsonProperty("StationID")]
        public string StationID;

        /// <summary>
        /// Serial number as hex pairs, optionally separated by dashes
        /// </summary>
        [JsonProperty("SerialNumber")]
        public string SerialNumber;
    }
}
