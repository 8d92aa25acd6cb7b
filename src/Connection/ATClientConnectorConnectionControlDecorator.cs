/*
 * Wraps another connector and keeps it connected: calls for state, user and server data are
 * forwarded, while opening, closing and a one-shot reconnect timer are managed here. Open marks
 * the wrapper as started, subscribes to network and power events when the options allow, and calls
 * TryToConnect, which runs CheckConnection and then schedules the next attempt. Every timer expiry
 * calls TryToConnect again, and network or power changes do so when a reconnect is required. Each
 * state event from the wrapped connector updates a retry counter that picks a 4-second interval
 * for fast retries or a longer one, and a server-imposed traffic-shaping wait is reported as a
 * pending state. Shared state is guarded by m_sync, which the methods re-enter freely.
 */
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Connection.DataTransfer;
using CALBEREL.Atlas.Services;
using Microsoft.Win32;
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace CALBEREL.Atlas.Connection
{
    /// <summary>
    /// Dieser Konnektor steuert einen IATClientConnector und baut automatisch Verbindungen auf, wenn Bedingungen erfüllt sind.
    /// Dabei handelt es sich um eine Decorator-Klasse, die einen IATClientConnector als Parameter übernimmt und mit diesem Connector
    /// jeweils mehrere Versuche unternimmt eine Verbindung auzubauen, wenn eine Verbindung fehlschlägt oder abreißt, wenn die Netwerkadapter den Status ändern.
    /// 
    /// </summary>
    internal class ATClientConnectorConnectionControlDecorator : IATClientConnector, IATClientDataTransferManagerSupport
    {
        //Retries nach dem Verbindungsabbruch
        public const int CountOfFastConnectionRetries = 20;

        //20 Retries * 4 = 80 Sekunden
        public const int FastConnectionRetriesTimesInSeconds = 4;
        /// <summary>
        /// Start value and upper cap of the retry counter; any value above
        /// CountOfFastConnectionRetries means slow retries, so the counter only drops into the fast
        /// range after StartFastConnectionRetries sets it to zero.
        /// </summary>
        public const int FastConnectionRetriesMax = 999;

        private readonly object m_sync = new object();
        /// <summary>
        /// Guards only the lazy creation of m_networkChange, separately from m_sync.
        /// </summary>
        private readonly object m_syncNetworkChange = new object();
        private readonly IATClientConnector m_decoratedConnector;
        /// <summary>
        /// Created on first scheduling with AutoReset off, so each Start gives a single Elapsed
        /// call; null until then.
        /// </summary>
        private System.Timers.Timer m_reconnectTimer;
        private bool m_isStarted;
        private Exception m_lastException;
        /// <summary>
        /// Counts non-connected state events since the last fast-retry reset. Example: a power
        /// resume sets it to 0, each following Disconnected event adds 1, and from 20 on the slow
        /// interval is used; a Connected event sets it back to 999.
        /// </summary>
        private int m_unsuccessfullConnectionRetries = FastConnectionRetriesMax;
        private readonly ATConnectionInformationServiceClientCache m_serverInfoCache;
        /// <summary>
        /// While true, ConnectionState reports ConnectionPending and IsReconnectRequired returns
        /// true, so the traffic-shaping wait keeps the timer going.
        /// </summary>
        private bool m_waitingCausedByTrafficShaping;
        private ATNetworkChange m_networkChange;
        /// <summary>
        /// Time of the last real attempt in CheckConnection; MinValue lifts the five-second
        /// throttle for the next call.
        /// </summary>
        private DateTime m_lastReconnectTime = DateTime.MinValue;
        /// <summary>
        /// Result of the last real attempt, returned again while throttled; null before any
        /// attempt.
        /// </summary>
        private OpenConnectionResult m_lastResult;

        public IATServiceBaseContract Connection
        {
            get { return m_decoratedConnector.Connection; }
        }

        public string UcUsername
        {
            get { return m_decoratedConnector.UcUsername; }
        }

        public ATServerAddressData ServerInfo
        {
            get { return m_decoratedConnector.ServerInfo; }
        }

        public ATConnectionState ConnectionState
        {
            get
            {
                // Masks the wrapped state during a traffic-shaping wait, so callers see a pending
                // connection rather than Disconnected.
                if (m_waitingCausedByTrafficShaping)
                    return ATConnectionState.ConnectionPending;
                else
                    return m_decoratedConnector.ConnectionState;
            }
        }

        public ATClientUserInfo LoggedInUserInfo
        {
            get { return m_decoratedConnector.LoggedInUserInfo; }
        }

        public ATClientConnectorInfoFlags ConnectorInfo
        {
            get
            {
                lock (m_sync)
                {
                    ATClientConnectorInfoFlags infoFlags = m_decoratedConnector.ConnectorInfo;
                    // A running reconnect timer means an attempt is scheduled, which is reported
                    // by adding IsAutoReconnectLater to the wrapped connector's flags.
                    bool isReconnectPending = m_reconnectTimer != null && m_reconnectTimer.Enabled == true;
                    if (isReconnectPending)
                    {
                        infoFlags |= ATClientConnectorInfoFlags.IsAutoReconnectLater;
                    }
                    return infoFlags;
                }
            }
        }

        public bool? WasConnectedBeforeOnThisMachine
        {
            get { return m_decoratedConnector.WasConnectedBeforeOnThisMachine; }
        }

        public ATClientVersionInfo ClientVersion
        {
            get { return m_decoratedConnector.ClientVersion; }
        }

        /// <summary>
        /// Combined ReconnectOptions flags, fixed in the constructor.
        /// </summary>
        public ReconnectOptions ReconnectOption { get; private set; }

        /// <summary>
        /// <param name="a_connector"></param> ist der eigentliche IClient, der verbunden und getrennt werden
        /// kann. Die Klasse sorgt dafür, dass die Verbindungen in beliebigen Fehlersituationen automatisch
        /// wiederhergestellt werden.
        /// </summary>
        /// <param name="a_connector"></param>
        /// <param name="a_reconnectOptions"></param>
        /// <param name="a_serverInfoCache"></param>
        public ATClientConnectorConnectionControlDecorator(IATClientConnector a_connector, ReconnectOptions a_reconnectOptions, ATConnectionInformationServiceClientCache a_serverInfoCache)
        {
            if (a_connector == null)
            {
                throw new ArgumentNullException(nameof(a_connector));
            }

            this.m_decoratedConnector = a_connector;
            // The cache feeds the traffic-shaping check and is told to close its connections
            // whenever a Connected state is raised.
            this.m_serverInfoCache = a_serverInfoCache;
            // Every state change of the wrapped connector, including those caused by Close, passes
            // through DecoratedConnectorOnConnectionStateChanged, which updates the retry counter
            // and may schedule a reconnect.
            this.m_decoratedConnector.ConnectionStateChanged += this.DecoratedConnectorOnConnectionStateChanged;

            this.ReconnectOption = a_reconnectOptions;
        }

        public OpenConnectionResult Open()
        {
            lock (m_sync)
            {
                // Starting clears an earlier traffic-shaping wait and the last error, so a
                // previous authentication failure no longer blocks reconnects.
                m_isStarted = true;
                m_waitingCausedByTrafficShaping = false;
                ClearLastException();
                StopReconnectTimer();
                // Subscribes only when both WithNetworkStateChange and TryToReconnect are set.
                StartListenNetworkState();

                // Passing true lets a wrapped connector that supports fast open skip its own wait
                // between retries.
                return TryToConnect(true);
            }
        }

        /// <summary>
        /// Diese Methode trennt die Verbindung im Fehlerfall und versucht es dann fast perodisch altweilig 
        /// unter Berücksichtigung der im ServerInfoCache gespeicherten Informationen erneut.
        /// 
        /// Wurde die Verbindung vom Anwender abgebrochen, kann diese nicht wiederhergestellt werden und die fast-Retries finden auch nicht statt.
        /// </summary>
        /// <param name="a_reconnectTimeInSeconds"></param>
        /// <param name="a_disconnectReason"></param>
        /// <param name="a_sendDeinitializeToServer"></param>
        public void CloseAndReconnectLater(string a_disconnectReason, bool a_sendDeinitializeToServer, int a_reconnectTimeInSeconds)
        {
            lock (m_sync)
            {
                try
                {
                    // Stops any pending attempt before closing; the wrapped connector is closed
                    // only while Connected, other states are left as they are.
                    StopReconnectTimer();

                    if (m_decoratedConnector != null && m_decoratedConnector.ConnectionState == ATConnectionState.Connected)
                    {
                        m_decoratedConnector.Close(a_disconnectReason, a_sendDeinitializeToServer);
                    }
                }
                catch (Exception e)
                {
                    // Errors from closing are logged and do not prevent the reconnect scheduling
                    // in finally.
                    AtlasCltLog.Connection.WARNING(e);
                }
                finally
                {
                    // This runs in finally so that a reconnect is scheduled even if closing the
                    // connector throws. Unlike Close, m_isStarted stays true here. The server's
                    // delay replaces the timer that the Disconnected event may have started.
                    if (a_reconnectTimeInSeconds > 0)
                    {
                        StopReconnectTimer();
                        StartReconnectTimerIfRequired(TimeSpan.FromSeconds(a_reconnectTimeInSeconds));
                    }
                    else
                    {
                        // With a zero or negative delay the interval comes from the retry counter:
                        // 4 seconds during fast retries, otherwise the connector's own or the
                        // configured interval.
                        StartReconnectTimerIfRequired();
                    }
                }
            }
        }

        public void Close(string a_disconnectReason = "", bool a_sendDeinitializeToServer = true)
        {
            lock (m_sync)
            {
                try
                {
                    // Clearing m_isStarted makes IsReconnectRequired false, so the timer
                    // scheduling triggered by the Disconnected event of the close stops the timer
                    // instead of starting a new attempt.
                    m_isStarted = false;
                    m_waitingCausedByTrafficShaping = false;
                    StopReconnectTimer();

                    if (m_decoratedConnector != null && m_decoratedConnector.ConnectionState == ATConnectionState.Connected)
                    {
                        m_decoratedConnector.Close(a_disconnectReason, a_sendDeinitializeToServer);
                    }
                }
                catch (Exception e)
                {
                    AtlasCltLog.Connection.WARNING(e);
                }
            }
        }

        public void SwitchToOnlineOrOffline(bool a_isConnectionAllowed)
        {
            // Forwarded without touching the reconnect timer or the started flag.
            m_decoratedConnector.SwitchToOnlineOrOffline(a_isConnectionAllowed);
        }

        public bool IsOnlineMode
        {
            get { return m_decoratedConnector.IsOnlineMode; }
        }

        public void Dispose()
        {
            // Teardown order is timer, network subscriptions, network watcher, then the wrapped
            // connector; exceptions are swallowed.
            try
            {
                System.Timers.Timer timer = m_reconnectTimer;
                if (timer != null)
                {
                    timer.Stop();
                    timer.Dispose();
                    m_reconnectTimer = null;
                }

                StopListenNetworkState();
                m_networkChange.SafeDispose();

                m_decoratedConnector.SafeDispose();
            }
            catch (Exception)
            {
                //swallow;
            }
        }

        /// <summary>
        /// Versucht, eine Verbindung aufzubauen, und startet bei Bedarf den Reconnect-Timer.
        /// </summary>
        /// <param name="a_ignoreWaitTimeBetweenConnectionRetries"></param>
        /// <returns></returns>
        private OpenConnectionResult TryToConnect(bool a_ignoreWaitTimeBetweenConnectionRetries)
        {
            lock (m_sync)
            {
                OpenConnectionResult result;
                TimeSpan trafficShapingWaitTime = TimeSpan.Zero;

                // Any scheduled attempt is stopped first so at most one timer run is pending; the
                // finally block decides the next one.
                StopReconnectTimer();
                try
                {
                    AtlasCltLog.Connection.TRACE("Start");
                    // trafficShapingWaitTime comes back non-zero only when the
                    // InspectTrafficShaping option found a server-imposed wait.
                    result = CheckConnection(a_ignoreWaitTimeBetweenConnectionRetries, out trafficShapingWaitTime);
                }
                catch (Exception ex)
                {
                    AtlasCltLog.Connection.WARNING(ex);
                    try
                    {
                        // The wrapped connector is closed without deinitialize so the next attempt
                        // starts from a closed connection; the finally block still schedules that
                        // attempt before the return below completes.
                        if (m_decoratedConnector != null)
                        {
                            //In diesem Fall muss erneut verbunden werden!
                            m_decoratedConnector.Close(ex.Message, false);
                        }
                    }
                    catch (Exception)
                    {
                        AtlasCltLog.Connection.WARNING(ex);
                    }

                    // Carries a generic error and whether a reconnect is still required.
                    return new OpenConnectionResult(m_decoratedConnector.ConnectionState, new ATConnectionException("_Unbekannter Fehler"), this.IsReconnectRequired(), false);
                }
                finally
                {
                    // Runs for normal returns and for the exception path alike.
                    if (trafficShapingWaitTime == TimeSpan.Zero)
                    {
                        AtlasCltLog.Common.TRACE("trafficShapingWaitTime == TimeSpan.Zero: true");
                        this.m_waitingCausedByTrafficShaping = false;

                        if (this.ReconnectOption.HasFlag(ReconnectOptions.TryToReconnect))
                        {
                            AtlasCltLog.Common.TRACE("ReconnectOption.HasFlag(ReconnectOptions.TryToReconnect): true");
                            // A counter above 20 means slow mode, so the configured interval is
                            // used directly; at 20 or below the parameterless overload chooses.
                            // Example: 999 after a Connected event gives the configured interval,
                            // 5 after a resume gives 4 seconds.
                            if (this.m_unsuccessfullConnectionRetries > CountOfFastConnectionRetries)
                            {
                                trafficShapingWaitTime = ATClientConnectionConfiguration.GetReconnectTimeIntervall();
                                this.StartReconnectTimerIfRequired(trafficShapingWaitTime);
                            }
                            else
                            {
                                this.StartReconnectTimerIfRequired();
                            }
                        }
                    }
                    else
                    {
                        AtlasCltLog.Common.TRACE("Warte aufgrund von Traffic Shaping: " + $"{trafficShapingWaitTime}");
                        // The pending state is announced once per wait; later timer runs in the
                        // same wait only reschedule. The event is queued on the thread pool, so
                        // its handlers run on a thread that does not hold m_sync.
                        if (!m_waitingCausedByTrafficShaping)
                        {
                            this.m_waitingCausedByTrafficShaping = true;
                            this.RaiseConnectionStateChangedAsync(new ATConnectionStateChangedEventArgs(this.ConnectionState, null, true, false, true));
                        }
                        // With m_waitingCausedByTrafficShaping now true, IsReconnectRequired
                        // returns true and the stopped timer restarts with the server's wait time.
                        StartReconnectTimerIfRequired(trafficShapingWaitTime);
                    }
                }

                // A null result arises when CheckConnection was throttled before any attempt had
                // stored m_lastResult.
                if (result == null)
                {
                    return new OpenConnectionResult(this.ConnectionState, new ATConnectionException("_Unbekannter Fehler"), this.IsReconnectRequired(), false);
                }
                else
                {
                    // State is refreshed after scheduling, so it shows the pending state of a
                    // traffic-shaping wait as ConnectionState does.
                    result.State = this.ConnectionState;
                    return result;
                }
            }
        }

        private OpenConnectionResult CheckConnection(bool a_ignoreWaitTimeBetweenConnectionRetries, out TimeSpan a_minTimeToWaitForConnection)
        {
            a_minTimeToWaitForConnection = TimeSpan.Zero;

            // Throttle: within five seconds of the last real attempt the stored result is returned
            // unchanged. Example: in fast mode a timer run 4 seconds after an attempt is throttled
            // and reschedules 4 seconds, so the next real attempt comes about 8 seconds after the
            // last.
            if (DateTime.UtcNow - m_lastReconnectTime < TimeSpan.FromSeconds(5))
            {
                // Nicht zu viele Verbindungsversuche
                return m_lastResult;
            }

            // Stamped before the attempt, so a slow or failing attempt still counts toward the
            // throttle.
            m_lastReconnectTime = DateTime.UtcNow;

            AtlasCltLog.Connection.TRACE("Überprüfe, ob ein Verbindungsaufbau erforderlich ist.");

            // Passing true keeps the user-cancel flag from blocking this check; the other
            // conditions of IsReconnectRequired still apply.
            if (!IsReconnectRequired(true))
            {
                return new OpenConnectionResult(m_decoratedConnector.ConnectionState, new ATConnectionException(ResX.Ids_ConnectionAlreadyConnectedObj, (int)ATClientExceptionState.ConnectionAlreadyConnected), false, false);
            }

            // Wir versuchen nur einen Verbindungsaufbau, wenn Traffic Shaping fehlschlägt.
            // Andernfalls wird TrafficShaping beim Verbindungsaufbau überprüft
            if (ReconnectOption.HasFlag(ReconnectOptions.InspectTrafficShaping))
            {
                // A non-zero wait returns a result without error; TryToConnect reads the out value
                // and schedules the timer for that wait instead of connecting.
                a_minTimeToWaitForConnection = GetTimeToConnectionAllowed();
                if (a_minTimeToWaitForConnection != TimeSpan.Zero)
                {
                    return new OpenConnectionResult(m_decoratedConnector.ConnectionState, null, false, false);
                }
            }

            OpenConnectionResult result;
            // Open and the network or power handlers ask for fast open; timer runs use the
            // connector's ordinary Open.
            if (a_ignoreWaitTimeBetweenConnectionRetries && m_decoratedConnector is IATClientConnectorFastOpen)
            {
                result = (m_decoratedConnector as IATClientConnectorFastOpen).OpenAndIgnoreWaitTimeBetweenRetries();
            }
            else
            {
                result = m_decoratedConnector.Open();
            }
            // True only if the wrapped Open reports Disconnected and a reconnect is still
            // required.
            result.AutoReconnectLater = GetAutoReconnectFlagForEvent(result.State);

            if (result.State == ATConnectionState.Connected)
            {
                // After a success the throttle is lifted, so a disconnect right after connecting
                // can be retried at once.
                m_lastReconnectTime = DateTime.MinValue;
            }

            m_lastResult = result;
            return result;
        }

        /// <summary>
        /// Diese Funktion gibt zurück, ob nach einem Traffic Shapingbedingten Disconnect noch gewartet werden muss (Rückgabewert größer TimeSpan.Zero).
        /// </summary>
        /// <returns>Die Zeit, die noch zu warten ist, bis der Verbindungsaufbau wieder erlaubt ist.</returns>
        private TimeSpan GetTimeToConnectionAllowed()
        {
            // A new indicator over the shared cache is built per call; the server live info it
            // returns is not used here.
            ATClientConnectorTrafficShapingIndicator trafficShapingIndicator = new ATClientConnectorTrafficShapingIndicator(m_serverInfoCache);
            ATServerLiveInfo serverInfo;
            TimeSpan trafficShapingWaitTime = trafficShapingIndicator.GetWaitForServerOnlineTimeSpan(this.ServerInfo, out serverInfo);
            return trafficShapingWaitTime;
        }

        private void DecoratedConnectorOnConnectionStateChanged(object a_sender, ATConnectionStateChangedEventArgs a_ucConnectionStateChangedEventArgs)
        {
            if (a_ucConnectionStateChangedEventArgs.State == ATConnectionState.Connected)
            {
                m_unsuccessfullConnectionRetries = FastConnectionRetriesMax;
            }
            else
            {
                // Any state other than Connected counts as a failed step, capped at 999 so the
                // increment cannot grow without bound.
                m_unsuccessfullConnectionRetries++;
                if (m_unsuccessfullConnectionRetries > FastConnectionRetriesMax)
                {
                    m_unsuccessfullConnectionRetries = FastConnectionRetriesMax;
                }
            }

            AtlasCltLog.Connection.TRACE("New Connection State: {0}", new object[] { a_ucConnectionStateChangedEventArgs.ToString() });

            // The flag and last error are set on the object returned by Clone, not on the incoming
            // args.
            ATConnectionStateChangedEventArgs localArgs = a_ucConnectionStateChangedEventArgs.Clone();

            // Must run before GetAutoReconnectFlagForEvent, because IsReconnectRequired reads
            // m_lastException to apply the authentication rule.
            SetLastException(localArgs);
            localArgs.AutoReconnectLater = GetAutoReconnectFlagForEvent(localArgs.State);

            // Raised synchronously, before any reconnect is scheduled.
            RaiseConnectionStateChanged(localArgs);

            // Only Disconnected schedules; other non-connected states just update the counter and
            // notify.
            if (a_ucConnectionStateChangedEventArgs.State == ATConnectionState.Disconnected &&
                ReconnectOption.HasFlag(ReconnectOptions.TryToReconnect))
            {
                StartReconnectTimerIfRequired();
            }
        }

        private void StartReconnectTimerIfRequired()
        {
            var waitTime = TimeSpan.Zero;

            // Below 20 the fast 4-second interval applies; at 20 or above the wrapped connector
            // may supply its own wait, and zero from it falls back to the configured interval.
            if (m_unsuccessfullConnectionRetries >= CountOfFastConnectionRetries)
            {
                // Der Connector kann die Zeit auch aus anderen Quellen entnehmen.
                IATClientConnectorGetReconnectWaitTime getter = m_decoratedConnector as IATClientConnectorGetReconnectWaitTime;
                if (getter != null)
                {
                    waitTime = TimeSpan.FromSeconds(getter.WaitTimeBeforeReconnectInSeconds);
                }

                if (waitTime == TimeSpan.Zero)
                {
                    waitTime = ATClientConnectionConfiguration.GetReconnectTimeIntervall();
                }
                StartReconnectTimerIfRequired(waitTime);
            }
            else
            {
                StartReconnectTimerIfRequired(TimeSpan.FromSeconds(FastConnectionRetriesTimesInSeconds));
            }
        }

        private void m_reconnectTimer_Elapsed(object a_sender, ElapsedEventArgs a_e)
        {
            TryToConnect(false);
        }

        /// <summary>
        /// An already running timer keeps its interval; callers that need a new interval stop it
        /// first.
        /// </summary>
        private void StartReconnectTimerIfRequired(TimeSpan a_waitTime)
        {
            lock (m_sync)
            {
                if (m_reconnectTimer == null)
                {
                    m_reconnectTimer = new System.Timers.Timer();
                    m_reconnectTimer.Elapsed += this.m_reconnectTimer_Elapsed;
                    // One-shot, so a new interval is only started by the code that handles the
                    // outcome of TryToConnect.
                    m_reconnectTimer.AutoReset = false;
                }

                if (this.IsReconnectRequired() == true)
                {
                    if (m_reconnectTimer.Enabled == false)
                    {
                        AtlasCltLog.Common.TRACE("Reconnect ist erforderlich. Starte Reconnect-Timer.");
                        //nur starten, wenn nicht schon gestartet
                        m_reconnectTimer.Interval = a_waitTime.TotalMilliseconds;
                        m_reconnectTimer.Start();
                    }
                }
                else
                {
                    // This is how Close, a successful connect, a user cancel or an authentication
                    // failure end the retry cycle.
                    AtlasCltLog.Common.TRACE("Reconnect ist nicht erforderlich. Stoppe Reconnect-Timer.");
                    // Die Wiederholung ist nicht weiter erforderlich bzw. nicht mehr vorgesehen, wenn die Verbindung bewusst geschlossen wird
                    m_reconnectTimer.Enabled = false;
                    m_reconnectTimer.Stop();
                }
            }
        }

        private void StopReconnectTimer()
        {
            lock (m_sync)
            {
                if (m_reconnectTimer != null)
                {
                    m_reconnectTimer.Stop();
                }
            }
        }

        /// <summary>
        /// An event or result is flagged for automatic reconnect only when Disconnected and a
        /// reconnect is still required.
        /// </summary>
        private bool GetAutoReconnectFlagForEvent(ATConnectionState a_connectionState)
        {
            return a_connectionState == ATConnectionState.Disconnected && this.IsReconnectRequired();
        }

        /// <summary>
        /// Decides whether to keep trying: started, reported state Disconnected and no user cancel,
        /// unless an authentication failure blocks it or a traffic-shaping wait forces it.
        /// </summary>
        private bool IsReconnectRequired(bool a_ignoreIsReconnectCancelByUser = false)
        {
            //20151216: Am Anfang, weil hier die erneute Verbindung auf jeden Fall anzustoßen angestoßen werden muss.

            if (this.m_waitingCausedByTrafficShaping == true)
            {
                // The wait must win over the checks below, since ConnectionState reports
                // ConnectionPending during it and the Disconnected test would otherwise fail and
                // stop the timer.
                return true;
            }

            // After a refused login no reconnect is tried when the options say so.
            if (m_lastException is ATClientConnectorAuthenticationFailedException && ReconnectOption.HasFlag(ReconnectOptions.OnlyIfNoAuthenticationErrorOccured))
            {
                // Applies only with OnlyIfNoAuthenticationErrorOccured set; Open clears
                // m_lastException and so lifts this block.
                return false;
            }

            bool isReconnectCanceledByUser = this.m_decoratedConnector.ConnectorInfo.HasFlag(ATClientConnectorInfoFlags.IsReconnectCanceledByUser);
            // Example: started, Disconnected, user cancelled gives false by default and true when
            // a_ignoreIsReconnectCancelByUser is set.
            bool result = this.m_isStarted && this.ConnectionState == ATConnectionState.Disconnected &&
                                  (                                       //isReconnectCanceledByUser liefert true, wenn der Anwender abgebrochen hat.
                                   !isReconnectCanceledByUser || a_ignoreIsReconnectCancelByUser);

            return result;
        }

        private void SetLastException(ATConnectionStateChangedEventArgs a_result)
        {
            if (a_result.State == ATConnectionState.Connected)
            {
                // Connected clears the error; any other state replaces it, with null when the
                // event has no internal exception.
                m_lastException = null;
            }
            else
            {
                m_lastException = a_result.InternalException;
            }
        }

        private void ClearLastException()
        {
            m_lastException = null;
        }

        private void StartListenNetworkState()
        {
            // Both flags are needed; with only WithNetworkStateChange nothing is subscribed.
            if (ReconnectOption.HasFlag(ReconnectOptions.WithNetworkStateChange) && ReconnectOption.HasFlag(ReconnectOptions.TryToReconnect))
            {
                lock (m_syncNetworkChange)
                {
                    if (m_networkChange == null)
                    {
                        m_networkChange = new ATNetworkChange();
                    }
                }

                ATNetworkChange networkChange = m_networkChange;
                if (networkChange != null)
                {
                    // Removing before adding keeps one subscription per handler across repeated
                    // Open calls.
                    networkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
                    // Availability changes share the address handler.
                    networkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAddressChanged;
                    networkChange.PowerModeChanged -= NetworkChange_PowerModeChanged;

                    networkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
                    networkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAddressChanged;
                    networkChange.PowerModeChanged += NetworkChange_PowerModeChanged;
                }
            }
        }

        private void StopListenNetworkState()
        {
            // Same flag test as subscribing, so the handlers added there are the ones removed.
            if (ReconnectOption.HasFlag(ReconnectOptions.WithNetworkStateChange) && ReconnectOption.HasFlag(ReconnectOptions.TryToReconnect))
            {
                ATNetworkChange networkChange = m_networkChange;
                if (networkChange != null)
                {
                    networkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
                    networkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAddressChanged;
                    networkChange.PowerModeChanged -= NetworkChange_PowerModeChanged;
                }
            }
        }

        private void NetworkChange_NetworkAddressChanged(object a_sender, EventArgs a_e)
        {
            AtlasCltLog.Connection.TRACE("System Networkstate changed. Try to reconnect...");
            // Work moves to the thread pool so the network event thread does not wait on m_sync;
            // the counter is reset only when a reconnect is required, then a fast-open attempt
            // runs.
            Task.Run(() =>
            {
                if (IsReconnectRequired())
                {
                    StartFastConnectionRetries();
                    TryToConnect(true);
                }
            });
        }

        private void NetworkChange_PowerModeChanged(object a_sender, PowerModeChangedEventArgs a_powerModeChangedEventArgs)
        {
            // Only resume and status changes trigger an attempt; other modes are ignored.
            switch (a_powerModeChangedEventArgs.Mode)
            {
                case PowerModes.Resume:
                case PowerModes.StatusChange:
                    AtlasCltLog.Common.TRACE("PowerModeChanged: " + a_powerModeChangedEventArgs.Mode);
                    Console.WriteLine("{0} NetworkChange_PowerModeChanged - PowerModeChanged: {1}", DateTime.Now.ToLongTimeString(), a_powerModeChangedEventArgs.Mode);

                    Task.Run(() =>
                    {
                        // Unlike the address handler, the counter is reset before the check, so
                        // fast retries apply to the next Disconnected events even when no
                        // reconnect is required yet.
                        StartFastConnectionRetries();
                        if (IsReconnectRequired())
                        {
                            TryToConnect(true);
                        }
                    });
                    break;

                default: break;
            }
        }

        /// <summary>
        /// Verbindungsprobleme, die währed des Standbyzustands auftreten sind zunächst nicht ungewöhnlich.
        /// Für XPhone-Server wird man in diesem Fall einfach versuchen, die Verbindung möglichst einfach erneut aufzubauen.
        /// </summary>
        private void StartFastConnectionRetries()
        {
            // The timer uses 4 seconds until 20 further non-connected events have been counted.
            this.m_unsuccessfullConnectionRetries = 0;
        }

        #region ConnectionStateChanged

        /// <summary>
        /// Das Ereignis wird aufgerufen wenn sich der Status der Verbindung von dieser Lib ändert, z.B. wenn diese
        /// gerade eine Verbindung getrennt hat.
        /// </summary>
        public event EventHandler<ATConnectionStateChangedEventArgs> ConnectionStateChanged;

        private Task RaiseConnectionStateChangedAsync(ATConnectionStateChangedEventArgs a_ucConnectionStateChangedEventArgs)
        {
            TaskCompletionSource<bool> cs = new TaskCompletionSource<bool>();
            // Returns a task completed after the handlers ran; TryToConnect does not wait on it.
            ThreadPool.QueueUserWorkItem(a_state =>
            {
                this.RaiseConnectionStateChanged(a_ucConnectionStateChangedEventArgs);
                cs.TrySetResult(true);
            });
            return cs.Task;
        }

        private void RaiseConnectionStateChanged(ATConnectionStateChangedEventArgs a_ucConnectionStateChangedEventArgs)
        {
            try
            {
                // Every raised Connected state, direct or queued, also tells the server info cache
                // to close its connections.
                if (a_ucConnectionStateChangedEventArgs.State == ATConnectionState.Connected)
                {
                    this.m_serverInfoCache.CloseAllConnections();
                }

                EventHandler<ATConnectionStateChangedEventArgs> handler = this.ConnectionStateChanged;
                if (handler != null)
                {
                    handler(this, a_ucConnectionStateChangedEventArgs);
                }
            }
            catch (Exception e)
            {
                // Logged and swallowed, so a failing subscriber does not break the state handling
                // or the timer run that raised it.
                AtlasCltLog.Connection.TRACE(e);
            }
        }

        #endregion ConnectionStateChanged

        public void GetConnectionData(out ATServerAddressData a_serverUri, out ATClientLoginData a_loginData)
        {
            // Supported only when the wrapped connector implements the transfer interface;
            // otherwise both outputs are null.
            IATClientDataTransferManagerSupport supp = m_decoratedConnector as IATClientDataTransferManagerSupport;
            if (supp != null)
            {
                supp.GetConnectionData(out a_serverUri, out a_loginData);
            }
            else
            {
                a_serverUri = null;
                a_loginData = null;
            }
        }

        public void SetClientInfo(ATClientInfo a_clientInfo)
        {
            m_decoratedConnector.SetClientInfo(a_clientInfo);
        }

        /// <summary>
        /// Bits are combined: TryToReconnect | WithNetworkStateChange (8 | 2 = 10) enables timer
        /// retries and network or power triggers, while WithNetworkStateChange alone (2) subscribes
        /// nothing.
        /// </summary>
        [Flags]
        public enum ReconnectOptions
        {
            None = 0,

            /// <summary>
            /// Only has an effect when the last non-connected event carried an
            /// ATClientConnectorAuthenticationFailedException.
            /// </summary>
            OnlyIfNoAuthenticationErrorOccured = 1,

            WithNetworkStateChange = 2,

            /// <summary>
            /// Lets CheckConnection ask the cache for a server wait before opening.
            /// </summary>
            InspectTrafficShaping = 4,

            /// <summary>
            /// Without this flag neither state events nor TryToConnect schedule the reconnect
            /// timer, and network events are not subscribed.
            /// </summary>
            TryToReconnect = 8
        }
    }
}
