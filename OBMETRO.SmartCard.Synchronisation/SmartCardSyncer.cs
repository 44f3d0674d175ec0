/*
 * Runs the client side of a card synchronisation conversation with a remote service.
 * CheckSyncStatus and CardInserted rewrite the card ATR for the negotiated protocol and post the
 * parameters as JSON. CardInserted and ProcessCommandListResponse turn the service's command
 * wrappers into SmartCardCommand objects with assembled APDU bytes. SendCommandsToCard scans a
 * batch for terminating, error and launch-URL commands and passes it to the communicator only
 * while the conversation should continue. The completed commands are then converted back to wire
 * form and posted, which yields the next batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OBMETRO.SmartCard.Communication;
using OBMETRO.SmartCard.Communication.API;
using OBMETRO.SmartCard.Interfaces;
using OBMETRO.SmartCard.Synchronisation.API;
using OBMETRO.SmartCard.Synchronisation.Interfaces;
using OBMETRO.SmartCard.Utils;
using Newtonsoft.Json;
using OBMETRO.SmartCard.Utils.API;
using PCSC;

namespace OBMETRO.SmartCard.Synchronisation
{
    public class SmartCardSyncer : ISmartCardSyncer
    {
        /// <summary>
        /// Sends APDU batches to the reader and raises error reports for service error messages.
        /// </summary>
        private readonly SmartCardCommunicator _smartCardCommunicator;
        /// <summary>
        /// Supplies the check-sync, card-inserted and command-list-response URLs.
        /// </summary>
        private readonly IMetadata _metadata;
        /// <summary>
        /// Passed to every HttpUtils.GetResponse call, and its Url is the base for launched pages.
        /// </summary>
        private readonly ServiceConnection _serviceConnection;

        public SmartCardSyncer(SmartCardCommunicator smartCardCommunicator, IMetadata metadata, ServiceConnection serviceConnection)
        {
            _smartCardCommunicator = smartCardCommunicator;
            _metadata = metadata;
            _serviceConnection = serviceConnection;
        }

        /// <summary>
        /// Changes the caller's CardATR in place before serializing it. For T0 the first eight
        /// characters are replaced by "80", for T1 by "81", and any other protocol leaves the ATR
        /// as it is. For example, "0123456789AB" under T1 becomes "8189AB". An ATR shorter than
        /// eight characters makes Substring throw, and reusing the same object cuts another eight
        /// characters.
        /// </summary>
        public CheckSyncStatusResponse CheckSyncStatus(CheckSyncStatusParams mParams, SCardProtocol protocol)
        {
            if (protocol == SCardProtocol.T0)
            {
                mParams.CardATR = "80" + mParams.CardATR.Substring(8);
            }
            else
                if (protocol == SCardProtocol.T1)
                {
                    mParams.CardATR = "81" + mParams.CardATR.Substring(8);
                }

            var postData = JsonConvert.SerializeObject(mParams);

            return JsonConvert.DeserializeObject<CheckSyncStatusResponse>(HttpUtils.GetResponse(_serviceConnection, _metadata.CheckSyncStatusURL, postData));
        }

        /// <summary>
        /// Applies the same in-place ATR prefix rewrite as CheckSyncStatus, then posts to the
        /// card-inserted URL and converts the returned JSON array of wrappers into the first batch.
        /// </summary>
        public List<SmartCardCommand> CardInserted(BRARIVELCardInsertedParams mParams, SCardProtocol protocol)
        {
            if (protocol == SCardProtocol.T0)
            {
                mParams.CardATR = "80" + mParams.CardATR.Substring(8);
            }
            else
                if (protocol == SCardProtocol.T1)
                {
                    mParams.CardATR = "81" + mParams.CardATR.Substring(8);
                }

            var postData = JsonConvert.SerializeObject(mParams);
            var commandWrappers = JsonConvert.DeserializeObject<List<BRARIVELSmartcardCommandWrapper>>(HttpUtils.GetResponse(_serviceConnection, _metadata.CardInsertedURL, postData));

            return BRARIVELCommandsToLibraryFormat(commandWrappers);
        }

        public List<SmartCardCommand> ProcessCommandListResponse(BRARIVELProcessCommandListResponseParameters mParams)
        {
            // The conversion also overwrites each completed command's APDU.RXData, so this call
            // changes mParams.
            var serializedCommands = JsonConvert.SerializeObject(CompletedCommandsToBRARIVELFormat(mParams));
            // The JSON is built by hand with only CardReaderID, CompletedCommandList and
            // StationID. The serial number travels inside each converted command instead. The
            // braces are passed as format arguments because literal braces in a format string
            // would need doubling.
            var postData = string.Format("{0}\"CardReaderID\":\"{1}\",\"CompletedCommandList\":{2},\"StationID\":\"{3}\"{4}", "{", mParams.CardReaderID, serializedCommands, mParams.StationID, "}");

            var commandWrappers = JsonConvert.DeserializeObject<List<BRARIVELSmartcardCommandWrapper>>(HttpUtils.GetResponse(_serviceConnection, _metadata.ProcessCommandListResponseURL, postData));

            return BRARIVELCommandsToLibraryFormat(commandWrappers);
        }

        /// <summary>
        /// Returns false when any command in the batch is EndConversation, ProductionJobOK or
        /// Message_Error, and then no APDUs from the batch are sent. Otherwise the whole list goes
        /// to the communicator, and true tells the caller to request more. A null list sends
        /// nothing and returns true.
        /// </summary>
        public bool SendCommandsToCard(string readerName, string serialNumber, byte[] atr, List<SmartCardCommand> commands)
        {
            var getNextCommands = true;
            if (commands != null)
            {
                // The loop does not stop at a terminating command, so every error in the batch is
                // reported and every launch-URL command is acted on.
                foreach (var smartCardCommand in commands)
                {
                    if (smartCardCommand.CommandType == CommandType.EndConversation.ToString() || smartCardCommand.CommandType == CommandType.ProductionJobOK.ToString())
                    {
                        getNextCommands = false;
                    }
                    if (smartCardCommand.CommandType == CommandType.Message_Error.ToString())
                    {
                        // This exact message goes unreported but still ends the conversation.
                        if (!(smartCardCommand.Message == "Unknown Error Exception: Input string was not in a correct format."))
                        {
                            _smartCardCommunicator.ReportError(this, new ReportErrorEventArgs(readerName, smartCardCommand.Message));
                        }

                        getNextCommands = false;
                    }
                    if (smartCardCommand.CommandType == CommandType.Command_LaunchURL.ToString())
                    {
                        // The command's Message is appended to the service base URL after a slash:
                        // base X and message Y give X/Y.
                        var url = _serviceConnection.Url + "/" + smartCardCommand.Message;
                        try
                        {
                            // Browser windows are closed before the page opens. A failure in
                            // either step is swallowed, so the rest of the batch is still
                            // processed.
                            CloseAllBrowserWindows();
                            System.Diagnostics.Process.Start(url);
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
                if (getNextCommands)
                    _smartCardCommunicator.SendAPDUs(readerName, serialNumber, atr, commands);
            }

            return getNextCommands;
        }

        /// <summary>
        /// Kills each process whose main window title is non-empty and whose lower-cased name is
        /// one of the listed browser names. Every process is disposed, whether or not it was
        /// killed.
        /// </summary>
        private void CloseAllBrowserWindows()
        {
            var processes = System.Diagnostics.Process.GetProcesses();
            foreach (var process in processes)
            {
                if (process.MainWindowTitle != "")
                {

                    var lowerCaseProcessName = process.ProcessName.ToLower();
                    if ((lowerCaseProcessName == "iexplore") || (lowerCaseProcessName == "iexplorer") || (lowerCaseProcessName == "chrome") || (lowerCaseProcessName == "firefox") || (lowerCaseProcessName == "microsoftedge"))
                    {
                        process.Kill();
                    }
                }

                process.Dispose();
            }
        }

        /// <summary>
        /// Every command, whatever its type, passes through the APDU initialiser below. Each one
        /// therefore needs Class, Instruction, Parameter1, Parameter2, LengthIn and LengthExpected
        /// decoding to at least one byte, plus decodable RXData and TXData. Only CardAccess
        /// commands get assembled bytes.
        /// </summary>
        private List<SmartCardCommand> BRARIVELCommandsToLibraryFormat(IEnumerable<BRARIVELSmartcardCommandWrapper> commands)
        {
                var result = new List<SmartCardCommand>();
                foreach (var brarivelCommand in commands)
                {
                string brarivelCommandEncoded, brarivelCommandHex;
                // Builds CLA, INS, P1, P2, an optional Lc, the data and then Le. For example, CLA
                // 00, INS B0, P1 00, P2 00, Lc 00, no data and Le 10 give bytes 00 B0 00 00 10, so
                // CommandHex is "00-B0-00-00-10".
                if (brarivelCommand.CommandType == CommandType.CardAccess.ToString())
                {
                    var ms = new MemoryStream();
                    using (var bw = new BinaryWriter(ms))
                    {
                        bw.Write(Convert.FromBase64String(brarivelCommand.Class)[0]);
                        bw.Write(Convert.FromBase64String(brarivelCommand.Instruction)[0]);
                        bw.Write(Convert.FromBase64String(brarivelCommand.Parameter1)[0]);
                        bw.Write(Convert.FromBase64String(brarivelCommand.Parameter2)[0]);
                        // An Lc of zero is omitted, which leaves a data-less command without a
                        // length byte.
                        if (Convert.FromBase64String(brarivelCommand.LengthIn)[0] != 0x00)
                        {
                            bw.Write(Convert.FromBase64String(brarivelCommand.LengthIn)[0]);
                        }

                        byte[] txData = null;
                        // A TXData string that is missing or not valid base64 is treated as "no
                        // data", here and in the APDU initialiser further down.
                        try
                        {
                            txData = Convert.FromBase64String(brarivelCommand.TXData);
                        }
                        catch (Exception ex)
                        {
                            brarivelCommand.TXData = string.Empty;
                        }
                        if (txData != null)
                        {
                            bw.Write(Convert.FromBase64String(brarivelCommand.TXData));
                        }

                        bw.Write(Convert.FromBase64String(brarivelCommand.LengthExpected));
                    }

                    var apduBytes = ms.ToArray();
                    brarivelCommandHex = BitConverter.ToString(apduBytes);
                    brarivelCommandEncoded = Convert.ToBase64String(apduBytes);
                }
                else
                {
                    // Other command types carry no assembled bytes, so their encoded and hex forms
                    // stay empty.
                    brarivelCommandEncoded = "";
                    brarivelCommandHex = "";
                }

                // A new GUID is assigned on each conversion, so converting the same wrapper twice
                // gives different CommandIDs.
                var brarivelCommandNew = new SmartCardCommand()
                {
                    CommandID = Guid.NewGuid().ToString(),
                    CommandEncoded = brarivelCommandEncoded,
                    CommandHex = brarivelCommandHex,
                    CommandType = brarivelCommand.CommandType,
                    Message = brarivelCommand.Message,
                    ReturnCommandEncoded = "",
                    ReturnCommandHex = "",
                    APDU = new ApduCommandData()
                    {
                        Class = Convert.FromBase64String(brarivelCommand.Class)[0],
                        Instruction = Convert.FromBase64String(brarivelCommand.Instruction)[0],
                        LengthExpected = Convert.FromBase64String(brarivelCommand.LengthExpected)[0],
                        LengthIn = Convert.FromBase64String(brarivelCommand.LengthIn)[0],
                        NumReturnBytes = brarivelCommand.NumReturnBytes,
                        Parameter1 = Convert.FromBase64String(brarivelCommand.Parameter1)[0],
                        Parameter2 = Convert.FromBase64String(brarivelCommand.Parameter2)[0],
                        RXData = Convert.FromBase64String(brarivelCommand.RXData),
                        TXData = Convert.FromBase64String(brarivelCommand.TXData),
                    },
                    TransactionID = brarivelCommand.TransactionID
                };
                // Each accepted status value arrives as base64 and is decoded into its own byte
                // array. A null list leaves PositiveReturnValues unset.
                if (brarivelCommand.PositiveReturnValues != null)
                {
                    brarivelCommandNew.APDU.PositiveReturnValues = new byte[brarivelCommand.PositiveReturnValues.Length][];
                    for (var i = 0; i < brarivelCommand.PositiveReturnValues.Length; ++i)
                    {
                        brarivelCommandNew.APDU.PositiveReturnValues[i] = Convert.FromBase64String(brarivelCommand.PositiveReturnValues[i]);
                    }
                }

                result.Add(brarivelCommandNew);
            }
            return result;
        }

        /// <summary>
        /// First sets each command's APDU.RXData from its ReturnCommandHex, or null when that is
        /// empty, then base64-encodes every byte field. CompletedCommandList, SerialNumber and each
        /// APDU.TXData must be non-null, or the conversion throws.
        /// </summary>
        private List<BRARIVELSmartcardCommandWrapper> CompletedCommandsToBRARIVELFormat(BRARIVELProcessCommandListResponseParameters mParams)
        {
            var results = new List<BRARIVELSmartcardCommandWrapper>();
            foreach (var completedCommand in mParams.CompletedCommandList)
            {
                completedCommand.APDU.RXData = string.IsNullOrEmpty(completedCommand.ReturnCommandHex) ? null : ByteUtils.GetByteArrayFromHexPairs(completedCommand.ReturnCommandHex);
                // Each command is marked Done with LeaveCardOpen set and with HaltOnError and
                // RewindPoint cleared. Every command gets the same serial number, with dashes
                // removed, parsed from hex pairs and base64-encoded, so "0A-1B" becomes bytes 0A
                // 1B.
                var brarivelCommand = new BRARIVELSmartcardCommandWrapper()
                {
                    Class = Convert.ToBase64String(new[] { completedCommand.APDU.Class }),
                    Instruction = Convert.ToBase64String(new[] { completedCommand.APDU.Instruction }),
                    CommandType = completedCommand.CommandType,
                    Done = true,
                    HaltOnError = false,
                    LeaveCardOpen = true,
                    LengthExpected = Convert.ToBase64String(new[] { completedCommand.APDU.LengthExpected }),
                    LengthIn = Convert.ToBase64String(new[] { completedCommand.APDU.LengthIn }),
                    Message = completedCommand.Message,
                    NumReturnBytes = completedCommand.APDU.NumReturnBytes,
                    Parameter1 = Convert.ToBase64String(new[] { completedCommand.APDU.Parameter1 }),
                    Parameter2 = Convert.ToBase64String(new[] { completedCommand.APDU.Parameter2 }),
                    RXData = completedCommand.APDU.RXData == null ? "" : Convert.ToBase64String(completedCommand.APDU.RXData),
                    RewindPoint = false,
                    SerialNumber = Convert.ToBase64String(ByteUtils.GetByteArrayFromHexPairs(mParams.SerialNumber.Replace("-", ""))),
                    TXData = Convert.ToBase64String(completedCommand.APDU.TXData),
                    TransactionID = completedCommand.TransactionID
                };

                // Status values are encoded one by one. A null list leaves the wrapper's
                // PositiveReturnValues null.
                if (completedCommand.APDU.PositiveReturnValues != null)
                {
                    brarivelCommand.PositiveReturnValues = new string[completedCommand.APDU.PositiveReturnValues.Length];
                    for (var i = 0; i < completedCommand.APDU.PositiveReturnValues.Length; ++i)
                    {
                        brarivelCommand.PositiveReturnValues[i] = Convert.ToBase64String(completedCommand.APDU.PositiveReturnValues[i]);
                    }
                }

                results.Add(brarivelCommand);
            }

            return results;
        }
    }
}
