// Stand-in for the server that the connector's contracts belong to. It hosts the sample contract
// with the base contract's login over net.tcp on 127.0.0.1, and the information service beside
// it. Users and passwords are given at start; a test can set the live state and the server flags
// and send the base callbacks.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using CALBEREL.Atlas.Connection.WcfExtensions;
using System.Threading;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.User;

namespace CALBEREL.Atlas.StandIn
{
    public class StandInServer : IDisposable
    {
        private static readonly ConcurrentDictionary<ServiceHostBase, StandInServer> s_servers = new ConcurrentDictionary<ServiceHostBase, StandInServer>();
        private readonly Dictionary<string, string> m_users;
        private ServiceHost m_host;
        private int m_loginAttempts;

        internal static StandInServer Of(ServiceHostBase a_host) => s_servers[a_host];

        /// <param name="a_users">User names and passwords that log in; a Windows user (DOMAIN\name) logs in integrated with any password.</param>
        public StandInServer(int a_port, IDictionary<string, string> a_users)
        {
            Port = a_port;
            m_users = new Dictionary<string, string>(a_users, StringComparer.OrdinalIgnoreCase);
        }

        public int Port { get; }

        public Uri Address => new Uri($"net.tcp://127.0.0.1:{Port}/");

        public ATClientVersionInfo ServerVersion { get; set; } = ATClientVersionInfo.Version_94;

        public ATServerLiveInfo LiveInfo { get; set; } = new ATServerLiveInfo { LiveState = ATServerLiveState.Green };

        public ATServerInfo ServerInfo { get; set; } = new ATServerInfo { ServerInfoState = ATServerInfoStateFlags.IsActive | ATServerInfoStateFlags.IsDiscoveryAllowed };

        internal ConcurrentDictionary<string, StandInService> Sessions { get; } = new ConcurrentDictionary<string, StandInService>();

        public int LoggedInSessions => Sessions.Values.Count(s => s.User != null);

        public int LoginAttempts => m_loginAttempts;

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Start()
        {
            Binding binding = ShortAcceptBindingElement.Wrap(new NetTcpBinding(SecurityMode.None) { ReceiveTimeout = TimeSpan.MaxValue });
            m_host = new ServiceHost(typeof(StandInService), Address);
            s_servers[m_host] = this;
            m_host.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
            // Added in code: Mono applies no service behaviors given as attributes.
            m_host.Description.Behaviors.Add(new ATSendOrderNumberServiceBehaviorAttribute());
            m_host.Description.Behaviors.Add(new ATConnectionContextServiceBehavior());
            m_host.AddServiceEndpoint(typeof(IStandInContract), binding, "");
            m_host.AddServiceEndpoint(typeof(IATConnectionInformationService), binding, ATConnectionInformationServiceClientCache.InformationServiceAddress);
            m_host.Open();
        }

        /// <summary>
        /// Stops serving; the clients' channels stay as they are, as when the server's machine went
        /// away.
        /// </summary>
        public void Stop()
        {
            if (m_host != null)
            {
                s_servers.TryRemove(m_host, out _);
                // The listeners are closed first: aborting Mono's host while a TCP accept is
                // pending lets the accept callback listen again on the stopped listener, and its
                // exception ends the process.
                foreach (ChannelDispatcherBase dispatcher in m_host.ChannelDispatchers)
                {
                    ((ChannelDispatcher)dispatcher).Listener.Close(TimeSpan.FromSeconds(1));
                }
                m_host.Abort();
            }
            m_host = null;
            Sessions.Clear();
        }

        public void Dispose() => Stop();

        /// <summary>
        /// Tells every session that the server closes it and when to come back.
        /// </summary>
        public void CloseAllSessions(string a_reason, int a_reconnectTryInSeconds)
        {
            SendToAll(c => c.ConnectionClosingByServer(a_reason, a_reconnectTryInSeconds), nameof(IStandInCallback.ConnectionClosingByServer));
        }

        /// <summary>
        /// Takes the new server flags and tells every session.
        /// </summary>
        public void ChangeServerFlags(ATServerInfoStateFlags a_flags)
        {
            ServerInfo = new ATServerInfo { ServerInfoState = a_flags, ExternalAddress = ServerInfo.ExternalAddress };
            SendToAll(c => c.ServerInfoStateFlagsChanged(a_flags), nameof(IStandInCallback.ServerInfoStateFlagsChanged));
        }

        /// <summary>
        /// Sends a base callback to every session. Mono raises neither Closed nor Faulted for a
        /// client that went away, so a session whose send fails is dropped here.
        /// </summary>
        private void SendToAll(Action<IStandInCallback> a_callback, string a_operation)
        {
            foreach (KeyValuePair<string, StandInService> session in Sessions)
            {
                try
                {
                    session.Value.Send(a_callback, a_operation);
                }
                catch (Exception ex) when (ex is CommunicationException || ex is ObjectDisposedException || ex is TimeoutException)
                {
                    Sessions.TryRemove(session.Key, out _);
                }
            }
        }

