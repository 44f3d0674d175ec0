/*
 * Branding request body with an optional last-updated timestamp.
 */
using Newtonsoft.Json;
using System;

namespace OBMETRO.SmartCard.Synchronisation.API
{
    public class BRARIVELGetBrandingParams
    {
        [JsonProperty("lastUpdated")]
        public DateTime? lastUpdated;
    }
}
