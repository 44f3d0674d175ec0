using System.Collections.Generic;
using OBMETRO.SmartCard.Communication.API;
using OBMETRO.SmartCard.Synchronisation.API;

namespace OBMETRO.SmartCard.Synchronisation.Interfaces
{
    /// <summary>
    /// The card synchronisation operations that the service drives.
    /// </summary>
    internal interface ISmartCardSyncer
    {
        /// <summary>
        /// Sends commands to the smartcard.
        /// </summary>
        /// <param name="readerName">Reader to connect</param>
        /// <param name="serialNumber">Card serial number</param>
        /// <param name="atr">Card ATR</param>
        /// <param name="commands">APDU commands to send</param>
        /// <returns>Returns TRUE if the commands were sent to the card and further commands should be requested</returns>
        bool SendCommandsToCard(string readerName, string serialNumber, byte[] atr, List<SmartCardCommand> commands);
        /// <summary>
        /// Check if synchronisation is required for the card
        /// </summary>
        /// <param name="mParams">Parameters passed in to the service containing IDs and security data</param>
        /// <returns>Response stating whether synchronisation is required</returns>
        CheckSyncStatusResponse CheckSyncStatus(CheckSyncStatusParams mParams, PCSC.SCardProtocol protocol);
        /// <summary>
        /// Get commands to download to the card during synchronisation
        /// </summary>
        /// <param name="mParams">Parameters passed in to the service containing IDs and security data</param>
        /// <returns>List of commands to download to the card during synchronisation</returns>
        List<SmartCardCommand> CardInserted(BRARIVELCardInsertedParams mParams, PCSC.SCardProtocol protocol);
        /// <summary>
        /// Posts the results of commands already sent to the card and returns the next commands to
        /// send. An empty list means the service sent none.
        /// </summary>
        List<SmartCardCommand> ProcessCommandListResponse(BRARIVELProcessCommandListResponseParameters mParams);
    }
}
