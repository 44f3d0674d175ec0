/*
 * Bridges local PC/SC card readers, reached through SmartCardCommunicator, to remote hub
 * connections represented by CardReaderHub, and lives mainly in the system tray. The constructor
 * wires the communicator's callbacks and starts it. Communicator_Ready then either keeps the
 * stored connections, connects to the URLs in hub.cfg, or asks the user for hubs. Hub requests
 * flow in through the CardReaderHub events, are passed to the communicator, and come back through
 * its callbacks. Two fields, activeProcessingHubName and communicationState, make these requests
 * run one at a time and send each result to the hub that asked for it. AppState.clientList,
 * readerInfo and mainWindowData.Clients are shared by all handlers, and timers retry disconnected
 * hubs and refresh the tray tooltip.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using PCSC;
using OBMETRO.SmartCard.Communication;
using OBMETRO.SmartCard.Communication.API;
using OBMETRO.SmartCard.SignalR.Common;
using OBMETRO.SmartCard.SignalR.Hub.Metadata.BRARIVEL.CardMetadata;
using WPFClient.Data;
using Timer = System.Timers.Timer;

namespace CardReaderUi
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Read from the saved settings at start-up and flipped by ToggleNotifications_Click; most
        /// balloon tips check it before showing.
        /// </summary>
        private bool showNotifications;

        /// <summary>
        /// Both are System.Timers.Timer instances, so their Elapsed handlers run on a thread-pool
        /// thread and must hand UI work to the dispatcher.
        /// </summary>
        private Timer reconnectTimer;
        private Timer reportingTimer;

        /// <summary>
        /// Holds the name of the hub whose request is being served, or null when none is. Results
        /// are routed by comparing it to CardReaderHub.ConnectionName.
        /// </summary>
        private string activeProcessingHubName;

        private readonly SmartCardCommunicator communicator;

        private NotifyIcon nIcon;

        private bool mustClose = false;

        /// <summary>
        /// Proxy credentials. HubSelectionWindow or ReconnectWindow fill them in, and they are
        /// passed as the last two constructor arguments of each new CardReaderHub.
        /// </summary>
        private string login;
        private string password;

        /// <summary>
        /// Passed as the third constructor argument of every SmartCardReader built in
        /// ConnectToDatabaseURLs.
        /// </summary>
        private string readerDescription = Environment.MachineName;

        /// <summary>
        /// One entry per local reader, each given a fresh GUID when it is built. Hub events find a
        /// reader by ReaderID, and communicator callbacks find it by comparing ReaderDescription
        /// with their ReaderName.
        /// </summary>
        private List<SmartCardReader> readerInfo = new List<SmartCardReader>();
        /// <summary>
        /// Bound as the window's DataContext; its Clients list is kept in step with
        /// AppState.clientList by every add, remove and clear in this class.
        /// </summary>
        private ReaderViewModel mainWindowData = new ReaderViewModel();

        /// <summary>
        /// Records what the outstanding SendAPDUs batch is for. READING_CARD comes from
        /// CommandHandler and SENDING_COMMANDS from APDUsProcessedHandler, and
        /// CommandsProcessedEvent reads it to choose the hub method for the results.
        /// </summary>
        private CommandMode communicationState = CommandMode.NOTHING;
        /// <summary>
        /// URLs with a reconnect attempt queued or running, so one timer tick does not queue a
        /// second attempt for the same hub.
        /// </summary>
        private List<string> connectingToHubs = new List<string>();

        /// <summary>
        /// Only its PrimaryAppletMetadata is used, when statuses are read after a card is inserted.
        /// </summary>
        private BRARIVELCardReadMetadata cardReadMetadata = new BRARIVELCardReadMetadata();

        /// <summary>
        /// Creates the tray icon and context menu, binds the view model, starts the communicator
        /// and runs the start-up hub logic. If any step throws, the message is shown and the
        /// remaining steps are skipped, so later fields such as communicator may stay unset.
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();

            this.showNotifications = WPFClient.Properties.Settings.Default.ShowNotifications;

            try
            {
                this.nIcon = new NotifyIcon();
                this.nIcon.DoubleClick += this.NotifyIcon_DoubleClick;
                this.nIcon.Icon = Resources2.GetAlternateIcon();
                this.nIcon.Visible = true;

                Bootstrapper.Initialize();

                this.BuildContextMenu();

                // Attached before Communicator_Ready runs, because that method may call Close
                // straight away.
                this.Closing += this.MainWindow_Closing;

                this.DataContext = this.mainWindowData;
                // The view model calls CloseConnection with an id that is compared against
                // CardReaderHub.ConnectionID.
                this.mainWindowData.AddReaderHandler(new ReaderSelectedEventHandler(this.CloseConnection));
                // ConnectToDatabaseURLs is passed as the communicator's ready callback, separately
                // from the direct Communicator_Ready call below.
                this.communicator = new SmartCardCommunicator()
                {
                    CommunicatorReady = this.ConnectToDatabaseURLs,
                    CardInserted = this.CardInsertedHandler,
                    CardRemoved = this.CardRemovedHandler,
                    ReportProgress = this.ReportCommunicatorProgress,
                    ReportError = this.ReportCommunicatorError,
                    ReceiveCardData = this.ReceiveCardDataEvent,
                    ReceiveAppletData = this.ReceiveAppletDataEvent,
                    ReceiveDataStoreStatuses = this.ReceiveDataStoreStatusesEvent,
                    CommandsProcessed = this.CommandsProcessedEvent
                };

                this.communicator.Start(false);

                // Runs straight after Start, without waiting for the CommunicatorReady callback.
                this.Communicator_Ready();

                this.versionLabel.Content = "v" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(e.Message);
                return;
            }
        }

        /// <summary>
        /// Runs only when the user answers Yes. SingleOrDefault gives null when no client has that
        /// ConnectionID and throws when more than one does.
        /// </summary>
        private void CloseConnection(object sender, ReaderSelectedEventArgs args)
        {
            if (System.Windows.MessageBox.Show(WPFClient.Properties.Resources.CLOSE_ENABLED_HUBS, WPFClient.Properties.Resources.CLOSE_ENABLED_HUBS_TITLE,
                    System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes)
            {
                var item = AppState.clientList.Where(x => x.ConnectionID == args.readerId).SingleOrDefault();
                if (item != null)
                {
                    item.StopConnection();
                    AppState.clientList.Remove(item);
                    this.mainWindowData.Clients.Remove(item);
                    // Removing the client from the connection store stops ConnectToDatabaseURLs
                    // from recreating it from the store.
                    ConnectionStore.GetInstance().RemoveConnection(item.ConnectionID);
                }
            }
        }


        /// <summary>
        /// Stored connections come first. If the store has any, the window is closed, and hub.cfg
        /// is read but not used. Otherwise the first hub.cfg URL is used for the proxy test and
        /// then all URLs are connected. With neither, the hub selection dialog opens. The tooltip
        /// is refreshed and the hourly timer is started in every case.
        /// </summary>
        private void Communicator_Ready()
        {
            int foundHubs = ConnectionStore.GetInstance().GetConnections().Count;
            List<string> hubUrls = this.ReadHubURLSFromFile();

            if (foundHubs > 0)
            {
                this.UpdateTrayIconToolTip();
                this.Close();
            }
            else if (hubUrls.Count > 0)
            {
                // This may prompt for proxy credentials and store them in login and password,
                // which the next call passes to every new client.
                this.ConnectToFileURL(hubUrls[0]);
                this.ConnectToMultipleFileURL(hubUrls, this.login, this.password);
            }
            else if (foundHubs == 0)
            {
                this.NoHubFoundMessageToClient();
            }

            this.UpdateTrayIconToolTip();

            // 3600000 ms is one hour, so the tooltip is rebuilt once an hour even if no
            // state-change event arrives.
            reportingTimer = new Timer(3600000);
            reportingTimer.Elapsed += this.TrayIconToolTipReport;
            reportingTimer.Enabled = true;
        }

        /// <summary>
        /// Opens the start-up error help page.
        /// </summary>
        private void LaunchHelpPage()
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = "error.html";
            info.WorkingDirectory = Environment.CurrentDirectory;
            info.Arguments = "Page=StartUpError";
            // Only the user name is appended, and only when both values are set. For example, a
            // login of user1 gives the arguments "Page=StartUpError&Username=user1".
            if (login != null && password != null)
            {
                info.Arguments += (string.Format("&Username={0}", login));
            }
            // With ErrorDialog false, Windows shows no dialog of its own if the page cannot be
            // opened.
            info.ErrorDialog = false;
            Process.Start(info);
        }

        private List<string> ReadHubURLSFromFile()
        {
            List<string> hubURLs = new List<string>();
            try
            {
                // The path is relative, so the file is looked up in the process's current
                // directory.
                if (File.Exists("hub.cfg"))
                {
                    using (StreamReader reader = new StreamReader("hub.cfg"))
                    {
                        // hub.cfg holds URLs separated by '|'. If any entry is not an absolute
                        // well-formed URI, the catch below returns an empty list, as if there were
                        // no hub.cfg. A trailing '|' produces an empty entry, which fails this check.
                        hubURLs = reader.ReadToEnd().Split('|').ToList();
                        foreach (string hubUrl in hubURLs)
                        {
                            if (!Uri.IsWellFormedUriString(hubUrl, UriKind.Absolute))
                            {
                                throw new InvalidHubUrlException();
                            }
                        }
                        return hubURLs;
                    }
                }
            }
            catch (Exception)
            {
                hubURLs = new List<string>();
            }
            return hubURLs;
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing the window only hides it to the tray. Exit_Click sets mustClose and removes
            // the tray icon first, and the process then ends through Environment.Exit.
            if (!this.mustClose)
            {
                e.Cancel = true;
                this.Hide();
            }
            else
            {
                // Environment.Exit ends the process, including the timers and the communicator,
                // without waiting for other windows.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Clearing the items first lets this run again after a toggle without adding duplicate
        /// entries. Only one of the hide and show notification items is added, matching the current
        /// setting.
        /// </summary>
        private void BuildContextMenu()
        {
            if (nIcon.ContextMenuStrip == null)
            {
                nIcon.ContextMenuStrip = new ContextMenuStrip();
            }

            nIcon.ContextMenuStrip.Items.Clear();
            this.nIcon.ContextMenuStrip.Items.Add("Show Window").Click += new EventHandler(this.ShowMenuItem_Click);
            this.nIcon.ContextMenuStrip.Items.Add("Reconnect").Click += new EventHandler(this.ReconnectMenuItem_Click);
            if (this.showNotifications)
            {
                this.nIcon.ContextMenuStrip.Items.Add(WPFClient.Properties.Resources.HIDE_NOTIFICATIONS).Click += new EventHandler(this.HideNotificationsMenuItem_Click);
            }
            else
            {
                this.nIcon.ContextMenuStrip.Items.Add(WPFClient.Properties.Resources.SHOW_NOTIFICATIONS).Click += new EventHandler(this.ShowNotificationsMenuItem_Click);
            }
            this.nIcon.ContextMenuStrip.Items.Add(WPFClient.Properties.Resources.EXIT).Click += new EventHandler(this.ExitMenuItem_Click);
        }

        private void ToggleNotifications_Click()
        {
            this.showNotifications = !this.showNotifications;
            WPFClient.Properties.Settings.Default.ShowNotifications = this.showNotifications;
            // Saving makes the choice persist, so the constructor reads it back on the next start;
            // the menu is then rebuilt so the toggle item's label flips.
            WPFClient.Properties.Settings.Default.Save();
            this.BuildContextMenu();
        }

        private void Exit_Click()
        {
            // mustClose must be set before Close, or MainWindow_Closing would only hide the window
            // instead of ending the process.
            this.mustClose = true;
            // Disposing the icon first takes it off the tray before Environment.Exit ends the
            // process.
            this.nIcon.Dispose();
            this.nIcon = null;
            this.Close();
        }

        /// <summary>
        /// A visible window is restored if minimized and brought to the front, and a hidden one is
        /// shown again.
        /// </summary>
        private void LaunchWPFClient_Click()
        {
            if (this.IsVisible)
            {
                if (this.WindowState == WindowState.Minimized)
                {
                    this.WindowState = WindowState.Normal;
                }

                this.Activate();
            }
            else
            {
                this.Show();
            }
        }

        /// <summary>
        /// Builds readerInfo from the communicator's readers, then recreates and connects a
        /// CardReaderHub for each stored connection. Any exception is shown in a message box,
        /// leaving the steps after it undone.
        /// </summary>
        private void ConnectToDatabaseURLs(object sender, EventArgs e)
        {
            try
            {
                CardReaderHub client;
                List<string> readerNames;
                // When set, only readers whose name contains this text are kept. The match is an
                // ordinal, case-sensitive substring test, so a filter of "Contactless" keeps "X
                // Contactless 0" and drops "X Contact 0".
                var filterString = ConfigurationManager.AppSettings["ReaderFilterString"];

                if (filterString != null && filterString != string.Empty)
                {
                    readerNames = this.communicator.ListCardReaders().Where(name => name.Contains(filterString)).ToList();
                }
                else
                {
                    readerNames = this.communicator.ListCardReaders().ToList();
                }

                // Entries are appended without clearing readerInfo first. They must exist before
                // the loop below, because a successful connect sends readerInfo to the hub.
                foreach (string name in readerNames)
                {
                    this.readerInfo.Add(new SmartCardReader(Guid.NewGuid(), name, readerDescription));
                }

                foreach (ConnectionData connection in ConnectionStore.GetInstance().GetConnections())
                {
                    client = new CardReaderHub(connection.ConnectionID, "AutoConnect", connection.GetHubURL(), connection.ConnectionName, connection.GetAccessToken(),
                        connection.GetRefreshToken(), connection.GetAccessTokenValidTo(), connection.GetProxyUsername(), connection.GetProxyPassword());

                    // Every client gets the same six handlers, matching ConnectToMultipleFileURL,
                    // so both routes deliver hub events to this window.
                    client.AddCommandsReceived(this.OnCommandsReceived);
                    client.AddAppletMetadataChanged(this.OnAppletMetadataChanged);
                    client.AddReaderCommandReceived(this.OnReaderCommandReceived);
                    client.AddLogMessage(this.OnLogMessage);
                    client.AddStateChanged(this.UpdateConnectionClientState);
                    client.AddMonitoringChanged(this.OnMonitoringChanged);

                    if (!AppState.clientList.Contains(client))
                    {
                        AppState.clientList.Add(client);
                        this.mainWindowData.Clients.Add(client);
                    }

                    // With null credentials ConnectToURLHelper calls RefreshSession, which uses
                    // the stored tokens instead of a fresh sign-in.
                    this.ConnectToURLHelper(client, null, null);
                }

                this.UpdateTrayIconToolTip();
                this.mainWindowData.LoadReaders(this.readerInfo);

                // Starts the 30-second retry timer if any of the recreated clients failed to
                // connect.
                this.AttemptReconnect();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Enabling starts monitoring if it is not already running. Disabling stops it only once no
        /// client is connected at all, so while any hub stays connected monitoring keeps running.
        /// </summary>
        private void OnMonitoringChanged(object sender, MonitoringChangedEventArgs args)
        {
            if (args.Enabled)
            {
                if (!this.communicator.IsMonitoring)
                {
                    this.communicator.StartMonitoring();
                    if (this.showNotifications)
                    {
                        this.nIcon.ShowBalloonTip(100, WPFClient.Properties.Resources.CARD_READERS, WPFClient.Properties.Resources.MONITORING_CARD_READERS, ToolTipIcon.Info);
                    }
                }
            }
            else
            {
                if (AppState.clientList.Count(x => x.IsConnected == true) == 0)
                {
                    if (this.communicator.IsMonitoring)
                    {
                        this.communicator.StopMonitoring();
                        if (this.showNotifications)
                        {
                            this.nIcon.ShowBalloonTip(100, WPFClient.Properties.Resources.CARD_READERS, WPFClient.Properties.Resources.MONITORING_ENDED, ToolTipIcon.Info);
                        }
                    }
                }
            }
            this.UpdateTrayIconToolTip();
        }

        private void OnCommandsReceived(object sender, CommandsEventArgs args)
        {
            // Single throws if the GUID parsed from readerId matches no known reader or matches
            // more than one.
            string readerName = this.readerInfo.Where(x => x.ReaderID == Guid.Parse(args.readerId)).Select(x => x.ReaderDescription).Single();
            // Unlike the other request handlers, a request that arrives while the slot is taken
            // gets no busy report.
            this.nIcon.ShowBalloonTip(100, "Card Command", readerName, ToolTipIcon.Info);
            // activeProcessingHubName works as a single-slot lock. Only one hub request runs
            // against the cards at a time, and it is cleared when results are sent, on error, or
            // when a card is removed. Here a second request arriving while busy is ignored without
            // any report.
            if (this.activeProcessingHubName == null)
            {
                this.activeProcessingHubName = args.hubName;
                this.APDUsProcessedHandler(Guid.Parse(args.hubId), Guid.Parse(args.readerId), args.commands);
            }
        }

        // Builds a short summary of the connection states and shows it as the tray icon's tooltip.
        private void UpdateTrayIconToolTip()
        {
            // x == true and x != true split the list, so each client is counted exactly once.
            int connected = AppState.clientList.Count(x => x.IsConnected == true);
            int disconnected = AppState.clientList.Count(x => x.IsConnected != true);

            StringBuilder tooltipText = new StringBuilder("Claim Card Connector");
            tooltipText.AppendLine();

            if (connected > 0)
            {
                tooltipText.AppendLine(connected.ToString() + " Connections Active");
            }
            if (disconnected > 0)
            {
                tooltipText.AppendLine(disconnected.ToString() + " Connections Inactive");
            }
            if (this.communicator.IsMonitoring)
            {
                tooltipText.AppendLine("Monitoring Card Readers");
            }

            string text = tooltipText.ToString();
            // Caps the tooltip text length. For example, "Claim Card Connector" plus "3
            // Connections Active" and "1 Connections Inactive", each with CRLF, comes to 22+22+24
            // = 68 characters and is cut to 63, which drops the monitoring line.
            this.nIcon.Text = text.Length > 64 ? text.Substring(0, 63) : text;
        }

        /// <summary>
        /// Tests the proxy, then signs in with the given card ID and PIN, or refreshes the session
        /// when they are null. While the client stays disconnected, or the connect throws a fault
        /// or timeout, a credentials dialog is shown, and each OK recurses with the new values. The
        /// loop ends on success or when the user cancels. ConnectFailedException is swallowed, and
        /// other exceptions reach the caller.
        /// </summary>
        private void ConnectToURLHelper(CardReaderHub client, string uidInput, string pinInput)
        {
            try
            {
                client.TestProxyConnection();
                if (uidInput != null && pinInput != null)
                {
                    client.Connect(uidInput, pinInput);
                }
                else
                {
                    client.RefreshSession();
                }

                // This covers a sign-in that returned without throwing but left the client
                // disconnected.
                if (!client.IsConnected)
                {
                    CredentialsWindow newSignInWindow = new CredentialsWindow(client.HubURL);
                    if ((bool)newSignInWindow.ShowDialog())
                    {
                        ConnectToURLHelper(client, newSignInWindow.getLoginName(), newSignInWindow.signInInfo.Password);
                        // Returning here skips the tooltip update and removal below, which the
                        // recursive call has already done.
                        return;
                    }
                }

                if (client.IsConnected)
                {
                    // The hub gets the reader list only after a successful connect.
                    client.SendReaders(readerInfo);

                    if (showNotifications)
                    {
                        nIcon.ShowBalloonTip(100, "Connection Created", client.ConnectionName, ToolTipIcon.Info);
                    }
                }

                // The URL is removed here and again after the catch blocks, so it is freed on
                // every path that ends without an unhandled exception.
                connectingToHubs.Remove(client.HubURL);
            }
            catch (ConnectFailedException)
            {
            }
            catch (ConnectionFaultException)
            {
                // Fault and timeout errors both lead to the same credentials prompt as a connect
                // that returns disconnected.
                CredentialsWindow newSignInWindow = new CredentialsWindow(client.HubURL);
                if ((bool)newSignInWindow.ShowDialog())
                {
                    ConnectToURLHelper(client, newSignInWindow.getLoginName(), newSignInWindow.signInInfo.Password);
                    return;
                }
            }
            catch (ConnectionTimeoutException)
            {
                CredentialsWindow newSignInWindow = new CredentialsWindow(client.HubURL);
                if ((bool)newSignInWindow.ShowDialog())
                {
                    ConnectToURLHelper(client, newSignInWindow.getLoginName(), newSignInWindow.signInInfo.Password);
                    return;
                }
            }

            this.UpdateTrayIconToolTip();
            this.connectingToHubs.Remove(client.HubURL);
        }

        /// <summary>
        /// Nothing here runs while AppState.GetReady() returns true. Every state change is reported
        /// as a notification, and a disconnect can stop monitoring and starts the reconnect timer.
        /// </summary>
        private void UpdateConnectionClientState(object sender, ConnectionStateEventArgs state)
        {
            if (!AppState.GetReady())
            {
                this.ReportNotification(state.ConnectionName, state.State.ToString());
                if (state.State == Microsoft.AspNet.SignalR.Client.ConnectionState.Disconnected)
                {
                    if (this.showNotifications)
                    {
                        this.nIcon.ShowBalloonTip(100, WPFClient.Properties.Resources.LOST_CONNECTION_TO_CONNECTOR, state.ConnectionName, ToolTipIcon.Info);
                    }

                    // Monitoring is stopped only when no client is left connected.
                    if (AppState.clientList.Count(x => x.IsConnected == true) == 0)
                    {
                        if (this.communicator.IsMonitoring)
                        {
                            this.communicator.StopMonitoring();
                            if (this.showNotifications)
                            {
                                this.nIcon.ShowBalloonTip(100, WPFClient.Properties.Resources.CARD_READERS, WPFClient.Properties.Resources.MONITORING_ENDED, ToolTipIcon.Info);
                            }
                        }
                    }
                    this.AttemptReconnect();
                }
                this.UpdateTrayIconToolTip();
            }
        }

        private void OnLogMessage(object sender, LogMessageEventArgs args)
        {
            this.ReportNotification(args.Title, args.Message);
        }

        /// <summary>
        /// Looks up the reader by GUID; Single throws if no reader, or more than one, has it. If
        /// the slot is free it is claimed, and the applet read begins. If it is taken, the hub is
        /// told the reader is busy.
        /// </summary>
        private void OnAppletMetadataChanged(object sender, AppletMetadataChangedEventArgs args)
        {
            string readerName = this.readerInfo.Where(x => x.ReaderID == Guid.Parse(args.ReaderId)).Select(x => x.ReaderDescription).Single();
            if (this.showNotifications)
            {
                this.nIcon.ShowBalloonTip(100, "Applet Request", readerName, ToolTipIcon.Info);
            }
            if (this.activeProcessingHubName == null)
            {
                this.activeProcessingHubName = args.HubName;
                this.RequestAppletData(Guid.Parse(args.ReaderId), args.PrimaryApplet, args.SecondaryApplet, args.ThirdApplet);
                return;
            }
            this.ReportBusy(readerName);
        }

        /// <summary>
        /// Works like OnAppletMetadataChanged, but hands the commands to CommandHandler, whose
        /// results go back through SendDataStoreStatus.
        /// </summary>
        private void OnReaderCommandReceived(object sender, ReaderCommandEventArgs args)
        {
            string readerName = this.readerInfo.Where(x => x.ReaderID == Guid.Parse(args.ReaderId)).Select(x => x.ReaderDescription).Single();
            if (this.showNotifications)
            {
                this.nIcon.ShowBalloonTip(100, "Card Command", readerName, ToolTipIcon.Info);
            }
            if (this.activeProcessingHubName == null)
            {
                this.activeProcessingHubName = args.HubName;
                this.CommandHandler(Guid.Parse(args.HubId), Guid.Parse(args.ReaderId), args.Commands);
                return;
            }
            this.ReportBusy(readerName);
        }

        /// <summary>
        /// Reports the reader busy like any communicator error. Reporting clears the slot, but it
        /// still belongs to the request in progress.
        /// </summary>
        private void ReportBusy(string readerName)
        {
            // ReportCommunicatorError clears the slot, so it is saved and put back; the request in
            // progress still sends its results to its own hub.
            string activeHubName = this.activeProcessingHubName;
            this.ReportCommunicatorError(this, new ReportErrorEventArgs(readerName, "Card reader is busy.", null));
            this.activeProcessingHubName = activeHubName;
        }

        /// <summary>
        /// Starts a new 30-second timer only when some client is disconnected and no timer is
        /// running. A timer disabled by ConnectToDisconnectedClients is replaced, not re-enabled.
        /// </summary>
        private void AttemptReconnect()
        {
            if (AppState.clientList.Count(x => !x.IsConnected) > 0)
            {
                if (this.reconnectTimer == null || !this.reconnectTimer.Enabled)
                {
                    this.reconnectTimer = new Timer(30000);
                    this.reconnectTimer.Elapsed += this.ConnectToDisconnectedClients;
                    this.reconnectTimer.Enabled = true;
                }
            }
        }

        private void TrayIconToolTipReport(object sender, ElapsedEventArgs args)
        {
            // The Elapsed event runs off the UI thread, so the tooltip update is queued on the
            // dispatcher.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(this.UpdateTrayIconToolTip));
        }

        /// <summary>
        /// Runs on a thread-pool thread. Each disconnected hub not already pending is marked in
        /// connectingToHubs and gets one attempt queued on the dispatcher. The dispatcher is needed
        /// because ConnectToURLHelper can open dialogs.
        /// </summary>
        private void ConnectToDisconnectedClients(object sender, ElapsedEventArgs args)
        {
            foreach (CardReaderHub client in AppState.clientList.Where(x => !x.IsConnected))
            {
                if (this.connectingToHubs.Count(x => x == client.HubURL) == 0)
                {
                    this.connectingToHubs.Add(client.HubURL);
                    this.ReportNotification(client.ConnectionName, WPFClient.Properties.Resources.RECONNECTING_TO_CONNECTOR);

                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.ConnectToURLHelper(client, null, null);
                    }));
                }
            }

            // The queued attempts may not have run yet at this point, so the timer usually stays
            // enabled after a tick that queued work. It turns off on a later tick that finds every
            // client connected.
            this.reconnectTimer.Enabled = AppState.clientList.Count(x => !x.IsConnected) > 0;
        }

        /// <summary>
        /// Only the Present state acts. ReadCardData starts the read whose statuses later reach the
        /// hubs through ReceiveCardDataEvent and ReceiveDataStoreStatusesEvent.
        /// </summary>
        private void CardInsertedHandler(object sender, CardStatusEventArgs args)
        {
            if (args.State == SCRState.Present)
            {
                if (this.showNotifications)
                {
                    this.nIcon.ShowBalloonTip(100, WPFClient.Properties.Resources.SMART_CARD, args.ReaderName, ToolTipIcon.Info);
                }

                this.communicator.ReadCardData(args.ReaderName);

                // The view model change is queued on the dispatcher. Single throws inside that
                // callback if the view model has no reader with this name.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.mainWindowData.Readers.Single(x => x.ReaderName == args.ReaderName).CardPresent = true;
                }));
            }
        }

        private void CardRemovedHandler(object sender, CardStatusEventArgs args)
        {
            // Clearing the ATR text and serial number means commands that arrive after a removal
            // cannot reuse the identity of the previous card, and the hubs are sent the reader
            // record without them.
            this.readerInfo.First(x => x.ReaderDescription == args.ReaderName).CardATR = null;
            // First throws if no reader in readerInfo has this name.
            this.readerInfo.First(x => x.ReaderDescription == args.ReaderName).CardSerialNumber = null;

            foreach (CardReaderHub client in AppState.clientList)
            {
                if (client.IsConnected)
                {
                    client.SendReader(this.readerInfo.First(x => x.ReaderDescription == args.ReaderName));
                }
            }

            // Resetting both fields frees the slot and the mode, so a request cut short by the
            // removal does not block later ones.
            this.activeProcessingHubName = null;
            this.communicationState = CommandMode.NOTHING;

            if (this.showNotifications)
            {
                this.nIcon.ShowBalloonTip(100, WPFClient.Properties.Resources.SMART_CARD, args.ReaderName, ToolTipIcon.Info);
            }
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.mainWindowData.Readers.Single(x => x.ReaderName == args.ReaderName).CardPresent = false;
            }));
        }

        private void ReportCommunicatorProgress(object sender, ReportProgressEventArgs args)
        {

        }

        /// <summary>
        /// Every connected hub is sent the reader name and message, not just the active one. The
        /// slot is then freed, so the next request can run.
        /// </summary>
        private void ReportCommunicatorError(object sender, ReportErrorEventArgs args)
        {
            foreach (CardReaderHub client in AppState.clientList)
            {
                if (client.IsConnected)
                {
                    client.ReportInfo(args.ReaderName, args.Message);
                }
            }

            ErrorReportingHolder.Client.Send(new Exception(args.Message));
            // args.Exception is sent as given; ReportBusy passes null here.
            ErrorReportingHolder.Client.Send(args.Exception);
            this.activeProcessingHubName = null;
        }

        private void CommandsProcessedEvent(object sender, CommandsProcessedEventArgs args)
        {
            try
            {
                // With NOTHING or any other mode, no hub is sent results, but the slot below is
                // still cleared.
                switch (this.communicationState)
                {
                    case CommandMode.READING_CARD:
                        // The mode is reset before sending, so it is already NOTHING even if the
                        // Single lookup or the send throws.
                        this.communicationState = CommandMode.NOTHING;

                        // Single matches the connection whose ConnectionName equals
                        // activeProcessingHubName. No match, or several, throws, and the catch
                        // then reports the failure through ReportCommunicatorError.
                        AppState.clientList.Single(this.CommandResultsIsForThisClient).SendDataStoreStatus
                            (this.readerInfo.First(x => x.ReaderDescription == args.ReaderName), args.Commands);
                        break;

                    case CommandMode.SENDING_COMMANDS:
                        this.communicationState = CommandMode.NOTHING;

                        // Results of a batch started by APDUsProcessedHandler go back through
                        // ReportReaderCommands on the hub that asked.
                        AppState.clientList.Single(this.CommandResultsIsForThisClient).ReportReaderCommands
                        (this.readerInfo.First(x => x.ReaderDescription == args.ReaderName), args.Commands);
                        break;
                }

                this.activeProcessingHubName = null;
            }
            catch (Exception e)
            {
                // Reporting the error also clears activeProcessingHubName, because this catch
                // skips the line that would clear it.
                this.ReportCommunicatorError(this, new ReportErrorEventArgs(args.ReaderName, CommunicatorMessages.API_COMMANDS, e));
            }
        }

        private void ReceiveCardDataEvent(object sender, ReceiveCardDataEventArgs args)
        {
            // The card's ATR, serial number and protocol are passed on, and the read starts from
            // cardReadMetadata.PrimaryAppletMetadata only.
            this.communicator.ReadDatastoreStatuses(args.ReaderName, args.Atr, args.SerialNumber, args.Protocol, this.cardReadMetadata.PrimaryAppletMetadata, false, null, false, null);
        }

        /// <summary>
        /// The reader's record is rebuilt and sent to every connected hub. All readerInfo updates
        /// happen inside the loop, so when no hub is connected the card's ATR and serial number are
        /// not stored.
        /// </summary>
        private void ReceiveDataStoreStatusesEvent(object sender, ReceiveDatastoreStatusesEventArgs args)
        {
            foreach (CardReaderHub client in AppState.clientList)
            {
                if (client.IsConnected)
                {
                    // T0 is the starting value and stays when the protocol is neither T0 nor T1.
                    string protocolString = "SCARD_PROTOCOL_T0";
                    if (args.Protocol == SCardProtocol.T0)
                    {
                        protocolString = "SCARD_PROTOCOL_T0";
                    }
                    else if(args.Protocol == SCardProtocol.T1)
                    {
                        protocolString = "SCARD_PROTOCOL_T1";
                    }
                    // The hex dump starts at byte index 4, and the next two lines drop the last
                    // byte and the dashes. For example, bytes 01 02 03 04 05 06 07 with T1 give
                    // "05-06-07", then "05-06-", then "SCARD_PROTOCOL_T10506". An ATR shorter than
                    // five bytes makes BitConverter throw.
                    string atr = protocolString + BitConverter.ToString(args.Atr, 4);

                    atr = atr.Substring(0, atr.Length - 2);
                    atr = atr.Replace("-", string.Empty);

                    // The raw bytes go into ATR, which CommandHandler and APDUsProcessedHandler
                    // later pass to SendAPDUs, and the built text goes into CardATR.
                    this.readerInfo.First(x => x.ReaderDescription == args.ReaderName).ATR = args.Atr;
                    this.readerInfo.First(x => x.ReaderDescription == args.ReaderName).CardATR = atr;
                    this.readerInfo.First(x => x.ReaderDescription == args.ReaderName).CardSerialNumber = args.SerialNumber.Replace("-", string.Empty);
                    this.readerInfo.First(x => x.ReaderDescription == args.ReaderName).Protocol = args.Protocol.ToString();

                    client.SendDataStoreStatus(this.readerInfo.First(x => x.ReaderDescription == args.ReaderName), args.DataStoreStatuses);
                }
            }
        }

        private void ReceiveAppletDataEvent(object sender, ReceiveAppletDataEventArgs args)
        {
            SmartCardReader readerInfo = this.readerInfo.First(x => x.ReaderDescription == args.ReaderName);
            // Single throws here if no connection, or more than one, has a ConnectionName equal to
            // activeProcessingHubName. In that case the active hub slot is not cleared.
            AppState.clientList.Single(this.SendAppletDataToActiveProcessingHub).SendAppletData(readerInfo, args);
            // Reached only when the send did not throw, which frees the slot for the next request.
            this.activeProcessingHubName = null;
        }

        /// <summary>
        /// Single throws unless exactly one reader has this GUID. Each boolean is true exactly when
        /// its matching applet is non-null.
        /// </summary>
        private void RequestAppletData(Guid readerID, AppletMetadata primaryApplet, AppletMetadata secondaryApplet, AppletMetadata thirdApplet)
        {
            string readerName = this.readerInfo.Where(x => x.ReaderID == readerID).Select(x => x.ReaderDescription).Single();
            this.communicator.ReadAppletData(readerName, primaryApplet, secondaryApplet != null, secondaryApplet, thirdApplet != null, thirdApplet);
        }

        /// <summary>
        /// Sends the batch only when no other batch is outstanding. Setting READING_CARD first
        /// makes CommandsProcessedEvent reply through SendDataStoreStatus.
        /// </summary>
        private void CommandHandler(Guid hubID, Guid readerID, List<SmartCardCommand> commands)
        {
            SmartCardReader reader = this.readerInfo.Where(x => x.ReaderID == readerID).Single();

            if (this.communicationState == CommandMode.NOTHING)
            {
                this.communicationState = CommandMode.READING_CARD;
                this.communicator.SendAPDUs(reader.ReaderDescription, reader.CardSerialNumber, reader.ATR, commands);
            }
        }

        /// <summary>
        /// Same as CommandHandler except that SENDING_COMMANDS makes the reply go through
        /// ReportReaderCommands.
        /// </summary>
        private void APDUsProcessedHandler(Guid hubID, Guid readerID, List<SmartCardCommand> commands)
        {
            SmartCardReader reader = this.readerInfo.Where(x => x.ReaderID == readerID).Single();

            if (this.communicationState == CommandMode.NOTHING)
            {
                this.communicationState = CommandMode.SENDING_COMMANDS;
                this.communicator.SendAPDUs(reader.ReaderDescription, reader.CardSerialNumber, reader.ATR, commands);
            }
        }

        /// <summary>
        /// Notifications go through Bootstrapper, separate from the tray balloon tips.
        /// </summary>
        private void ReportNotification(string title, string message)
        {
            Bootstrapper.ShowNotification(title, message);
        }

        private void CredentialsButton_Click(object sender, RoutedEventArgs e)
        {
            this.NoHubFoundMessageToClient();
        }

        /// <summary>
        /// The dialog opens with the current proxy credentials. Whatever it returns replaces login
        /// and password even on cancel, but hubs are connected only when it returns true.
        /// </summary>
        private void NoHubFoundMessageToClient()
        {
            HubSelectionWindow selection = new HubSelectionWindow(this.login, this.password);
            bool? result = selection.ShowDialog();
            List<string> hubUrls = selection.GetHubUrls();
            this.login = selection.GetLogin();
            this.password = selection.GetPassword();
            if (result == true)
            {
                this.ConnectToMultipleFileURL(hubUrls, this.login, this.password);
            }
        }

        /// <summary>
        /// Builds a throwaway client only to test the proxy. A proxy authentication failure prompts
        /// for credentials and keeps them only on OK. Other exceptions reach the caller.
        /// </summary>
        private void ConnectToFileURL(string url)
        {
            try
            {
                CardReaderHub client = new CardReaderHub(Guid.NewGuid(), string.Empty, url, string.Empty, null, null, null, this.login, this.password);
                client.TestProxyConnection();
            }
            catch (ProxyAuthenticationException)
            {
                ReconnectWindow reconnectWindow = new ReconnectWindow(url);
                if (reconnectWindow.ShowDialog() == true)
                {
                    this.login = reconnectWindow.GetLogin();
                    this.password = reconnectWindow.GetPassword();
                }
            }
        }

        /// <summary>
        /// One ClientCreateWindow prompt, titled with the first URL, supplies the card ID and PIN
        /// used for every URL. Each URL gets a new client whose connection name is the URL itself.
        /// </summary>
        private void ConnectToMultipleFileURL(List<string> hubUrls, string loginInfo, string passwordInfo)
        {
            if (hubUrls == null || hubUrls.Count == 0)
            {
                return;
            }

            ClientCreateWindow entry = new ClientCreateWindow(hubUrls[0]);
            bool? dialogResult = entry.ShowDialog();

            if (dialogResult == true)
            {
                string uidInput = entry.getCardIdInfo();
                string pinInput = entry.getPasswordInfo();

                foreach (string url in hubUrls)
                {
                    CardReaderHub newClient = new CardReaderHub(Guid.NewGuid(), "AutoConnect", url, url, null, null, null, loginInfo, passwordInfo);

                    newClient.AddCommandsReceived(this.OnCommandsReceived);
                    newClient.AddAppletMetadataChanged(this.OnAppletMetadataChanged);
                    newClient.AddReaderCommandReceived(this.OnReaderCommandReceived);
                    newClient.AddLogMessage(this.OnLogMessage);
                    newClient.AddStateChanged(this.UpdateConnectionClientState);
                    newClient.AddMonitoringChanged(this.OnMonitoringChanged);

                    //Add client to our central store and our control data.
                    ConnectionStore.GetInstance().AddConnection(newClient.ConnectionID, newClient.ConnectionName, newClient.HubURL, loginInfo, passwordInfo);
                    if (!AppState.clientList.Contains(newClient))
                    {
                        AppState.clientList.Add(newClient);
                        this.mainWindowData.Clients.Add(newClient);
                    }

                    this.ConnectToURLHelper(newClient, uidInput, pinInput);
                }
            }
        }

        private void CloseApplication_Click(object sender, RoutedEventArgs e)
        {
            // The Closing handler turns this into hiding unless mustClose is set.
            this.Close();
        }

        private void TopBarPanel_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Lets the user move the window by dragging the top bar or the icon.
            this.DragMove();
        }

        private void ApplicationIcon_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void ReconnectButton_Click(object sender, RoutedEventArgs e)
        {
            this.ReconnectAll();
        }

        /// <summary>
        /// Stops every client, clears its tokens and removes it from the store. The window is then
        /// closed and the lists emptied, and hub.cfg is read again. If the file is missing or
        /// invalid, ConnectToMultipleFileURL returns at once and no hub is reconnected.
        /// </summary>
        private void ReconnectAll()
        {
            List<string> hubUrls;
            foreach (CardReaderHub client in AppState.clientList)
            {
                client.StopConnection();
                client.ClearTokens();
                ConnectionStore.GetInstance().RemoveConnection(client.ConnectionID);
            }
            this.Close();
            // This runs before the list is cleared, so the tooltip still counts the stopped
            // clients.
            this.UpdateTrayIconToolTip();
            AppState.clientList.Clear();
            this.mainWindowData.Clients.Clear();
            hubUrls = this.ReadHubURLSFromFile();
            this.ConnectToMultipleFileURL(hubUrls, this.login, this.password);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Double-clicking the tray icon and the Show Window menu item both go through
        /// LaunchWPFClient_Click.
        /// </summary>
        private void NotifyIcon_DoubleClick(object sender, EventArgs e)
        {
            this.LaunchWPFClient_Click();
        }

        private void ShowMenuItem_Click(object sender, EventArgs e)
        {
            this.LaunchWPFClient_Click();
        }

        private void ReconnectMenuItem_Click(object sender, EventArgs e)
        {
            this.ReconnectAll();
        }

        private void HideNotificationsMenuItem_Click(object sender, EventArgs e)
        {
            this.ToggleNotifications_Click();
        }

        private void ShowNotificationsMenuItem_Click(object sender, EventArgs e)
        {
            this.ToggleNotifications_Click();
        }

        private void ExitMenuItem_Click(object sender, EventArgs e)
        {
            this.Exit_Click();
        }

        /// <summary>
        /// Used with Single in CommandsProcessedEvent, so exactly one client must have a
        /// ConnectionName equal to the active hub name.
        /// </summary>
        private bool CommandResultsIsForThisClient(CardReaderHub client)
        {
            return client.ConnectionName == activeProcessingHubName;
        }

        private bool SendAppletDataToActiveProcessingHub(CardReaderHub client)
        {
            //Tells us if ActiveProcessingHubName is the same as one of our client connection names
            //so we know which hub to send the read data to...
            return client.ConnectionName == activeProcessingHubName;
        }
    }
}
