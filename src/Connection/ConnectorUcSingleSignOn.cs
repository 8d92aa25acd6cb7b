/*
 * Connects a client to a server through a shared single-sign-on connection and keeps that
 * connection's lock, allowed mode and reported state in step with the server connection. Open and
 * OpenAndIgnoreWaitTimeBetweenRetries wait for the sign-on connection, take its lock, read the
 * allowed mode, and then refuse, wait out the retry interval, or run a connecting handler followed
 * by an authenticated connector. Saved login and server data are written back only if their
 * timestamp is unchanged; otherwise the run disconnects and repeats. Changes made through
 * SetConnectionStateAndRaiseEvent are stored, raised as ConnectionStateChanged and mirrored to the
 * sign-on layer. User mode changes, Close, Dispose and the connector's own NotConnected event all
 * end in DisconnectFromServer.
 */
using System;
using System.Threading;
using CALBEREL.Atlas.Connection.DataTransfer;
using CALBEREL.Atlas.Connection.Discovery;
using CALBEREL.Atlas.Connection.UcSingleSignOn;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Resource;

#pragma warning disable 1591

namespace CALBEREL.Atlas.Connection
{
    #region using

    #endregion


    /// <summary>
    /// Class for connect client <--> server via UC SingleSignOn
    /// </summary>
    internal class ConnectorUcSingleSignOn<TContract> : IATClientConnector, IATClientConnectorFastOpen, IATClientDataTransferManagerSupport, IATClientConnectorGetReconnectWaitTime
        where TContract : class, IATServiceBaseContract
    {
        /// <summary>
        /// Serializes Open, Close and the reopen triggered by a user mode change, and guards the
        /// read of m_isStarted before the sign-on lock is touched after a lost connection.
        /// </summary>
        private readonly object m_syncOpenClose = new object();
        /// <summary>
        /// Held for the whole locked part of OpenConnection, so the Connected recheck, the sign-on
        /// lock and the connecting run happen one at a time.
        /// </summary>
        private readonly object m_syncOpenConnection = new object();

        #region fields

        /// <summary>
        /// Handed unchanged to every ConnectorAuthentication created in OpenConnectionToServer.
        /// </summary>
        private readonly object m_callbackObject;
        /// <summary>
        /// The setter returns a previous context value, which is later passed back to the clearer,
        /// as the user mode handler does around its work.
        /// </summary>
        private readonly Func<object> m_callContextSetter;
        private readonly Action<object> m_callContextClearer;
        /// <summary>
        /// The authenticated connector of the current server connection. OpenConnectionToServer
        /// replaces it and DisconnectFromServer sets it to null, so null means no server connection
        /// exists.
        /// </summary>
        private ConnectorAuthentication<TContract> m_clientConnector;
        /// <summary>
        /// Created and started in the constructor; Dispose stops it and sets it to null.
        /// </summary>
        private ATUcSingleSignOnConnector m_ucSingleSignOnConnector;
        /// <summary>
        /// Set by Open and cleared by Close and Dispose. While it is false, a user mode change does
        /// not reopen, and a lost connection does not lock the sign-on connection or update its
        /// mode.
        /// </summary>
        private bool m_isStarted;
        /// <summary>
        /// Copy of the login data from the last connecting run that reached the server. It is
        /// always assigned through ClientLoginData, so the previous instance is disposed.
        /// </summary>
        private ATClientLoginData m_clientLoginData;
        /// <summary>
        /// Copy of the server data from the same run; it stays null until a run reaches the server.
        /// </summary>
        private ATServerAddressData m_serverLoginData;
        /// <summary>
        /// Cleared when the state becomes Connected. Otherwise it is set from failed runs and from
        /// the exceptions passed to SetConnectionStateAndRaiseEvent.
        /// </summary>
        private Exception m_lastConnectionError;
        private readonly IATConnectionDialogHandler m_connectionDialogHandler;
        private readonly ATServerDiscoveryService m_serverDiscoveryService;
        private readonly ATConnectionInformationServiceClientCache m_serverInfoCache;
        /// <summary>
        /// Shared by every connecting handler created in HandleOpenConnection.
        /// </summary>
        private readonly ATClientConnectorUcSsoConnectingServerCheck<TContract> m_serverCheck;
        /// <summary>
        /// Stored so that each new ConnectorAuthentication receives it in OpenConnectionToServer.
        /// </summary>
        private ATClientInfo m_clientInfo;

        /// <summary>
        /// this object handles the connecting process
        /// </summary>
        private ATClientConnectorUcSsoConnecting<TContract> m_connectingHandler;

        #endregion

        #region properties

        /// <summary>
        /// Uses the server's logged-in user while connected; otherwise it falls back to the last
        /// username saved in the configuration.
        /// </summary>
        public string UcUsername
        {
            get
            {
                ATClientUserInfo loggedInUserInfo = LoggedInUserInfo;
                if (loggedInUserInfo != null)
                {
                    return loggedInUserInfo.UcUsername;
                }
                return ATClientConnectorUcSsoConfigManager.Instance.LoadLastUsername();
            }
        }

        /// <summary>
        /// Never hands out the stored instance. It returns a clone, or, before any run reached a
        /// server, new data built from the last saved server.
        /// </summary>
        public ATServerAddressData ServerInfo
        {
            get
            {
                if (m_serverLoginData == null)
                {
                    return new ATServerAddressData(ATClientConnectorUcSsoConfigManager.Instance.LoadLastServer());
                }
                return m_serverLoginData.Clone();
            }
        }

        private ATClientLoginData ClientLoginData
        {
            get
            {
                return m_clientLoginData;
            }
            // Assigning the same reference does nothing, so an instance is never disposed while it
            // is still held. Any other assignment, including null, disposes the previous instance.
            set
            {
                if (m_clientLoginData == value)
                {
                    return;
                }
                if (m_clientLoginData != null)
                {
                    m_clientLoginData.Dispose();
                }
                m_clientLoginData = value;
            }
        }

        public ATConnectionState ConnectionState { get; private set; }

        /// <summary>
        /// Returns an empty string rather than null when no error is recorded.
        /// </summary>
        public string LastConnectionError
        {
            get
            {
                return m_lastConnectionError != null ? m_lastConnectionError.Message : string.Empty;
            }
        }

        /// <summary>
        /// Falls back to Unknown while no server connection exists.
        /// </summary>
        public ATClientVersionInfo ClientVersion
        {
            get
            {
                if (m_clientConnector == null)
                {
                    return ATClientVersionInfo.Unknown;
                }
                return m_clientConnector.ClientVersion;
            }
        }

        /// <summary>
        /// Null while no server connection exists, just like LoggedInUserInfo below.
        /// </summary>
        public IATServiceBaseContract Connection
        {
            get
            {
                if (m_clientConnector == null)
                {
                    return null;
                }
                return m_clientConnector.Connection;
            }
        }

        public ATClientUserInfo LoggedInUserInfo
        {
            get
            {
                if (m_clientConnector == null)
                {
                    return null;
                }
                return m_clientConnector.LoggedInUserInfo;
            }
        }

        private IATUcSingleSignOnConnectionWrapper SingleSignOn
        {
            get
            {
                return m_ucSingleSignOnConnector.Connection;
            }
        }

        public bool? WasConnectedBeforeOnThisMachine
        {
            get
            {
                return ATClientConnectorUcSsoConfigManager.Instance.WasConnectedBeforeOnThisMachine;
            }
        }

        public ATClientConnectorInfoFlags ConnectorInfo
        {
            get
            {
                ATClientConnectorInfoFlags infoFlags = ATClientConnectorInfoFlags.None;
                // A local copy, so DisconnectFromServer setting the field to null cannot interfere
                // between the check and the call.
                ConnectorAuthentication<TContract> connectorAuthentication = m_clientConnector;
                if (connectorAuthentication != null)
                {
                    ATServerAddressData serverAddressData;
                    ATClientLoginData loginData;
                    connectorAuthentication.GetConnectionData(out serverAddressData, out loginData);
                    // The flag is set only when the connector's own server data asks for automatic
                    // discovery; otherwise None is returned.
                    if (serverAddressData != null && serverAddressData.AutoServerDiscovery)
                    {
                        infoFlags |= ATClientConnectorInfoFlags.UseAutoDiscoveredServer;
                    }
                }
                return infoFlags;
            }
        }

        /// <summary>
        /// Reset to 0 at the start of each locked open attempt, and taken from the connecting
        /// handler when a run ends NotConnected.
        /// </summary>
        public int WaitTimeBeforeReconnectInSeconds { get; private set; }

        public IATUcSingleSignOnService UcSingleSignOnService
        {
            get
            {
                return m_ucSingleSignOnConnector.UcSingleSignOnService;
            }
        }

        #endregion

        /// <summary>
        /// The server check and the discovery service share one info-service cache.
        /// InitUcSsoConnection starts the sign-on connection at once, so it is already running when
        /// Open waits up to two minutes for it.
        /// </summary>
        public ConnectorUcSingleSignOn(object a_callbackObject, Func<object> a_callContextSetter, Action<object> a_callContextClearer, IATConnectionDialogHandler a_connectionDialogHandler, ATConnectionInformationServiceClientCache a_serverInfoCache)
        {
            m_serverInfoCache = a_serverInfoCache;
            m_serverCheck = new ATClientConnectorUcSsoConnectingServerCheck<TContract>(m_serverInfoCache, a_callContextSetter, a_callContextClearer);
            m_serverDiscoveryService = new ATServerDiscoveryService(typeof(IATConnectionInformationService), a_serverInfoCache);
            m_connectionDialogHandler = a_connectionDialogHandler;
            m_callbackObject = a_callbackObject;
            m_callContextSetter = a_callContextSetter;
            m_callContextClearer = a_callContextClearer;
            InitUcSsoConnection();
        }

        #region methods

        /// <summary>
        /// Marks the connector as started before opening, so later user mode changes may reopen it.
        /// Holding m_syncOpenClose keeps Close from running in the middle of an open.
        /// </summary>
        public OpenConnectionResult Open()
        {
            lock (m_syncOpenClose)
            {
                m_isStarted = true;
                OpenConnectionResult result = OpenConnection(false);
                return result;
            }
        }

        /// <summary>
        /// Same as Open, except that the flag passed here lets a ConnectionCurrentlyNotAvailable
        /// mode connect without waiting out the retry interval.
        /// </summary>
        public OpenConnectionResult OpenAndIgnoreWaitTimeBetweenRetries()
        {
            lock (m_syncOpenClose)
            {
                m_isStarted = true;
                OpenConnectionResult result = OpenConnection(true);
                return result;
            }
        }

        public void Dispose()
        {
            try
            {
                // Cleared first, so a lost-connection event arriving during teardown does not lock
                // the sign-on connection.
                m_isStarted = false;
                // Passes false, so the connector's Close is told not to send deinitialize. All
                // exceptions from the whole teardown are swallowed.
                DisconnectFromServer("Disposing", false);
                DeinitUcSsoConnection();
                if (ClientLoginData != null)
                {
                    ClientLoginData.Dispose();
                    ClientLoginData = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Closes the network connection.
        /// </summary>
        /// <param name="a_disconnectReason">the user could enter a disconnect reason, may be empty</param>
        /// <param name="a_sendDeinitializeToServer">send deinitialize to the server</param>
        public void Close(string a_disconnectReason = "", bool a_sendDeinitializeToServer = true)
        {
            // Disconnecting is raised before the lock is taken, so it is published even while an
            // open holds m_syncOpenClose. The reason text becomes the exception message.
            SetConnectionStateAndRaiseEvent(ATConnectionState.Disconnecting, new ATConnectionException(a_disconnectReason, null), false);
            // OpenConnection itself calls Close while holding this lock on the same thread; a
            // Monitor lock is reentrant, so that call does not block.
            lock (m_syncOpenClose)
            {
                try
                {
                    m_isStarted = false;

                    // A local copy, because HandleOpenConnection sets the field back to null when
                    // its run ends.
                    ATClientConnectorUcSsoConnecting<TContract> connectingHandler = m_connectingHandler;
                    if (connectingHandler != null)
                        connectingHandler.CancelConnectionEstablishment();

                    DisconnectFromServer(a_disconnectReason, a_sendDeinitializeToServer);
                }
                catch (Exception ae)
                {
                    AtlasCltLog.Connection.TRACE(ae);
                }
            }
            // NotConnected is raised after the lock is released. If the state already equals the
            // requested one, only the sign-on state is refreshed.
            SetConnectionStateAndRaiseEvent(ATConnectionState.NotConnected, new ATConnectionException(a_disconnectReason, null), false);
        }

        public void SwitchToOnlineOrOffline(bool a_isConnectionAllowed)
        {
            // The resulting mode change comes back through
            // UcSingleSignOnConnection_ConnectionAllowedByUserChanged, which then opens or tears
            // down the connection.
            m_ucSingleSignOnConnector.Connection.SwitchToOnlineOrOfflineMode(a_isConnectionAllowed);
        }

        public bool IsOnlineMode
        {
            get
            {
                try
                {
                    ATAllowedConnectionMode atAllowedConnectionMode = m_ucSingleSignOnConnector.Connection.GetConnectionAllowed();
                    // Only Offline counts as offline. ClientChangedToTemporaryOffline still
                    // reports true here.
                    return !(atAllowedConnectionMode == ATAllowedConnectionMode.Offline);
                }
                catch
                {
                    // A failing query is reported as online.
                    return true;
                }
            }
        }

        public void SetClientInfo(ATClientInfo a_clientInfo)
        {
            // Always stored. It is pushed to the server only while connected; otherwise the next
            // OpenConnectionToServer applies it.
            m_clientInfo = a_clientInfo;

            try
            {
                if (m_clientConnector != null && m_clientConnector.ConnectionState == ATConnectionState.Connected)
                {
                    m_clientConnector.SetClientInfo(m_clientInfo);
                }
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.ERROR(ex, null, ATLogLevel.Error);
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Returns early, without changing state, when already connected. The two-minute wait below
        /// runs outside any try, so its exception reaches the caller of Open directly.
        /// </summary>
        private OpenConnectionResult OpenConnection(bool a_ignoreWaitTimeBetweenConnectionRetries)
        {
            OpenConnectionResult result = new OpenConnectionResult(ATConnectionState.NotConnected, null, false, false);
            if (ConnectionState == ATConnectionState.Connected)
            {
                return new OpenConnectionResult(ConnectionState, new ATConnectionException(ResX.Ids_ConnectionAlreadyConnectedObj, null), false, false);
            }
            if (!m_ucSingleSignOnConnector.WaitForConnected(TimeSpan.FromMinutes(2.0), true))
            {
                throw new ATConnectionException(ResX.Ids_ConnectionNoAccessToUcSsoObj, null);
            }
            // An unlocked first read. Offline refuses before ConnectionPending is ever raised.
            ATAllowedConnectionMode connectionAllowed = SingleSignOn.GetConnectionAllowed();
            if (connectionAllowed == ATAllowedConnectionMode.Offline)
            {
                AtlasCltLog.Connection.TRACE("Client befindet sich im Offline Modus.");
                SetConnectionStateAndRaiseEvent(ATConnectionState.NotConnected, null, false);
                return new OpenConnectionResult(ATConnectionState.NotConnected, new ATConnectionException(ResX.Ids_ConnectionUserChangedToOfflineModeObj, null), false, false);
            }
            // ConnectionPending is published before waiting for the inner lock.
            SetConnectionStateAndRaiseEvent(ATConnectionState.ConnectionPending, null, false);
            AtlasCltLog.Connection.TRACE("Start open connection.");
            lock (m_syncOpenConnection)
            {
                // Checked again because another attempt may have connected while this one waited
                // for the lock.
                if (ConnectionState == ATConnectionState.Connected)
                {
                    return new OpenConnectionResult(ConnectionState, new ATConnectionException(ResX.Ids_ConnectionAlreadyConnectedObj, null), false, false);
                }
                WaitTimeBeforeReconnectInSeconds = 0;
                // Zero or a negative id means the lock was not obtained. The throw below happens
                // inside the try, so the catch turns it into a NotConnected result and the finally
                // unlocks only a nonzero id.
                int lockId = WaitForSingleSignOnLock();
                try
                {
                    if (lockId <= 0)
                    {
                        AtlasCltLog.Connection.WARNING("UcSingleSignOn Lock kann nicht angefordert werden.");
                        throw new ATConnectionException(ResX.Ids_ConnectionNoAccessToUcSsoObj, null);
                    }
                    // Read again under the lock, since the mode may have changed after the
                    // unlocked read.
                    connectionAllowed = SingleSignOn.GetConnectionAllowed();
                    AtlasCltLog.Connection.INFO("SingleSignOn-Flags: {0}", new object[]
                    {
                        connectionAllowed
                    });
                    // Both offline modes refuse. Any mode other than
                    // ConnectionCurrentlyNotAvailable connects at once.
                    // ConnectionCurrentlyNotAvailable connects only if the retry gate below allows
                    // it.
                    if (connectionAllowed == ATAllowedConnectionMode.ClientChangedToTemporaryOffline || connectionAllowed == ATAllowedConnectionMode.Offline)
                    {
                        result = new OpenConnectionResult(ATConnectionState.NotConnected, new ATConnectionException(ResX.Ids_ConnectionUserChangedToOfflineModeObj, null), false, false);
                    }
                    else if (connectionAllowed != ATAllowedConnectionMode.ConnectionCurrentlyNotAvailable)
                    {
                        result = DoOpenConnection(lockId);
                    }
                    else
                    {
                        long timeOfLastConnectionTryInSeconds = SingleSignOn.GetTimeOfLastConnectionTryInSeconds(lockId);
                        // The value stored for the last try is compared with the minimum
                        // keep-alive interval, or the caller's flag overrides the check. If
                        // neither holds, result keeps its initial NotConnected value with no
                        // exception, and no attempt is made.
                        if (timeOfLastConnectionTryInSeconds > ATClientConnectionConfiguration.GetKeepAliveTimerIntervalMinInSec() | a_ignoreWaitTimeBetweenConnectionRetries)
                        {
                            result = DoOpenConnection(lockId);
                        }
                    }
                    // Checked after the connect because the user may have gone offline during it.
                    // A connection made in that case is closed again and reported as NotConnected
                    // with the offline-mode message.
                    ATAllowedConnectionMode connectionAllowedAfterOpen = SingleSignOn.GetConnectionAllowed();
                    if (result != null && result.State == ATConnectionState.Connected && (connectionAllowedAfterOpen == ATAllowedConnectionMode.ClientChangedToTemporaryOffline || connectionAllowedAfterOpen == ATAllowedConnectionMode.Offline))
                    {
                        result.State = ATConnectionState.NotConnected;
                        result.InternalException = new ATConnectionException(ResX.Ids_ConnectionUserChangedToOfflineModeObj, null);
                        Close("switched to offline-state while connecting", true);
                    }
                }
                catch (Exception ex)
                {
                    // Every failure in the locked section, including the lock failure above, ends
                    // as a NotConnected result that carries the exception.
                    AtlasCltLog.Connection.TRACE(ex);
                    if (result == null)
                    {
                        result = new OpenConnectionResult(ATConnectionState.NotConnected, ex, false, false);
                    }
                    else
                    {
                        result.InternalException = ex;
                        result.State = ATConnectionState.NotConnected;
                    }
                }
                finally
                {
                    AtlasCltLog.Connection.INFO("Status: {0} ", new object[]
                    {
                        ConnectionState
                    });
                    // Unlock errors are only logged, so they cannot replace the result computed
                    // above.
                    if (lockId != 0)
                    {
                        try
                        {
                            SingleSignOn.Unlock(lockId);
                        }
                        catch (Exception ex)
                        {
                            AtlasCltLog.Connection.WARNING(ex);
                        }
                    }
                }
                if (result == null)
                {
                    result = new OpenConnectionResult(ATConnectionState.NotConnected, null, false, false);
                }
                // The outcome is published once from the result. SetConnectionStateAndRaiseEvent
                // ignores it when the state already matches.
                SetConnectionStateAndRaiseEvent(result.State, result.InternalException, false);
            }
            return result;
        }

        /// <summary>
        /// Session flags are read once and reused if the run repeats. Each pass that ends neither
        /// Connected nor UserCanceled marks the sign-on mode as ConnectionCurrentlyNotAvailable and
        /// stamps the try time. The loop repeats only on RequireDisconnectAndReconnect, which
        /// HandleOpenConnection returns when the saved login data changed underneath it.
        /// </summary>
        private OpenConnectionResult DoOpenConnection(int a_lockId)
        {
            ATUcSsoSessionStateFlags sessionFlags = SingleSignOn.GetSessionFlags(a_lockId);
            ATClientConnectingUcSsoResult connectingResult;
            ATConnectionState newConnectionState;
            bool userCanceled = false;
            Exception disconnectReason = null;
            do
            {
                connectingResult = HandleOpenConnection(sessionFlags);
                switch (connectingResult)
                {
                    case ATClientConnectingUcSsoResult.Connected:
                        newConnectionState = ATConnectionState.Connected;
                        // Continue jumps to the while condition, which is false for Connected, so
                        // the loop ends.
                        continue;
                    case ATClientConnectingUcSsoResult.UserCanceled:
                        userCanceled = true;
                        disconnectReason = new ATConnectionException(ResX.Ids_ConnectionUserCanceledConnectionObj, null);
                        newConnectionState = ATConnectionState.NotConnected;
                        // Records a temporary offline mode and stamps the try time in the sign-on
                        // connection, so later opens are refused until the mode changes again.
                        SetConnectionAllowedState(a_lockId, ATAllowedConnectionMode.ClientChangedToTemporaryOffline);
                        continue;
                }
                // An ATConnectionException is kept as it is; any other error, or none, is wrapped
                // in a server-not-available exception.
                disconnectReason = ((m_lastConnectionError is ATConnectionException) ? m_lastConnectionError : new ATConnectionException(ResX.Ids_ConnectionServerNotAvailableObj, m_lastConnectionError, null));
                newConnectionState = ATConnectionState.NotConnected;
                SetConnectionAllowedState(a_lockId, ATAllowedConnectionMode.ConnectionCurrentlyNotAvailable);
            }
            while (connectingResult == ATClientConnectingUcSsoResult.RequireDisconnectAndReconnect);
            return new OpenConnectionResult(newConnectionState, disconnectReason, false, userCanceled);
        }

        /// <summary>
        /// The timestamp loaded with the saved data acts as a version check: a save succeeds only
        /// if nothing saved newer data since the load. For example, if another writer saves between
        /// the load and the save, isSaved is false and the run returns
        /// RequireDisconnectAndReconnect, so DoOpenConnection repeats with fresh data.
        /// </summary>
        private ATClientConnectingUcSsoResult HandleOpenConnection(ATUcSsoSessionStateFlags a_ucssoFlags)
        {
            string loginDataTimestamp = ATClientConnectorUcSsoConfigManager.Instance.LoadLastLoginData(out ATClientLoginData loginData, out ATServerAddressData serverAddressData, true);
            AtlasCltLog.Connection.TRACE("Loading Connection data: LoginData: {0} ServerData: {1}", new object[]
            {
                loginData,
                serverAddressData
            });
            // A new handler is used for each run. It is stored in the field so Close can cancel
            // it, the using block disposes it, and the field is cleared after the block.
            this.m_connectingHandler = new ATClientConnectorUcSsoConnecting<TContract>(this.m_serverDiscoveryService, this.m_connectionDialogHandler, this.m_serverInfoCache, this.m_serverCheck);
            ATClientConnectingUcSsoResult result;
            using (this.m_connectingHandler)
            {
                ATClientConnectingUcSsoResult connectingResult = m_connectingHandler.OpenConnection(loginData, serverAddressData, a_ucssoFlags);
                if (connectingResult == ATClientConnectingUcSsoResult.Connected)
                {
                    // The saved data has server auto discovery switched off, and, for
                    // Windows-integrated login, automatic authentication switched off.
                    this.m_connectingHandler.CurrentServerData.AutoServerDiscovery = false;
                    if (this.m_connectingHandler.CurrentLoginData.LoginMode == ATClientLoginMode.WindowsIntegrated)
                    {
                        this.m_connectingHandler.CurrentLoginData.AutoAuthentication = false;
                    }
                    // The data is saved before connecting to the server, so a conflicting save
                    // stops the run before any server connection exists.
                    bool isSaved = ATClientConnectorUcSsoConfigManager.Instance.SaveLastLoginDataIfTimestampNotChanged(this.m_connectingHandler.CurrentLoginData, this.m_connectingHandler.CurrentServerData, true, loginDataTimestamp);
                    if (!isSaved)
                    {
                        return ATClientConnectingUcSsoResult.RequireDisconnectAndReconnect;
                    }
                    OpenConnectionResult openConnectionResult = this.OpenConnectionToServer(this.m_connectingHandler.CurrentLoginData, this.m_connectingHandler.CurrentServerData);
                    // Copies are kept whether or not the server connection succeeded, so
                    // GetConnectionData and ServerInfo reflect the last attempt.
                    this.ClientLoginData = this.m_connectingHandler.CurrentLoginData.Clone();
                    this.m_serverLoginData = this.m_connectingHandler.CurrentServerData.Clone();
                    if (openConnectionResult.State != ATConnectionState.Connected)
                    {
                        connectingResult = ATClientConnectingUcSsoResult.NotConnected;
                        this.m_lastConnectionError = openConnectionResult.InternalException;
                    }
                    else
                    {
                        // Reloads only to get a fresh timestamp; the loaded data itself is not
                        // used. The save below then adds the username reported by the server, and
                        // a conflict disconnects again and asks for a repeat.
                        loginDataTimestamp = ATClientConnectorUcSsoConfigManager.Instance.LoadLastLoginData(out loginData, out serverAddressData, true);
                        this.ClientLoginData.UcUsername = this.m_clientConnector.LoggedInUserInfo.UcUsername;
                        isSaved = ATClientConnectorUcSsoConfigManager.Instance.SaveLastLoginDataIfTimestampNotChanged(this.ClientLoginData, this.m_serverLoginData, true, loginDataTimestamp);
                        if (!isSaved)
                        {
                            this.DisconnectFromServer(string.Empty, false);
                            return ATClientConnectingUcSsoResult.RequireDisconnectAndReconnect;
                        }
                        connectingResult = ATClientConnectingUcSsoResult.Connected;
                    }
                }
                else if (connectingResult == ATClientConnectingUcSsoResult.NotConnected)
                {
                    // Only a NotConnected result copies the wait time and error; other results
                    // such as UserCanceled leave both untouched.
                    this.WaitTimeBeforeReconnectInSeconds = this.m_connectingHandler.WaitTimeBeforeReconnectInSeconds;
                    this.m_lastConnectionError = this.m_connectingHandler.LastException;
                }
                result = connectingResult;
            }
            this.m_connectingHandler = null;
            return result;
        }

        /// <summary>
        /// Drops any previous connector first, so only one exists at a time. Version_7 and
        /// Version_94 are passed to the connector as its version bounds.
        /// </summary>
        private OpenConnectionResult OpenConnectionToServer(ATClientLoginData a_clientLoginData, ATServerAddressData a_serverData)
        {
            DisconnectFromServer(string.Empty, false);
            m_clientConnector = new ConnectorAuthentication<TContract>(a_serverData, a_clientLoginData, m_callbackObject, m_callContextSetter, m_callContextClearer, m_serverInfoCache, ATClientVersionInfo.Version_7, ATClientVersionInfo.Version_94);
            m_clientConnector.SetClientInfo(m_clientInfo);
            OpenConnectionResult result = m_clientConnector.Open();
            // Subscribed only after Open returns, so state changes during Open itself are not
            // handled here; the returned result is used instead.
            m_clientConnector.ConnectionStateChanged += (m_clientConnector_ConnectionStateChanged);
            return result;
        }

        /// <summary>
        /// Reacts only to NotConnected. It publishes Disconnecting, tears down the connector,
        /// publishes NotConnected with the connector's exception, and then updates the sign-on
        /// mode.
        /// </summary>
        private void m_clientConnector_ConnectionStateChanged(object a_sender, ATConnectionStateChangedEventArgs a_e)
        {
            if (a_e.State != ATConnectionState.NotConnected)
            {
                return;
            }
            SetConnectionStateAndRaiseEvent(ATConnectionState.Disconnecting, a_e.InternalException, false);
            DisconnectFromServer(a_e.ErrorMessage, true);
            SetConnectionStateAndRaiseEvent(a_e.State, a_e.InternalException, false);
            InitUcSingleSignOnWithConnectionState(a_e);
        }

        /// <summary>
        /// Does nothing when no connector exists. The handler is unsubscribed before Close, so the
        /// connector's own closing event does not re-enter
        /// m_clientConnector_ConnectionStateChanged. Errors are logged at trace level and never
        /// rethrown.
        /// </summary>
        private void DisconnectFromServer(string a_disconnectReason, bool a_sendDeinitializeToServer)
        {
            try
            {
                ConnectorAuthentication<TContract> clientConnector = m_clientConnector;
                if (clientConnector == null)
                {
                    return;
                }
                IATServiceBaseContract connection = m_clientConnector.Connection;
                if (connection != null)
                {
                    connection.Deinitialize();
                }
                m_clientConnector.ConnectionStateChanged -= (m_clientConnector_ConnectionStateChanged);
                m_clientConnector.Close(a_disconnectReason, a_sendDeinitializeToServer);
                ATCSServices.SafeDispose(m_clientConnector);
                m_clientConnector = null;
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.TRACE(ex, null, ATLogEventType.Information);
            }
        }

        /// <summary>
        /// Makes one attempt, always pauses 500 ms, and tries once more only if the first attempt
        /// returned 0. For example, 0 then 5 yields 5, while 0 then 0 yields 0, which callers treat
        /// as failure.
        /// </summary>
        private int WaitForSingleSignOnLock()
        {
            AtlasCltLog.Connection.TRACE("Waiting for UC Single Sign On Lock...");
            int connectionLockId = SingleSignOn.Lock();
            Thread.Sleep(500);
            if (connectionLockId == 0)
            {
                connectionLockId = SingleSignOn.Lock();
            }
            return connectionLockId;
        }

        /// <summary>
        /// Returns at once unless started. Otherwise it takes the sign-on lock and, after a
        /// connection closed by fault, marks ConnectionCurrentlyNotAvailable, so the next
        /// OpenConnection waits out the retry interval.
        /// </summary>
        private void InitUcSingleSignOnWithConnectionState(ATConnectionStateChangedEventArgs a_args = null)
        {
            lock (m_syncOpenClose)
            {
                if (!m_isStarted)
                {
                    return;
                }
            }
            int lockId = 0;
            try
            {
                lockId = WaitForSingleSignOnLock();
                if (lockId > 0)
                {
                    // With null arguments, only the lock is taken and released.
                    if (a_args != null && a_args.ClosedByFault)
                    {
                        SingleSignOn.SetConnectionAllowed(lockId, ATAllowedConnectionMode.ConnectionCurrentlyNotAvailable);
                    }
                }
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.ERROR(ex, null, ATLogLevel.Error);
            }
            finally
            {
                try
                {
                    if (SingleSignOn != null && lockId >= 0)
                    {
                        SingleSignOn.Unlock(lockId);
                    }
                }
                catch (Exception ex)
                {
                    AtlasCltLog.Connection.TRACE(ex);
                }
            }
        }

        private void SetConnectionStateToSso(ATConnectionState a_connectionState)
        {
            try
            {
                ATClientUserInfo loggedInUserInfo = LoggedInUserInfo;
                // An empty username is reported while no user is logged in, and an empty message
                // when no error is recorded.
                string ucUsername = (loggedInUserInfo == null) ? string.Empty : loggedInUserInfo.UcUsername;
                string lastConnectionErrorMessage = string.Empty;
                if (m_lastConnectionError != null)
                    lastConnectionErrorMessage = m_lastConnectionError.Message;
                SingleSignOn.SetConnectionState(a_connectionState, ucUsername, lastConnectionErrorMessage);
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.TRACE(ex);
            }
        }

        private void SetConnectionAllowedState(int a_lockId, ATAllowedConnectionMode? a_allowConnectionMode)
        {
            try
            {
                // A null mode or a lock id of 0 writes nothing. Otherwise the try time is stamped
                // together with the mode, and OpenConnection reads it back for the retry gate.
                if (a_allowConnectionMode != null && a_lockId != 0)
                {
                    SingleSignOn.SetConnectionAllowed(a_lockId, a_allowConnectionMode.Value);
                    SingleSignOn.SetConnectionTryTime(a_lockId);
                }
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.TRACE(ex);
            }
        }

        /// <summary>
        /// When the state is unchanged it returns early, but the finally still pushes the state to
        /// the sign-on connection. The stored error is cleared on Connected and otherwise replaced
        /// by the new exception; a null exception keeps the previous error. For example,
        /// NotConnected with null keeps the last error message.
        /// </summary>
        private void SetConnectionStateAndRaiseEvent(ATConnectionState a_newConnectionState, Exception a_exception = null, bool a_userCanceled = false)
        {
            try
            {
                if (ConnectionState == a_newConnectionState)
                {
                    return;
                }
                AtlasCltLog.Connection.TRACE("Neuer Verbindungsstatus: {0}", new object[]
                {
                    a_newConnectionState
                });
                if (a_newConnectionState == ATConnectionState.Connected)
                {
                    m_lastConnectionError = null;
                }
                else
                {
                    m_lastConnectionError = (a_exception ?? m_lastConnectionError);
                }
                // Set before raising, so handlers that read ConnectionState see the new value.
                ConnectionState = a_newConnectionState;
                RaiseStateChanged(a_newConnectionState, a_exception, a_userCanceled);
                AtlasCltLog.Connection.TRACE("Neuer Verbindungsstatus: {0}", new object[]
                {
                    a_newConnectionState
                });
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.WARNING(ex, null, ATLogLevel.Warning);
            }
            finally
            {
                try
                {
                    SetConnectionStateToSso(a_newConnectionState);
                }
                catch (Exception ex)
                {
                    AtlasCltLog.Connection.WARNING(ex, null, ATLogLevel.Warning);
                }
            }
        }

        #endregion

        #region UcSso

        private void InitUcSsoConnection()
        {
            m_ucSingleSignOnConnector = new ATUcSingleSignOnConnector();
            // Subscribes before Start, so changes raised once the connection runs reach the
            // handler.
            m_ucSingleSignOnConnector.Connection.ConnectionAllowedByUserChanged += (UcSingleSignOnConnection_ConnectionAllowedByUserChanged);
            m_ucSingleSignOnConnector.Start();
        }

        private void DeinitUcSsoConnection()
        {
            // Makes repeated calls, such as a second Dispose, do nothing.
            if (m_ucSingleSignOnConnector == null)
            {
                return;
            }
            m_ucSingleSignOnConnector.Connection.ConnectionAllowedByUserChanged -= (UcSingleSignOnConnection_ConnectionAllowedByUserChanged);
            m_ucSingleSignOnConnector.Stop();
            ATCSServices.SafeDispose(m_ucSingleSignOnConnector);
            m_ucSingleSignOnConnector = null;
        }

        /// <summary>
        /// Runs inside the call context from m_callContextSetter, which the finally always
        /// restores. It first re-raises the current state, so listeners receive the new
        /// IsOnlineMode.
        /// </summary>
        private void UcSingleSignOnConnection_ConnectionAllowedByUserChanged(object a_sender, ATIsConnectionAllowedByUserChangedEventArgs a_e)
        {
            var old = m_callContextSetter.Invoke();
            try
            {
                RaiseStateChanged(ConnectionState, null);
                switch (a_e.ConnectionAllowedStateNew)
                {
                    case ATAllowedConnectionMode.Online:
                    case ATAllowedConnectionMode.ConnectionCurrentlyNotAvailable:
                        // A pending or existing connection is left alone, so an attempt is never
                        // started twice; a connector that was closed stays closed.
                        lock (m_syncOpenClose)
                        {
                            if (m_isStarted && ConnectionState != ATConnectionState.Connected && ConnectionState != ATConnectionState.ConnectionPending)
                            {
                                // The result is discarded because OpenConnection publishes the
                                // state itself. An exception from its sign-on wait leaves this
                                // handler.
                                OpenConnection(false);
                            }
                        }
                        break;
                    case ATAllowedConnectionMode.ClientChangedToTemporaryOffline:
                    case ATAllowedConnectionMode.Offline:
                        // The offline modes tear down only an existing or pending connection. This
                        // follows the same steps as Close, but without m_syncOpenClose and without
                        // cancelling a connecting run.
                        if (ConnectionState != ATConnectionState.NotConnected && ConnectionState != ATConnectionState.Disconnecting)
                        {
                            ATResourceString resourceStringConnectionInterruptedText = ResX.Ids_ConnectionUserChangedToOfflineModeObj;
                            SetConnectionStateAndRaiseEvent(ATConnectionState.Disconnecting, new ATConnectionException(resourceStringConnectionInterruptedText, null), false);
                            DisconnectFromServer(resourceStringConnectionInterruptedText.Value, true);
                            SetConnectionStateAndRaiseEvent(ATConnectionState.NotConnected, new ATConnectionException(resourceStringConnectionInterruptedText, null), false);
                        }
                        break;
                }
            }
            finally
            {
                m_callContextClearer(old);
            }
        }
        #endregion

        #region IATClientConnector Members

        public event EventHandler<ATConnectionStateChangedEventArgs> ConnectionStateChanged;

        /// <summary>
        /// Raise ConnectionStateChanged event
        /// </summary>
        /// <param name="a_newConnectionState">new State</param>
        /// <param name="a_disconnectReason">Reason for connection loss</param>
        private void RaiseStateChanged(ATConnectionState a_newConnectionState, Exception a_disconnectReason, bool a_userCanceled = false)
        {
            try
            {
                // On Connected, cached info-service connections are closed before listeners are
                // notified.
                if (a_newConnectionState == ATConnectionState.Connected)
                {
                    m_serverInfoCache.CloseAllConnections();
                }
                EventHandler<ATConnectionStateChangedEventArgs> connectionStateChanged = ConnectionStateChanged;
                if (connectionStateChanged != null)
                {
                    // IsOnlineMode is queried at the moment the event is raised, so the arguments
                    // carry the mode current at that point.
                    connectionStateChanged(this, new ATConnectionStateChangedEventArgs(a_newConnectionState, a_disconnectReason, false, a_userCanceled, IsOnlineMode));
                }
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.WARNING(ex, null, ATLogLevel.Warning);
            }
        }

        /// <summary>
        /// Get ServerInfo and UserInfo
        /// </summary>
        /// <param name="a_serverData">ServerInfo</param>
        /// <param name="a_loginData">LoginUserInfo</param>
        public void GetConnectionData(out ATServerAddressData a_serverData, out ATClientLoginData a_loginData)
        {
            // Both values are copies taken together, or both are null. Whether login data exists
            // decides which; HandleOpenConnection always assigns both copies together.
            if (ClientLoginData != null)
            {
                a_loginData = ClientLoginData.Clone();
                a_serverData = m_serverLoginData.Clone();
                return;
            }
            a_serverData = null;
            a_loginData = null;
        }

        #endregion
    }
}
