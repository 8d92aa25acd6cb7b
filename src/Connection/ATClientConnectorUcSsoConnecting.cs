/*
 * Runs the UC single sign-on connection as a state machine. OpenConnection copies the login data,
 * server data and session flags into one ATUcSsoConnectionContext. HandleConnectingStates then
 * repeatedly looks up the handler for the current state and calls it with that context. Each
 * handler returns the next state, so the order of steps is defined only by those return values.
 * The loop ends at a state with no handler, normally one of the three exit states, or when
 * CancelConnectionEstablishment sets m_cancel, and OpenConnection maps the final state to a
 * result.
 */
using System;
using System.Collections.Generic;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Connection.UcSingleSignOn;
using CALBEREL.Atlas.Connection.Discovery;
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.Connection
{
	/// <summary>
	/// Verbindungsaufbau über UCSingleSignOn als Zustandsautomat (automatisch oder manuell).
	/// </summary>
	internal partial class ATClientConnectorUcSsoConnecting<TContract> : IDisposable where TContract : class, IATServiceBaseContract
	{
		/// <summary>
		/// Source of cached server information for the last-connection and manual server checks.
		/// </summary>
		private readonly ATConnectionInformationServiceClientCache m_serverInfoCache;
		/// <summary>
		/// Performs the connect attempts, online waits and discovery that the states ask for.
		/// </summary>
		private readonly ATClientConnectorUcSsoConnectingServerCheck<TContract> m_serverCheck;

		/// <summary>
		/// Shared by all state handlers for the lifetime of this object. OpenConnection overwrites
		/// its login data, server data and flags, but keeps the discovery and dialog handler set in
		/// the constructor.
		/// </summary>
		private ATUcSsoConnectionContext m_connectionContext;
		/// <summary>
		/// Checked only between states, so a running handler finishes before the loop stops. It is
		/// also passed by reference into the server wait.
		/// </summary>
		private Boolean m_cancel;

		public ATClientConnectorUcSsoConnecting(IATServerDiscoveryUiSupport a_serverDiscovery, IATConnectionDialogHandler a_connectionDialogHandler, ATConnectionInformationServiceClientCache a_serverInfoCache, ATClientConnectorUcSsoConnectingServerCheck<TContract> a_serverCheck)
		{
			m_connectionContext = new ATUcSsoConnectionContext() { ServerDiscovery = a_serverDiscovery, ConnectionDialogHandler = a_connectionDialogHandler };
			m_serverCheck = a_serverCheck;
			m_serverInfoCache = a_serverInfoCache;
		}

		/// <summary>
		/// Pass-through to the context; a value set here before OpenConnection is replaced by the
		/// clone that OpenConnection makes.
		/// </summary>
		public ATServerAddressData CurrentServerData
		{
			get { return m_connectionContext.CurrentServerData; }
			set { m_connectionContext.CurrentServerData = value; }
		}

		public ATClientLoginData CurrentLoginData
		{
			get { return m_connectionContext.CurrentLoginData; }
			set { m_connectionContext.CurrentLoginData = value; }
		}

		/// <summary>
		/// Set by the manual states from the live info when the server is reported offline.
		/// </summary>
		public int WaitTimeBeforeReconnectInSeconds
		{
			get { return m_connectionContext.WaitTimeForReconnectInSeconds; }
		}

		/// <summary>
		/// Read from the setup on every access, not cached.
		/// </summary>
		private bool UseServerUrIsOnly { get { return ATServerDiscoveryServiceBySetup.UseServerUrIsOnly(); } }

		/// <summary>
		/// Gibt die letzte *.NetVerbindungsfehler wieder
		/// </summary>
		public Exception LastException
		{
			get { return m_connectionContext.LastException; }
		}

		// ---------------------------------------------------------------------------------------------------
		//
		//  Überprüft wie eine Verbindung aufgebaut werden soll (Manuell oder Automatisch)
		//
		// ---------------------------------------------------------------------------------------------------
		/// <summary>
		/// Verbindung zum Server aufbauen. Es wird auch geprüft ob der Server existiert und erreichbar ist.
		/// </summary>
		/// <param name="a_clientLoginData">Anzumeldender Benutzer</param>
		/// <param name="a_currentServerData">Servername/Adresse auf dem sich der Benutzer anmelden will</param>
		/// <param name="a_soSessionStateFlags">Einstellungen für Verbindungsaufbau</param>
		public ATClientConnectingUcSsoResult OpenConnection(ATClientLoginData a_clientLoginData, ATServerAddressData a_currentServerData, ATUcSsoSessionStateFlags a_soSessionStateFlags)
		{
			// Cleared at the start so that a cancel from an earlier run does not stop this run at
			// once.
			m_cancel = false; //Abbruch zurücksetzen

			using (AtlasCltLog.Common.StartTraceActivity("Verbindungsaufbau über UCSingleSignOn"))
			{
				try
				{
					// Clones go into the context; the handlers then replace and dispose the
					// context's login data as they run.
					m_connectionContext.CurrentLoginData = a_clientLoginData.Clone();
					m_connectionContext.CurrentServerData = a_currentServerData.Clone();
					m_connectionContext.SsoSessionStateFlags = a_soSessionStateFlags;

					AtlasCltLog.Connection.TRACE("Parameter a_context.CurrentLoginData: {0}", new object[] { m_connectionContext.CurrentLoginData });
					AtlasCltLog.Connection.TRACE("Parameter a_context.CurrentServerData: {0}", new object[] { m_connectionContext.CurrentServerData });
					AtlasCltLog.Connection.TRACE("Parameter a_context.SsoSessionStateFlags: {0}", new object[] { m_connectionContext.SsoSessionStateFlags });

					var state = HandleConnectingStates();

					AtlasCltLog.Connection.TRACE("Endstatus: {0}", new object[] { state });
					// ExitWithSuccess gives Connected and ExitWithWorkOffline gives UserCanceled.
					// ExitTryAgainLater, or any non-exit state left when the run was cancelled,
					// gives NotConnected.
					switch (state)
					{
						case ATUcSsoConnectingState.ExitWithSuccess: return ATClientConnectingUcSsoResult.Connected;
						case ATUcSsoConnectingState.ExitWithWorkOffline: return ATClientConnectingUcSsoResult.UserCanceled;
					}
					return ATClientConnectingUcSsoResult.NotConnected;
				}
				catch (Exception ex)
				{
					// An exception from any handler ends the whole run as NotConnected and is kept
					// in LastException.
					AtlasCltLog.Connection.ERROR(ex);
					m_connectionContext.LastException = ex;
					return ATClientConnectingUcSsoResult.NotConnected;
				}
			}
		}

		/// <summary>
		/// Der Verbindungsaufbau wird (asynchron) abgebrochen.
		/// </summary>
		public void CancelConnectionEstablishment()
		{
			m_cancel = true; //VB: Synclock ist nicht nötig: da nur lesenszugriff aus dem anderen Thread
		}

		/// <summary>
		/// IDisposable
		/// </summary>
		public void Dispose()
		{
			try
			{
				// Afterwards the context is null, so the object is not meant to be used again;
				// errors during disposal are swallowed.
				m_connectionContext?.Dispose();
				m_connectionContext = null;
			}
			catch (Exception) { /*Exceptions unterdrücken*/ }
		}

		private ATUcSsoConnectingState HandleConnectingStates()
		{
			var whileRun = true;
			// Every run starts by choosing between the automatic and the manual path.
			var state = ATUcSsoConnectingState.DoCheckServerConnectionMode;
			var stateMap = ConnectingStateFuncs();
			var exitStates = ExitStates();

			// There is no step limit. States that lead to each other, such as the credentials
			// dialog and the server check, repeat until a handler returns a state without a
			// handler or m_cancel is set.
			while (whileRun && !m_cancel)
			{
				AtlasCltLog.Connection.TRACE("Aktueller State: {0}", new[] { state.ToString() });
				Func<ATUcSsoConnectionContext, ATUcSsoConnectingState> futureState;
				// A state with a handler is executed. An exit state and a state missing from the
				// map both end the loop in the same way.
				if (stateMap.TryGetValue(state, out futureState))
				{
					state = futureState(m_connectionContext);
				}
				else if (exitStates.Contains(state))
				{
					whileRun = false;
				}
				else
				{
					whileRun = false;
				}
			}

			if (m_cancel)
			{
				AtlasCltLog.Connection.TRACE("Verbindungsaufbau wurde abgebrochen!");
			}
			// After a cancel this can be a non-exit state, namely the one that would have run
			// next.
			return state;
		}

		/// <summary>
		/// Built once per run; every non-exit state must be listed here, or the loop stops when it
		/// reaches that state.
		/// </summary>
		private Dictionary<ATUcSsoConnectingState, Func<ATUcSsoConnectionContext, ATUcSsoConnectingState>> ConnectingStateFuncs()
		{
			var stateMap = new Dictionary<ATUcSsoConnectingState, Func<ATUcSsoConnectionContext, ATUcSsoConnectingState>>
			{
				{ ATUcSsoConnectingState.DoCheckServerConnectionMode, DoCheckServerConnectionMode },
				{ ATUcSsoConnectingState.DoAutoStart, DoAutoStart },
				{ ATUcSsoConnectingState.DoAutoStartGetServers, DoAutoStartGetServers },
				{ ATUcSsoConnectingState.DoAutoCheckLastConnection, DoAutoCheckLastConnection },
				{ ATUcSsoConnectingState.DoAutoCheckLastConnectionAskForUsernameAndPassword, DoAutoCheckLastConnectionAskForUsernameAndPassword },
				{ ATUcSsoConnectingState.DoAutoGetServerInfosAndCheckWithIntegratedWindows, DoAutoGetServerInfosAndCheckWithIntegratedWindows },
				{ ATUcSsoConnectingState.DoAutoCheckExternalServersWithIntegratedWindows, DoAutoCheckExternalServersWithIntegratedWindows },
				{ ATUcSsoConnectingState.DoAutoAskForUsernameAndPassword, DoAutoAskForUsernameAndPassword },
				{ ATUcSsoConnectingState.DoAutoCheckServersWithUsernameAndPassword, DoAutoCheckServersWithUsernameAndPassword },
				{ ATUcSsoConnectingState.DoAutoSaveSettings, DoAutoSaveSettings },
				{ ATUcSsoConnectingState.DoAutoGetServerInfosAndCheckWithUserDefinedAuthentication, DoAutoGetServerInfosAndCheckUserDefinedAuthentication },
				{ ATUcSsoConnectingState.DoAutoCheckExternalServersWithUserDefinedAuthentication, DoAutoCheckExternalServersWithUserDefinedAuthentication },
				{ ATUcSsoConnectingState.DoManualStart, DoManualStart },
				{ ATUcSsoConnectingState.DoManualCheckLastConnection, DoManualCheckLastConnection },
				{ ATUcSsoConnectingState.DoManualAskForServer, DoManualAskForServer },
				{ ATUcSsoConnectingState.DoManualCheckConnection, DoManualCheckConnection },
				{ ATUcSsoConnectingState.DoManualCheckServer, DoManualCheckServer },
				{ ATUcSsoConnectingState.DoManualCheckConnectionMode, DoManualCheckConnectionMode },
				{ ATUcSsoConnectingState.DoManualCheckConnectionWithIntegratedWindows, DoManualCheckConnectionWithIntegratedWindows },
				{ ATUcSsoConnectingState.DoManualSaveSettings, DoManualSaveSettings },
				{ ATUcSsoConnectingState.DoManualAskForUsernameAndPassword, DoManualAskForUsernameAndPassword }
			};
			return stateMap;
		}

		/// <summary>
		/// Used only in the loop, where an exit state and an unmapped state end it in the same way.
		/// </summary>
		private HashSet<ATUcSsoConnectingState> ExitStates()
		{
			var exitStates = new HashSet<ATUcSsoConnectingState>
			{
				ATUcSsoConnectingState.ExitWithSuccess,
				ATUcSsoConnectingState.ExitWithWorkOffline,
				ATUcSsoConnectingState.ExitTryAgainLater
			};
			return exitStates;
		}

		private ATUcSsoConnectingState DoCheckServerConnectionMode(ATUcSsoConnectionContext a_context)
		{
			// AutoServerDiscovery false leads to the manual path, true to the automatic one.
			if (!a_context.CurrentServerData.AutoServerDiscovery) //Roaming + erstmaliger Login
			{
				return ATUcSsoConnectingState.DoManualStart;
			}

			//Roaming u.U. Systemstart
			return ATUcSsoConnectingState.DoAutoStart;
		}

		private void StartServerDiscoverForUi(ATUcSsoConnectionContext a_context)
		{
			// Does nothing when the context is null.
			a_context?.ServerDiscovery.FindServerAsync(true, "");
		}
	}
}
