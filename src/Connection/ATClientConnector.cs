using CALBEREL.Atlas.Connection.DataTransfer;
using CALBEREL.Atlas.License;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.TPL;
using CALBEREL.Atlas.User;
using Unity;
using System;
using System.Diagnostics;
using System.Linq;
using System.Security;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Reflection;
using CALBEREL.Atlas.Connection.UcSingleSignOn;
using CALBEREL.Atlas.CredentialStore;

namespace CALBEREL.Atlas.Connection
{
    /// <summary>
    /// Diese Klasse dient zum Um- und Ausfuehren von Aufrufen auf den Dienst-Schnittstellen zum Logic-Server. Dabei werden alle Aufrufe in den "Context" einer offenen WCF-Verbindung eingebettet.
    /// </summary>
    public class ATClientConnector : IDisposable, IATClientConnectionControl
    {
        /// <summary>
        /// Serializes every open and close on the underlying connector, including the close and
        /// reopen inside RestartAsync. Without it, a close could interleave with an open in
        /// progress.
        /// </summary>
        private readonly object m_syncOpenClose = new object();
        private readonly Type m_contractType;
        private readonly IATClientConnector m_connectorBase;
        private ATClientConnectorCallbackObject m_callbackObject;
        private readonly ATClientConnectionErrorHandler m_clientConnectorErrorHandler;
        private OpenConnectionResult m_lastOpenConnectionResult;
        /// <summary>
        /// Intent flag. Open sets it and Close clears it before taking the lock, and both check it
        /// again inside the lock, so the most recent caller wins. It is volatile because
        /// RestartAsync reads it after an await, possibly on another thread.
        /// </summary>
        private volatile bool m_isStarted;
        private IATReadOnlyClientLoginData m_clientLoginData;

        private readonly ATClientConnectorStateInfo m_connectionStateInfo;

        /// <summary>
        /// Unity-Instanz, die alle Verbindungs- und Aufruf-Objekte als Instanzen enthält.
        /// </summary>
        public IUnityContainer Unity { get; private set; }

        /// <summary>
        /// Zum Server und seinen angebotenen Diensten hergestellten Verbindung zugehfriger Verbindungs-Status
        /// </summary>
        public IATClientConnectionStateInfo ConnectionStateInfo
        {
            get
            {
                return m_connectionStateInfo;
            }
        }

        /// <summary>
        /// Connection state of the connector to the Atlas Server
        /// </summary>
        public ATConnectionState State
        {
            get { return ConnectionStateInfo.ConnectionState; }
        }

        /// <summary>
        /// Gibt an, ob die letzte Verbindung nachdem eine neue Verbindung hergestellt wurde, bereits zuvor einmal hergestellt wurde.
        /// </summary>
        public bool? WasConnectedBeforeOnThisMachine
        {
            get
            {
                return m_connectorBase.WasConnectedBeforeOnThisMachine;
            }
        }

        /// <summary>
        /// Name des Benutzers, falls er Single Sign-On verwendet
        /// </summary>
        public string UcUsername
        {
            get
            {
                return m_connectorBase.UcUsername;
            }
        }

        /// <summary>
        /// Gibt den Zeitpunkt (ToString()) an, ab dem die Einstellrungen für die SSO-Verbindung gelten.
        /// </summary>
        public string ConnectionSettingsTimeStamp
        {
            get
            {
                return ATClientConnectorUcSsoConfigManager.Instance.SaveTimestamp;
            }
        }

        /// <summary>
        /// Optionaler Timeout für einen Serveraufruf
        /// </summary>
        public TimeSpan? OperationTimeout { get; set; }

        /// <summary>
        /// Never throws. Any failure, or a null connector, yields the NotConnected text. With
        /// a_withUsername the text is built from the state; otherwise the state info's own
        /// description is used.
        /// </summary>
        public static string ConnectionStateDescription(ATClientConnector a_connector, bool a_withUsername = true)
        {
            try
            {
                if (a_connector != null)
                {
                    if (a_withUsername)
                    {
                        if (a_connector.State == ATConnectionState.Connected)
                        {
                            // Only reached when Connected, because UserInfo and ServerInfo are
                            // refreshed on that transition. CreateUri can still throw, which is
                            // caught below.
                            return ATConnectionState.Connected.ToStringWithUsername(a_connector.ConnectionStateInfo.UserInfo.Fullname, a_connector.ConnectionStateInfo.ServerInfo.CreateUri().Host);
                        }
                        else
                        {
                            return ATConnectionState.NotConnected.ToStringWithUsername(null, null);
                        }
                    }
                    else
                    {
                        return a_connector.ConnectionStateInfo.ConnectionStateDescription;
                    }
                }
            }
            catch
            {
            }

            return ATConnectionState.NotConnected.ToStringWithUsername(null, null);
        }

