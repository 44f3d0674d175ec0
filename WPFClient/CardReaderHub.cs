/*
 * Wraps a SignalR hub connection for a smart-card reader client and signs it in with bearer tokens
 * from an OAuth-style token endpoint at the hub URL's "oauth/token" path. Connect logs in with a
 * username and password, saves the tokens in the ConnectionStore singleton, then starts the
 * connection with the token in an Authorization header. RefreshSession can reconnect later from
 * stored tokens. Each outgoing Send/Report method first renews an expired access token if the
 * connection is up, then invokes a hub method only while connected. Server callbacks wired in
 * Build are passed to subscribers through private events, and the last reader list is sent again
 * after a reconnect.
 */
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using OBMETRO.SmartCard.Communication.API;
using OBMETRO.SmartCard.SignalR.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using WPFClient.Data;

public sealed class CardReaderHub : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Key used to look up this connection's entry in ConnectionStore, and sent as connectionID in
    /// every token request.
    /// </summary>
    private Guid _connectionID;
    public ConnectionStore connectionManager;
    private string _hubURL;
    private string _hubName;
    private string _proxyUsername;
    private string _proxyPassword;
    private string _connectionName;
    /// <summary>
    /// Last list given to SendReaders, kept even when offline so it can be sent again when the
    /// state goes from Reconnecting to Connected. It is null until SendReaders is first called.
    /// </summary>
    private List<SmartCardReader> _readers;
    private string _accessToken;
    private string _refreshToken;
    /// <summary>
    /// Local clock time, computed as DateTime.Now plus the server's expires_in seconds.
    /// HasAccessToken compares against it.
    /// </summary>
    private DateTime? _accessTokenValidTo;
    /// <summary>
    /// Set from the server's receiveMonitoringStatus callback, and reset to false when the
    /// connection drops to Disconnected or Reconnecting.
    /// </summary>
    private bool _isMonitoring;
    /// <summary>
    /// Cleared at the start of Connect and WaitForConnection. Only Connect adds an entry, when the
    /// password login returns false.
    /// </summary>
    public List<string> errors = new List<string>();

    #region Construction
    /// <summary>
    /// Build runs here, so a connection and proxy exist at once, but nothing starts until Connect
    /// or RefreshSession. Tokens passed in let RefreshSession reconnect without a password.
    /// </summary>
    public CardReaderHub(Guid connectionID, string hubName, string hubURL, string connectionName, string accessToken, string refreshToken,
        DateTime? accessTokenValidTo, string proxyUsername, string proxyPassword)
    {
        this.ConnectionID = connectionID;
        this._hubURL = hubURL;
        this._hubName = hubName;
        this._connectionName = connectionName;
        this._accessToken = accessToken;
        this._refreshToken = refreshToken;
        this._accessTokenValidTo = accessTokenValidTo;
        this._proxyUsername = proxyUsername;
        this._proxyPassword = proxyPassword;

        Build();
    }

    private IHubProxy proxy;
    /// <summary>
    /// Replaced together with proxy by Build. It becomes null after Closed, and the methods that
    /// need it call Build again when they find it null.
    /// </summary>
    private HubConnection connection;

    public Guid ConnectionID { get => _connectionID; set => _connectionID = value; }

    public string ConnectionName
    {
        get => _connectionName;
    }

    public string HubURL => _hubURL;
    #endregion

    #region Handlers
    /// <summary>
    /// These events are private, so outside code can subscribe only through the Add/Remove pairs
    /// below.
    /// </summary>
    private event CommandsEventHandler CommandsReceived;
    private event ReaderCommandEventHandler ReaderCommandReceived;
    private event AppletMetadataChangedEventHandler AppletMetadataChanged;
    private event MonitoringChangedEventHandler MonitoringChanged;
    private event LogMessageEventHandler LogMessage;
    private event ConnectionStateEventHandler StateChanged;

    public void AddCommandsReceived(CommandsEventHandler handler)
    {
        CommandsReceived += handler;
    }

    public void RemoveCommandsReceived(CommandsEventHandler handler)
    {
        CommandsReceived -= handler;
    }

    public void AddReaderCommandReceived(ReaderCommandEventHandler handler)
    {
        ReaderCommandReceived += handler;
    }

    public void RemoveReaderCommandReceived(ReaderCommandEventHandler handler)
    {
        ReaderCommandReceived -= handler;
    }

    public void AddAppletMetadataChanged(AppletMetadataChangedEventHandler handler)
    {
        AppletMetadataChanged += handler;
    }

    public void RemoveAppletMetadataChanged(AppletMetadataChangedEventHandler handler)
    {
        AppletMetadataChanged -= handler;
    }

    public void AddMonitoringChanged(MonitoringChangedEventHandler handler)
    {
        MonitoringChanged += handler;
    }

    public void RemoveMonitoringChanged(MonitoringChangedEventHandler handler)
    {
        MonitoringChanged -= handler;
    }

    public void AddLogMessage(LogMessageEventHandler handler)
    {
        LogMessage += handler;
    }

    public void RemoveLogMessage(LogMessageEventHandler handler)
    {
        LogMessage -= handler;
    }

    public void AddStateChanged(ConnectionStateEventHandler handler)
    {
        StateChanged += handler;
    }

    public void RemoveStateChanged(ConnectionStateEventHandler handler)
    {
        StateChanged -= handler;
    }

    public void RaisePropertyChanged(string propertyName)
    {
        if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion

    #region Hub Events

    protected void OnAppletMetadataChanged(AppletMetadataChangedEventArgs e)
    {
        if (this.AppletMetadataChanged != null) this.AppletMetadataChanged(this, e);
    }

    protected void OnReaderCommandReceived(ReaderCommandEventArgs e)
    {
        if (this.ReaderCommandReceived != null) this.ReaderCommandReceived(this, e);
    }
    #endregion

    #region Methods
    private void Build()
    {
        // Tears down any earlier connection: it is stopped and its handlers are detached, so
        // events from the old object no longer reach this hub.
        if (proxy != null) proxy = null;

        if (connection != null)
        {
            connection.Stop();
            connection.StateChanged -= connection_StateChanged;
            connection.Closed -= connection_Closed;
            connection.Error -= connection_Error;
            connection = null;
        }

        connection = new HubConnection(_hubURL);
        connection.StateChanged += connection_StateChanged;
        connection.Closed += connection_Closed;
        connection.Error += connection_Error;

        // The raw Received handler is attached only when the app setting
        // EnableConnectionReceiveEvent equals "true" in any letter case. When attached, it logs
        // every incoming message.
        if (System.Configuration.ConfigurationManager.AppSettings["EnableConnectionReceiveEvent"] != null &&
            System.Configuration.ConfigurationManager.AppSettings["EnableConnectionReceiveEvent"].ToUpper() == "TRUE")
            connection.Received += connection_Received;

        proxy = connection.CreateHubProxy(_hubName);
        // A proxy is set only when both username and password are non-empty. Its address is the
        // hub URL itself, carrying those credentials.
        if (_proxyUsername != string.Empty && _proxyUsername != null && _proxyPassword != string.Empty && _proxyPassword != null)
        {
            WebProxy proxyObj = new WebProxy(_hubURL);
            proxyObj.Credentials = new NetworkCredential(_proxyUsername, _proxyPassword);
            connection.Proxy = proxyObj;
        }

        #region proxy methods
        // The hub proxy maps these server-side method names to the local callbacks. The generic
        // arguments must match the argument types the server sends.
        proxy.On<string, string>("connectionID", ProxyPartnerSessionCallback);
        proxy.On<string, List<SmartCardCommand>>("updateCommand", ProxyUpdateCommand);
        proxy.On<string, List<SmartCardCommand>>("receiveCommandExecuted", ProxyReceiveCommandExecuted);
        proxy.On<string, AppletMetadata, AppletMetadata, AppletMetadata>("receiveApplets", ProxyReceiveApplets);
        proxy.On<bool>("receiveMonitoringStatus", ProxyReceiveMonitoringStatus);
        #endregion
    }

    private void connection_Received(string message)
    {
        LogMessage(this, new LogMessageEventArgs(ConnectionName, message));
    }

    /// <summary>
    /// Logs the error and any inner error. If the access token has expired while still connected,
    /// it is renewed in place.
    /// </summary>
    private void connection_Error(Exception obj)
    {
        LogMessage(this, new LogMessageEventArgs(ConnectionName, obj.Message));
        if (obj.InnerException != null) LogMessage(this, new LogMessageEventArgs(ConnectionName, obj.InnerException.Message));
        if (!HasAccessToken && IsConnected)
            SetAccessToken();
    }

    /// <summary>
    /// Stops and drops the connection, so the next WaitForConnection or Connect builds a fresh one
    /// through Build.
    /// </summary>
    private void connection_Closed()
    {
        LogMessage(this, new LogMessageEventArgs(ConnectionName, "Connection Closed!"));
        if (connection != null)
        {
            connection.Stop();
            connection = null;
        }
    }

    /// <summary>
    /// The sender passed to StateChanged subscribers is the StateChange object, not this hub. Going
    /// from Reconnecting to Connected resends the stored readers. Going to Disconnected or
    /// Reconnecting clears IsMonitoring without raising MonitoringChanged.
    /// </summary>
    private void connection_StateChanged(StateChange obj)
    {
        StateChanged(obj, new ConnectionStateEventArgs()
        {
            ID = ConnectionID.ToString(),
            State = obj.NewState,
            ConnectionName = ConnectionName
        });

        if (obj.OldState == ConnectionState.Reconnecting && obj.NewState == ConnectionState.Connected)
        {
            SendReaders(_readers);
        }

        if (obj.NewState == ConnectionState.Disconnected || obj.NewState == ConnectionState.Reconnecting)
        {
            IsMonitoring = false;
        }

        RaisePropertyChanged("StateChange");
    }

    #region Connection - Connect - Disconnect Functions
    /// <summary>
    /// Returns true only when the login succeeds and the connection then reports Connected. A
    /// failed login returns false and records "Initial login failed" in errors.
    /// </summary>
    public bool Connect(string userName, string password)
    {
        errors.Clear();
        try
        {
            if (connection == null) Build();
            // The out arguments are the token fields themselves, so a failed login leaves them
            // null.
            if (LoginToken(userName, password, out _accessToken, out _refreshToken, out _accessTokenValidTo))
            {
                WaitForConnection();
                // Tells the server the session status "LoginToken". This is sent only if the start
                // reached Connected.
                ReportStatus(ConnectionName, "LoginToken");
                return connection.State == ConnectionState.Connected;
            }
            else
            {
                errors.Add("Initial login failed");
            }
        }
        catch (WebException ex)
        {
            if (ex.Status == WebExceptionStatus.ProtocolError) throw new LoginProtocolException();
            if (ex.Status == WebExceptionStatus.ConnectFailure) throw new ConnectFailedException();
        }
        return connection.State == ConnectionState.Connected;
    }

    /// <summary>
    /// With a valid access token it tries to start; only if that start returns false and a refresh
    /// succeeds does it start again. Without a valid access token but with a refresh token, it
    /// refreshes and then starts. With neither, it does nothing. ConnectFailedException and token
    /// exceptions pass through to the caller.
    /// </summary>
    public void RefreshSession()
    {
        if (HasAccessToken)
        {
            if (!WaitForConnection() && RefreshAccessToken())
            {
                WaitForConnection();
                return;
            }
        }
        else if (HasRefreshToken && RefreshAccessToken())
        {
            WaitForConnection();
        }
    }

    /// <summary>
    /// Waits at most 10000 ms (10 s) for Start. After the wait, only Disconnected counts as
    /// failure. A state such as Connecting after a timeout still returns true.
    /// </summary>
    private bool WaitForConnection()
    {
        errors.Clear();
        try
        {
            if (connection == null) Build();

            // Headers keeps values between starts, so the old bearer value is removed before the
            // current token is added.
            if (connection.Headers.ContainsKey("Authorization")) connection.Headers.Remove("Authorization");
            connection.Headers.Add("Authorization", "Bearer " + _accessToken);
            // A failure inside Start comes out of Wait wrapped in an AggregateException, which the
            // last catch logs and turns into false.
            connection.Start().Wait(10000);
            LogMessage(this, new LogMessageEventArgs(ConnectionName, "Connection is Established!"));
            if (connection.State == Microsoft.AspNet.SignalR.Client.ConnectionState.Disconnected)
            {
                throw new ConnectFailedException();
            }

            return true;
        }
        catch (ConnectFailedException ex)
        {
            throw ex;
        }
        catch (WebException)
        {
            throw new ConnectFailedException();
        }
        catch (Exception ex)
        {
            LogMessage(this, new LogMessageEventArgs(ConnectionName, ex.Message));

            return false;
        }
    }

    /// <summary>
    /// The header is removed before the refresh is tried. If the refresh fails or throws, the
    /// connection is stopped without an Authorization header.
    /// </summary>
    private void SetAccessToken()
    {
        try
        {
            if (connection.Headers.ContainsKey("Authorization"))
            {
                connection.Headers.Remove("Authorization");
            }
            if (!RefreshAccessToken())
            {
                StopConnection();
                return;
            }
            connection.Headers.Add("Authorization", "Bearer " + _accessToken);
            LogMessage(this, new LogMessageEventArgs(ConnectionName, "SetAccessToken with new accessToken..."));
        }
        catch (Exception)
        {
            StopConnection();
        }
    }

    public bool HasAccessToken
    {
        get
        {
            // Needs a non-empty token and an expiry later than now. Example: expires_in 3600
            // received at 10:00 makes this true until 11:00 local time.
            return (_accessToken != null && _accessToken.Length > 0 && _accessTokenValidTo.HasValue && _accessTokenValidTo.Value > DateTime.Now);
        }
    }

    public bool IsMonitoring
    {
        get
        {
            return _isMonitoring;
        }
        set
        {
            _isMonitoring = value;
        }
    }

    public bool HasRefreshToken
    {
        get
        {
            return _refreshToken != null && _refreshToken.Length > 0;
        }
    }
    #endregion

    /// <summary>
    /// Only this object's fields are cleared; the ConnectionStore entry is untouched. Afterwards
    /// both token checks are false, so RefreshSession does nothing until Connect logs in again.
    /// </summary>
    public void ClearTokens()
    {
        _accessTokenValidTo = null;
        _accessToken = null;
        _refreshToken = null;
    }

    public void StopConnection()
    {
        // Only a Connected connection is stopped. One in Connecting or Reconnecting is left
        // running.
        if (this.IsConnected) connection.Stop();
    }

    public bool IsConnected
    {
        get
        {
            if (connection != null && connection.State == ConnectionState.Connected) return true;
            return false;
        }
    }

    public ConnectionState ConnectionState
    {
        get
        {
            // Reports Disconnected after Closed has set the connection to null.
            if (connection == null) return ConnectionState.Disconnected;
            return connection.State;
        }
    }

    /// <summary>
    /// The list is stored and logged before the connection check, so it is kept for the next
    /// reconnect even when offline.
    /// </summary>
    public void SendReaders(List<SmartCardReader> readers)
    {
        _readers = readers;

        if (_readers != null && _readers.Count > 0) LogMessage(this, new LogMessageEventArgs(ConnectionName, _readers.Count.ToString() + " Reader(s) Connected"));

        if (!HasAccessToken && IsConnected)
            SetAccessToken();

        if (IsConnected)
            proxy.Invoke("ReceiveReaderList", _connectionName, _readers);
    }

    /// <summary>
    /// This overload and the one taking DataStoreStatus differ only by the list element type, and
    /// they call different hub methods.
    /// </summary>
    public void SendDataStoreStatus(SmartCardReader reader, List<SmartCardCommand> commands)
    {
        if (!HasAccessToken && IsConnected)
            SetAccessToken();

        if (IsConnected)
            proxy.Invoke("ReceiveAppletCommand", reader, commands);
    }

    public void ReportReaderCommands(SmartCardReader reader, List<SmartCardCommand> commands)
    {
        if (!HasAccessToken && IsConnected)
            SetAccessToken();

        if (IsConnected)
            proxy.Invoke("UpdateCommand", reader, commands);
    }

    public void SendDataStoreStatus(SmartCardReader reader, List<DataStoreStatus> responseStats)
    {
        if (!HasAccessToken && IsConnected)
            SetAccessToken();

        if (IsConnected)
            proxy.Invoke("ReceiveReaderStatus", reader, responseStats);
    }

    public void SendAppletData(SmartCardReader reader, ReceiveAppletDataEventArgs args)
    {
        if (!HasAccessToken && IsConnected)
            SetAccessToken();

        if (IsConnected)
            proxy.Invoke("ReceiveAppletData", reader, args);
    }

    public void SendReader(SmartCardReader reader)
    {
        if (!HasAccessToken && IsConnected)
            SetAccessToken();

        if (IsConnected)
            proxy.Invoke("RequestReaderStatus", reader);
    }

    public void ReportStatus(string cSName, string message)
    {
        if (!HasAccessToken && IsConnected)
            SetAccessToken();

        if (IsConnected)
            proxy.Invoke("SetPartnerSessionStatus", cSName, message);
    }

    /// <summary>
    /// Unlike the methods above, this renews an expired token even when not connected, before the
    /// connection check.
    /// </summary>
    public void ReportMessage(string cSName, string message)
    {
        if (!HasAccessToken)
            this.SetAccessToken();
        if (IsConnected)
            proxy.Invoke("SetMonitoringStatus", cSName, message);
    }

    /// <summary>
    /// Same flow as ReportMessage. The hub method name comes from StringLookup at run time.
    /// </summary>
    public void ReportInfo(string cSName, string message)
    {
        if (!HasAccessToken)
            this.SetAccessToken();
        if (IsConnected)
            proxy.Invoke(StringLookup.GetString(-1527869926), cSName, message);
    }

    /// <summary>
    /// Only the message is logged.
    /// </summary>
    private void ProxyPartnerSessionCallback(string cSName, string message)
    {
        if (LogMessage != null)
        {
            LogMessage(this, new LogMessageEventArgs(ConnectionName, message));
        }
    }

    /// <summary>
    /// IsMonitoring changes only when MonitoringChanged has a subscriber. Without one, the server's
    /// status is dropped.
    /// </summary>
    private void ProxyReceiveMonitoringStatus(bool newStatus)
    {
        if (MonitoringChanged != null)
        {
            IsMonitoring = newStatus;
            MonitoringChanged(this, new MonitoringChangedEventArgs(newStatus));
        }
    }

    private void ProxyReceiveApplets(string readerId, AppletMetadata primaryApplet, AppletMetadata secondaryApplet, AppletMetadata thirdApplet)
    {
        // Adds the SignalR connection id and this hub's name to the server's reader id and three
        // applet records.
        AppletMetadataChanged(this, new AppletMetadataChangedEventArgs(connection.ConnectionId, _connectionName, readerId, primaryApplet, secondaryApplet, thirdApplet));
    }

    private void ProxyUpdateCommand(string clientID, List<OBMETRO.SmartCard.Communication.API.SmartCardCommand> commands)
    {
        ReaderCommandReceived(this, new ReaderCommandEventArgs(connection.ConnectionId, _connectionName, clientID, commands));
    }

    private void ProxyReceiveCommandExecuted(string clientID, List<OBMETRO.SmartCard.Communication.API.SmartCardCommand> commands)
    {
        CommandsReceived(this, new CommandsEventArgs(connection.ConnectionId, _connectionName, clientID, commands));
    }

    #region Token Functions
    /// <summary>
    /// Makes a plain GET to the hub URL through the configured proxy, and any successful response
    /// returns normally. HttpWebRequest raises WebException for error statuses. A 407 answer
    /// becomes ProxyAuthenticationException; every other failure, with or without a response,
    /// becomes ConnectFailedException.
    /// </summary>
    public void TestProxyConnection()
    {
        HttpWebRequest request = WebRequest.Create(_hubURL) as HttpWebRequest;
        request.Method = "GET";
        request.ContentType = "application/x-www-form-urlencoded";

        this.SetProxy(request);

        try
        {
            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse) { }
        }
        catch (WebException ex)
        {
            if (ex.Response != null)
                if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    throw new ProxyAuthenticationException();
                }
                else
                {
                    throw new ConnectFailedException();
                }

            throw new ConnectFailedException();
        }
    }

    /// <summary>
    /// Sends the request through the hub URL as an authenticated proxy when both proxy credentials
    /// are set.
    /// </summary>
    private void SetProxy(HttpWebRequest request)
    {
        if (_proxyUsername != string.Empty && _proxyUsername != null && _proxyPassword != string.Empty && _proxyPassword != null)
        {
            WebProxy proxy = new WebProxy(_hubURL);
            proxy.Credentials = new NetworkCredential(_proxyUsername, _proxyPassword);
            request.Proxy = proxy;
        }
    }

    /// <summary>
    /// Posts a form-encoded password grant and reads the JSON reply as string pairs. Example:
    /// expires_in "1800" gives validTo of now plus 30 minutes. A missing key or non-numeric
    /// expires_in falls into the general catch and returns false with all outputs null.
    /// </summary>
    private bool LoginToken(string userName, string password, out string accessToken, out string refreshToken, out DateTime? validTo)
    {
        ConnectionData connection;

        HttpWebRequest request = WebRequest.Create(_hubURL + @"oauth/token") as HttpWebRequest;
        request.Method = "POST";
        request.ContentType = "application/x-www-form-urlencoded";
        request.CookieContainer = new CookieContainer();

        // A null username or password is sent as an empty value. Both are escaped so characters
        // such as & or = cannot split the form fields.
        string text = string.Concat("grant_type=password&username=", Uri.EscapeDataString(userName ?? string.Empty), "&password=", Uri.EscapeDataString(password ?? string.Empty), "&connectionID=", ConnectionID);
        try
        {
            this.SetProxy(request);
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            request.ContentLength = bytes.Length;
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(bytes, 0, bytes.Length);
            }
            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var responseData = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
                    DateTime validToDt = System.DateTime.Now.Add(new TimeSpan(0, 0, int.Parse(responseData["expires_in"])));
                    accessToken = responseData["access_token"];
                    refreshToken = responseData["refresh_token"];
                    validTo = validToDt;

                    // The store takes the new tokens and expiry. All other fields are passed back
                    // unchanged.
                    connection = ConnectionStore.GetInstance().FindConnection(ConnectionID);
                    connection.SetAccessToken(accessToken);
                    connection.SetRefreshToken(refreshToken);
                    connection.SetAccessTokenValidTo(validToDt);

                    ConnectionStore.GetInstance().UpdateConnection(connection.ConnectionID, connection.ConnectionName, connection.GetHubURL(), connection.GetFlag(), connection.GetAccessToken(), connection.GetAccessTokenValidTo(), connection.GetRefreshToken(), connection.GetProxyUsername(), connection.GetProxyPassword());

                }
            }

            if (accessToken != null)
            {
                return true;
            }
            return false;
        }
        catch (WebException ex)
        {
            // A protocol error (an HTTP error status) becomes ConnectionTimeoutException and a
            // connect failure becomes ConnectFailedException. Other statuses return false.
            if (ex.Status == WebExceptionStatus.ProtocolError) throw new ConnectionTimeoutException();
            if (ex.Status == WebExceptionStatus.ConnectFailure) throw new ConnectFailedException();
            accessToken = null;
            refreshToken = null;
            validTo = null;
            return false;
        }
        catch (Exception)
        {
            accessToken = null;
            refreshToken = null;
            validTo = null;
            return false;
        }
    }

    /// <summary>
    /// Writes the new tokens straight into the fields and the store. On any failure the fields keep
    /// their previous values. A protocol error becomes ConnectionFaultException and a connect
    /// failure becomes ConnectFailedException. SetAccessToken catches these and stops the
    /// connection, while RefreshSession lets them reach its caller.
    /// </summary>
    public bool RefreshAccessToken()
    {
        LogMessage(this, new LogMessageEventArgs(HubURL, "Try to Ensure access token ..."));
        HttpWebRequest request = WebRequest.Create(_hubURL + @"oauth/token") as HttpWebRequest;
        request.Method = "POST";
        request.ContentType = "application/x-www-form-urlencoded";
        request.CookieContainer = new CookieContainer();

        // A null refresh token is sent as an empty value.
        var text = @"grant_type=refresh_token&connectionID=" + ConnectionID + @"&refresh_token=" + Uri.EscapeDataString(_refreshToken ?? string.Empty);
        try
        {
            this.SetProxy(request);
            var bytes = Encoding.UTF8.GetBytes(text);
            request.ContentLength = bytes.Length;
            using (var reqStream = request.GetRequestStream())
            {
                reqStream.Write(bytes, 0, bytes.Length);
            }
            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    LogMessage(this, new LogMessageEventArgs(HubURL, "EnsureAccessTokenEnd"));
                    var responseData = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
                    DateTime validToDt = System.DateTime.Now.Add(new TimeSpan(0, 0, int.Parse(responseData["expires_in"])));
                    _accessToken = responseData["access_token"];
                    _refreshToken = responseData["refresh_token"];
                    _accessTokenValidTo = validToDt;

                    var connection = ConnectionStore.GetInstance().FindConnection(ConnectionID);
                    connection.SetAccessToken(_accessToken);
                    connection.SetRefreshToken(_refreshToken);
                    connection.SetAccessTokenValidTo(validToDt);

                    ConnectionStore.GetInstance().UpdateConnection(connection.ConnectionID, connection.ConnectionName, connection.GetHubURL(), connection.GetFlag(), connection.GetAccessToken(), connection.GetAccessTokenValidTo(), connection.GetRefreshToken(), connection.GetProxyUsername(), connection.GetProxyPassword());

                }
            }
            if (_accessToken != null)
            {
                return true;
            }

            return false;
        }

        catch (WebException ex)
        {
            if (ex.Status == WebExceptionStatus.ProtocolError) throw new ConnectionFaultException();
            if (ex.Status == WebExceptionStatus.ConnectFailure) throw new ConnectFailedException();
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }
    #endregion
    #endregion
}
