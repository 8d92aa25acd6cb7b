using System;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Connection.Discovery;
using CALBEREL.Atlas.Connection.UcSingleSignOn;
// ---------------------------------------------------
//  
//		Suchen -> CheckServerConnectionMode
//		Suchen -> CheckServerConnectionMode->DoManualStart (bereits Benutzer bereits verbunden): Nach Server fragen (kein Autostart) -> prüfen ob Verbindung besteht
//		Suchen -> CheckServerConnectionMode->DoManualStart ((nicht) bereits Benutzer bereits verbunden)-> Server Dialog + Username/Password -> prüfen ob Verbindung besteht
//
//		UseServerURls: 
//		(UseServerURls ist nur ein vom Benutzer anzugebender URI (kommt z.b. aus einem Passwort)
//		--> Nur die eine URI anzugebender URI wird angesprochen und versucht die Verbindung aufzubauen! ( Geht nur bei der Free-Version [wenn mehrere Server verfügbar sind kein Autostart möglich])
//		   Sobald die Verbindung fehlschlägt ist die Verbindung Abgebrochen (es wird kein Suchen usw. möglich)
//		   
// ---------------------------------------------------
namespace CALBEREL.Atlas.Connection
{
	/// <summary>
	/// Partielle Klasse mit den Methoden für den manuellen Verbindungsaufbau zum Atlas-Server.
	/// </summary>
	partial class ATClientConnectorUcSsoConnecting<TContract>
	{
		#region public ATUcSsoConnectingStateResult DoManualStart (ATUcSsoConnectionContext a_context)
		/// <summary>
		/// Startet den manuellen Verbindungsaufbau: letzte Verbindung prüfen oder nach dem Server fragen
		/// </summary>
		private ATUcSsoConnectingState DoManualStart(ATUcSsoConnectionContext a_context)
		{
			// Only a user who has connected before is sent to the last-connection check; anyone
			// else is asked for a server.
			var state = a_context.SsoSessionStateFlags.HasFlag(ATUcSsoSessionStateFlags.WasUserConnectedBefore) ? ATUcSsoConnectingState.DoManualCheckLastConnection : ATUcSsoConnectingState.DoManualAskForServer;
			return state;
		}
		#endregion public ATUcSsoConnectingStateResult DoManualStart (ATUcSsoConnectionContext a_context)

		#region public ATUcSsoConnectingStateResult DoManualCheckLastConnection (ATUcSsoConnectionContext a_context)
		/// <summary>
		/// User will sich im internen Netzwerk anmelden. Prüft ob Server verfügbar ist
		/// (wenn nicht verfügbar -> WaitForServerOnline) wenn Server vorhanden -> Free-Connect wird geprüft -> wenn beides gegeben ist => Login
		/// </summary>
		private ATUcSsoConnectingState DoManualCheckLastConnection(ATUcSsoConnectionContext a_context)
		{
			var serverLiveInfo = default(ATServerLiveInfo);
			// Unlike the auto path this only asks whether the server is online and does not wait;
			// the wait time it returns is passed on for the reconnect delay.
			if (!m_serverCheck.TrafficShapingIndicator.IsServerOnline(a_context.CurrentServerData, out serverLiveInfo))
			{
				// With UseServerUrIsOnly every failure restarts through
				// GetRestartStateForUseServerUrisOnly, before diagnosis or any dialog.
				if (UseServerUrIsOnly)
				{
					return GetRestartStateForUseServerUrisOnly();
				}
				var exception = default(Exception);
				ATConnectionDiagnose.CheckServerOrNetworkConnectivity(a_context.CurrentServerData.ServerAddress, out exception);
				a_context.LastException = exception;
				a_context.WaitTimeForReconnectInSeconds = serverLiveInfo.WaitTimeInSeconds;
				return ATUcSsoConnectingState.ExitTryAgainLater;
			}

			if (a_context.CurrentLoginData.AutoAuthentication)
			{
				return DoManualCheckLastConnectionWithAutoAuthentication(a_context, serverLiveInfo);
			}

			if (a_context.CurrentLoginData.LoginMode == ATClientLoginMode.Atlas || a_context.CurrentLoginData.LoginMode == ATClientLoginMode.WindowsWithUserCredentials)
			{
				return DoManualCheckLastConnectionWithCredentials(a_context, serverLiveInfo);
			}

			/* ACHTUNG! Kann in Free-Version nicht vorkommen aber sehr wohl im UseServerUriIsOnly -> Den Autostart überspringen -> Letzte Verbindung erneut versuchen!
			* => Mit LoginMode.WindowsIntegrated einloggen, wenn das fehlschlägt Dialog anzeigen */
			if (UseServerUrIsOnly && a_context.CurrentLoginData.LoginMode == ATClientLoginMode.WindowsIntegrated)
			{
				var result = m_serverCheck.TryConnectToServer(a_context.CurrentServerData.ServerAddress, a_context.CurrentLoginData, serverLiveInfo);
				if (!result.IsSucess)
				{
					return GetRestartStateForUseServerUrisOnly();
				}
			}

			return ATUcSsoConnectingState.ExitWithSuccess;
		}

