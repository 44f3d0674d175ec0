/*
 * Heartbeat reply that lists node URLs and flags whether the service is up.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace OBMETRO.SmartCard.Synchronisation.API
{
    public class BRARIVELDoHeartbeatResponse
    {
        [JsonProperty("NodeURLs")]
        public List<string> NodeURLs;

        [JsonProperty("ServiceIsUp")]
        public bool ServiceIsUp;
    }
}