        /// <summary>
        /// CTOR
        /// </summary>
        /// <param name="a_contractType"> Typ des WCF-Vertrages </param>
        /// <param name="a_connectorBase"></param>
        public ATClientConnector(Type a_contractType, IATClientConnector a_connectorBase, IUnityContainer a_unity)
        {
            m_contractType = a_contractType;
            Unity = a_unity;
            m_connectorBase = a_connectorBase;
            m_connectorBase.ConnectionStateChanged += m_connectorBase_ConnectionStateChanged;
            CreateCallbackObject();

            m_connectionStateInfo = new ATClientConnectorStateInfo(m_connectorBase.ConnectionState, GetClientUserInfo(), GetServerInfo(), m_callbackObject);
            // If the base connector does not implement IATClientDataTransferManagerSupport, the
            // manager receives null.
            ATClientDataTransferManager dataTransferManager = new ATClientDataTransferManager(Unity, m_connectorBase as IATClientDataTransferManagerSupport);
            m_clientConnectorErrorHandler = new ATClientConnectionErrorHandler(this);
            Unity.RegisterInstance<IATClientConnectionStateInfo>(ConnectionStateInfo);
            Unity.RegisterInstance<IATClientConnectionControl>(this);
            Unity.RegisterInstance<IATClientConnectionErrorHandler>(m_clientConnectorErrorHandler);
            Unity.RegisterInstance<IATClientDataTransferManager>(dataTransferManager);
            // Open generic mapping, so every closed ATContractWrapper<,> resolves to the client
            // implementation with the same type arguments.
            Unity.RegisterType(typeof(ATContractWrapper<,>), typeof(ATContractWrapperClientImpl<,>));
            // The returned task is not awaited. The build date is only started here.
            ATVersionDateResolver.GetCurrentBuildDateAsync();
        }


        /// <summary>
        /// Stellt eine gueltige WCF-Verbindung zum Server ein (falls noch nicht eingestellt).
        /// </summary>
        /// <param name="a_closeOnFailure"></param>
        /// <param name="a_throwError"></param>
        /// <returns> Liefert das Ergebnis des Verbindungsaufbaus. </returns>
        public OpenConnectionResult OpenInstantly(bool a_closeOnFailure = true, bool a_throwError = true)
        {
            OpenConnectionResult result;

            try
            {
                // .Result wraps a failure of OpenAsync in an AggregateException. That wrapped
                // exception is what gets logged and rethrown here.
                result = OpenAsync().Result;
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.WARNING(ex);

                if (a_closeOnFailure)
                {
                    // The close runs in the background and is not awaited, so the connection may
                    // still be closing when this method throws or returns.
                    CloseAsync();
                }

                if (a_throwError)
                {
                    throw;
                }

                return new OpenConnectionResult(ATConnectionState.NotConnected, ex, autoReconnectLater: false);
            }

            if (result.State != ATConnectionState.Connected && a_closeOnFailure)
            {
                CloseAsync();
            }

            // The thrown exception is a new instance of the matching type that keeps only the
            // message and the HResult of the inner one. The inner exception itself is not
            // attached.
            if (result.State != ATConnectionState.Connected && a_throwError)
            {
                var errMsg = result.ErrorMessage ?? "ATClientConnector.OpenInstantly failed";
                // Types are tested in this order and the first match wins. Where one type derives
                // from another, the more specific check must stay above the more general one, or
                // the more general type would be thrown.
                if (result.InternalException is ATClientConnectorAuthenticationFailedException)
                {
                    throw new ATClientConnectorAuthenticationFailedException(errMsg) { HResult = ((ATException)result.InternalException).HResult };
                }
                if (result.InternalException is ATClientConnectorServerUnavailableException)
                {
                    throw new ATClientConnectorServerUnavailableException(errMsg) { HResult = ((ATException)result.InternalException).HResult };
                }
                if (result.InternalException is ATConnectionException)
                {
                    throw new ATConnectionException(errMsg) { HResult = ((ATException)result.InternalException).HResult };
                }
                if (result.InternalException is ATUserExceptionInterlock)
                {
                    throw new ATUserExceptionInterlock(errMsg) { HResult = ((ATException)result.InternalException).HResult };
                }
                if (result.InternalException is ATUserException)
                {
                    throw new ATUserException(errMsg) { HResult = ((ATException)result.InternalException).HResult };
                }
                else
                {
                    // Used for a null InternalException and for any type not listed above. Only
                    // the message survives in that case.
                    throw new ApplicationException(errMsg);
                }
            }

            return result;
        }

