/*
 * Forwards single-sign-on calls to a contract connection that can be replaced at any time through
 * the Connection setter, and receives that connection's callbacks. Calls go through
 * ExecuteIfIsAlive, which treats a null connection as not alive: the value-returning form throws
 * ATUcSingleSignOnNoConnection, while the action form skips the call and can swallow errors.
 * Connection state is stored in fields and sent through a task queue, so Initialize can send the
 * stored state again once a new connection is attached. The allowed-connection mode is cached
 * until the connection is replaced, SetConnectionAllowed runs, or a server callback supplies a new
 * value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using CALBEREL.Atlas;
using CALBEREL.Atlas.TPL;

namespace CALBEREL.Atlas.Connection.UcSingleSignOn
{
	/// <summary>
	/// Acts both as the client-side wrapper and as the callback target the server calls into; the
	/// service built in the constructor is handed this instance.
	/// </summary>
	internal class ATUcSingleSignOnConnectionWrapper : IATUcSingleSignOnConnectionWrapper, IATUcSingleSignOnCallbackContract
	{
		/// <summary>
		/// Set by Initialize and cleared by Deinitialize; Lock keeps polling only while this is
		/// true.
		/// </summary>
		private bool m_started;
		private string m_errorDescription = string.Empty;
		private ATConnectionState m_connectionState;
		private string m_connectedUsername = string.Empty;
		private string m_clientName;
        /// <summary>
        /// Null means nothing is cached, so the next GetConnectionAllowed asks the connection.
        /// </summary>
        private ATAllowedConnectionMode? m_allowedConnectionMode;

		internal readonly ATUcSingleSignOnService UcSingleSignOnService;
		private IATUcSingleSignOnContract m_connection;
		internal IATUcSingleSignOnContract Connection
		{
			private get => m_connection;
			set
			{
				m_connection = value;
				// A new connection may answer differently, so the cached mode from the previous
				// one is dropped.
				m_allowedConnectionMode = null;
			}
		}

		/// <summary>
		/// Only Initialize and Deinitialize take this lock; the other members read the fields
		/// without it.
		/// </summary>
		private readonly object m_sync = new object();
		private readonly ATTaskQueue m_queue = new ATTaskQueue();
        /// <summary>
        /// Kept apart from m_queue so callback events and outgoing state updates are not queued
        /// together.
        /// </summary>
        private readonly ATTaskQueue m_callbackQueue = new ATTaskQueue();

		public ATUcSingleSignOnConnectionWrapper()
		{
			UcSingleSignOnService = new ATUcSingleSignOnService(this);
		}

		public void Initialize()
		{
			AtlasCltLog.Connection.TRACE("Start.");
			lock (m_sync)
			{
				// Set before the alive check, so if the check throws, m_started stays true and
				// Lock keeps waiting for a connection.
				m_started = true;
				ThrowExceptionIfNotAlive();
				Connection.Initialize();
				// Sends the stored state and user again to the connection that was just
				// initialized.
				SetConnectionState(m_connectionState, m_connectedUsername, m_errorDescription);
			}
			AtlasCltLog.Connection.TRACE("End.");
		}

		public int Lock()
		{
			AtlasCltLog.Connection.TRACE("Start.");
			// Zero is returned only when the wrapper is not started; otherwise the loop runs until
			// the connection hands out a positive id.
			int lockId = 0;
			if (!m_started)
			{
                // One grace period for a pending Initialize; if m_started is still false
                // afterwards, the loop is skipped and 0 is returned.
                Thread.Sleep(500);
			}
			int count = 0;
			while (m_started && lockId <= 0)
			{
				// A local copy, so a concurrent setter cannot make the null check and the Lock
				// call see different connections.
				var connection = Connection;
				if (connection == null)
				{
					Thread.Sleep(TimeSpan.FromSeconds(1));
					count++;
					// After more than 10 one-second waits (about 11 s), each further empty poll
					// throws ATUcSingleSignOnNoConnection through ThrowExceptionIfNotAlive.
					if (count > 10)
						ThrowExceptionIfNotAlive();
					continue;
				}

				// A result of 0 or less, for example when the 3-second timeout passes, sends the
				// loop round again.
				lockId = connection.Lock(TimeSpan.FromSeconds(3));
			}
			AtlasCltLog.Connection.TRACE("End: lockid=" + lockId);
			return lockId;
		}

		public void Unlock(int a_lockId)
		{
			AtlasCltLog.Connection.TRACE("Start: Unlock");
			ExecuteIfIsAlive(() => { Connection.Unlock(a_lockId); }, false);
			AtlasCltLog.Connection.TRACE("End: Unlock");
		}

		public ATUcSsoSessionStateFlags GetSessionFlags(int a_lockId)
		{
			AtlasCltLog.Connection.TRACE("Start: GetSessionFlags");
			ATUcSsoSessionStateFlags result = ExecuteIfIsAlive(() => Connection.GetSessionFlags(a_lockId));
			AtlasCltLog.Connection.TRACE("End: GetSessionFlags " + result);
			return result;
		}

		public ATAllowedConnectionMode GetConnectionAllowed()
		{
			AtlasCltLog.Connection.TRACE("Start. GetConnectionAllowed");
            ATAllowedConnectionMode result;

            if (m_allowedConnectionMode.HasValue)
            {
                result = m_allowedConnectionMode.Value;
            }
            else
            {
                result = ExecuteIfIsAlive(() => Connection.GetConnectionAllowed());
                m_allowedConnectionMode = result;
            }

			AtlasCltLog.Connection.TRACE("End. GetConnectionAllowed" + result);
            return result;
		}

		public void SetConnectionAllowed(int a_lockId, ATAllowedConnectionMode a_allowConnection)
		{
			AtlasCltLog.Connection.TRACE("Start. SetConnectionAllowed");
			ExecuteIfIsAlive(() => Connection.SetConnectionAllowed(a_lockId, a_allowConnection));
            // Runs only if the call did not throw, so after a failure the old cached mode stays in
            // place.
            m_allowedConnectionMode = null;
			AtlasCltLog.Connection.TRACE("End. SetConnectionAllowed");
		}

		public void SetConnectionState(ATConnectionState a_connectionState, string a_connectedUsername, string a_errorDescription)
		{
			// Stored before queueing so Initialize can replay it. The queued action sends the
			// state, user and error description of this call together.
			m_connectionState = a_connectionState;
			m_connectedUsername = a_connectedUsername;
			m_queue.EnqueueAction(() =>
			{
				AtlasCltLog.Connection.TRACE("Start. ConnectionState: " + a_connectionState + " ConnectedUsername " + a_connectedUsername);
				// The client name is looked up when the queued action runs, not when
				// SetConnectionState is called.
				ExecuteIfIsAlive(() => { Connection.SetConnectionState(a_connectionState, a_connectedUsername, GetClientName(), a_errorDescription); }, false);
			});
		}

		public long GetTimeOfLastConnectionTryInSeconds(int a_lockId)
		{
			AtlasCltLog.Connection.TRACE("Start: GetTimeOfLastConnectionTryInSeconds");
			long result = ExecuteIfIsAlive(() => Connection.GetTimeOfLastConnectionTryInSeconds(a_lockId));
			AtlasCltLog.Connection.TRACE("End: GetTimeOfLastConnectionTryInSeconds");
			return result;
		}

		public void SetConnectionTryTime(int a_lockId)
		{
			AtlasCltLog.Connection.TRACE("Start: SetConnectionTryTime");
			ExecuteIfIsAlive(() => Connection.SetConnectionTryTime(a_lockId), false);
			AtlasCltLog.Connection.TRACE("End: SetConnectionTryTime");
		}

		public void Deinitialize()
		{
			AtlasCltLog.Connection.TRACE("Start: Deinitialize");
			lock (m_sync)
			{
				m_started = false;
				// m_started is cleared first, so a Lock loop waiting in another thread stops after
				// its current pass.
				ExecuteIfIsAlive(() => { Connection.Deinitialize(); }, false);
			}
			AtlasCltLog.Connection.TRACE("End: Deinitialize");
		}

		public bool IsConnectionAlive()
		{
			AtlasCltLog.Connection.TRACE("Start.");
			if (!IsAlive())
				return false;
			try
			{
				// A missing connection or a failed call is reported as false instead of an
				// exception.
				return ExecuteIfIsAlive(() => { return Connection.IsConnectionAlive(); });
			}
			catch
			{
				return false;
			}
		}

		public void SwitchToOnlineOrOfflineMode(bool a_isOnline)
		{
			AtlasCltLog.Connection.TRACE("Start. SwitchToOnlineOrOfflineMode");
			ExecuteIfIsAlive(() => { Connection.SwitchToOnlineOrOfflineMode(a_isOnline); });
			AtlasCltLog.Connection.TRACE("End. SwitchToOnlineOrOfflineMode");
		}

		public List<ATUcSingleSignOnMethodResult> ExecuteMethodOnAllClients(ATUcSingleSignOnMethodParam a_broadcastMessage)
		{
			AtlasCltLog.Connection.TRACE("Start. ExecuteMethodOnAllClients");
			List<ATUcSingleSignOnMethodResult> res = ExecuteIfIsAlive(() => { return Connection.ExecuteMethodOnAllClients(a_broadcastMessage); });
			AtlasCltLog.Connection.TRACE("End. ExecuteMethodOnAllClients");
			return res;
		}

		public void ShowConnectionSettings()
		{
			// The connection is called directly, without the alive check the other members use.
			Connection.ShowConnectionSettings();
		}

        public event EventHandler<ATIsConnectionAllowedByUserChangedEventArgs> ConnectionAllowedByUserChanged;
		void IATUcSingleSignOnCallbackContract.IsConnectionAllowedByUserChanged(ATAllowedConnectionMode a_connectionAllowedStateNew)
		{
			try
			{
				var eventHandler = ConnectionAllowedByUserChanged;
				m_allowedConnectionMode = a_connectionAllowedStateNew;

				if (eventHandler != null)
				{
                    // The cache is updated whether or not a handler is subscribed; the event runs
                    // on a separate queue, so it never runs inside the server's callback call.
                    m_callbackQueue.EnqueueAction(() =>
					{
						try
						{
                            // Errors from subscribers are logged on the queue and never reach the
                            // server callback.
                            eventHandler(this, new ATIsConnectionAllowedByUserChangedEventArgs() { ConnectionAllowedStateNew = a_connectionAllowedStateNew });
						}
						catch (Exception e)
						{
							AtlasCltLog.Connection.WARNING(e);
						}
					});
				}
			}
			catch (Exception e)
			{
				AtlasCltLog.Connection.WARNING(e);
			}
		}

		ATUcSingleSignOnMethodResult IATUcSingleSignOnCallbackContract.ExecuteMethod(ATUcSingleSignOnMethodParam a_broadcastMessage)
		{
			// Broadcast requests from the server are answered by the service created in the
			// constructor.
			return UcSingleSignOnService.ExecuteClientMethod(a_broadcastMessage);
		}

		/// <summary>
		/// The call is skipped when the connection is null; exceptions are logged and rethrown only
		/// when a_throwException is true.
		/// </summary>
		private void ExecuteIfIsAlive(Action a_action, bool a_throwException = true)
		{
			try
			{
				if (IsAlive())
				{
					a_action();
				}
			}
			catch (Exception e)
			{
				AtlasCltLog.Connection.TRACE(e);
				if (a_throwException)
					throw;
			}
		}

		/// <summary>
		/// There is no value to return without a connection, so this form always throws when the
		/// connection is null.
		/// </summary>
		private T ExecuteIfIsAlive<T>(Func<T> a_func)
		{
			try
			{
				ThrowExceptionIfNotAlive();
				return a_func();
			}
			catch (Exception e)
			{
				AtlasCltLog.Connection.TRACE(e);
				throw;
			}
		}

		private void ThrowExceptionIfNotAlive()
		{
			if (!IsAlive())
				throw new ATUcSingleSignOnNoConnection();
		}

		private bool IsAlive()
		{
			return Connection != null;
		}

		private string GetClientName()
		{
			// The process name is read once and cached; if reading it fails, "<unknown>" is cached
			// instead.
			if (m_clientName == null)
			{
				try
				{
					using (var process = Process.GetCurrentProcess())
					{
						m_clientName = process.ProcessName;
					}
				}
				catch
				{
					m_clientName = "<unknown>";
				}
			}
			return m_clientName;
		}
	}

	internal class ATIsConnectionAllowedByUserChangedEventArgs : EventArgs
    {
        public ATAllowedConnectionMode ConnectionAllowedStateNew { get; set; }
    }
}
