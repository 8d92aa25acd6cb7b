/*
 * Implements the automatic branch of the connection state machine. Each method reads and updates
 * the shared ATUcSsoConnectionContext and returns the next state, which HandleConnectingStates
 * then dispatches. A run starts at DoAutoStart. A returning user first tries the cached last
 * server; otherwise the code runs a search that fills the context's server lists and checks them,
 * then checks the External servers, using either integrated Windows login data or a copy of the
 * user's own login data. A server that accepts the login is written into the context by
 * SetDataAsCurrentData and leads to DoAutoSaveSettings, which stores the discovery results and
 * ends with success. Other outcomes end in ExitTryAgainLater, hand over to manual states, or show
 * the dialog through AskUserForData, whose result loops back into the search.
 */
using System;
using System.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Connection.Discovery;
using CALBEREL.Atlas.Connection.UcSingleSignOn;
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.Connection
{
	/// <summary>
	/// Partielle Klasse mit den Methoden für den automatischen Verbindungsaufbau zum Atlas-Server.
	/// </summary>
	partial class ATClientConnectorUcSsoConnecting<TContract>
	{
		/// <summary>
		/// Persists what discovery found once a connection succeeded. It is reached only from the
		/// search states, after SetDataAsCurrentData, and always finishes the run with
		/// ExitWithSuccess.
		/// </summary>
		private ATUcSsoConnectingState DoAutoSaveSettings(ATUcSsoConnectionContext a_context)
		{
			// Pairs each entry of AllServerInfos with its discovery result and server info. Select
			// is deferred, so the pairs are built only when Save enumerates them.
			var connectedResults = a_context.AllServerInfos.Select(a_server => new Tuple<ATServerDiscoveryResultItem, ATServerInfo>(a_server.DiscoveryResult, a_server.ServerInfo));
			ATServerDiscoveryServiceStore.Save(connectedResults);

			return ATUcSsoConnectingState.ExitWithSuccess;
		}

		// ---------------------------------------------------------------------------------------------------
		//
		//  Überprüft wie eine Verbindung aufgebaut werden soll (Manuell oder Automatisch)
		//
		// ---------------------------------------------------------------------------------------------------
		#region public ATUcSsoConnectingStateResult DoAutoStart(ATUcSsoConnectionContext a_context)
		private ATUcSsoConnectingState DoAutoStart(ATUcSsoConnectionContext a_context)
		{
			// A user who was never connected has no last server to try, so the run goes straight
			// to the server search. A returning user first tries the cached last server, which
			// needs no network search. Example: flags without WasUserConnectedBefore give
			// DoAutoStartGetServers.
			if (!a_context.SsoSessionStateFlags.HasFlag(ATUcSsoSessionStateFlags.WasUserConnectedBefore))
			{
				return ATUcSsoConnectingState.DoAutoStartGetServers;
			}

			return ATUcSsoConnectingState.DoAutoCheckLastConnection;
		}

		#endregion public ATUcSsoConnectingStateResult DoAutoStart(ATUcSsoConnectionContext a_context)

		#region private ATUcSsoConnectingStateResult DoAutoStartGetServers(ATUcSsoConnectionContext a_context)
		/// <summary>
		/// Roaming verbindung: Server probieren -> bei Einstellung AutoAuthentication == true (dabei wird intern noch überprüft ob man überhaupt im Domänennetzwerk ist) -> Wird Windowsuser und Domänenkennwort verwendet.
		/// Alle anderen Verbindungen: Server probieren -> bei Einstellung AutoAuthentication == false -> Es werden unser Logindaten mit denen man sich intern bereits verbunden hat verwendet. Conn = Exist Pass oder savePass==true SavePass == true -> UnserUC-Anmeldename/Kennwort
		/// </summary>
		private ATUcSsoConnectingState DoAutoStartGetServers(ATUcSsoConnectionContext a_context)
		{
			// Picks the search by login mode. AutoAuthentication false searches with a copy of the
			// user's own login data; true uses integrated Windows login data that carries only the
			// username. Many failures below return to this state as their common restart point.
			if (!a_context.CurrentLoginData.AutoAuthentication)
			{
				return ATUcSsoConnectingState.DoAutoGetServerInfosAndCheckWithUserDefinedAuthentication;
			}

			return ATUcSsoConnectingState.DoAutoGetServerInfosAndCheckWithIntegratedWindows;
		}
		#endregion private ATUcSsoConnectingStateResult DoAutoStartGetServers(ATUcSsoConnectionContext a_context)

		// ---------------------------------------------------------------------------------------------------
		//
		//  Überprüft letzte Verbindung (kein Suchen auf dem Netzwerk)
		//
		// ---------------------------------------------------------------------------------------------------
		#region public ATUcSsoConnectingStateResult DoAutoCheckLastConnection(ATUcSsoConnectionContext a_context)
		/// <summary>
		/// Ermittelt die Serverinformation aus dem Cache und versucht die Verbindung zum zuletzt verwendeten Server.
		/// </summary>
		private ATUcSsoConnectingState DoAutoCheckLastConnection(ATUcSsoConnectionContext a_context)
		{
			// Both stay null if the address cannot be parsed or the cache has no entry, and a null
			// serverInfo sends the run to the full server search at the end of the method.
			var serverAddressUri = default(Uri);
			var serverInfo = default(ATServerInfo);

			if (ATServerAddressHelper.TryToCreateUri(a_context.CurrentServerData.ServerAddress, out serverAddressUri))
			{
				// Cache lookup only; nothing is searched on the network in this state.
				serverInfo = m_serverInfoCache.GetServerData(serverAddressUri);
			}

			// The context gets its own copy of the server data before any checks, also when no
			// cached info is found.
			a_context.CurrentServerData = a_context.CurrentServerData.Clone();
			if (serverInfo != null)
			{
				AtlasCltLog.Connection.TRACE("CheckServer: Für den Server mit der Adresse: {0} wurden folgende Serverinformationen ermittelt: {1} ", new object[] { serverAddressUri, serverInfo }, ATLogEventType.Auto, ATLogLevel.Debug);

				// A cached server that is not flagged active is not contacted at all; the run
				// falls back to the search.
				if (!serverInfo.ServerInfoState.HasFlag(ATServerInfoStateFlags.IsActive))
				{
					return ATUcSsoConnectingState.DoAutoStartGetServers;
				}

				var serverLiveInfo = default(ATServerLiveInfo);
				// m_cancel is passed by reference, so the wait works on the field itself,
				// including a later CancelConnectionEstablishment. If the server does not come
				// online, connectivity is diagnosed for LastException and the run ends with
				// ExitTryAgainLater without any search.
				if (!m_serverCheck.TrafficShapingIndicator.WaitForServerOnline(a_context.CurrentServerData, ref m_cancel, out serverLiveInfo))
				{
					var exception = default(Exception);
					ATConnectionDiagnose.CheckServerOrNetworkConnectivity(a_context.CurrentServerData.ServerAddress, out exception);
					a_context.LastException = exception;
					return ATUcSsoConnectingState.ExitTryAgainLater;
				}

				// Connects to the cached address with the unchanged login data, reusing the live
				// info from the wait.
				var result = m_serverCheck.TryConnectToServer(a_context.CurrentServerData.ServerAddress, a_context.CurrentLoginData, serverLiveInfo);
				// The invariant-username flag and message are kept in the context.
				// DoAutoCheckExternalServersWithIntegratedWindows reads them later when no server
				// at all was found, and then shows this message instead of ending the run.
				a_context.SuccessButInvariantUsername = result.SuccessButInvariantUsername;
				if(a_context.SuccessButInvariantUsername)
				{
					a_context.InvariantUsernameErrorMessage = result.ErrorMessage;
				}
				// Overwritten on every attempt, so LastException reflects this connect attempt,
				// whether it succeeded or not.
				a_context.LastException = result.ResultException;

				// A last connection of access type External is never accepted here, even when the
				// connect succeeds. Like a failed connect, it restarts the server search. Example:
				// External plus success gives DoAutoStartGetServers.
				if (a_context.CurrentServerData.AccessType == ATServerDiscoveryAccessType.External || !result.IsSucess)
				{
					return ATUcSsoConnectingState.DoAutoStartGetServers;
				}

				// After a success, discovery is started through the context's ServerDiscovery
				// before returning; its result is not awaited here.
				m_serverCheck.StartServerDiscoveryAsync(a_context.ServerDiscovery);
				// Only an Atlas login without a saved password, in a session where the user has
				// not yet connected, needs the password asked again. Example: Atlas, SavePassword
				// false and no WasUserConnectedBeforeInThisSession give the dialog; changing any
				// one of the three gives ExitWithSuccess.
				if (((a_context.CurrentLoginData.LoginMode == ATClientLoginMode.Atlas) && (!a_context.CurrentLoginData.SavePassword)) && !a_context.SsoSessionStateFlags.HasFlag(ATUcSsoSessionStateFlags.WasUserConnectedBeforeInThisSession))
				{
					return ATUcSsoConnectingState.DoAutoCheckLastConnectionAskForUsernameAndPassword;
				}
				return ATUcSsoConnectingState.ExitWithSuccess;
			}

			AtlasCltLog.Connection.TRACE("CheckServer: Für den Server mit der Adresse: {0} konnten keine Serverinformationen ermittelt werden.", new object[] { serverAddressUri }, ATLogEventType.Auto, ATLogLevel.Debug);
			return ATUcSsoConnectingState.DoAutoStartGetServers;
		}

		/// <summary>
		/// LogInmode: Kein Passwort gespeichert, in dieser Session noch nicht verwendet => Passwort vergessen bzw. Fehler interner Speicher.
		/// </summary>
		private ATUcSsoConnectingState DoAutoCheckLastConnectionAskForUsernameAndPassword(ATUcSsoConnectionContext a_context)
		{
			// Taken before the dialog because AskUserForData replaces CurrentLoginData when the
			// user presses Connect.
			var userName = a_context.CurrentLoginData.UcUsername;
			// Unlike DoAutoAskForUsernameAndPassword, these options leave out AllowEmptyUsername.
			var resultButton = AskUserForData(a_context, ATConnectionDialogUiOptions.ShowGetPassword | ATConnectionDialogUiOptions.AllowAutoAuthentification | ATConnectionDialogUiOptions.AllowAutoGetServerAddress | ATConnectionDialogUiOptions.AllowAdvancedMode | ATConnectionDialogUiOptions.ShowUsernamePasswordForAutoAuthentification);
			var newUsername = a_context.CurrentLoginData.UcUsername;
			// The flag is true when the name changed: with the same name a failed connect asks
			// again, with a new name discovery starts over.
			var isNewUsername = String.CompareOrdinal(userName, newUsername) != 0;

			// None is the cancel button and ends the run offline. Any button other than None or
			// Connect ends with ExitTryAgainLater.
			switch (resultButton)
			{
				// Abbruch
				case ATConnectionDialogResultButton.None:
					return ATUcSsoConnectingState.ExitWithWorkOffline;

				// Verbinden
				case ATConnectionDialogResultButton.Connect:
					// The user switched off automatic discovery in the dialog, so the manual path
					// takes over with the address now in the context.
					if (!a_context.CurrentServerData.AutoServerDiscovery)
					{
						return ATUcSsoConnectingState.DoManualCheckConnection;
					}
					// This overload gets no live info, unlike the connect in
					// DoAutoCheckLastConnection.
					var result = m_serverCheck.TryConnectToServer(a_context.CurrentServerData.ServerAddress, a_context.CurrentLoginData);
					a_context.LastException = result.ResultException;
					if (result.IsSucess)
					{
						a_context.CurrentServerData = a_context.CurrentServerData.Clone();
						return ATUcSsoConnectingState.ExitWithSuccess;
					}
					else
					{
						// Example: keeping "user1" with a wrong password shows this dialog again.
						// Typing "User1" instead counts as a new name, because the compare is
						// ordinal, so the search restarts.
						if (!isNewUsername)
						{
							return ATUcSsoConnectingState.DoAutoCheckLastConnectionAskForUsernameAndPassword;
						}
						return ATUcSsoConnectingState.DoAutoStartGetServers;
					}
				// Fehlschlag
				default:
					return ATUcSsoConnectingState.ExitTryAgainLater;
			}
		}
		#endregion private ATUcSsoConnectingStateResult DoAutoCheckLastConnection(ATUcSsoConnectionContext a_context)

		// ---------------------------------------------------------------------------------------------------
		//
		//  internes Suchen von Servern (Domäne)
		//
		// ---------------------------------------------------------------------------------------------------
		#region public ATUcSsoConnectingStateResult DoAutoGetServerInfosAndCheckWithIntegratedWindows(ATUcSsoConnectionContext a_context)
		private ATUcSsoConnectingState DoAutoGetServerInfosAndCheckWithIntegratedWindows(ATUcSsoConnectionContext a_context)
		{
			// Fresh login data in WindowsIntegrated mode. It carries the current username only if
			// one is set, and no password is taken over.
			var clientLoginData = CreateIntegratedWindowsClientLoginData(a_context);

			AtlasCltLog.Connection.TRACE("Server werden gesucht...");

			ServerWorkItem serverWorkItem;
			// Fills the context's server lists. A non-null serverWorkItem afterwards is treated
			// below as a server that accepted the login.
			m_serverCheck.CheckAutoGetServerInfosAndCheckWithLoginData(a_context, clientLoginData, out serverWorkItem);

			// No server is known at all. A returning user retries later; a first-time user gets
			// auto discovery switched off and is asked for an address, so the next attempt goes
			// the manual way.
			if (!a_context.AllAvailableServerInfos.Any())
			{
				if (a_context.SsoSessionStateFlags.HasFlag(ATUcSsoSessionStateFlags.WasUserConnectedBefore))
				{
					AtlasCltLog.Connection.TRACE("Es steht kein Server zur Verfügung: später nochmals versuchen.", new object[] { a_context.AllAvailableServerInfos.Count }, ATLogEventType.Auto, ATLogLevel.Debug);
					return ATUcSsoConnectingState.ExitTryAgainLater;
				}
				// => free connection -> keine weiteren automatischen Versuche die Server zu erreichen -> Manuell die Serverangabe anfordern
				a_context.CurrentServerData.AutoServerDiscovery = false;
				a_context.DialogMessage = ResX.Ids_Connection_NoServerWithAutoConnection;
				return ATUcSsoConnectingState.DoManualAskForServer;
			}

			// Servers exist and one accepted the login, so that server and the login data become
			// current and the settings are saved.
			if (serverWorkItem != null)
			{
				SetDataAsCurrentData(a_context, clientLoginData, serverWorkItem);
				return ATUcSsoConnectingState.DoAutoSaveSettings;
			}

			// Servers exist but none accepted the login, so the External servers are checked next.
			return ATUcSsoConnectingState.DoAutoCheckExternalServersWithIntegratedWindows;
		}
		#endregion private ATUcSsoConnectingStateResult DoAutoGetServerInfosAndCheckWithIntegratedWindows(ATUcSsoConnectionContext a_context)

		#region public ATUcSsoConnectingStateResult DoAutoGetServerInfosAndCheckUserDefinedAuthentication(ATUcSsoConnectionContext a_context)
		/// <summary>
		/// Sucht interne Server und prüft ob man sich mit den bekannten Anmeldedaten anmelden kann
		/// </summary>
		private ATUcSsoConnectingState DoAutoGetServerInfosAndCheckUserDefinedAuthentication(ATUcSsoConnectionContext a_context)
		{
			AtlasCltLog.Connection.TRACE("Server werden gesucht, benutzerdefinierte Authentifizierung wird verwendet...");
			// The copy is disposed at the end of the block. SetDataAsCurrentData stores its own
			// clone, so the context never keeps the disposed instance.
			using (var clientLoginData = a_context.CurrentLoginData.Clone())
			{
				ServerWorkItem serverWorkItem;
				// Same branching as the integrated Windows search, but with the user's own login
				// data.
				m_serverCheck.CheckAutoGetServerInfosAndCheckWithLoginData(a_context, clientLoginData, out serverWorkItem);

				if (!a_context.AllAvailableServerInfos.Any())
				{
					if (a_context.SsoSessionStateFlags.HasFlag(ATUcSsoSessionStateFlags.WasUserConnectedBefore)) //=> erneutes Suchen
					{
						AtlasCltLog.Connection.TRACE("Es steht kein Server zur Verfügung: später nochmals versuchen.", new object[] { a_context.AllAvailableServerInfos.Count }, ATLogEventType.Auto, ATLogLevel.Debug);
						return ATUcSsoConnectingState.ExitTryAgainLater;
					}
					// => free connection -> keine weiteren automatischen Versuche die Server zu erreichen -> Manuell die Serverangabe anfordern
					a_context.CurrentServerData.AutoServerDiscovery = false;
					a_context.DialogMessage = ResX.Ids_Connection_NoServerWithAutoConnection;
					return ATUcSsoConnectingState.DoManualAskForServer;
				}

				if (serverWorkItem != null) //Success
				{
					SetDataAsCurrentData(a_context, clientLoginData, serverWorkItem);
					return ATUcSsoConnectingState.DoAutoSaveSettings;
				}

				return ATUcSsoConnectingState.DoAutoCheckExternalServersWithUserDefinedAuthentication; //Keine internen Server gefunden -> Suche weiter
			}
		}
		#endregion public ATUcSsoConnectingStateResult DoAutoGetServerInfosAndCheckUserDefinedAuthentication(ATUcSsoConnectionContext a_context)

		// ---------------------------------------------------------------------------------------------------
		//
		//  externes Suchen von Servern (Das gesamte Netzwerk)
		//
		// ---------------------------------------------------------------------------------------------------
		#region public ATUcSsoConnectingStateResult DoAutoCheckExternalServersWithIntegratedWindows(ATUcSsoConnectionContext a_context)
		private ATUcSsoConnectingState DoAutoCheckExternalServersWithIntegratedWindows(ATUcSsoConnectionContext a_context)
		{
			var clientLoginData = CreateIntegratedWindowsClientLoginData(a_context);
			// ToList takes a snapshot of the deferred External filter, so the servers checked are
			// the ones present at this point.
			var serversExternal = GetAvailableExternalServers(a_context).ToList();
			var result = default(Boolean);
			var serverWorkItem = default(ServerWorkItem);

			result = m_serverCheck.AutoCheckServers(clientLoginData, serversExternal, out serverWorkItem);
			if (result)
			{
				SetDataAsCurrentData(a_context, clientLoginData, serverWorkItem);
				return ATUcSsoConnectingState.DoAutoSaveSettings;
			}

			AtlasCltLog.Connection.TRACE("AllAvailableServerInfos: " + a_context.AllAvailableServerInfos.Count);
			// Servers are known but none accepted Windows login. The next step depends on whether
			// the user was connected before and on UseServerUrIsOnly.
			if (a_context.AllAvailableServerInfos.Count > 0)
			{
				// Only a returning user outside the UseServerUrIsOnly setup is retried
				// automatically; everyone else goes to the credentials dialog below.
				if (a_context.SsoSessionStateFlags.HasFlag(ATUcSsoSessionStateFlags.WasUserConnectedBefore) && !UseServerUrIsOnly)
				{
					var clientLogingModeIsAtlasOrWinWithUserCred = a_context.CurrentLoginData.LoginMode == ATClientLoginMode.Atlas || a_context.CurrentLoginData.LoginMode == ATClientLoginMode.WindowsWithUserCredentials;
					if (clientLogingModeIsAtlasOrWinWithUserCred)
					{
						// A retry with username and password needs a password in the credential
						// store and either SavePassword or an earlier connection in this session.
						// The second expression reduces to SavePassword or that session flag.
						// Example: SavePassword false, connected this session and a stored
						// password give DoAutoCheckServersWithUsernameAndPassword; without the
						// session flag the dialog is shown with NoAutoLogin.
						var passwordExists        = ATCredentialStoreWrapper.ExistsPassword(ATUcSingleSignOnHelper.CredentialStoreKey);
						var passwordExistsOrSaved = (!a_context.CurrentLoginData.SavePassword && a_context.SsoSessionStateFlags.HasFlag(ATUcSsoSessionStateFlags.WasUserConnectedBeforeInThisSession)) ||
													a_context.CurrentLoginData.SavePassword;

						if (passwordExistsOrSaved && passwordExists)
						{
							return ATUcSsoConnectingState.DoAutoCheckServersWithUsernameAndPassword;
						}
						AtlasCltLog.Connection.TRACE("Benutzer war irgendwann bereits verbunden, aber aktuell kein Kennwort vorhanden.");
						a_context.DialogMessage = ResX.Ids_Connection_NoAutoLogin;
						return ATUcSsoConnectingState.DoAutoAskForUsernameAndPassword;
					}
					// Other login modes, such as WindowsIntegrated, have no credentials to retry
					// with, so the run ends for a later retry.
					return ATUcSsoConnectingState.ExitTryAgainLater;
				}

				// => free connection -> keine weiteren automatischen Versuche die Server zu erreichen -> Manuell die Serverangabe anfordern
				AtlasCltLog.Connection.TRACE("Server verfügbar, aber Benutzer war noch nie verbunden.");
				a_context.DialogMessage = ResX.Ids_Connection_NoAutoLogin;
				return ATUcSsoConnectingState.DoAutoAskForUsernameAndPassword;
			}

			// No server is known at all after both searches.
			if (a_context.SsoSessionStateFlags.HasFlag(ATUcSsoSessionStateFlags.WasUserConnectedBefore))
			{
				// The invariant-username flag is set by the last-connection check in
				// DoAutoCheckLastConnection. Without it, a returning user simply retries later.
				if (!a_context.SuccessButInvariantUsername)
				{
					return ATUcSsoConnectingState.ExitTryAgainLater;
				}
				// User hat verschiedene Benutzernamen für intern und extern
				a_context.DialogMessage = a_context.InvariantUsernameErrorMessage;
				return ATUcSsoConnectingState.DoAutoAskForUsernameAndPassword;
			}

			// => free connection -> keine weiteren automatischen Versuche die Server zu erreichen -> Manuell die Serverangabe anfordern
			a_context.DialogMessage = ResX.Ids_Connection_NoServerWithAutoConnection;
			return ATUcSsoConnectingState.DoManualAskForServer;
		}
		#endregion public ATUcSsoConnectingStateResult DoAutoCheckExternalServersWithIntegratedWindows(ATUcSsoConnectionContext a_context)

		#region public ATUcSsoConnectingStateResult DoAutoCheckExternalServersWithUserDefinedAuthentication(ATUcSsoConnectionContext a_context)
		/// <summary>
		/// Sucht externe Server und prüft ob man sich mit den bekannten Anmeldedaten anmelden kann
		/// </summary>
		private ATUcSsoConnectingState DoAutoCheckExternalServersWithUserDefinedAuthentication(ATUcSsoConnectionContext a_context)
		{
			using (var clientLoginData = a_context.CurrentLoginData.Clone())
			{
				// Snapshot of the External servers, as in the integrated Windows variant.
				var serversExternal = GetAvailableExternalServers(a_context).ToList();
				ServerWorkItem serverWorkItem;

				var result = m_serverCheck.AutoCheckServers(clientLoginData, serversExternal, out serverWorkItem);
				if (result)
				{
					SetDataAsCurrentData(a_context, clientLoginData, serverWorkItem);
					return ATUcSsoConnectingState.DoAutoSaveSettings;
				}

				// Servers are known but refused the login. A returning user outside
				// UseServerUrIsOnly retries later without a dialog; everyone else is asked for
				// credentials.
				if (a_context.AllAvailableServerInfos.Count > 0)
				{
					if (a_context.SsoSessionStateFlags.HasFlag(ATUcSsoSessionStateFlags.WasUserConnectedBefore) && !UseServerUrIsOnly)
					{
						return ATUcSsoConnectingState.ExitTryAgainLater; //Möglicher Fehler der Anmeldung: Vermutlich Version wurde gesperrt -> Retry vom Benutzer
					}
					// Free-Connection	=> Erneut die Anmeldedaten gewünscht (wird dabei direkt geprüft, deshalb die Suche nach Server starten)
					a_context.DialogMessage = ResX.Ids_Connection_NoAutoLogin;
					return ATUcSsoConnectingState.DoAutoAskForUsernameAndPassword;
				}
				// No servers at all: returning users retry later, first-time users are asked for a
				// server address.
				return a_context.SsoSessionStateFlags.HasFlag(ATUcSsoSessionStateFlags.WasUserConnectedBefore) ? ATUcSsoConnectingState.ExitTryAgainLater : ATUcSsoConnectingState.DoManualAskForServer;
			}
		}
		#endregion public ATUcSsoConnectingStateResult DoAutoCheckExternalServersWithUserDefinedAuthentication(ATUcSsoConnectionContext a_context)

		// ---------------------------------------------------------------------------------------------------
		//
		//  Anmelddaten abfragen
		//
		// ---------------------------------------------------------------------------------------------------
		#region public ATUcSsoConnectingStateResult DoAutoAskForUsernameAndPassword(ATUcSsoConnectionContext a_context)
		private ATUcSsoConnectingState DoAutoAskForUsernameAndPassword(ATUcSsoConnectionContext a_context)
		{
			// Same options as the last-connection prompt, plus AllowEmptyUsername.
			var connectionDialogUiOptions = ATConnectionDialogUiOptions.ShowGetPassword |
				ATConnectionDialogUiOptions.AllowAutoAuthentification | ATConnectionDialogUiOptions.AllowAutoGetServerAddress |
				ATConnectionDialogUiOptions.AllowAdvancedMode | ATConnectionDialogUiOptions.ShowUsernamePasswordForAutoAuthentification |
				ATConnectionDialogUiOptions.AllowEmptyUsername;

			// A copy without password, kept only to compare the username after the dialog has
			// replaced CurrentLoginData.
			var oldLoginData = a_context.CurrentLoginData.CloneWithoutPassword();

			var resultButton = AskUserForData(a_context, connectionDialogUiOptions);

			return HandleAutoDialogResult(a_context, resultButton, oldLoginData);
		}

		#endregion public ATUcSsoConnectingStateResult DoAutoAskForUsernameAndPassword(ATUcSsoConnectionContext a_context)

		#region private ATUcSsoConnectingStateResult HandleAutoDialogResult(ATUcSsoConnectionContext a_context, ATConnectionDialogResultButton a_resultButton, ATClientLoginData a_oldLoginData)
		/// <summary>
		/// Maps the dialog button to the next state. Only Connect leads back into checking; None
		/// ends the run offline and every other button ends with ExitTryAgainLater.
		/// </summary>
		private ATUcSsoConnectingState HandleAutoDialogResult(ATUcSsoConnectionContext a_context, ATConnectionDialogResultButton a_resultButton, ATClientLoginData a_oldLoginData)
		{
			switch (a_resultButton)
			{
				case ATConnectionDialogResultButton.None: //Abbruch
					return ATUcSsoConnectingState.ExitWithWorkOffline;

				case ATConnectionDialogResultButton.Connect: //Verbinden
					// A changed username with an empty password restarts the search. The compare
					// ignores case, unlike the ordinal compare in
					// DoAutoCheckLastConnectionAskForUsernameAndPassword, so "user1" changed to
					// "User1" counts as unchanged here.
					if (String.Compare(a_oldLoginData.UcUsername, a_context.CurrentLoginData.UcUsername, StringComparison.InvariantCultureIgnoreCase) != 0 && a_context.CurrentLoginData.Password.Length == 0)
					{
						return ATUcSsoConnectingState.DoAutoStartGetServers;
					}
					// If the user turned discovery off, the manual path decides between Windows
					// login and credential login.
					if (!a_context.CurrentServerData.AutoServerDiscovery)
					{
						return ATUcSsoConnectingState.DoManualCheckConnectionMode;
					}

					// Without AutoAuthentication the search restarts and takes the user-defined
					// branch in DoAutoStartGetServers.
					if (!a_context.CurrentLoginData.AutoAuthentication)
					{
						return ATUcSsoConnectingState.DoAutoStartGetServers;
					}

					// With AutoAuthentication on, the entered credentials are tried on all known
					// servers.
					return ATUcSsoConnectingState.DoAutoCheckServersWithUsernameAndPassword;
				default: //Fehlschlag oder nichts gedrückt
					return ATUcSsoConnectingState.ExitTryAgainLater;
			}
		}
		#endregion private ATUcSsoConnectingStateResult HandleAutoDialogResult(ATUcSsoConnectionContext a_context, ATConnectionDialogResultButton a_resultButton, ATClientLoginData a_oldLoginData)

		// ---------------------------------------------------------------------------------------------------
		//
		//  Prüft ob die Anmeldedaten wirklich gültig sind, mit dem Ind-Connecting (für den Roamingmodus kann intern eine Domänen und lokaler User angegeben werden)
		//
		// ---------------------------------------------------------------------------------------------------
		#region public ATUcSsoConnectingStateResult DoAutoCheckServersWithUsernameAndPassword(ATUcSsoConnectionContext a_context)
		private ATUcSsoConnectingState DoAutoCheckServersWithUsernameAndPassword(ATUcSsoConnectionContext a_context)
		{
			using (var clientLoginData = a_context.CurrentLoginData.Clone())
			{
				// The copy is switched from WindowsIntegrated to Atlas so that the entered
				// username and password are used for this check. On success, this Atlas mode is
				// what SetDataAsCurrentData stores.
				if (clientLoginData.LoginMode == ATClientLoginMode.WindowsIntegrated)
				{
					clientLoginData.LoginMode = ATClientLoginMode.Atlas;
				}

				ServerWorkItem serverWorkItem;

				// Internal servers are tried first; External servers only if none accepted.
				var result = AutoCheckServersFirstInternalThanExternal(a_context, clientLoginData, out serverWorkItem);
				if (result)
				{
					SetDataAsCurrentData(a_context, clientLoginData, serverWorkItem);
					return ATUcSsoConnectingState.DoAutoSaveSettings;
				}

				// => free connection -> keine weiteren automatischen Versuche die Server zu erreichen -> Manuell die Serverangabe anfordern
				a_context.DialogMessage = ResX.Ids_ConnectionLoginFailed;
				AtlasCltLog.Connection.TRACE("Testen aller Server mit Anmeldename/Kennwort: kein Erfolg! Annahme: Anmeldename/Kennwort war falsch");
				return ATUcSsoConnectingState.DoAutoAskForUsernameAndPassword;
			}
		}
		#endregion private ATUcSsoConnectingStateResult DoAutoCheckServersWithUsernameAndPassword(ATUcSsoConnectionContext a_context)
	}
}