        /// <summary>
        /// Completes when the state info reports Connected or ConnectionLost after the open
        /// attempt. Other states do not end the wait.
        /// </summary>
        public async Task<OpenConnectionResult> OpenAsync()
        {
            var completionSource = new TaskCompletionSource<OpenConnectionResult>();

            EventHandler<ATConnectionStateChangedEventArgs> del =
                (a_sender, a_args) =>
                {
                    var state = a_args.State;

                    if ((state == ATConnectionState.ConnectionLost) || (state == ATConnectionState.Connected))
                    {
                        // Only the first Connected or ConnectionLost transition sets the result.
                        // Later events while waiting are ignored.
                        if (!completionSource.Task.IsCompleted)
                        {
                            OpenConnectionResult result = new OpenConnectionResult(a_args.State, a_args.InternalException, a_args.AutoReconnectLater, a_args.UserCanceled);
                            completionSource.TrySetResult(result);
                        }
                    }
                };

            try
            {
                // Subscribes before the state is checked and before Open starts, so a transition
                // raised while Open is still running is not missed.
                m_connectionStateInfo.ConnectionStateChanged += del;

                if (m_connectionStateInfo.ConnectionState == ATConnectionState.Connected)
                {
                    // Already connected: the result of the last connect is returned and no new
                    // open is started.
                    return m_lastOpenConnectionResult;
                }

                var openTask = Task.Run(() => { return Open(); });

                // Checked again after Open has been queued, because a connection made by another
                // path in the meantime would not raise a new transition for this wait.
                if (m_connectionStateInfo.ConnectionState == ATConnectionState.Connected)
                {
                    return m_lastOpenConnectionResult;
                }

                // Waits for Open itself first. The handler may already have completed the source
                // during Open, and in that case the second await returns at once. An open that
                // ends without such an event (a failure caught in Open, a refused or rate-limited
                // attempt) ends the wait with its own result; only a pending open waits on.
                var openResult = await openTask.ContinueWithThreadPool(false);
                if (openResult != null && openResult.State != ATConnectionState.ConnectionPending)
                {
                    completionSource.TrySetResult(openResult);
                }

                // The event-based result overwrites the one Open stored, so
                // m_lastOpenConnectionResult holds the reported state rather than the synchronous
                // return value.
                var completed = await completionSource.Task.ContinueWithThreadPool(false);
                m_lastOpenConnectionResult = completed;
                return completed;
            }
            finally
            {
                // Always unsubscribed, including on the early returns, so handlers do not pile up
                // across calls.
                m_connectionStateInfo.ConnectionStateChanged -= del;
            }
        }

        public TimeSpan? GetOperationTimeout()
        {
            // Null when there is no connector or no channel. The cast assumes the channel object
            // implements IContextChannel.
            return ((IContextChannel)m_connectorBase?.Connection)?.OperationTimeout;
        }

        public void SetOperationTimeout(TimeSpan timeout)
        {
            OperationTimeout = timeout;
            if (m_connectorBase?.Connection != null)
            {
                ((IContextChannel)m_connectorBase.Connection).OperationTimeout = timeout;
            }
        }

        /// <summary>
        /// Synchronous open. Exceptions are logged and turned into a NotConnected result with
        /// automatic reconnect off; they are not rethrown.
        /// </summary>
        public OpenConnectionResult Open()
        {
            OpenConnectionResult result;

            try
            {
                // Set before the lock. If a Close clears it while this call is waiting for the
                // lock, the check below skips the open and reports the current state instead.
                m_isStarted = true;

                lock (m_syncOpenClose)
                {
                    if (m_isStarted)
                    {
                        result = m_connectorBase.Open();
                    }
                    else
                    {
                        result = new OpenConnectionResult(m_connectionStateInfo.ConnectionState, null, autoReconnectLater: false);
                    }
                }
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.WARNING(ex);
                return new OpenConnectionResult(ATConnectionState.NotConnected, ex, autoReconnectLater: false);
            }

            // Not reached on exception, so a failed open keeps the previous stored result.
            m_lastOpenConnectionResult = result;

            return result;
        }

        /// <summary>
        /// Does nothing unless the connection is currently Connected. Closes through the state
        /// info's task queue, waits, then reopens only if no Close was requested in the meantime.
        /// Failures are only logged.
        /// </summary>
        internal async Task RestartAsync(string a_disconnectMessage, TimeSpan? a_timeBeforeReconnect = null)
        {
            try
            {
                if (m_connectionStateInfo.ConnectionState != ATConnectionState.Connected)
                {
                    return;
                }

                TaskCompletionSource<bool> completionSource = new TaskCompletionSource<bool>();
                // The close runs on the state info's task queue, presumably to keep it ordered
                // with state change handling. The completion source is set in finally so the await
                // below cannot hang when the close throws.
                m_connectionStateInfo.AddToTaskQueue(() =>
                {
                    try
                    {
                        AtlasCltLog.Connection.TRACE("Restart Connection: Closing");

                        lock (m_syncOpenClose)
                        {
                            m_connectorBase.Close(a_disconnectMessage);
                        }

                        AtlasCltLog.Connection.TRACE("Restart Connection: Closed.");
                    }
                    finally
                    {
                        completionSource.SetResult(true);
                    }
                });

                await completionSource.Task;

                if (a_timeBeforeReconnect == null)
                {
                    // Default pause of 5000 ms, that is five seconds, between close and reopen.
                    await Task.Delay(5000).ContinueWithThreadPool(false);
                }
                else
                {
                    await Task.Delay(a_timeBeforeReconnect.Value).ContinueWithThreadPool(false);
                }

                // Checked both outside and inside the lock. A Close that arrives during the delay
                // cancels the reopen.
                if (m_isStarted)
                {
                    AtlasCltLog.Connection.TRACE("Restart Connection: Opening...");

                    lock (m_syncOpenClose)
                    {
                        if (m_isStarted)
                        {
                            // The result is discarded. The outcome is seen only through state
                            // change events.
                            m_connectorBase.Open();
                        }
                    }

                    AtlasCltLog.Connection.TRACE("Restart Connection: Opend.");
                }
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.WARNING(ex);
            }
        }

        /// <summary>
        /// Beendet die aktuell geoeffnete (falls geoeffnet) WCF-Verbindung und gibt ggf. gehaltene Ressourcen frei.
        /// </summary>
        public Task CloseAsync(string a_disconnectReason = "")
        {
            // Runs Close on a task. Exceptions that Close rethrows end up in the returned task and
            // are lost when it is not observed, as in OpenInstantly.
            return Task.Factory.StartNew(() =>
            {
                Close(a_disconnectReason);
            });
        }

