using System.Collections.Generic;
using System.Threading.Tasks;
using OBMETRO.SmartCard.Communication.API;

namespace OBMETRO.SmartCard.SignalR.Hub.Interfaces
{
    /// <summary>
    /// What a hub needs to read a card product: its applets and whether an ATR is one of its cards.
    /// </summary>
    public interface ISmartCardReadMetadata
    {
        AppletMetadata PrimaryAppletMetadata { get; }
        AppletMetadata SkillsightAppletMetadata { get; }
        AppletMetadata ThirdPartyAppletMetadata { get; }
        bool CanReadCard(string atr);
    }

    /// <summary>
    /// A hub plug-in that syncs a card product's cards with its service.
    /// </summary>
    public interface ISmartCardSyncHost
    {
        bool CanSyncCard(string atr);
        Task<ISyncResponse> CardInserted(string serialNumber, string atr, string protocol, string ds1DatastoreStatusRX, string ds2DatastoreStatusRX);
        ISyncResponse CommandsProcessed(string serialNumber, string atr, List<SmartCardCommand> completedCommandList);
    }

    /// <summary>
    /// The commands to send to the card next, and whether the sync goes on.
    /// </summary>
    public interface ISyncResponse
    {
        List<SmartCardCommand> Commands { get; set; }
        bool ContinueSync { get; set; }
        string ErrorMessage { get; set; }
    }
}
