/*
 * Hex-decodes a card's ATR to decide whether this syncer claims it, then drives a sync
 * conversation with the service. CardInserted first asks SmartCardSyncer whether a sync is needed
 * and returns the first command list, and CommandsProcessed takes each completed list and returns
 * the next one. Both build a fresh SmartCardSyncer from the stored service URL, reader ID and
 * station ID. Both also map the returned commands onto a SyncResponse whose ContinueSync turns
 * false on an EndConversation, ProductionJobOK or Message_Error command.
 */
using System;
using OBMETRO.SmartCard.SignalR.Hub.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Text;
using OBMETRO.SmartCard.Communication;
using OBMETRO.SmartCard.Communication.API;
using OBMETRO.SmartCard.Metadata.BRARIVEL;
using OBMETRO.SmartCard.Synchronisation;
using PCSC;
using OBMETRO.SmartCard.Synchronisation.API;
using OBMETRO.SmartCard.Utils.API;

namespace OBMETRO.SmartCard.SignalR.Hub.Metadata.BRARIVEL.Sync
{
	/// <summary>
	/// Claims a card for syncing when its ATR text contains "BRARIVEL", then relays command lists
	/// between the card and the sync service until one side ends the conversation.
	/// </summary>
	public class BRARIVELSmartCardSyncer : ISmartCardSyncHost
	{
		protected string _serviceURL;
		protected Guid _stationID;
		protected Guid _readerID;

		public BRARIVELSmartCardSyncer(string serviceURL, Guid stationID, Guid readerID)
		{
			_serviceURL = serviceURL;
			_readerID = readerID;
			_stationID = stationID;
		}

		//ISmartCardSyncHost implementations

		public virtual bool CanSyncCard(string atr)
		{
			//return true if the ATR is a BRARIVEL ATR
			StringBuilder atrText = new StringBuilder();

			// Reads the ATR as hex pairs and turns each byte into one char, so "4142" decodes to
			// "AB". An odd-length string makes Substring throw on the last pair, and a non-hex
			// pair makes Convert throw.
			for (int i = 0; i < atr.Length; i += 2)
			{
				string s = atr.Substring(i, 2);

				atrText.Append(Convert.ToChar(Convert.ToUInt32(s, 16)));
			}

			// The match is case-sensitive and can sit anywhere in the decoded text.
			if (atrText.ToString().Contains("BRARIVEL"))
			{
				//it is a BRARIVEL card
				return true;
			}
			else
			{
				return false;
			}
		}

		public virtual async Task<ISyncResponse> CardInserted(string serialNumber, string atr, string protocol, string ds1DatastoreStatusRX, string ds2DatastoreStatusRX)
		{
			var response = new SyncResponse();
			response.ContinueSync = true;

			var syncer = new SmartCardSyncer(new SmartCardCommunicator(), new BRARIVELMetadata(), new ServiceConnection() { Url = _serviceURL });
			// The two datastore status replies are sent so the service can judge whether the card
			// needs syncing; the check always uses the T1 protocol.
			var checkStatusResponse = syncer.CheckSyncStatus(new CheckSyncStatusParams()
			{
				CardATR = atr,
				CardSerialNo = serialNumber,
				CardReaderID = _readerID.ToString(),
				StationID = _stationID.ToString(),
				DS1CheckSumCommandRX = ds1DatastoreStatusRX,
				DS2CheckSumCommandRX = ds2DatastoreStatusRX
			}, SCardProtocol.T1);

			var commandList = new List<SmartCardCommand>();
			if (checkStatusResponse.SyncRequired)
			{
				// Card-inserted commands are fetched only when a sync is required. Otherwise a
				// lone EndConversation command is made up, so the caller stops without another
				// round trip.
				commandList = syncer.CardInserted(new BRARIVELCardInsertedParams()
				{
					CardATR = atr,
					CardSerialNo = serialNumber,
					CardReaderID = _readerID.ToString(),
					StationID = _stationID.ToString()
				}, SCardProtocol.T1);
			}
			else
			{
				commandList.Add(new SmartCardCommand()
				{
					CommandType = "EndConversation"
				});
			}

			// Exactly one EndConversation stops the sync; two or more leave ContinueSync true.
			if (commandList.Where(c => c.CommandType == "EndConversation").Count() == 1)
			{
				//signals we are ready to end conversation. 
				response.ContinueSync = false;
			}

			// Only the first Message_Error supplies ErrorMessage, and it forces ContinueSync false
			// whatever the check above decided.
			var errorCommand = commandList.Where(c => c.CommandType == "Message_Error").FirstOrDefault();
			if (errorCommand != null)
			{
				response.ContinueSync = false;
				response.ErrorMessage = errorCommand.Message;
			}

			response.Commands = commandList;
			return response;
		}

		public virtual ISyncResponse CommandsProcessed(string serialNumber, string atr, List<SmartCardCommand> completedCommandList)
		{
			var response = new SyncResponse();
			response.ContinueSync = true;
			// A new SmartCardSyncer is built on every call, so continuity between calls rests on
			// the serial number, reader ID and station ID sent with each request.
			var syncer = new SmartCardSyncer(new SmartCardCommunicator(), new BRARIVELMetadata(), new ServiceConnection() { Url = _serviceURL });
			var retCommandList = syncer.ProcessCommandListResponse(new BRARIVELProcessCommandListResponseParameters()
            {
                CardReaderID = _readerID.ToString(),
                StationID = _stationID.ToString(),
                CompletedCommandList = completedCommandList,
                SerialNumber = serialNumber
            });

            if (retCommandList.Where(c => c.CommandType == "EndConversation").Count() == 1)
			{
				//signals we are ready to end conversation. 
				response.ContinueSync = false;
			}

            // A single ProductionJobOK ends the conversation the same way EndConversation does;
            // duplicates of either leave it running.
            if (retCommandList.Where(c => c.CommandType == "ProductionJobOK").Count() == 1)
            {
                //signals we are ready to end conversation. 
                response.ContinueSync = false;
            }

            var errorCommand = retCommandList.Where(c => c.CommandType == "Message_Error").FirstOrDefault();
			if (errorCommand != null)
			{
				response.ContinueSync = false;
				response.ErrorMessage = errorCommand.Message;
			}

            response.Commands = retCommandList;

            return response;
		}
	}

	/// <summary>
	/// Result handed back to the hub: Commands holds the list from the syncer, and ErrorMessage
	/// stays null unless a Message_Error arrived.
	/// </summary>
	public class SyncResponse : ISyncResponse
	{
		public List<SmartCardCommand> Commands { get; set; }
		public bool ContinueSync { get; set; }
		public string ErrorMessage { get; set; }
	}
}