		private ATUcSsoConnectingState DoManualCheckLastConnectionWithAutoAuthentication(ATUcSsoConnectionContext a_context, ATServerLiveInfo a_serverLiveInfo)
		{
			using (var clientLoginData = a_context.CurrentLoginData.Clone())
			{
				// The Windows login is tried first on a clone; the context keeps its own login
				// mode for the credential attempt after it.
				clientLoginData.LoginMode = ATClientLoginMode.WindowsIntegrated; 
				var result = m_serverCheck.TryConnectToServer(a_context.CurrentServerData.ServerAddress, clientLoginData, a_serverLiveInfo);
				a_context.LastException = result.ResultException;
				if (result.IsSucess)
				{
					SetDataAsCurrentData(a_context, clientLoginData, null);
					return ATUcSsoConnectingState.DoManualSaveSettings; //Versuche es mit Windows-Anmeldung
				}
				else if (UseServerUrIsOnly)
				{
					return GetRestartStateForUseServerUrisOnly();
				}

				// Only an authentication error leads on to the credential attempt; other errors,
				// such as network problems, end with a retry later.
				if (!ATClientConnectorAuthenticationHelper.IsAuthenticationException(result.ResultException))
				{
					return ATUcSsoConnectingState.ExitTryAgainLater;
				}

				var passwordExists = ExistsPassword();

				// For Atlas or Windows-with-credentials mode with no stored password, the user is
				// asked before a connect is tried that would surely fail.
				if (a_context.CurrentLoginData.LoginMode == ATClientLoginMode.Atlas || a_context.CurrentLoginData.LoginMode == ATClientLoginMode.WindowsWithUserCredentials)
				{
					if (!passwordExists)
					{
						a_context.DialogMessage = ResX.Ids_Connection_NoAutoLogin;
						return ATUcSsoConnectingState.DoManualAskForUsernameAndPassword;
					}
				}

				// Second attempt with the context's own login data and mode, after the Windows
				// login was refused.
				result = m_serverCheck.TryConnectToServer(a_context.CurrentServerData.ServerAddress, a_context.CurrentLoginData, a_serverLiveInfo);
				a_context.LastException = result.ResultException;
				if (result.IsSucess)
				{
					return ATUcSsoConnectingState.ExitWithSuccess; //Versuche Anmeldung mit Anmelddaten
				}
				else if (UseServerUrIsOnly)
				{
					return GetRestartStateForUseServerUrisOnly();
				}

				if (ATClientConnectorAuthenticationHelper.IsAuthenticationException(result.ResultException))
				{
					AtlasCltLog.Connection.TRACE("Passwort vorhanden, aber kein Login möglich => nach Passwort fragen.");
					a_context.DialogMessage = ResX.Ids_ConnectionLoginFailed;
					return ATUcSsoConnectingState.DoManualAskForUsernameAndPassword; //War nach Username/Password aber Fehlschlag => frage nach Username/Password
				}
				return ATUcSsoConnectingState.ExitTryAgainLater;
			}
		}

