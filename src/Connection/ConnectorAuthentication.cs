using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using CALBEREL.Atlas.Connection.DataTransfer;
using CALBEREL.Atlas.Connection.WcfExtensions;
using CALBEREL.Atlas.CredentialStore;

namespace CALBEREL.Atlas.Connection
{
    /// <summary>
    /// The connection to one server with a login: opens a duplex channel over net.tcp, logs in
    /// within the client version range, keeps the channel alive and reports its state. It starts
    /// and ends Disconnected; a failed open reports ConnectionLost, a connection that breaks reports
    /// Disconnected.
    /// </summary>
    internal class ConnectorAuthentication<TContract> : IATClientConnector, IATClientConnectorFastOpen, IATClientDataTransferManagerSupport
        where TContract : class, IATServiceBaseContract
    {
        /// <summary>
        /// Mono's duplex channel never completes the close handshake; there the channel is closed
        /// by aborting it, after the server was told by Deinitialize.
        /// </summary>
        private static readonly bool s_abortToClose = Type.GetType("Mono.Runtime") != null;

        private readonly object m_sync = new object();
        private readonly ATServerAddressData m_serverData;
        private readonly ATClientLoginData m_loginData;
        private readonly object m_callbackObject;
        private readonly Func<object> m_callContextSetter;
        private readonly Action<object> m_callContextClearer;
        private readonly ATClientVersionInfo m_minVersion;
        private readonly ATClientVersionInfo m_maxVersion;
        private readonly TimeSpan? m_sendTimeout;
        private DuplexChannelFactory<TContract> m_factory;
        private TContract m_connection;
        private Timer m_keepAliveTimer;
        private ATClientInfo m_clientInfo;
        private bool m_isOnline = true;
        private int m_keepAliveRunning;
        private DateTime m_lastKeepAliveAnswer;

        public ConnectorAuthentication(ATClientConnectorWithCustomLoginParam a_param, object a_callbackObject, Func<object> a_callContextSetter, Action<object> a_callContextClearer, ATConnectionInformationServiceClientCache a_serverInfoCache)
            : this(new ATServerAddressData(a_param.CreateServerUri()), a_param.CreateLoginData(), a_callbackObject, a_callContextSetter, a_callContextClearer, a_serverInfoCache, a_param.MinVersion, a_param.MaxVersion)
        {
            m_sendTimeout = a_param.SendTimeout;
        }

        public ConnectorAuthentication(Uri a_serverUri, ATClientLoginData a_loginData, object a_callbackObject, Func<object> a_callContextSetter, Action<object> a_callContextClearer, ATConnectionInformationServiceClientCache a_serverInfoCache, ATClientVersionInfo a_minVersion, ATClientVersionInfo a_maxVersion)
            : this(new ATServerAddressData(a_serverUri), a_loginData, a_callbackObject, a_callContextSetter, a_callContextClearer, a_serverInfoCache, a_minVersion, a_maxVersion)
        {
        }

        public ConnectorAuthentication(ATServerAddressData a_serverData, ATClientLoginData a_loginData, object a_callbackObject, Func<object> a_callContextSetter, Action<object> a_callContextClearer, ATConnectionInformationServiceClientCache a_serverInfoCache, ATClientVersionInfo a_minVersion, ATClientVersionInfo a_maxVersion)
        {
            m_serverData = a_serverData ?? throw new ArgumentNullException(nameof(a_serverData));
            // An own copy: the caller may dispose its login (and the password in it) after the open.
            m_loginData = (a_loginData ?? throw new ArgumentNullException(nameof(a_loginData))).Clone();
            m_callbackObject = a_callbackObject;
            m_callContextSetter = a_callContextSetter;
            m_callContextClearer = a_callContextClearer;
            m_minVersion = a_minVersion;
            m_maxVersion = a_maxVersion;
        }

        public event EventHandler<ATConnectionStateChangedEventArgs> ConnectionStateChanged;

        public ATConnectionState ConnectionState { get; private set; } = ATConnectionState.Disconnected;

        public bool? WasConnectedBeforeOnThisMachine => null;

        public string UcUsername => LoggedInUserInfo?.UcUsername ?? m_loginData.UcUsername;

        public IATServiceBaseContract Connection => m_connection;

        public ATServerAddressData ServerInfo => m_serverData.Clone();

        public ATClientUserInfo LoggedInUserInfo { get; private set; }

        public ATClientConnectorInfoFlags ConnectorInfo => m_serverData.AutoServerDiscovery ? ATClientConnectorInfoFlags.UseAutoDiscoveredServer : ATClientConnectorInfoFlags.None;

        public ATClientVersionInfo ClientVersion { get; private set; }

        public bool IsOnlineMode => m_isOnline;

        public OpenConnectionResult OpenAndIgnoreWaitTimeBetweenRetries() => Open();

        public OpenConnectionResult Open()
        {
            lock (m_sync)
            {
                if (ConnectionState == ATConnectionState.Connected)
                {
                    return new OpenConnectionResult(ATConnectionState.Connected, null, false);
                }
                if (!m_isOnline)
                {
                    return new OpenConnectionResult(ATConnectionState.Disconnected, new ATConnectionException("The connector is offline."), false);
                }

                SetState(ATConnectionState.ConnectionPending, null);
                object callContext = m_callContextSetter?.Invoke();
                try
                {
                    var binding = new NetTcpBinding(SecurityMode.None) { ReceiveTimeout = TimeSpan.MaxValue };
                    if (m_sendTimeout != null)
                    {
                        binding.SendTimeout = m_sendTimeout.Value;
                    }
                    m_factory = new DuplexChannelFactory<TContract>(new InstanceContext(m_callbackObject), binding, new EndpointAddress(m_serverData.CreateUri()));
                    m_connection = m_factory.CreateChannel();
                    var channel = (IClientChannel)m_connection;
                    channel.Open();
                    ClientVersion = m_connection.Login(m_loginData.LoginMode, LoginUser(), m_loginData.Password.ToUnsecureString(), m_minVersion, m_maxVersion);
                    if (ClientVersion < m_minVersion || ClientVersion > m_maxVersion)
                    {
                        throw new ATConnectionException($"The server serves client version {ClientVersion}, not one from {m_minVersion} to {m_maxVersion}.");
                    }
                    LoggedInUserInfo = m_connection.GetCurrentUserInfo();
                    if (m_clientInfo != null)
                    {
                        m_connection.SetClientInfo(m_clientInfo);
                    }
                    channel.Faulted += OnChannelFaulted;
                    TimeSpan keepAlive = ATClientConnectionConfiguration.GetKeepAliveTimeIntervall();
                    m_lastKeepAliveAnswer = DateTime.UtcNow;
                    m_keepAliveTimer = new Timer(OnKeepAlive, channel, keepAlive, keepAlive);
                    SetState(ATConnectionState.Connected, null);
                    return new OpenConnectionResult(ATConnectionState.Connected, null, false);
                }
                catch (Exception ex)
                {
                    Exception error = MapException(ex);
                    AtlasCltLog.Connection.WARNING("Connecting to {0} failed: {1}", m_serverData.ServerAddress, ex);
                    ReleaseChannel(false);
                    ConnectionState = ATConnectionState.Disconnected;
                    Raise(new ATConnectionStateChangedEventArgs(ATConnectionState.ConnectionLost, error, false, false, m_isOnline));
                    return new OpenConnectionResult(ATConnectionState.Disconnected, error, false);
                }
                finally
                {
                    m_callContextClearer?.Invoke(callContext);
                }
            }
        }

        public void Close(string a_disconnectReason = "", bool a_sendDeinitializeToServer = true)
        {
            lock (m_sync)
            {
                if (m_connection == null && ConnectionState == ATConnectionState.Disconnected)
                {
                    return;
                }
                SetState(ATConnectionState.Disconnecting, null);
                ReleaseChannel(a_sendDeinitializeToServer);
                SetState(ATConnectionState.Disconnected, string.IsNullOrEmpty(a_disconnectReason) ? null : new ATConnectionException(a_disconnectReason));
            }
        }

        public void SwitchToOnlineOrOffline(bool a_isOnline)
        {
            m_isOnline = a_isOnline;
            if (!a_isOnline)
            {
                Close("Switched to offline mode.");
            }
        }

        public void SetClientInfo(ATClientInfo a_clientInfo)
        {
            m_clientInfo = a_clientInfo;
            if (ConnectionState == ATConnectionState.Connected && a_clientInfo != null)
            {
                m_connection.SetClientInfo(a_clientInfo);
            }
        }

        public void GetConnectionData(out ATServerAddressData a_serverData, out ATClientLoginData a_loginData)
        {
            a_serverData = m_serverData.Clone();
            a_loginData = m_loginData.Clone();
        }

        /// <summary>
        /// Closes and logs out without reporting: a disposed connector has no listeners left.
        /// </summary>
        public void Dispose()
        {
            ConnectionStateChanged = null;
            Close(string.Empty);
        }

        private string LoginUser()
        {
            if (m_loginData.LoginMode == ATClientLoginMode.Atlas)
            {
                return m_loginData.UcUsername;
            }
            string user = string.IsNullOrEmpty(m_loginData.WindowsUsername) ? Environment.UserName : m_loginData.WindowsUsername;
            string domain = string.IsNullOrEmpty(m_loginData.WindowsUsername) ? Environment.UserDomainName : m_loginData.WindowsDomain;
            return string.IsNullOrEmpty(domain) ? user : domain + "\\" + user;
        }

        /// <summary>
        /// A refused login is an authentication failure; a server that cannot be reached is
        /// unavailable.
        /// </summary>
        private static Exception MapException(Exception a_exception)
        {
            if (a_exception is ATConnectionException)
            {
                return a_exception;
            }
            if (ATClientConnectorAuthenticationHelper.IsAuthenticationException(a_exception))
            {
                return new ATClientConnectorAuthenticationFailedException(a_exception.Message, a_exception);
            }
            if (a_exception is FaultException)
            {
                return new ATConnectionException(a_exception.Message, a_exception);
            }
            if (a_exception is CommunicationException || a_exception is TimeoutException || a_exception is System.Net.Sockets.SocketException)
            {
                return new ATClientConnectorServerUnavailableException(a_exception.Message, a_exception);
            }
            return new ATConnectionException(a_exception.Message, a_exception);
        }

        private void OnChannelFaulted(object a_sender, EventArgs a_e)
        {
            ConnectionBroken(a_sender, "The channel to the server failed.");
        }

        /// <summary>
        /// A channel whose server went away may stay open without failing (so on Mono). The
        /// connection counts as lost when a keep-alive call fails, or when none was answered for
        /// three keep-alive intervals: a call of the session may keep the server busy meanwhile.
        /// </summary>
        private void OnKeepAlive(object a_channel)
        {
            if (Interlocked.Exchange(ref m_keepAliveRunning, 1) == 1)
            {
                return;
            }
            TimeSpan window = TimeSpan.FromTicks(3 * ATClientConnectionConfiguration.GetKeepAliveTimeIntervall().Ticks);
            try
            {
                var call = System.Threading.Tasks.Task.Run(() => ((TContract)a_channel).GetCurrentUserInfo());
                if (call.Wait(window))
                {
                    m_lastKeepAliveAnswer = DateTime.UtcNow;
                }
                else
                {
                    ConnectionBroken(a_channel, "The server does not answer the keep-alive call.");
                }
            }
            catch (Exception ex)
            {
                if (!(ex.GetBaseException() is TimeoutException) || DateTime.UtcNow - m_lastKeepAliveAnswer > window)
                {
                    ConnectionBroken(a_channel, ex.GetBaseException().Message);
                }
            }
            finally
            {
                m_keepAliveRunning = 0;
            }
        }

        private void ConnectionBroken(object a_channel, string a_reason)
        {
            lock (m_sync)
            {
                if (!ReferenceEquals(a_channel, m_connection) || ConnectionState != ATConnectionState.Connected)
                {
                    return;
                }
                AtlasCltLog.Connection.WARNING("Connection to {0} lost: {1}", m_serverData.ServerAddress, a_reason);
                ReleaseChannel(false);
                ConnectionState = ATConnectionState.Disconnected;
                Raise(new ATConnectionStateChangedEventArgs(ATConnectionState.Disconnected, new ATClientConnectorServerUnavailableException(a_reason), false, false, m_isOnline) { ClosedByFault = true });
            }
        }

        private void ReleaseChannel(bool a_sendDeinitialize)
        {
            m_keepAliveTimer?.Dispose();
            m_keepAliveTimer = null;
            var channel = m_connection as IClientChannel;
            m_connection = null;
            LoggedInUserInfo = null;
            if (channel != null)
            {
                channel.Faulted -= OnChannelFaulted;
                // The callback queues of the channel's session go with it.
                if (channel.SessionId != null)
                {
                    ATClientTaskSchedulerCache.Instance.ConnectionClosed(channel.SessionId);
                }
                try
                {
                    if (a_sendDeinitialize && channel.State == CommunicationState.Opened)
                    {
                        ((TContract)channel).Deinitialize();
                    }
                    if (s_abortToClose)
                    {
                        channel.Abort();
                    }
                    else
                    {
                        channel.Close(TimeSpan.FromSeconds(5));
                    }
                }
                catch (Exception ex)
                {
                    AtlasCltLog.Connection.TRACE(ex);
                    channel.Abort();
                }
            }
            m_factory?.Abort();
            m_factory = null;
        }

        private void SetState(ATConnectionState a_state, Exception a_exception)
        {
            ConnectionState = a_state;
            Raise(new ATConnectionStateChangedEventArgs(a_state, a_exception, false, false, m_isOnline));
        }

        private void Raise(ATConnectionStateChangedEventArgs a_args)
        {
            try
            {
                ConnectionStateChanged?.Invoke(this, a_args);
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.WARNING(ex);
            }
        }
    }
}
