/*
 * Branding reply, read from the "GetBrandingResult" JSON member as a string array.
 */
using Newtonsoft.Json;
using OBMETRO.SmartCard.Communication.API;

namespace OBMETRO.SmartCard.Synchronisation.API
{
    public class BRARIVELGetBrandingResponse
    {

        [JsonProperty("GetBrandingResult")]
        public string[] GetBrandingResult;

    }
}