		private ATUcSsoConnectingState DoManualCheckLastConnectionWithCredentials(ATUcSsoConnectionContext a_context, ATServerLiveInfo a_serverLiveInfo)
		{
			// With no stored password the user is asked at once, with no connect attempt.
			var passwordExists = ExistsPassword();

			if (!passwordExists)
			{
				a_context.DialogMessage = ResX.Ids_Connection_NoAutoLogin;
				return ATUcSsoConnectingState.DoManualAskForUsernameAndPassword;
			}

			var result = m_serverCheck.TryConnectToServer(a_context.CurrentServerData.ServerAddress, a_context.CurrentLoginData, a_serverLiveInfo);
			a_context.LastException = result.ResultException;
			if (result.IsSucess)
			{
				return ATUcSsoConnectingState.ExitWithSuccess;  //Versuche Anmeldung mit Anmelddaten
			}
			else if (UseServerUrIsOnly)
			{
				return GetRestartStateForUseServerUrisOnly();
			}

			if (ATClientConnectorAuthenticationHelper.IsAuthenticationException(result.ResultException))
			{
				AtlasCltLog.Connection.TRACE("Passwort vorhanden, aber kein Login möglich => nach Passwort fragen.");
				a_context.DialogMessage = ResX.Ids_ConnectionLoginFailed;
				return ATUcSsoConnectingState.DoManualAskForUsernameAndPassword; //War nach Username/Password aber Fehlschlag => frage nach Username/Password
			}
			return ATUcSsoConnectingState.ExitTryAgainLater;
		}
		#endregion public ATUcSsoConnectingStateResult DoManualCheckLastConnection (ATUcSsoConnectionContext a_context)

		#region public ATUcSsoConnectingStateResult DoManualCheckConnectionMode (ATUcSsoConnectionContext a_context)
		private ATUcSsoConnectingState DoManualCheckConnectionMode(ATUcSsoConnectionContext a_context)
		{
			if (!a_context.CurrentLoginData.AutoAuthentication)
			{
				return ATUcSsoConnectingState.DoManualCheckConnection;
			}

			return ATUcSsoConnectingState.DoManualCheckConnectionWithIntegratedWindows;
		}
		#endregion public ATUcSsoConnectingStateResult DoManualCheckConnectionMode (ATUcSsoConnectionContext a_context)

		#region public ATUcSsoConnectingStateResult DoManualCheckConnection (ATUcSsoConnectionContext a_context)
		/// <summary>
		/// Userdefined Verbindung: Erster Verbindungsaufbau. Einstellung AutoAuthentication == false -> Server prüfen und Benutzer angeben (nur Anzeigen wenn Einstellung false ist!)
		/// Windows Verbindung.     Einstellung AutoAuthentication == true -> Kein Dialog anzeigen, Logindaten durchreichen und Server prüfen  (sucht selbstständig im Domänennetzwerk)
		///							Existiert der Server nicht (oder ist nicht im Netzwerk) und kann sich nicht anmelden wird der generelle Verbindungsfehler ausgegeben ("wir konnten Sie nicht anmelden") 
		/// Roaming modus ohne Zugangscode und ohne UseServerUriIsOnly Verbindungsaufbau: Server prüfen und Benutzer angeben (Check AutoServerDiscovery und AutoAuthentification vorher durchführen)
		/// Roaming mit UseServerUriIsOnly Verbindungsaufbau: Server prüfen und Benutzer angeben (Prüfung)
		/// </summary>
		private ATUcSsoConnectingState DoManualCheckConnection(ATUcSsoConnectionContext a_context)
		{
			var serverLiveInfo = default(ATServerLiveInfo);
			if (!m_serverCheck.TrafficShapingIndicator.IsServerOnline(a_context.CurrentServerData, out serverLiveInfo))
			{
				if (UseServerUrIsOnly)
				{
					return GetRestartStateForUseServerUrisOnly();
				}
				var exception = default(Exception);
				ATConnectionDiagnose.CheckServerOrNetworkConnectivity(a_context.CurrentServerData.ServerAddress, out exception);
				a_context.LastException = exception;
				a_context.WaitTimeForReconnectInSeconds = serverLiveInfo.WaitTimeInSeconds;
				return ATUcSsoConnectingState.ExitTryAgainLater;
			}

			var result = m_serverCheck.TryConnectToServer(a_context.CurrentServerData.ServerAddress, a_context.CurrentLoginData, serverLiveInfo);
			// The server's error message becomes the next dialog message, so a following
			// credential dialog shows why the login failed.
			a_context.DialogMessage = result.ErrorMessage;
			a_context.LastException = result.ResultException;

			if (result.IsSucess)
			{
				// Passing the context's own login object makes SetDataAsCurrentData skip the
				// dispose and only swap in a clone.
				SetDataAsCurrentData(a_context, a_context.CurrentLoginData); /* Doublecheck Login Daten sind korrekt gesetzt ... */
				return ATUcSsoConnectingState.DoManualSaveSettings;
			}
			else if (UseServerUrIsOnly)
			{
				return GetRestartStateForUseServerUrisOnly();
			}

			if (ATClientConnectorAuthenticationHelper.IsAuthenticationException(result.ResultException))
			{
				return ATUcSsoConnectingState.DoManualAskForUsernameAndPassword;
			}
			return ATUcSsoConnectingState.ExitTryAgainLater;
		}
		#endregion public ATUcSsoConnectingStateResult DoManualCheckConnection (ATUcSsoConnectionContext a_context)

