/*
 * Keeps the state of one client connection (state, user, server, session id, client version) and
 * turns the server's base callbacks into events. RaiseConnectionStateChanged stores the new state
 * and client version at once, then queues the ConnectionStateChanged event on m_queue.
 * AddToTaskQueue puts other work on that same queue. ATClientConnectorCallbackObject raises one
 * event for each of the two one-way callbacks that IATServiceBaseCallbackContract defines.
 */
using System;
using CALBEREL.Atlas.TPL;

namespace CALBEREL.Atlas.Connection
{
    /// <summary>
    /// The connector's state as its container offers it. State changes are passed on one after
    /// the other, in order, on a task queue.
    /// </summary>
    internal class ATClientConnectorStateInfo : IATClientConnectionStateInfo
    {
        /// <summary>
        /// One queue for state change events and for actions from AddToTaskQueue, so both go
        /// through the same ATTaskQueue.
        /// </summary>
        private readonly ATTaskQueue m_queue = new ATTaskQueue();

        public ATClientConnectorStateInfo(ATConnectionState a_state, ATClientUserInfo a_userInfo, ATServerAddressData a_serverInfo, ATClientConnectorCallbackObject a_callbackObject)
        {
            ConnectionState = a_state;
            UserInfo = a_userInfo;
            ServerInfo = a_serverInfo;
            CallbackObject = a_callbackObject;
        }

        public event EventHandler<ATConnectionStateChangedEventArgs> ConnectionStateChanged;

        public ATConnectionState ConnectionState { get; private set; }

        public ATClientUserInfo UserInfo { get; set; }

        public ATServerAddressData ServerInfo { get; set; }

        public string WcfSessionId { get; set; }

        public ATClientVersionInfo ClientVersion { get; private set; }

        /// <summary>
        /// Receives the base callbacks of the server.
        /// </summary>
        public ATClientConnectorCallbackObject CallbackObject { get; }

        /// <summary>
        /// A null UserInfo or ServerInfo passes null as the name or address, so the description is
        /// still built.
        /// </summary>
        public string ConnectionStateDescription => ConnectionState.ToStringWithUsername(UserInfo?.Fullname, ServerInfo?.ServerAddress);

        public void AddToTaskQueue(Action a_action) => m_queue.EnqueueAction(a_action);

        /// <summary>
        /// Takes over the state and the client version and passes the change on.
        /// </summary>
        public void RaiseConnectionStateChanged(ATConnectionStateChangedEventArgs a_args, ATClientVersionInfo a_clientVersion, Action a_connectionClosing)
        {
            // State and version are set on the caller's thread before the event is queued, so
            // ConnectionState and ClientVersion already show the new values while handlers still
            // wait to run.
            ConnectionState = a_args.State;
            ClientVersion = a_clientVersion;
            m_queue.EnqueueAction(() =>
            {
                try
                {
                    // A handler's exception is caught and logged as a warning, so it does not
                    // leave the queued action.
                    ConnectionStateChanged?.Invoke(this, a_args);
                }
                catch (Exception ex)
                {
                    AtlasCltLog.Connection.WARNING(ex);
                }
            });
        }
    }

    /// <summary>
    /// Receives the base callbacks of the server and passes them on as events.
    /// </summary>
    public class ATClientConnectorCallbackObject : IATServiceBaseCallbackContract
    {
        public event EventHandler<ConnectionClosingByServerEventArgs> OnConnectionClosingByServer;

        public event EventHandler<ATServerInfoStateFlags> OnServerInfoStateFlagsChanged;

        public void ConnectionClosingByServer(string a_disconnectReason, int a_reconnectTryInSeconds)
        {
            // Without a subscriber the server's message is dropped; the reason and retry seconds
            // are passed on as the server sent them, unchecked.
            OnConnectionClosingByServer?.Invoke(this, new ConnectionClosingByServerEventArgs(a_disconnectReason, a_reconnectTryInSeconds));
        }

        public void ServerInfoStateFlagsChanged(ATServerInfoStateFlags a_serverInfoStateFlags)
        {
            // The flags are passed on as the event's argument, without wrapping them in an
            // EventArgs.
            OnServerInfoStateFlagsChanged?.Invoke(this, a_serverInfoStateFlags);
        }

        public class ConnectionClosingByServerEventArgs : EventArgs
        {
            public ConnectionClosingByServerEventArgs(string a_disconnectReason, int a_reconnectTryInSeconds)
            {
                DisconnectReason = a_disconnectReason;
                ReconnectTryInSeconds = a_reconnectTryInSeconds;
            }

            public string DisconnectReason { get; }

            public int ReconnectTryInSeconds { get; }
        }
    }
}