        /// <summary>
        /// Beendet die aktuell geoeffnete (falls geoeffnet) WCF-Verbindung und gibt ggf. gehaltene Ressourcen frei.
        /// </summary>
        public void Close(string a_disconnectReason = "")
        {
            try
            {
                // Cleared before the lock so a concurrent Open or a pending restart reopen sees
                // the request. The check inside the lock skips the close if an Open reset the flag
                // in the meantime.
                m_isStarted = false;

                lock (m_syncOpenClose)
                {
                    if (!m_isStarted)
                    {
                        m_connectorBase.Close(a_disconnectReason);
                    }
                }
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.WARNING("DisconnectReason: {0} Exception: {1}", a_disconnectReason, ex);

                // Unlike Open, Close rethrows after logging.
                throw;
            }
        }

        /// <summary>
        /// Unsubscribes before disposing the base connector, so no state event reaches a
        /// half-disposed connector. The container is disposed together with the connector, and
        /// Unity is null afterwards. Errors are only traced.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (m_connectorBase != null)
                {
                    m_connectorBase.ConnectionStateChanged -= m_connectorBase_ConnectionStateChanged;
                    m_connectorBase.Dispose();
                }

                if (Unity != null)
                {
                    Unity.Dispose();
                }

                Unity = null;
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.TRACE(ex);
            }
        }

        /// <summary>
        /// The same callback object lives for the whole connector lifetime and is registered in the
        /// container again on every connect.
        /// </summary>
        private void CreateCallbackObject()
        {
            m_callbackObject = new ATClientConnectorCallbackObject();
            m_callbackObject.OnConnectionClosingByServer += m_baseCallbackObject_OnConnectionClosingByServer;
            m_callbackObject.OnServerInfoStateFlagsChanged += m_baseCallbackObject_OnServerInfoStateFlagsChanged;
        }

        /// <summary>
        /// Eventhandler, falls sich der Zustand der Verbindung ändert.
        /// Der Verbindungszustand wird in den internen Verbindungszustand übernommen.
        /// Der 'eigentliche' Verbindungscontainer wird registriert.
        /// Callback-Schnittstelle wird registriert.
        /// </summary>
        /// <param name="a_sender"> Sender des Ereignisses </param>
        /// <param name="a_args"> Zusätzliche Informationen des Ereignisses </param>
        private void m_connectorBase_ConnectionStateChanged(object a_sender, ATConnectionStateChangedEventArgs a_args)
        {
            if (a_args.State == ATConnectionState.Connected)
            {
                m_connectionStateInfo.UserInfo = GetClientUserInfo();
                m_connectionStateInfo.ServerInfo = GetServerInfo();
                m_connectionStateInfo.WcfSessionId = GetSessionId();
                // Kept for OpenAsync, also when the decorator's timer made the connection.
                m_lastOpenConnectionResult = new OpenConnectionResult(a_args.State, null, a_args.AutoReconnectLater, a_args.UserCanceled);
                // Applied on every connect (open, restart or automatic reconnect), because each
                // gives a new channel with default timeouts.
                if (OperationTimeout != null)
                {
                    ((IContextChannel)m_connectorBase.Connection).OperationTimeout = OperationTimeout.Value;
                }

                // Each connect replaces the container registrations with the new channel object.
                RegisterConnection(m_contractType, m_connectorBase.Connection);
                RegisterCallback();
                // Resets the error handler so it can start a new error handling round for this
                // connection.
                m_clientConnectorErrorHandler.ResetInitiatedFlag();
            }

            // Handed to subscribers so they can close the connection. Exceptions from Close are
            // swallowed here.
            Action connectionClosing = () =>
            {
                try
                {
                    Close();
                }
                catch
                {
                    // ignore
                }
            };

            m_connectionStateInfo.RaiseConnectionStateChanged(a_args, m_connectorBase.ClientVersion, connectionClosing);
        }

        /// <summary>
        /// Ermittelt die Session-ID
        /// </summary>
        /// <returns></returns>
        private string GetSessionId()
        {
            try
            {
                if (m_connectorBase != null)
                {
                    if (m_connectorBase.Connection != null)
                    {
                        IClientChannel channel = (IClientChannel)m_connectorBase.Connection;
                        if (channel != null)
                        {
                            // Assumes a session-based binding. Without one InputSession can be
                            // null, and the exception is caught below.
                            string sessionId = channel.InputSession.Id;
                            return sessionId;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.TRACE(ex);
            }

            return String.Empty;
        }

        /// <summary>
        /// Für jeden Vertrag des Hauptvertrags wird die Verbindung in der Unity-Registrierung hinterlegt.
        /// </summary>
        /// <param name="a_contractType">Hauptklasse des Vertrags</param>
        /// <param name="a_connection">Verbindung auf diesen Vertrag</param>
        private void RegisterConnection(Type a_contractType, object a_connection)
        {
            foreach (Type type in a_contractType.GetInterfaces())
            {
                AtlasCltLog.Connection.TRACE("Register Interface: " + type.Name);
                Unity.RegisterInstance(type, a_connection);
            }
        }

        /// <summary>
        /// Fügt sich die Callback-Schnittstelle hinzu.
        /// </summary>
        private void RegisterCallback()
        {
            try
            {
                Unity.RegisterInstance(typeof(IATServiceBaseCallbackContract), m_callbackObject);
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.ERROR(ex);
            }
        }

        /// <summary>
        /// Ein Verbindungsende wurde vom Server angefordert.
        /// </summary>
        /// <param name="a_sender"></param>
        /// <param name="a_e"></param>
        private void m_baseCallbackObject_OnConnectionClosingByServer(object a_sender, ATClientConnectorCallbackObject.ConnectionClosingByServerEventArgs a_e)
        {
            try
            {
                if (m_connectorBase is ATClientConnectorConnectionControlDecorator)
                {
                    ATClientConnectorConnectionControlDecorator decorator = m_connectorBase as ATClientConnectorConnectionControlDecorator;
                    decorator.CloseAndReconnectLater(a_e.DisconnectReason, false, a_e.ReconnectTryInSeconds);
                }
                else
                {
                    m_connectorBase.Close(a_e.DisconnectReason, false);
                }
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.ERROR(ex);
            }
        }

        /// <summary>
        /// Es wurde angezeigt, dass sich der ServerInfoStateFlags-Wert geändert hat.
        /// Falls keine autoKonnektierung mehr möglich ist, wird die Verbindung gekappt.
        /// </summary>
        /// <param name="a_sender"></param>
        /// <param name="a_serverInfoStateFlags"></param>
        private void m_baseCallbackObject_OnServerInfoStateFlagsChanged(object a_sender, ATServerInfoStateFlags a_serverInfoStateFlags)
        {
            try
            {
                AtlasCltLog.Connection.TRACE("ServerInfoStateFlags wurden geändert. Neue Flags: {0}", a_serverInfoStateFlags);

                if (!a_serverInfoStateFlags.HasFlag(ATServerInfoStateFlags.IsActive) && m_connectorBase.ConnectorInfo.HasFlag(ATClientConnectorInfoFlags.UseAutoDiscoveredServer))

                {
                    AtlasCltLog.Connection.TRACE("Verbindung wird beendet, da eine automatische Anmeldung beim Server nicht mehr möglich ist.", a_serverInfoStateFlags);
                    m_connectorBase.Close();
                }
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.ERROR(ex);
            }
        }

        /// <summary>
        /// Return the client's user info, if there is a data connection.
        /// </summary>
        /// <returns></returns>
        private ATClientUserInfo GetClientUserInfo()
        {
            ATClientUserInfo userInfo = null;

            if (m_connectorBase.ConnectionState == ATConnectionState.Connected)
            {
                // Uses the user info cached at login if there is any; only otherwise asks the
                // server over the channel.
                userInfo = m_connectorBase.LoggedInUserInfo ?? m_connectorBase.Connection.GetCurrentUserInfo();
            }

            return userInfo ?? new ATClientUserInfo(ATGuid.EmptyGuid(), m_connectorBase.UcUsername, string.Empty, ATResourceServices.CurrentResourceCultureInfo, false);
        }

        private ATServerAddressData GetServerInfo()
        {
            ATServerAddressData serverInfo = null;

            if (m_connectorBase != null)
            {
                serverInfo = m_connectorBase.ServerInfo;
            }

            // Never returns null. A missing server info becomes an empty ATServerAddressData.
            return serverInfo ?? new ATServerAddressData();
        }

        public void SwitchToOnlineOrOffline(bool a_isOnline)
        {
            m_connectorBase.SwitchToOnlineOrOffline(a_isOnline);
        }

        public bool IsOnlineMode
        {
            get
            {
                return m_connectorBase.IsOnlineMode;
            }
        }

        /// <summary>
        /// Return a client connector for the <see cref="TContract"/> for a given server at port 2230, with a custom login and including logging baseCallbackObject.
        /// </summary>
        /// <typeparam name="TContract">Socket contract to use when connecting.</typeparam>
        /// <param name="a_serverUri">in the form of 'net.tcp://localhost:2230'.</param>
        /// <param name="a_clientLoginData">with parameters to use for the login.</param>
        /// <param name="a_automaticReconnect"></param>
        public static ATClientConnector CreateWithCustomLogin<TContract>(string a_serverUri, ATClientLoginData a_clientLoginData, bool a_automaticReconnect = true, bool a_ignoreTrafficShaping = false) where TContract : class, IATServiceBaseContract
        {
            return CreateWithCustomLogin(typeof(TContract), a_serverUri, a_clientLoginData, a_automaticReconnect, a_ignoreTrafficShaping);
        }

        /// <summary>
        /// Return a client connector for the <see cref="a_contractType"/> for a given server at port 2230, with a custom login and including logging baseCallbackObject.
        /// </summary>
        /// <param name="a_contractType">Socket contract to use when connecting.</param>
        /// <param name="a_serverUri">in the form of 'net.tcp://localhost:2230'.</param>
        /// <param name="a_clientLoginData">with parameters to use for the login.</param>
        /// <param name="a_automaticReconnect"></param>
        public static ATClientConnector CreateWithCustomLogin(Type a_contractType, string a_serverUri, ATClientLoginData a_clientLoginData, bool a_automaticReconnect = true, bool a_ignoreTrafficShaping = false)
        {
            IUnityContainer unity = ATThreadSafeUnityContainer.Create();
            unity.SetToCallContext();

            var dispatcher = CreateCallbackDispatcher(a_contractType, unity);
            Func<object> unityContextInitializer = () =>
            {
                unity.SetToCallContext();
                return (true);
            };
            Action<object> unityContextFinalizer = (a_t) =>
            {
                unity.RemoveFromCallContext();
            };

            var serverUri = ATServerAddressHelper.CreateUri(a_serverUri);
            ATConnectionInformationServiceClientCache serverInfoCache = new ATConnectionInformationServiceClientCache();

            var type = typeof(ConnectorAuthentication<>).MakeGenericType(a_contractType);
            IATClientConnector connectorBase;

            try
            {
                // Activator wraps constructor exceptions in TargetInvocationException. Rethrowing
                // the inner exception exposes the real error type, but the original stack trace is
                // lost.
                connectorBase = (IATClientConnector)Activator.CreateInstance(type, serverUri, a_clientLoginData,
                    dispatcher, unityContextInitializer, unityContextFinalizer, serverInfoCache, ATClientVersionInfo.Version_7, ATClientVersionInfo.Version_94);
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    throw ex.InnerException;
                }
                else
                {
                    throw;
                }
            }

            // The base connector is always wrapped in the decorator, even without automatic
            // reconnect, so traffic shaping can still be inspected.
            connectorBase = CreateConnectionControlDecorator(connectorBase, serverInfoCache, a_automaticReconnect, a_ignoreTrafficShaping);
            // Stores the login data passed in, including any password.
            ATClientConnector connector = new ATClientConnector(a_contractType, connectorBase, unity) { ClientLoginData = a_clientLoginData };

            return (connector);
        }

        /// <summary>
        /// Return a client connector for the <see cref="TContract"/> for the a given server at port 2230, with a custom login and including logging baseCallbackObject.
        /// </summary>
        /// <param name="a_serverHost"></param>
        /// <param name="a_user"></param>
        /// <param name="a_password"></param>
        /// <param name="a_commandLineOverwrite"></param>
        /// <param name="a_automaticReconnect"></param>
        /// <param name="a_minVersion"></param>
        /// <param name="a_maxVersion"></param>
        /// <param name="a_serverPort"></param>
        /// <returns></returns>
        public static ATClientConnector CreateWithCustomLogin<TContract>(string a_serverHost = "localhost", string a_user = "admin", string a_password = "admin", bool a_commandLineOverwrite = true, bool a_automaticReconnect = true, ATClientVersionInfo a_minVersion = ATClientVersionInfo.Version_7, ATClientVersionInfo a_maxVersion = ATClientVersionInfo.Version_94, int a_serverPort = ATServerAddressHelper.DefaultPort) where TContract : class, IATServiceBaseContract
        {
            return CreateWithCustomLogin(typeof(TContract), a_serverHost, a_user, a_password, a_commandLineOverwrite, a_automaticReconnect, a_minVersion, a_maxVersion, a_serverPort);
        }

        /// <summary>
        /// Return a client connector for the <see cref="a_contractType"/> for the a given server at port 2230, with a custom login and including logging baseCallbackObject.
        /// </summary>
        /// <param name="a_serverHost"></param>
        /// <param name="a_user"></param>
        /// <param name="a_password"></param>
        /// <param name="a_commandLineOverwrite"></param>
        /// <param name="a_automaticReconnect"></param>
        /// <param name="a_minVersion"></param>
        /// <param name="a_maxVersion"></param>
        /// <param name="a_serverPort"></param>
        /// <param name="a_ignoreTrafficShaping"></param>
        /// <returns></returns>
        public static ATClientConnector CreateWithCustomLogin(Type a_contractType, string a_serverHost = "localhost", string a_user = "admin", string a_password = "admin", bool a_commandLineOverwrite = true, bool a_automaticReconnect = true, ATClientVersionInfo a_minVersion = ATClientVersionInfo.Version_7, ATClientVersionInfo a_maxVersion = ATClientVersionInfo.Version_94, int a_serverPort = ATServerAddressHelper.DefaultPort, bool a_ignoreTrafficShaping = false)
        {
            var param = new ATClientConnectorWithCustomLoginParam(a_contractType)
            {
                ServerHost = a_serverHost,
                User = a_user,
                Password = a_password,
                CommandLineOverwrite = a_commandLineOverwrite,
                AutomaticReconnect = a_automaticReconnect,
                MinVersion = a_minVersion,
                MaxVersion = a_maxVersion,
                ServerPort = a_serverPort,
                IgnoreTrafficShaping = a_ignoreTrafficShaping,
            };

            return CreateWithCustomLogin(param);
        }

        /// <summary>
        /// Return a client connector for the contract type of the parameters for a given server at port 2230, with a custom login and including logging baseCallbackObject.
        /// </summary>
        /// <param name="a_param">with parameters to use for the login.</param>
        public static ATClientConnector CreateWithCustomLogin(ATClientConnectorWithCustomLoginParam a_param)
        {
            IUnityContainer unity = a_param.Unity ?? ATThreadSafeUnityContainer.Create();
            unity.SetToCallContext();

            var dispatcher = CreateCallbackDispatcher(a_param.ContractType, unity);
            Func<object> unityContextInitializer = () =>
            {
                unity.SetToCallContext();
                return true;
            };
            Action<object> unityContextFinalizer = (a_t) =>
            {
                unity.RemoveFromCallContext();
            };

            if (a_param.CommandLineOverwrite)
            {
                ATCommandLine commandLine = new ATCommandLine(Environment.CommandLine);
                ATCommandLineFlag flag;

                // Flag names are matched ignoring case, and the first occurrence wins.
                flag = commandLine.Flags.FirstOrDefault(x => x.IsFlagIgnoreCase("server"));
                if (flag != null)
                {
                    a_param.ServerHost = flag.Argument;
                }
                flag = commandLine.Flags.FirstOrDefault(x => x.IsFlagIgnoreCase("port"));
                if (flag != null)
                {
                    // Convert.ToInt32 throws FormatException or OverflowException for a
                    // non-numeric or out-of-range value, which aborts creation. A null argument
                    // becomes 0.
                    a_param.ServerPort = Convert.ToInt32(flag.Argument);
                }
                flag = commandLine.Flags.FirstOrDefault(x => x.IsFlagIgnoreCase("user"));
                if (flag != null)
                {
                    a_param.User = flag.Argument;
                }
                flag = commandLine.Flags.FirstOrDefault(x => x.IsFlagIgnoreCase("password"));
                if (flag != null)
                {
                    a_param.Password = flag.Argument;
                }
            }

            ATConnectionInformationServiceClientCache serverInfoCache = new ATConnectionInformationServiceClientCache();
            // Used only for ClientLoginData on the connector. The base connector receives the
            // whole parameter object instead.
            ATClientLoginData clientLoginData = new ATClientLoginData(ATClientLoginMode.Atlas, a_param.User) { Password = a_param.Password.CreateSecureStringFromString() };

            var type = typeof(ConnectorAuthentication<>).MakeGenericType(a_param.ContractType);
            IATClientConnector connectorBase = null;

            try
            {
                connectorBase = (IATClientConnector)Activator.CreateInstance(type, a_param, dispatcher, unityContextInitializer, unityContextFinalizer, serverInfoCache);
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    throw ex.InnerException;
                }
                else
                {
                    throw;
                }
            }

            connectorBase = CreateConnectionControlDecorator(connectorBase, serverInfoCache, a_param.AutomaticReconnect, a_param.IgnoreTrafficShaping);
            ATClientConnector connector = new ATClientConnector(a_param.ContractType, connectorBase, unity) { ClientLoginData = clientLoginData };

            return (connector);
        }

        /// <summary>
        /// Create a client connector for the <see cref="TContract"/> with remote or local ServerADV-Discovery or ReDis data usage and with Single Sign On with UC.
        /// </summary>
        /// <typeparam name="TContract"></typeparam>
        /// <param name="a_connectionDialogHandler">Handler zum Anzeigen eines Dialogs</param>
        /// <param name="a_automaticReconnect"></param>
        /// <returns></returns>
        public static ATClientConnector CreateWithUcSingleSignOn<TContract>(IATConnectionDialogHandler a_connectionDialogHandler, bool a_automaticReconnect = true) where TContract : class, IATServiceBaseContract
        {
            return CreateWithUcSingleSignOn(typeof(TContract), a_connectionDialogHandler, a_automaticReconnect);
        }

        /// <summary>
        /// Create a client connector for the <see cref="a_contractType"/> with remote or local ServerADV-Discovery or ReDis data usage and with Single Sign On with UC.
        /// </summary>
        /// <param name="a_contractType"></param>
        /// <param name="a_connectionDialogHandler"></param>
        /// <param name="a_automaticReconnect"></param>
        /// <returns></returns>
        public static ATClientConnector CreateWithUcSingleSignOn(Type a_contractType, IATConnectionDialogHandler a_connectionDialogHandler, bool a_automaticReconnect = true)
        {
            var param = new ATClientConnectorWithUcSsoLoginParam(a_contractType)
            {
                ConnectionDialogHandler = a_connectionDialogHandler,
                AutomaticReconnect = a_automaticReconnect,
            };

            return CreateWithUcSingleSignOn(param);
        }

        /// <summary>
        /// Create a client connector for the contract type of the parameters with remote or local ServerADV-Discovery or ReDis data usage and with Single Sign On with UC.
        /// </summary>
        /// <param name="a_param">Parameterobjekt</param>
        /// <returns></returns>
        public static ATClientConnector CreateWithUcSingleSignOn(ATClientConnectorWithUcSsoLoginParam a_param)
        {
            IUnityContainer unity = a_param.Unity ?? ATThreadSafeUnityContainer.Create();
            unity.SetToCallContext();

            var dispatcher = CreateCallbackDispatcher(a_param.ContractType, unity);
            var serverInfoCache = new ATConnectionInformationServiceClientCache();

            Func<object> unityContextInitializer = () =>
            {
                unity.SetToCallContext();
                return true;
            };
            Action<object> unityContextFinalizer = (a_t) =>
            {
                unity.RemoveFromCallContext();
            };

            var type = typeof(ConnectorUcSingleSignOn<>).MakeGenericType(a_param.ContractType);
            IATClientConnector connectorBase = null;

            try
            {
                connectorBase = (IATClientConnector)Activator.CreateInstance(
                    type, dispatcher, unityContextInitializer, unityContextFinalizer, a_param.ConnectionDialogHandler, serverInfoCache);
                // Registered inside the try, so a reflection failure is logged within
                // AddUcSingleSignOnServiceToUnity and does not stop creation.
                AddUcSingleSignOnServiceToUnity(type, connectorBase, unity);
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    throw ex.InnerException;
                }
                else
                {
                    throw;
                }
            }

            // Unlike the custom login paths, no decorator is added when automatic reconnect is
            // off. Traffic shaping is never inspected here, but reconnect also reacts to network
            // state changes.
            if (a_param.AutomaticReconnect)
            {
                connectorBase = new ATClientConnectorConnectionControlDecorator(connectorBase,
                    ATClientConnectorConnectionControlDecorator.ReconnectOptions.OnlyIfNoAuthenticationErrorOccured
                    | ATClientConnectorConnectionControlDecorator.ReconnectOptions.WithNetworkStateChange
                    | ATClientConnectorConnectionControlDecorator.ReconnectOptions.TryToReconnect, serverInfoCache);
            }

            var connector = new ATClientConnector(a_param.ContractType, connectorBase, unity);

            return (connector);
        }

        /// <summary>
        /// Reads the UcSingleSignOnService property by reflection and registers the value only if
        /// it implements IATUcSingleSignOnService. A missing property throws on pi.GetValue and is
        /// only logged.
        /// </summary>
        private static void AddUcSingleSignOnServiceToUnity(Type a_type, object a_clientConnector, IUnityContainer a_unityContainer)
        {
            try
            {
                PropertyInfo pi = a_type.GetRuntimeProperty("UcSingleSignOnService");
                IATUcSingleSignOnService service = pi.GetValue(a_clientConnector) as IATUcSingleSignOnService;
                if (service != null)
                {
                    a_unityContainer.RegisterInstance(typeof(IATUcSingleSignOnService), service);
                }
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.WARNING(ex);
            }
        }

        private static IATClientConnector CreateConnectionControlDecorator(IATClientConnector a_internalConnector, ATConnectionInformationServiceClientCache a_serverInfoCache, bool a_automaticReconnect, bool a_ignoreTrafficShaping)
        {
            // Automatic reconnect adds TryToReconnect and OnlyIfNoAuthenticationErrorOccured, so a
            // failed login does not keep retrying. Traffic shaping inspection is on unless
            // explicitly ignored.
            ATClientConnectorConnectionControlDecorator.ReconnectOptions options = ATClientConnectorConnectionControlDecorator.ReconnectOptions.None;
            if (a_automaticReconnect)
            {
                options |= ATClientConnectorConnectionControlDecorator.ReconnectOptions.TryToReconnect;
                options |= ATClientConnectorConnectionControlDecorator.ReconnectOptions.OnlyIfNoAuthenticationErrorOccured;
            }
            if (!a_ignoreTrafficShaping)
            {
                options |= ATClientConnectorConnectionControlDecorator.ReconnectOptions.InspectTrafficShaping;
            }

            return new ATClientConnectorConnectionControlDecorator(a_internalConnector, options, a_serverInfoCache);
        }

        /// <summary>
        /// Kommunikation über die clientConnector-Schnittstelle
        /// ClientBeschreibung und ClientGruppe hinterlegen
        /// </summary>
        /// <param name="a_clientInfo"></param>
        public void SetClientInfo(ATClientInfo a_clientInfo)
        {
            m_connectorBase.SetClientInfo(a_clientInfo);
        }

        /// <summary>
        /// Callbackobjekt erzeugen.
        /// </summary>
        private static ATClientBaseCallbackDispatcher CreateCallbackDispatcher(Type a_contractType, IUnityContainer a_unity)
        {
            ATClientBaseCallbackDispatcher dispatcher = ATClientBaseCallbackDispatcher.Create(a_contractType, a_unity);

            return (dispatcher);
        }

        /// <summary>
        /// Checks if all required DataContracts which are provided in sub-classes are registered.
        /// Checks only in DEBUG-Build
        /// </summary>
        [Conditional("DEBUG")]
        private static void CheckContracts(Type a_contractType)
        {
        }

        /// <summary>
        /// Data that was set explicitly wins. Otherwise the data is read from the base connector on
        /// every access, without the password, and it is not cached.
        /// </summary>
        public IATReadOnlyClientLoginData ClientLoginData
        {
            get
            {
                IATClientDataTransferManagerSupport clientDataTransferManagerSupport = (m_connectorBase as IATClientDataTransferManagerSupport);
                // Without data transfer support and without stored data, the getter returns null.
                if (clientDataTransferManagerSupport != null && m_clientLoginData == null)
                {
                    ATClientLoginData clientLoginData;
                    ATServerAddressData serverAddressData;
                    clientDataTransferManagerSupport.GetConnectionData(out serverAddressData, out clientLoginData);
                    if (clientLoginData != null)
                    {
                        return clientLoginData.CloneWithoutPassword();
                    }
                }

                return m_clientLoginData;
            }
            set
            {
                m_clientLoginData = value;
            }
        }
    }
}