		#region public ATUcSsoConnectingStateResult DoManualCheckConnectionWithIntegratedWindows (ATUcSsoConnectionContext a_context)
		/// <summary>
		/// Verbindung mit Windows-Anmeldung
		/// </summary>
		private ATUcSsoConnectingState DoManualCheckConnectionWithIntegratedWindows(ATUcSsoConnectionContext a_context)
		{
			// The clone is made before the online check but disposed only in the using block
			// below; the early returns leave it undisposed.
			var clientLoginData = a_context.CurrentLoginData.Clone();
			clientLoginData.LoginMode = ATClientLoginMode.WindowsIntegrated; //Versuche es zuerst mit der Windows-Anmeldung (ohne Anmeldename/Kennwort)
			var serverLiveInfo = default(ATServerLiveInfo);

			if (!m_serverCheck.TrafficShapingIndicator.IsServerOnline(a_context.CurrentServerData, out serverLiveInfo))
			{
				if (UseServerUrIsOnly)
				{
					return GetRestartStateForUseServerUrisOnly();
				}
				a_context.WaitTimeForReconnectInSeconds = serverLiveInfo.WaitTimeInSeconds;
				return ATUcSsoConnectingState.ExitTryAgainLater;
			}

			using (clientLoginData)
			{
				var result = m_serverCheck.TryConnectToServer(a_context.CurrentServerData.ServerAddress, clientLoginData, serverLiveInfo);
				a_context.LastException = result.ResultException;
				if (result.IsSucess)
				{
					SetDataAsCurrentData(a_context, clientLoginData);
					return ATUcSsoConnectingState.DoManualSaveSettings; //Versuche es mit Windows-Anmeldung
				}
				else if (UseServerUrIsOnly)
				{
					return GetRestartStateForUseServerUrisOnly();
				}

				if (!ATClientConnectorAuthenticationHelper.IsAuthenticationException(result.ResultException))
				{
					return ATUcSsoConnectingState.ExitTryAgainLater;
				}

				/* Sollte während der Windows-Anmeldung ein Authentifizierungs-Fehler zurückkommen (.NetClient: CommunicationFaultException
				* wir wissen aber nicht ob die Anmeldedaten ungültig sind oder der Server gerade nicht verfügbar ist) in der Annahme das der Server gerade nicht verfügbar war wird die Verbindung
				* über AutoAuthentication abgesprochen (die Server wird von der Prüfexe nochmals geprüft und kann sich entweder intern oder extern mit Username/Password anmelden)
				* Bei der Windows Anmeldung mit der Prüfexe wird auf den Account activ geprüft und an die Prüfexe zurückgegeben (darauf reagiert die Prüfexe) */
				if (a_context.CurrentLoginData.AutoAuthentication && a_context.CurrentLoginData.LoginMode != ATClientLoginMode.WindowsIntegrated)
				{
					return ATUcSsoConnectingState.DoManualCheckConnection;
				}
				// War bereits intern angemeldet
				a_context.DialogMessage = ResX.Ids_ConnectionLoginFailed;
				return ATUcSsoConnectingState.DoManualAskForUsernameAndPassword; //War nach Username/Password aber Fehlschlag => frage nach Username/Password
			}
		}
		#endregion public ATUcSsoConnectingStateResult DoManualCheckConnectionWithIntegratedWindows (ATUcSsoConnectionContext a_context)
		
