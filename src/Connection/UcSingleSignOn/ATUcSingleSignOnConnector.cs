/*
 * Keeps a named-pipe WCF connection to a per-user single sign-on helper process, starting that
 * process when it is not running. Start hands DoStart to the thread pool. DoStart, holding
 * m_syncStartStop, connects and then starts a keep-alive timer that reconnects when the link stops
 * answering. Connecting takes a session-wide named mutex and makes retry rounds; on success it
 * initialises the wrapper, sets State to Connected and registers a client method. The State setter
 * publishes each change as an event on a task and drives the reset event that WaitForConnected
 * waits on, while the wait and retry loops check m_isStarted to cancel.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using CALBEREL.Atlas.ExternalProcess.Server;
using Timer = System.Timers.Timer;

namespace CALBEREL.Atlas.Connection.UcSingleSignOn
{
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    internal class ATUcSingleSignOnConnector : IDisposable
    {
        #region members
        /// <summary>
        /// The Local\ namespace makes the mutex visible only within the current logon session, so
        /// connectors in that session's processes wait for each other while starting the helper.
        /// </summary>
        private const string MutexSingleSignOnStarter = (@"Local\" + "CALBERELSingleSignOnStarter");

        /// <summary>
        /// Serialises DoStart and Stop; the keep-alive handler reconnects without taking it.
        /// </summary>
        private readonly object m_syncStartStop = new object();

        private readonly ATUcSingleSignOnConnectionWrapper m_connectionWrapper = new ATUcSingleSignOnConnectionWrapper();
        private readonly ManualResetEvent m_isConnectedResetEvent = new ManualResetEvent(false);

        private ATWcfNamedPipeConnector<IATUcSingleSignOnContract> m_ucSingleSignOnConnection;
        private Timer m_keepAliveTimer;
        private static readonly double s_keepAliveTimerIntervallInMs = new TimeSpan(0, 0, 10).TotalMilliseconds;
        private bool m_isStarted;

        private ATConnectionState m_state;

        internal ATUcSingleSignOnService UcSingleSignOnService
        {
            get { return m_connectionWrapper.UcSingleSignOnService; }
        }

        public IATUcSingleSignOnConnectionWrapper Connection
        {
            get { return m_connectionWrapper; }
        }

        public ATConnectionState State
        {
            get { return m_state; }
            set
            {
                // Setting the same value does nothing, so listeners hear only real changes. The
                // event is queued before the reset event is set or reset.
                if (m_state == value)
                {
                    return;
                }
                m_state = value;
                RaiseConnectionToUcSingleSignOnChanged(m_state);

                if (m_state == ATConnectionState.Connected)
                {
                    m_isConnectedResetEvent.Set();
                }
                else
                {
                    m_isConnectedResetEvent.Reset();
                }
            }
        }
        #endregion members

        #region start/stop
        /// <summary>
        /// Returns at once. A failure in DoStart is only logged as a warning and never reaches the
        /// caller, who can learn the outcome from WaitForConnected or the change event.
        /// </summary>
        public void Start()
        {
            m_isStarted = true;
            ThreadPool.QueueUserWorkItem(a =>
                                             {
                                                 try
                                                 {
                                                     // Damit Start nicht bei der Verbindungsaufnahme mit der Datenbank gestartet wird, und diese dann ewig hängt.
                                                     DoStart();
                                                 }
                                                 catch (Exception e)
                                                 {
                                                     AtlasCltLog.Connection.WARNING(e);
                                                 }
                                             });
        }

        /// <summary>
        /// Any failure while connecting or starting the timer is rethrown as ATConnectionException
        /// with the resource message.
        /// </summary>
        private void DoStart()
        {
            lock (m_syncStartStop)
            {
                try
                {
                    AtlasCltLog.Connection.TRACE("Start");
                    m_isStarted = true;
                    ConnectToUcSingleSignOn();
                    StartTimer();
                }
                catch (Exception)
                {
                    throw new ATConnectionException(ResX.Ids_ConnectionCouldNotStartUcSsoObj);
                }
            }
        }

        /// <summary>
        /// m_isStarted is cleared before the lock is taken, so the retry and mutex-wait loops that
        /// run inside DoStart's lock abort and free it.
        /// </summary>
        public void Stop()
        {
            m_isStarted = false;
            lock (m_syncStartStop)
            {
                try
                {
                    StopTimer();
                    DisconnectFromUcSingleSignOn();
                }
                catch (Exception e)
                {
                    AtlasCltLog.Connection.TRACE(e);
                }
            }
        }

        /// <summary>
        /// Exceptions are swallowed. The second disconnect finds no connector and only sets State
        /// to NotConnected again, which the setter ignores when the value is unchanged.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Stop();
                DisconnectFromUcSingleSignOn();
            }
            catch (Exception)
            {
            }
        }
        #endregion start/stop

        #region keep alive
        private void StartTimer()
        {
            // A new timer is made on each start. Its handler stops it on entry and restarts it
            // only while started, so a slow reconnect delays the next ten-second check instead of
            // overlapping it.
            m_keepAliveTimer = new Timer(s_keepAliveTimerIntervallInMs);
            m_keepAliveTimer.Elapsed += m_keepAliveTimer_Elapsed;
            m_keepAliveTimer.Start();
        }

        private void StopTimer()
        {
            m_keepAliveTimer?.Stop();
            m_keepAliveTimer?.Dispose();
        }

        private void m_keepAliveTimer_Elapsed(object a_sender, ElapsedEventArgs a_e)
        {
            try
            {
                m_keepAliveTimer.Stop();

                /* this isn't thread safe, but should be enough to reconnect in most cases */
                if (m_isStarted && !IsConnectionAlive())
                {
                    // State and the wrapper are cleared before reconnecting, so users of the
                    // wrapper do not keep the dead connection. A failed reconnect throws
                    // ATConnectionException, which the catch below logs, and the next tick tries
                    // again.
                    State = ATConnectionState.NotConnected;
                    m_connectionWrapper.Connection = null;

                    ConnectToUcSingleSignOn();
                }
            }
            catch (Exception e)
            {
                AtlasCltLog.Connection.TRACE(e);
            }
            finally
            {
                if (m_isStarted)
                {
                    m_keepAliveTimer.Start();
                }
            }
        }

        /// <summary>
        /// The connection counts as alive when the remote call returns without throwing; any
        /// exception, such as one from a faulted channel, counts as dead.
        /// </summary>
        private bool IsConnectionAlive()
        {
            try
            {
                if (m_ucSingleSignOnConnection == null || m_ucSingleSignOnConnection.Connection == null)
                {
                    return false;
                }
                m_ucSingleSignOnConnection.Connection.IsConnectionAlive();
            }
            catch
            {
                return false;
            }
            return true;
        }
        #endregion keep alive

        #region connect/disconnect
        private void ConnectToUcSingleSignOn()
        {
            AtlasCltLog.Connection.TRACE("Start");

            if (State == ATConnectionState.Connected)
            {
                return;
            }
            Mutex mutex = new Mutex(false, MutexSingleSignOnStarter);
            try
            {
                // Checked again just before waiting on the mutex, so a connection made in the
                // meantime, for example by the keep-alive handler, skips the wait.
                if (State == ATConnectionState.Connected)
                {
                    return;
                }

                AtlasCltLog.Connection.TRACE("Mutex anfordern...");
                bool getMutex = WaitForGetMutexOrCanceled(mutex);

                // When Stop clears m_isStarted during the wait, the method returns without
                // throwing and leaves State unchanged.
                if (!getMutex)
                {
                    AtlasCltLog.Connection.TRACE("Mutex konnte nicht angefordert werden!");
                    return;
                }

                // The first stage is 120 rounds of one connection attempt each, and the helper is
                // launched at most once. Each failed attempt is followed by 500 ms, so when all
                // attempts fail this stage spends 60 s in sleeps alone.
                int retries = 120;
                bool hasStartedUcsso = false;
                bool success = ConnectToUcSingleSignOnRetries(retries, 1, ref hasStartedUcsso);

                if (!success)
                {
                    // If this call launched the helper, it gets one more round of 30 attempts,
                    // about 15 s more. Otherwise a helper that was already running but did not
                    // answer is killed, and after 3 s a round of 20 attempts may launch a new one,
                    // since hasStartedUcsso is still false.
                    if (hasStartedUcsso)
                    {
                        success = ConnectToUcSingleSignOnRetries(1, 30, ref hasStartedUcsso);
                    }
                    else
                    {
                        ATUcSingleSignOnProcessObserver.KillIfExist();

                        Thread.Sleep(3000);
                        success = ConnectToUcSingleSignOnRetries(1, 20, ref hasStartedUcsso);
                    }
                }

                // The wrapper receives the connector's connection before Initialize and before
                // State becomes Connected, so waiters released by the reset event find it already
                // set.
                m_connectionWrapper.Connection = m_ucSingleSignOnConnection.Connection;
                if (success)
                {
                    m_connectionWrapper.Initialize();
                    State = ATConnectionState.Connected;
                    AfterConnectedToUcsso();
                }
                else
                {
                    State = ATConnectionState.NotConnected;
                    // The finally block still releases the mutex, so another process in the
                    // session can attempt the start.
                    throw new ATConnectionException(ResX.Ids_ConnectionCouldNotStartUcSsoObj);
                }
            }
            finally
            {
                try
                {
                    AtlasCltLog.Connection.TRACE("Mutex freigeben...");
                    // ReleaseMutex throws when this thread does not own the mutex, as after a
                    // cancelled or failed wait, hence the empty catch.
                    mutex.ReleaseMutex();
                }
                catch (Exception)
                {
                }
                ATCSServices.SafeDispose(mutex);
            }
        }

        private void AfterConnectedToUcsso()
        {
            try
            {
                // A registration failure is only logged, and State stays Connected.
                UcSingleSignOnService.RegisterAndReplaceClientMethod("FlushLog", FlushLog);
            }
            catch (Exception e)
            {
                AtlasCltLog.Connection.WARNING(e);
            }
        }

        /// <summary>
        /// Just an example for a client method
        /// </summary>
        private static ATUcSingleSignOnMethodResult FlushLog(ATUcSingleSignOnMethodParam a_ucSingleSignOnMethodParam)
        {
            // On failure the exception is logged and null is returned instead of a result.
            try
            {
                CALBEREL.Atlas.Log.ATLogManagerBase.Instance.FlushAll();
                return ATUcSingleSignOnMethodResult.Create(a_ucSingleSignOnMethodParam);
            }
            catch (Exception e)
            {
                AtlasCltLog.Connection.WARNING(e);
            }
            return null;
        }

        /// <summary>
        /// Calls the inner overload up to a_ucSingleSignOnStartRetries times and stops at the first
        /// success; with a count of 0 it returns false without trying.
        /// </summary>
        private bool ConnectToUcSingleSignOnRetries(int a_ucSingleSignOnStartRetries, int a_connectionRetries, ref bool a_hasStartedUcsso)
        {
            bool connected = false;
            for (int i = 0; i < a_ucSingleSignOnStartRetries; ++i)
            {
                connected = ConnectToUcSingleSignOnRetries(a_connectionRetries, ref a_hasStartedUcsso);
                if (connected)
                {
                    break;
                }
            }
            return connected;
        }

        private bool ConnectToUcSingleSignOnRetries(int a_retriesCount, ref bool a_hasStartedUcsso)
        {
            bool success = false;
            // A null answer from IsRunning counts as not running. The ref flag keeps the helper
            // from being launched more than once across all rounds of one connect, and after a
            // launch the new process gets 750 ms before the first attempt.
            if (!ATUcSingleSignOnProcessObserver.IsRunning().GetValueOrDefault() && !a_hasStartedUcsso)
            {
                TryToStartSso();
                a_hasStartedUcsso = true;

                Thread.Sleep(750);
            }

            for (int i = 0; i < a_retriesCount; ++i)
            {
                // Checked before each attempt, so Stop ends the loop within one attempt and one
                // pause.
                if (!m_isStarted)
                {
                    return false;
                }
                success = TryToOpenSsoConnection(1, false);
                if (success)
                {
                    break;
                }

                Thread.Sleep(500);
            }
            return success;
        }

        /// <summary>
        /// Waits in 500 ms slices so Stop can cancel. The do-while waits at least once even when
        /// already stopped, and any exception from the wait counts as not acquired.
        /// </summary>
        private bool WaitForGetMutexOrCanceled(Mutex a_mutex)
        {
            try
            {
                do
                {
                    if (a_mutex.WaitOne(TimeSpan.FromMilliseconds(500)))
                    {
                        return true;
                    }
                } while (m_isStarted);
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Every attempt first tears down the previous connector and wrapper state, then builds a
        /// fresh connector for the per-user address; a_retries is handed to that connector's Start.
        /// </summary>
        private bool TryToOpenSsoConnection(int a_retries, bool a_writeLogMessage = true)
        {
            if (!m_isStarted)
            {
                return false;
            }
            DisconnectFromUcSingleSignOn();
            bool success;
            string address = ATUcSingleSignOnHelper.CreateUcSingleSignOnAddressName();
            m_ucSingleSignOnConnection = new ATWcfNamedPipeConnector<IATUcSingleSignOnContract>(m_connectionWrapper, AtlasCltLog.Connection);
            try
            {
                m_ucSingleSignOnConnection.Start(address, a_retries);
                success = true;
            }
            catch (Exception e)
            {
                if (a_writeLogMessage)
                {
                    AtlasCltLog.Connection.TRACE(e);
                }
                if (m_ucSingleSignOnConnection != null)
                {
                    ATCSServices.SafeDispose(m_ucSingleSignOnConnection);
                }
                success = false;
            }
            // A failed attempt that follows a success is told here; Connected is told by the
            // caller once the wrapper holds the new connection.
            if (!success)
            {
                State = ATConnectionState.NotConnected;
            }
            return success;
        }

        /// <summary>
        /// Throws ATConnectionException when no executable path is found. Disposing the returned
        /// Process releases only its handle, and the null-conditional covers Process.Start
        /// returning null.
        /// </summary>
        private static void TryToStartSso()
        {
            string path = ATUcSingleSignOnHelper.GetUcSingleSignOnPath();
            AtlasCltLog.Connection.TRACE("UCSingleSignOn Pfad: {0}", path);
            if (string.IsNullOrEmpty(path))
            {
                throw new ATConnectionException(ResX.Ids_ConnectionNoAccessToUcSsoObj);
            }

            ProcessStartInfo processStartInfo = new ProcessStartInfo(path);
            Process.Start(processStartInfo)?.Dispose();
        }

        /// <summary>
        /// State is set first, so listeners and waiters see NotConnected before the connector goes
        /// away. A null connector is tolerated, so repeated calls only reset state.
        /// </summary>
        private void DisconnectFromUcSingleSignOn()
        {
            State = ATConnectionState.NotConnected;

            m_connectionWrapper.Deinitialize();

            if (m_ucSingleSignOnConnection != null)
            {
                m_ucSingleSignOnConnection.Stop();
                m_ucSingleSignOnConnection.Dispose();
            }
            m_ucSingleSignOnConnection = null;
            m_connectionWrapper.Connection = null;
        }
        #endregion connect/disconnect

        #region events
        public event EventHandler<ConnectionToUcSingleSignOnChangedEventArgs> ConnectionToUcSingleSignOnChanged;

        /// <summary>
        /// Each change is delivered on its own task with the state captured at raise time, so
        /// handlers may see quick successive changes out of order.
        /// </summary>
        private void RaiseConnectionToUcSingleSignOnChanged(ATConnectionState a_connectionState)
        {
            try
            {
                EventHandler<ConnectionToUcSingleSignOnChangedEventArgs> connectionToUcSingleSignOnChangedEvent = ConnectionToUcSingleSignOnChanged;
                if (connectionToUcSingleSignOnChangedEvent != null)
                {
                    // Do the raise in Task. Else this would block the ATConnector. 
                    // ReSharper disable once InconsistentlySynchronizedField
                    Task.Run(() => connectionToUcSingleSignOnChangedEvent(this, new ConnectionToUcSingleSignOnChangedEventArgs { State = a_connectionState }));
                }
            }
            catch (Exception e)
            {
                AtlasCltLog.Connection.WARNING(e);
            }
        }

        public class ConnectionToUcSingleSignOnChangedEventArgs : EventArgs
        {
            public ATConnectionState State { get; set; }
        }

        /// <summary>
        /// Returns at once when already Connected. Otherwise it waits up to a_maxWaitTimeSpan, and
        /// on timeout either throws ATConnectionException or returns false.
        /// </summary>
        public bool WaitForConnected(TimeSpan a_maxWaitTimeSpan, bool a_throwException)
        {
            AtlasCltLog.Connection.TRACE("Wait for connected. Start.");
            bool success = m_isConnectedResetEvent.WaitOne(a_maxWaitTimeSpan, false);
            AtlasCltLog.Connection.TRACE("Wait for connected. Result: " + success);

            if (!success & a_throwException)
            {
                throw new ATConnectionException(ResX.Ids_ConnectionNoAccessToUcSsoObj);
            }
            return success;
        }
        #endregion events
    }
}
