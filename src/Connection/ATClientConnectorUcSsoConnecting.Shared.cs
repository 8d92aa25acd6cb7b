//This Partialclass spec. for ATClientConnectorUcSSoConnecting
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Connection.Discovery;
using CALBEREL.Atlas.Connection.UcSingleSignOn;

namespace CALBEREL.Atlas.Connection
{
	partial class ATClientConnectorUcSsoConnecting<TContract>
	{
		/// <summary>
		/// Prüft zuerst alle internen Server und sucht danach alle externen Server
		/// </summary>
		private bool AutoCheckServersFirstInternalThanExternal(ATUcSsoConnectionContext a_context, ATClientLoginData a_clientLoginData, out ServerWorkItem a_serverWorkItem)
		{
			// The same login data is tried on the internal servers first. If that fails, the out
			// value is overwritten by the External check, so on false it holds whatever the second
			// call returned.
			AtlasCltLog.Connection.TRACE("Teste Anmeldung der internen Server mit LoginDaten: {0}", new object[] { a_clientLoginData });
			// Both server lists are deferred queries over AllAvailableServerInfos, so they are
			// evaluated only when AutoCheckServers enumerates them.
			var serversInternal = GetAvailableInternalServers(a_context);
			if (m_serverCheck.AutoCheckServers(a_clientLoginData, serversInternal, out a_serverWorkItem))
			{
				return true;
			}

			AtlasCltLog.Connection.TRACE("Teste Anmeldung der externen Server mit LoginDaten: {0}", new object[] { a_clientLoginData });
			var serversExternal = GetAvailableExternalServers(a_context);
			if (m_serverCheck.AutoCheckServers(a_clientLoginData, serversExternal, out a_serverWorkItem))
			{
				return true;
			}
			return false;
		}

		private IEnumerable<ServerWorkItem> GetAvailableInternalServers(ATUcSsoConnectionContext a_context)
		{
			// With no AllServerInfos an empty array is returned, so the check has nothing to try.
			if (a_context.AllServerInfos == null) //Keine Server gefunden
			{
				return new ServerWorkItem[] {};
			}

			// Every entry whose access type is not External counts as internal.
			var internalServers = a_context.AllAvailableServerInfos.Where(a_server => a_server.DiscoveryResult.AccessType != ATServerDiscoveryAccessType.External);

			// The log text is built inside a delegate, which enumerates the query on its own,
			// separately from the caller's enumeration.
			AtlasCltLog.Connection.TRACE(() =>
			{
				var stringBuilder = new System.Text.StringBuilder();
				stringBuilder.AppendLine("Interne Serverliste:");
				foreach (var internalServer in internalServers)
				{
					stringBuilder.Append("   ");
					stringBuilder.AppendLine(internalServer.DiscoveryResult.ToString());
				}
				return stringBuilder;
			});

			return internalServers;
		}

		private IEnumerable<ServerWorkItem> GetAvailableExternalServers(ATUcSsoConnectionContext a_context)
		{
			var externalServers = a_context.AllAvailableServerInfos.Where(a_server => a_server.DiscoveryResult.AccessType == ATServerDiscoveryAccessType.External);
			AtlasCltLog.Connection.TRACE(() =>
			{
				var stringBuilder = new System.Text.StringBuilder();
				stringBuilder.AppendLine("Externe Serverliste:");
				foreach (var externalServer in externalServers)
				{
					stringBuilder.Append("   ");
					stringBuilder.AppendLine(externalServer.DiscoveryResult.ToString());
				}
				return stringBuilder;
			});

			return externalServers;
		}

