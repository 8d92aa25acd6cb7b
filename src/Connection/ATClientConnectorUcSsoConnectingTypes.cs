/*
 * Types for one run of the sign-on connecting state machine. The states share an
 * ATUcSsoConnectionContext that holds the discovery and dialog services, the current server and
 * login, and the servers found so far. ATClientConnectorUcSsoConnectingServerCheck does test
 * logins: each opens a short-lived ConnectorAuthentication, records whether it connected and under
 * which user name, and closes it again. The automatic path discovers servers and asks each one's
 * information service through the shared cache. It keeps the active servers and tries the login at
 * the non-external ones in discovery order; the first server that accepts the login becomes the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CALBEREL.Atlas.Connection.Discovery;
using CALBEREL.Atlas.Connection.UcSingleSignOn;

namespace CALBEREL.Atlas.Connection
{
    /// <summary>
    /// States of the sign-on connecting state machine: automatic (server discovery) and manual
    /// (a given server), and the three exits.
    /// </summary>
    internal enum ATUcSsoConnectingState
    {
        DoCheckServerConnectionMode,
        DoAutoStart,
        DoAutoStartGetServers,
        DoAutoCheckLastConnection,
        DoAutoCheckLastConnectionAskForUsernameAndPassword,
        DoAutoGetServerInfosAndCheckWithIntegratedWindows,
        DoAutoGetServerInfosAndCheckWithUserDefinedAuthentication,
        DoAutoCheckExternalServersWithIntegratedWindows,
        DoAutoCheckExternalServersWithUserDefinedAuthentication,
        DoAutoAskForUsernameAndPassword,
        DoAutoCheckServersWithUsernameAndPassword,
        DoAutoSaveSettings,
        DoManualStart,
        DoManualCheckLastConnection,
        DoManualAskForServer,
        DoManualCheckConnection,
        DoManualCheckServer,
        DoManualCheckConnectionMode,
        DoManualCheckConnectionWithIntegratedWindows,
        DoManualSaveSettings,
        DoManualAskForUsernameAndPassword,
        ExitWithSuccess,
        ExitWithWorkOffline,
        ExitTryAgainLater
    }

    internal enum ATClientConnectingUcSsoResult
    {
        Connected,
        NotConnected,
        UserCanceled,
        RequireDisconnectAndReconnect
    }

    /// <summary>
    /// A found server and what its information service told (null: it did not answer).
    /// </summary>
    internal class ServerWorkItem
    {
        public ATServerDiscoveryResultItem DiscoveryResult { get; set; }

        public ATServerInfo ServerInfo { get; set; }
    }

    /// <summary>
    /// What the states of one connecting run share.
    /// </summary>
    internal class ATUcSsoConnectionContext : IDisposable
    {
        public IATServerDiscoveryUiSupport ServerDiscovery { get; set; }

        public IATConnectionDialogHandler ConnectionDialogHandler { get; set; }

        public ATServerAddressData CurrentServerData { get; set; }

        public ATClientLoginData CurrentLoginData { get; set; }

        public ATUcSsoSessionStateFlags SsoSessionStateFlags { get; set; }

        public int WaitTimeForReconnectInSeconds { get; set; }

        public Exception LastException { get; set; }

        public string DialogMessage { get; set; }

        public bool SuccessButInvariantUsername { get; set; }

        public string InvariantUsernameErrorMessage { get; set; }

        /// <summary>
        /// Null until CheckAutoGetServerInfosAndCheckWithLoginData runs; after that it also holds
        /// servers whose information service did not answer.
        /// </summary>
        public IEnumerable<ServerWorkItem> AllServerInfos { get; set; }

        /// <summary>
        /// Starts as an empty list, so readers see no servers instead of null before discovery, and
        /// is replaced as a whole on each discovery.
        /// </summary>
        public List<ServerWorkItem> AllAvailableServerInfos { get; set; } = new List<ServerWorkItem>();

        /// <summary>
        /// Only the login data's password is disposed; the services and server lists are not
        /// disposed here.
        /// </summary>
        public void Dispose()
        {
            CurrentLoginData?.Dispose();
        }
    }

    /// <summary>
    /// Result of a test login.
    /// </summary>
    internal class ATClientConnectorUcSsoConnectingServerCheckResult
    {
        public bool IsSucess { get; set; }

        public Exception ResultException { get; set; }

        /// <summary>
        /// Null when the test login ended without an exception.
        /// </summary>
        public string ErrorMessage => ResultException?.Message;

        /// <summary>
        /// The server took the login but knows the user under another name.
        /// </summary>
        public bool SuccessButInvariantUsername { get; set; }
    }

    /// <summary>
    /// Test logins at servers, through a connection that is closed again.
    /// </summary>
    internal class ATClientConnectorUcSsoConnectingServerCheck<TContract> where TContract : class, IATServiceBaseContract
    {
        /// <summary>
        /// The same cache is passed to the TrafficShapingIndicator and to every test connector, so
        /// they all reuse its information service channels.
        /// </summary>
        private readonly ATConnectionInformationServiceClientCache m_serverInfoCache;
        private readonly Func<object> m_callContextSetter;
        private readonly Action<object> m_callContextClearer;

        public ATClientConnectorUcSsoConnectingServerCheck(ATConnectionInformationServiceClientCache a_serverInfoCache, Func<object> a_callContextSetter, Action<object> a_callContextClearer)
        {
            m_serverInfoCache = a_serverInfoCache;
            m_callContextSetter = a_callContextSetter;
            m_callContextClearer = a_callContextClearer;
            TrafficShapingIndicator = new ATClientConnectorTrafficShapingIndicator(a_serverInfoCache);
        }

        public ATClientConnectorTrafficShapingIndicator TrafficShapingIndicator { get; }

        /// <summary>
        /// Exceptions from constructing or opening the connector are caught and returned in
        /// ResultException with IsSucess left false, so callers never see a throw. a_serverLiveInfo
        /// only appears in the trace.
        /// </summary>
        public ATClientConnectorUcSsoConnectingServerCheckResult TryConnectToServer(string a_serverAddress, ATClientLoginData a_loginData, ATServerLiveInfo a_serverLiveInfo = null)
        {
            var result = new ATClientConnectorUcSsoConnectingServerCheckResult();
            AtlasCltLog.Connection.TRACE("Test login at {0} (live state {1})", a_serverAddress, a_serverLiveInfo);
            try
            {
                using (var connector = new ConnectorAuthentication<TContract>(new ATServerAddressData(a_serverAddress), a_loginData, new object(), m_callContextSetter, m_callContextClearer, m_serverInfoCache, ATClientVersionInfo.Version_7, ATClientVersionInfo.Version_94))
                {
                    OpenConnectionResult open = connector.Open();
                    result.IsSucess = open.State == ATConnectionState.Connected;
                    result.ResultException = open.InternalException;
                    // Compared without case against the name the server reports. Example: a login
                    // "mia" and a server name "MIA" give false, while a server name "m.ia" gives
                    // true. A null or empty login user name never sets the flag.
                    result.SuccessButInvariantUsername = result.IsSucess && !string.IsNullOrEmpty(a_loginData.UcUsername)
                        && !string.Equals(a_loginData.UcUsername, connector.LoggedInUserInfo?.UcUsername, StringComparison.OrdinalIgnoreCase);
                    // The connection is closed even after a successful test, because it only
                    // checks the login.
                    connector.Close(string.Empty, true);
                }
            }
            catch (Exception ex)
            {
                result.ResultException = ex;
            }
            return result;
        }

        /// <summary>
        /// Tries the servers one after the other; the first that takes the login wins.
        /// </summary>
        public bool AutoCheckServers(ATClientLoginData a_loginData, IEnumerable<ServerWorkItem> a_servers, out ServerWorkItem a_serverWorkItem)
        {
            // Each try is a full open and close, done one after another; the enumeration order
            // decides which server wins.
            foreach (ServerWorkItem server in a_servers)
            {
                if (TryConnectToServer(server.DiscoveryResult.Address, a_loginData).IsSucess)
                {
                    a_serverWorkItem = server;
                    return true;
                }
            }
            // An empty sequence, or one where no server takes the login, ends here with a null out
            // value.
            a_serverWorkItem = null;
            return false;
        }

        /// <summary>
        /// Finds the servers, asks each for its information, keeps the active ones and tries the
        /// login at the internal ones.
        /// </summary>
        public void CheckAutoGetServerInfosAndCheckWithLoginData(ATUcSsoConnectionContext a_context, ATClientLoginData a_loginData, out ServerWorkItem a_serverWorkItem)
        {
            // Result blocks the caller until discovery finishes, and a null discovery result
            // counts as no servers.
            IEnumerable<ATServerDiscoveryResultItem> found = a_context.ServerDiscovery.FindServerAsync(true, string.Empty).Result ?? Enumerable.Empty<ATServerDiscoveryResultItem>();
            // ServerInfo stays null when the address cannot form a URI or the information service
            // does not answer (the cache returns null then). ToList makes each server be asked
            // only once.
            List<ServerWorkItem> servers = found.Select(item => new ServerWorkItem
            {
                DiscoveryResult = item,
                ServerInfo = ATServerAddressHelper.TryToCreateUri(item.Address, out Uri uri) ? m_serverInfoCache.GetServerData(uri) : null
            }).ToList();
            a_context.AllServerInfos = servers;
            // Available means the service answered and reported the IsActive flag; servers without
            // an answer are dropped here.
            a_context.AllAvailableServerInfos = servers.Where(s => s.ServerInfo != null && s.ServerInfo.ServerInfoState.HasFlag(ATServerInfoStateFlags.IsActive)).ToList();
            // External servers stay in AllAvailableServerInfos but are not tried here. The bool
            // result is dropped; the out value is null when no internal server took the login.
            AutoCheckServers(a_loginData, a_context.AllAvailableServerInfos.Where(s => s.DiscoveryResult.AccessType != ATServerDiscoveryAccessType.External), out a_serverWorkItem);
        }

        public void StartServerDiscoveryAsync(IATServerDiscoveryUiSupport a_serverDiscovery)
        {
            // The discovery task is passed to ATCSServices.Forget and not awaited, so the caller
            // returns at once and this run's results are not read here.
            ATCSServices.Forget(Task.Run(() => a_serverDiscovery.FindServerAsync(true, string.Empty)));
        }
    }
}