		#region private ATUcSsoConnectingStateResult DoManualAskForServer (ATUcSsoConnectionContext a_context)
		/// <summary>
		/// Fordert Serveradresse an
		/// </summary>
		private ATUcSsoConnectingState DoManualAskForServer(ATUcSsoConnectionContext a_context)
		{
			var connectionDialogUiOptions = ATConnectionDialogUiOptions.ShowGetServerAddress | ATConnectionDialogUiOptions.AllowAutoAuthentification | ATConnectionDialogUiOptions.AllowAdvancedMode;

			// Discovery for the dialog starts before the dialog is shown, so that it can offer
			// the servers found.
			StartServerDiscoverForUi(a_context);

			var resultButton = AskUserForData(a_context, connectionDialogUiOptions);

			switch (resultButton)
			{
				// Abbruch
				case ATConnectionDialogResultButton.None:
					return ATUcSsoConnectingState.ExitWithWorkOffline;
				// Verbinden
				case ATConnectionDialogResultButton.Connect:
					return a_context.CurrentServerData.AutoServerDiscovery ? ATUcSsoConnectingState.DoAutoStartGetServers : ATUcSsoConnectingState.DoManualCheckServer;
				// Fehlschlag
				default:
					return ATUcSsoConnectingState.ExitTryAgainLater;
			}
		}
		#endregion private ATUcSsoConnectingStateResult DoManualAskForServer (ATUcSsoConnectionContext a_context)

		#region private ATUcSsoConnectingStateResult DoManualCheckServer (ATUcSsoConnectionContext a_context)
		/// <summary>
		/// Auf Existenz prüfen des Servers prüfen
		/// </summary>
		private ATUcSsoConnectingState DoManualCheckServer(ATUcSsoConnectionContext a_context)
		{
			// Versuche Serveradresse zu erstellen
			var serverAddressUri = ATServerAddressHelper.CreateUri(a_context.CurrentServerData.ServerAddress);

			var serverInfo = m_serverInfoCache.GetServerData(serverAddressUri);

			// A server not in the info cache counts as unavailable, and the server dialog opens
			// again with that message.
			if (serverInfo != null)
			{
				return ATUcSsoConnectingState.DoManualCheckConnectionMode;
			}
			a_context.DialogMessage = ResX.Ids_ConnectionServerNotAvailable;
			return ATUcSsoConnectingState.DoManualAskForServer;
		}
		#endregion private ATUcSsoConnectingStateResult DoManualCheckServer (ATUcSsoConnectionContext a_context)

		// ---------------------------------------------------------------------------------------------------
		//
		//  Anmelddaten abfragen und Verbindung prüfen
		//
		// ---------------------------------------------------------------------------------------------------
		#region private ATUcSsoConnectingStateResult DoManualAskForUsernameAndPassword (ATUcSsoConnectionContext a_context)
		private ATUcSsoConnectingState DoManualAskForUsernameAndPassword(ATUcSsoConnectionContext a_context)
		{
			// The address is cloned before the dialog because AskUserForData replaces
			// CurrentServerData; comparing the URIs decides whether the server must be checked
			// again.
			var oldServerAddressData = a_context.CurrentServerData.Clone();
			var connectionDialogUiOptions = ATConnectionDialogUiOptions.ShowGetPassword | ATConnectionDialogUiOptions.AllowAutoAuthentification | ATConnectionDialogUiOptions.AllowAutoGetServerAddress | ATConnectionDialogUiOptions.AllowAdvancedMode | ATConnectionDialogUiOptions.ShowUsernamePasswordForAutoAuthentification;

			var resultButton = AskUserForData(a_context, connectionDialogUiOptions);

			switch (resultButton)
			{
				// Abbruch
				case ATConnectionDialogResultButton.None:
					return ATUcSsoConnectingState.ExitWithWorkOffline;
				// Verbinden
				case ATConnectionDialogResultButton.Connect:
					if (a_context.CurrentServerData.AutoServerDiscovery)
					{
						return ATUcSsoConnectingState.DoAutoStartGetServers;
					}
					if(a_context.CurrentLoginData.AutoAuthentication)
					{
						// With AutoAuthentication, a manually entered login is switched to Atlas
						// mode so the next check uses username and password.
						a_context.CurrentLoginData.LoginMode = ATClientLoginMode.Atlas;
					}

					if (oldServerAddressData.AreUrisEqual(a_context.CurrentServerData))
					{
						return ATUcSsoConnectingState.DoManualCheckConnection;
					}
					return ATUcSsoConnectingState.DoManualCheckServer;

				// Fehlschlag
				default:
					return ATUcSsoConnectingState.ExitTryAgainLater;
			}
		}
		#endregion private ATUcSsoConnectingStateResult DoManualAskForUsernameAndPassword (ATUcSsoConnectionContext a_context)

		private ATUcSsoConnectingState DoManualSaveSettings(ATUcSsoConnectionContext a_context)
		{
			return ATUcSsoConnectingState.ExitWithSuccess;
		}
	}
}