		/// <summary>
		/// Takes ownership of the login data. The previous CurrentLoginData is disposed unless it
		/// is the same instance, and the context keeps a clone, so the caller may dispose
		/// a_loginData afterwards. A null work item leaves the server address and access type
		/// unchanged.
		/// </summary>
		private void SetDataAsCurrentData(ATUcSsoConnectionContext a_context, ATClientLoginData a_loginData, ServerWorkItem a_serverWorkItem = null)
		{
			if (a_context.CurrentLoginData != null && a_context.CurrentLoginData != a_loginData)
			{
				a_context.CurrentLoginData.Dispose();
			}
			a_context.CurrentLoginData = a_loginData.Clone();

			if (a_serverWorkItem != null)
			{
				a_context.CurrentServerData.ServerAddress = a_serverWorkItem.DiscoveryResult.Address;
				a_context.CurrentServerData.AccessType = a_serverWorkItem.DiscoveryResult.AccessType;
			}
		}

		private ATConnectionDialogResultButton AskUserForData(ATUcSsoConnectionContext a_context, ATConnectionDialogUiOptions a_connectionDialogUiOptions)
		{
			// The dialog gets a copy without the password; ShowDummyPassword only tells it that a
			// password exists.
			var init = new ATConnectionDialogInit
			{
				LoginData = a_context.CurrentLoginData.CloneWithoutPassword(),
				ServerAddress = a_context.CurrentServerData,
				ServerDiscoveryUiSupport = a_context.ServerDiscovery,
				UiOptions = a_connectionDialogUiOptions,
				ErrorMessage = a_context.DialogMessage,
				SaveUserPassword = a_context.CurrentLoginData.SavePassword,
				ShowDummyPassword = (a_context.CurrentLoginData.Password.Length > 0),
				UseServerUrIsOnly = ATServerDiscoveryServiceBySetup.UseServerUrIsOnly()
			};

			var result = a_context.ConnectionDialogHandler.Show(init);
			// Cleared after each dialog, so a message is shown only once.
			a_context.DialogMessage = string.Empty;

			if (result.Button == ATConnectionDialogResultButton.Connect)
			{
				// On Connect, the old password is copied before the old login data is disposed.
				// The copy is then either dropped, when the user changed the password, or put into
				// the new login data.
				var persistentPassword = a_context.CurrentLoginData.Password.Copy(); //Kopie existierendes Passwort
				a_context.CurrentLoginData.Dispose();

				a_context.CurrentLoginData = result.LoginData;
				a_context.CurrentServerData = result.ServerAddress;

				if (result.UserHasPasswordChanged)
				{
					a_context.CurrentLoginData = result.LoginData;
					persistentPassword.Dispose(); //Don't use the old password
				}
				else
				{
					a_context.CurrentLoginData = result.LoginData;
					a_context.CurrentLoginData.Password = persistentPassword;
				}
			}
			init.Dispose();
			return result.Button;
		}

		private ATClientLoginData CreateIntegratedWindowsClientLoginData(ATUcSsoConnectionContext a_context)
		{
			// The mode is always WindowsIntegrated, and the username is taken over only when it is
			// non-empty.
			var clientLoginData = new ATClientLoginData(ATClientLoginMode.WindowsIntegrated);
			//nur übergeben wenn passend
			if (a_context.CurrentLoginData != null && !string.IsNullOrEmpty(a_context.CurrentLoginData.UcUsername))
			{
				clientLoginData.UcUsername = a_context.CurrentLoginData.UcUsername;
			}
			return clientLoginData;
		}

		private bool ExistsPassword()
		{
			return ATCredentialStoreWrapper.ExistsPassword(ATUcSingleSignOnHelper.CredentialStoreKey);
		}

		/// <summary>
		/// Stellt für den Restart von der IndConnecting-Klasse fest ob die letzte Verbindung nochmals zum Eintrag gemacht wird, oder neue Werte geholt werden
		/// => UseServerUrIsOnly == true ==> ATUcSsoConnectingState.DoAutoStartGetServers (Restart)
		/// => UseServerUrIsOnly == false ==> ATUcSsoConnectingState.DoAutoCheckLastConnection * vorher DoAutoStartGetServers * (Download Server + ggf. neue Server)
		/// </summary>
		private ATUcSsoConnectingState GetRestartStateForUseServerUrisOnly()
		{
			// Returns DoAutoStartGetServers whatever UseServerUrIsOnly is.
			return ATUcSsoConnectingState.DoAutoStartGetServers;
		}
	}
}