        internal ATClientVersionInfo Login(StandInService a_session, ATClientLoginMode a_mode, string a_user, string a_password, ATClientVersionInfo a_minVersion, ATClientVersionInfo a_maxVersion)
        {
            Interlocked.Increment(ref m_loginAttempts);
            bool known = m_users.TryGetValue(a_user ?? string.Empty, out string password);
            bool integrated = a_mode == ATClientLoginMode.WindowsIntegrated && known && a_user.Contains("\\");
            if (!known || (!integrated && password != a_password))
            {
                throw new ATClientConnectorAuthenticationFailedException($"Wrong user name or password for '{a_user}'.");
            }
            ATClientVersionInfo version = ServerVersion < a_maxVersion ? ServerVersion : a_maxVersion;
            if (version < a_minVersion)
            {
                throw new FaultException($"The server serves client version {ServerVersion}, not {a_minVersion}.");
            }
            a_session.User = a_user;
            return version;
        }

        internal ATClientUserInfo UserInfo(string a_user)
        {
            var id = new Guid(a_user.ToLowerInvariant().GetHashCode(), 0, 0, new byte[8]);
            return new ATClientUserInfo(new ATGuid(id), a_user, "User " + a_user, CultureInfo.GetCultureInfo("en-US"), true);
        }
    }

    /// <summary>
    /// One session of a client.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class StandInService : IStandInContract, IATConnectionInformationService
    {
        private static readonly IClientMessageInspector[] s_callbackInspectors = { new ATSendOrderNumberMessageInspector(), new ATConnectionContextMessageInspector() };

        private static readonly Dictionary<string, string> s_callbackActions = ContractDescription.GetContract(typeof(IStandInContract)).Operations
            .Where(o => o.Messages[0].Direction == MessageDirection.Output).ToDictionary(o => o.SyncMethod.Name, o => o.Messages[0].Action);

        private readonly StandInServer m_server;
        private readonly string m_sessionId;
        private ATClientInfo m_clientInfo;

        public StandInService()
        {
            OperationContext context = OperationContext.Current;
            m_server = StandInServer.Of(context.Host);
            m_sessionId = context.SessionId;
            if (context.EndpointDispatcher.ContractName == nameof(IStandInContract))
            {
                Callback = context.GetCallbackChannel<IStandInCallback>();
                m_server.Sessions[m_sessionId] = this;
                context.Channel.Closed += (s, e) => m_server.Sessions.TryRemove(m_sessionId, out _);
                context.Channel.Faulted += (s, e) => m_server.Sessions.TryRemove(m_sessionId, out _);
            }
        }

        internal IStandInCallback Callback { get; }

        internal string User { get; set; }

        public ATClientVersionInfo Login(ATClientLoginMode a_loginMode, string a_user, string a_password, ATClientVersionInfo a_minVersion, ATClientVersionInfo a_maxVersion)
            => m_server.Login(this, a_loginMode, a_user, a_password, a_minVersion, a_maxVersion);

        public ATClientUserInfo GetCurrentUserInfo() => m_server.UserInfo(LoggedInUser());

        public void SetClientInfo(ATClientInfo a_clientInfo)
        {
            LoggedInUser();
            m_clientInfo = a_clientInfo;
        }

        public void Deinitialize() => User = null;

        public ATServerInfo GetServerData() => m_server.ServerInfo;

        public ATServerLiveInfo GetServerLiveInfo() => m_server.LiveInfo;

        public string Echo(string a_text)
        {
            LoggedInUser();
            return a_text;
        }

        public ATClientInfo GetClientInfo() => m_clientInfo;

        public void SendMessage(string a_text)
        {
            LoggedInUser();
            Send(c => c.OnMessage(a_text), nameof(IStandInCallback.OnMessage));
        }

        public void SendOrdered(int a_count, bool a_reversed)
        {
            var stamped = Enumerable.Range(0, a_count).Select(i => (Number: i, Headers: Stamp(nameof(IStandInCallback.OnOrdered)))).ToList();
            if (a_reversed)
            {
                stamped.Reverse();
            }
            foreach (var callback in stamped)
            {
                Send(c => c.OnOrdered(callback.Number), callback.Headers);
            }
        }

        public string GetConnectionTag() => ATConnectionContext.Tag;

        /// <summary>
        /// Sends a callback with the headers that the callback inspectors of the host give it. Mono
        /// does not run inspectors on callbacks, so they run here on a message of the callback's
        /// action, and their headers go out with the callback.
        /// </summary>
        internal void Send(Action<IStandInCallback> a_callback, string a_operation)
        {
            Send(a_callback, Stamp(a_operation));
        }

        private MessageHeaders Stamp(string a_operation)
        {
            string action = s_callbackActions[a_operation];
            Message message = Message.CreateMessage(MessageVersion.Soap12WSAddressing10, action);
            foreach (IClientMessageInspector inspector in s_callbackInspectors)
            {
                inspector.BeforeSendRequest(ref message, (IClientChannel)Callback);
            }
            return message.Headers;
        }

        private void Send(Action<IStandInCallback> a_callback, MessageHeaders a_headers)
        {
            using (new OperationContextScope((IContextChannel)Callback))
            {
                for (int i = 0; i < a_headers.Count; i++)
                {
                    if (a_headers[i].Namespace != "http://www.w3.org/2005/08/addressing")
                    {
                        OperationContext.Current.OutgoingMessageHeaders.CopyHeaderFrom(a_headers, i);
                    }
                }
                a_callback(Callback);
            }
        }

        public void Wait(int a_milliseconds) => Thread.Sleep(a_milliseconds);

        public void WaitQuietly(int a_milliseconds) => Thread.Sleep(a_milliseconds);

        private string LoggedInUser() => User ?? throw new FaultException("The session is not logged in.");

    }
}
