using OBMETRO.SmartCard.Communication.API;
using OBMETRO.SmartCard.Interfaces;

namespace OBMETRO.SmartCard.Metadata.BRARIVEL
{
    /// <summary>
    /// The BRARIVEL card's applets and its sync service's operations.
    /// </summary>
    public class BRARIVELMetadata : IMetadata
    {
        public string CheckSyncStatusURL => "CheckSyncStatus";
        public string CardInsertedURL => "CardInserted";
        public string ProcessCommandListResponseURL => "ProcessCommandListResponse";

        /// <summary>
        /// The primary applet, with the two datastores the sync service checks.
        /// </summary>
        public AppletMetadata PrimaryAppletMetadata => new AppletMetadata { AID = "F0425241010001", DataStores = new byte[] { 1, 2 } };

        public AppletMetadata SkillSightAppletMetadata => new AppletMetadata { AID = "F0425241010002", DataStores = new byte[] { 1 } };

        public AppletMetadata ThirdPartyAppletMetadata => new AppletMetadata { AID = "F0425241010003", DataStores = new byte[] { 1 } };
    }
}
