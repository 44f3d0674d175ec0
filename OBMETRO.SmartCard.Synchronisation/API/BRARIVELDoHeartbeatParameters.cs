/*
 * Holds the station and reader identifiers, their descriptions and free-form user data, serialized
 * under the shown JSON names as a heartbeat request.
 */
using Newtonsoft.Json;

namespace OBMETRO.SmartCard.Synchronisation.API
{
    public class BRARIVELDoHeartbeatParameters
    {
        [JsonProperty("StationID")]
        public string StationID;

        [JsonProperty("ServiceDescription")]
        public string ServiceDescription;

        [JsonProperty("ReaderID")]
        public string ReaderID;

        [JsonProperty("ReaderDescription")]
        public string ReaderDescription;

        [JsonProperty("UserData")]
        public string UserData;
    }
}
