/*
 * Stores a client's connection settings as per-user registry values under one base key, keeps the
 * password through a credential-store wrapper, and runs an interactive connect loop. Each setting
 * property reads the registry on every get and writes only when the new value differs, so nothing
 * is cached in memory. The load methods fill dialog or login objects from these values. The save
 * methods compare incoming data with them, write the differences and stamp SaveTimestamp.
 * ConnectAsync joins the two: it loads the saved data into a dialog, saves each result, opens a
 * connector and holds it until DisconnectAsync or Dispose.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas.Connection.Discovery;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.TPL;
using CALBEREL.Atlas.WCF;
using Microsoft.Win32;

namespace CALBEREL.Atlas.Connection.Connector
{
	public sealed class ATClientConnectorConfigManager : IDisposable
	{
		#region Fields

		/// <summary>
		/// This is the registry key that holds every setting, read and written with m_registryView.
		/// </summary>
		private readonly string m_registryBaseKey;
		private readonly string m_credentialStoreKey;
		private readonly RegistryView m_registryView;
		/// <summary>
		/// The three defaults below are returned when the registry has no value, and
		/// ClearAllSettings restores them.
		/// </summary>
		private readonly string m_defaultUcUserName;
		private readonly string m_defaultServerUri;
		private readonly ATClientLoginMode m_defaultLoginMode;
		private readonly IATLog Log;

        private bool m_isConnectionAllowedByUser = true;
        /// <summary>
        /// Null means no override. False forces AllowConnectionModeFromClient to report Offline,
        /// and true has no effect there.
        /// </summary>
        private bool? m_isConnectionAllowedByUserTemp;

        /// <summary>
        /// None means the mode is not decided yet; the getter fills it in from
        /// IsConnectionAllowedByUser on the first read.
        /// </summary>
        private ATAllowedConnectionMode m_allowConnectionModeFromClient = ATAllowedConnectionMode.None;


		/// <summary>
		/// Holds 0 or 1, and ConnectAsync sets it with Interlocked so that only one connect attempt
		/// runs at a time.
		/// </summary>
		private int m_connectionChangePending;
		/// <summary>
		/// Set only by a successful ConnectAsync and cleared by DisconnectAsync.
		/// </summary>
		private ATClientConnector m_connector;
		#endregion


		#region Constructors

		public ATClientConnectorConfigManager(
			string a_registryBaseKey, 
            string a_credentialStoreKey,
			RegistryView a_registryView = RegistryView.Registry32,
			string a_defaultUcUserName = null, 
			string a_defaultServerUri = null, 
			ATClientLoginMode a_defaultLoginMode = ATClientLoginMode.WindowsIntegrated,
			IATLog a_log = null)
		{
			Log = ATLogVerifier.Verify(a_log);

			// A whitespace-only key is rejected too, and it still raises ArgumentNullException.
			if (string.IsNullOrWhiteSpace(a_registryBaseKey)) throw new ArgumentNullException("a_registryBaseKey");
			if (string.IsNullOrWhiteSpace(a_credentialStoreKey)) throw new ArgumentNullException("a_credentialStoreKey");


			m_registryBaseKey = a_registryBaseKey;
			m_credentialStoreKey = a_credentialStoreKey;
			m_registryView = a_registryView;
			// Null defaults become empty strings, so the setter comparisons and ClearAllSettings
			// work with "" rather than null.
			m_defaultUcUserName = a_defaultUcUserName ?? string.Empty;
			m_defaultServerUri = a_defaultServerUri ?? string.Empty;
			m_defaultLoginMode = a_defaultLoginMode;
		}

		internal void SetAllowConnectionByMenu(bool a_isAllowed)
		{
		    if (a_isAllowed)
		    {
		        AllowConnectionModeFromClient = ATAllowedConnectionMode.Online;
		    }
		    else
		    {
		        AllowConnectionModeFromClient = ATAllowedConnectionMode.Offline;
		    }

		    IsConnectionAllowedByUser = a_isAllowed;
		}
		public bool? IsConnectionAllowedByUserTemp
		{
		    get { return m_isConnectionAllowedByUserTemp; }
		    set { m_isConnectionAllowedByUserTemp = value; }
        }

		/// <summary>
		/// The setter keeps the flag and the mode in step, but a later direct set of
		/// AllowConnectionModeFromClient can make them differ.
		/// </summary>
		public bool IsConnectionAllowedByUser
		{
		    get { return m_isConnectionAllowedByUser; }
		    set
		    {
		        var isConnectionAllowedByUser = value;
		        m_isConnectionAllowedByUser = value;

		        AllowConnectionModeFromClient = isConnectionAllowedByUser ? ATAllowedConnectionMode.Online : ATAllowedConnectionMode.Offline;
            }
		}

        public ATAllowedConnectionMode AllowConnectionModeFromClient
		{
		    get
		    {
		        if ( m_allowConnectionModeFromClient == ATAllowedConnectionMode.None)
		        {
		            var value = IsConnectionAllowedByUser;
		            m_allowConnectionModeFromClient = value ? ATAllowedConnectionMode.Online : ATAllowedConnectionMode.Offline;
		        }

		        // This override does not change the stored mode. For example, if the stored mode
		        // is Online and Temp is false, the getter reports Offline; once Temp is null again
		        // it reports Online.
		        if (m_isConnectionAllowedByUserTemp.HasValue && !m_isConnectionAllowedByUserTemp.Value)
		        {
                    // User has locked this client
                    return ATAllowedConnectionMode.Offline;
		        }

		        return m_allowConnectionModeFromClient;
		    }
		    set
		    {
		        m_allowConnectionModeFromClient = value;
		    }
        }



		/// <summary>
		/// An absent value reads as false. The setter reads the value first and writes nothing when
		/// it is unchanged, and the other registry properties follow the same pattern.
		/// </summary>
		public bool WasConnectedBeforeOnThisMachine
		{
			get
			{
				return ATRegistryHelper.ReadCurrentUser(
					m_registryBaseKey,
					"WasConnectedBeforeOnThisMachine",
					false,
					m_registryView);
			}
			set
			{
				if (WasConnectedBeforeOnThisMachine == value)
				{
					return;
				}

				ATRegistryHelper.WriteCurrentUser(
					m_registryBaseKey,
					"WasConnectedBeforeOnThisMachine",
					value,
					m_registryView,
					RegistryValueKind.Unknown);
			}
		}

		public bool ShouldSavePassword
		{
			get
			{
				return ATRegistryHelper.ReadCurrentUser(
					m_registryBaseKey,
					"ShouldSavePassword",
					false,
					m_registryView);
			}
			set
			{
				if (ShouldSavePassword == value)
				{
					return;
				}

				ATRegistryHelper.WriteCurrentUser(
					m_registryBaseKey,
					"ShouldSavePassword",
					value,
					m_registryView,
					RegistryValueKind.Unknown);
			}
		}

		/// <summary>
		/// An absent value reads as true here, as it does for AutoAuthentication, while
		/// ShouldSavePassword reads as false.
		/// </summary>
		public bool AutoServerDiscovery
		{
			get
			{
				return ATRegistryHelper.ReadCurrentUser(
					m_registryBaseKey,
					"AutoServerDiscovery",
					true,
					m_registryView);
			}
			set
			{
				if (AutoServerDiscovery == value)
				{
					return;
				}

				ATRegistryHelper.WriteCurrentUser(
					m_registryBaseKey,
					"AutoServerDiscovery",
					value,
					m_registryView,
					RegistryValueKind.Unknown);
			}
		}

		public bool AutoAuthentication
		{
			get
			{
				return ATRegistryHelper.ReadCurrentUser(
					m_registryBaseKey,
					"AutoAuthentication",
					true,
					m_registryView);
			}
			set
			{
				if (AutoAuthentication == value)
				{
					return;
				}

				ATRegistryHelper.WriteCurrentUser(
					m_registryBaseKey,
					"AutoAuthentication",
					value,
					m_registryView,
					RegistryValueKind.Unknown);
			}
		}


		/// <summary>
		/// This is stored under the name "UcUsername". A null value is stored as an empty string,
		/// and the equality check is case-sensitive, so changing "Bob" to "bob" is written.
		/// </summary>
		public string LastUcUsername
		{
			get
			{				
				return ATRegistryHelper.ReadCurrentUser(
					m_registryBaseKey, 
					"UcUsername", 
					m_defaultUcUserName, 
					m_registryView);
			}
			set
			{
				if (value == null)
				{
					value = string.Empty;
				}

				if (LastUcUsername == value)
				{
					return;
				}

				Log.TRACE("LastUcUsername Changed: " + value);

				ATRegistryHelper.WriteCurrentUser(
					m_registryBaseKey, 
					"UcUsername",
					value,
					m_registryView,
					RegistryValueKind.Unknown);
			}
		}
					
		public string LastWindowsUsername
		{
			get
			{				
				return ATRegistryHelper.ReadCurrentUser(
					m_registryBaseKey, 
					"WindowsUsername", 
					"", 
					m_registryView);
			}
			set
			{
				if (value == null)
				{
					value = string.Empty;
				}

				if (LastWindowsUsername == value)
				{
					return;
				}

				Log.TRACE("LastWindowsUsername Changed: " + value);

				ATRegistryHelper.WriteCurrentUser(
					m_registryBaseKey,
					"WindowsUsername", 
					value, 
					m_registryView,
					RegistryValueKind.Unknown);
			}
		}
		
		public string LastWindowsDomain
		{
			get
			{				
				return ATRegistryHelper.ReadCurrentUser(
					m_registryBaseKey, 
					"WindowsDomain", 
					"", 
					m_registryView);
			}
			set
			{
				if (value == null)
				{
					value = string.Empty;
				}

				if (LastWindowsDomain == value)
				{
					return;
				}

				Log.TRACE("LastWindowsDomain Changed: " + value);

				ATRegistryHelper.WriteCurrentUser(
					m_registryBaseKey, 
					"WindowsDomain", 
					value,
					m_registryView,
					RegistryValueKind.Unknown);
			}
		}

		public ATClientLoginMode LastLoginType
		{
			get
			{
				var ret = ATRegistryHelper.ReadCurrentUser(
					m_registryBaseKey,
					"LastLoginType",
					m_defaultLoginMode, 
					m_registryView);
				return ret;
			}
			set
			{
				if (LastLoginType == value)
				{
					return;
				}

				ATRegistryHelper.WriteCurrentUser(
					m_registryBaseKey,
					"LastLoginType",
					value,
					m_registryView,
					RegistryValueKind.Unknown);

				Log.TRACE("LastLoginType Changed: " + value);
			}
		}
        
		/// <summary>
		/// Falls back to the current UI culture name when the stored value is missing or
		/// whitespace.
		/// </summary>
		public string LanguageName
		{
			get
			{
				string cultureName = System.Globalization.CultureInfo.CurrentUICulture.Name;

                string ret = ATRegistryHelper.ReadFirstCurrentUserThenLocalMachine(
					m_registryBaseKey, 
					"Language", 
					cultureName, 
					m_registryView);

				if (string.IsNullOrWhiteSpace(ret))
				{
					ret = cultureName;
				}

				return ret;
			}
			set
			{
				if (value == null)
				{
					value = string.Empty;
				}

				// The setter compares against the effective value, culture fallback included. With
				// a UI culture of "de-DE" and nothing stored, setting "de-DE" writes nothing.
				// Setting "" writes "", which then reads back as "de-DE".
				if (LanguageName == value)
				{
					return;
				}

				Log.TRACE("Language Changed: " + value);

				ATRegistryHelper.WriteCurrentUser(
					m_registryBaseKey, 
					"Language", 
					value,
					m_registryView,
					RegistryValueKind.Unknown);
			}
		}

		public string ServerUri
		{
			get
			{
				return ATRegistryHelper.ReadCurrentUser(
					m_registryBaseKey, 
					"ServerUri",
					m_defaultServerUri, 
					m_registryView);
			}
			set
			{
				if (value == null)
				{
					value = string.Empty;
				}

				if (ServerUri == value)
				{
					return;
				}

				Log.TRACE("Save ServerUri: {0}", value);

				ATRegistryHelper.WriteCurrentUser(
					m_registryBaseKey,
					"ServerUri",
					value,
					m_registryView,
					RegistryValueKind.Unknown);
			}
		}

		/// <summary>
		/// Only SaveLastLoginData writes this, as a decimal string of UTC ticks. It reads as empty
		/// if nothing has been saved.
		/// </summary>
		public string SaveTimestamp
		{
			get
			{
				return ATRegistryHelper.ReadCurrentUser(
					m_registryBaseKey,
					"SaveTimestamp",
					"",
					m_registryView);
			}
			private set
			{
				if (SaveTimestamp == value)
				{
					return;
				}

				Log.TRACE("SaveTimestamp Changed: " + value);

				ATRegistryHelper.WriteCurrentUser(
					m_registryBaseKey,
					"SaveTimestamp",
					value,
					m_registryView,
					RegistryValueKind.Unknown);
			}
		}

		/// <summary>
		/// Resets the settings through their setters, so only values that differ are written.
		/// AutoAuthentication and AutoServerDiscovery are set to false, even though they read as
		/// true when absent. The stored password is left as it is.
		/// </summary>
		public void ClearAllSettings()
		{
			ShouldSavePassword = false;
			WasConnectedBeforeOnThisMachine = false;
			ServerUri = m_defaultServerUri;
			LastUcUsername = m_defaultUcUserName;
			LastWindowsUsername = string.Empty;
			LastWindowsDomain = string.Empty;
			LastLoginType = m_defaultLoginMode;
			AutoAuthentication = false;
			AutoServerDiscovery = false;

			foreach (var value in ATClientConnectionDefines.RegistryUcSsoConfig.AllConnectionValues)
			{
				ATRegistryHelper.RemoveCurrentUserValue(
					m_registryBaseKey,
					value,
					m_registryView);
			}
		}

		#endregion


		#region Load and Save Connection Data (ATConnectionDialog support)

		/// <summary>
		/// Fills the dialog init object from the registry and creates ServerAddress or LoginData
		/// when they are missing. It returns SaveTimestamp.
		/// </summary>
		public string LoadLastLoginData(ATConnectionDialogInit a_dialogInit, bool a_loadPassword = true)
		{
			if (a_dialogInit == null) throw new ArgumentNullException("a_dialogInit");

			if (a_dialogInit.ServerAddress == null)
			{
				a_dialogInit.ServerAddress = new ATServerAddressData();
			}
			a_dialogInit.ServerAddress.ServerAddressWithAccessType = ServerUri;
			a_dialogInit.ServerAddress.AutoServerDiscovery = AutoServerDiscovery;

			if (a_dialogInit.LoginData == null)
			{
				a_dialogInit.LoginData = new ATClientLoginData(
					LastLoginType,
					LastUcUsername);
			}
			// These fields are overwritten even when the caller passed in its own LoginData.
			a_dialogInit.LoginData.LoginMode = LastLoginType;
			a_dialogInit.LoginData.UcUsername = LastUcUsername;
			a_dialogInit.LoginData.WindowsDomain = LastWindowsDomain;
			a_dialogInit.LoginData.WindowsUsername = LastWindowsUsername;
			a_dialogInit.LoginData.SavePassword = ShouldSavePassword;
			a_dialogInit.LoginData.AutoAuthentication = AutoAuthentication;
			a_dialogInit.SaveUserPassword = ShouldSavePassword;

			// ShowDummyPassword is set only when a password is requested and the wrapper reports
			// that it loaded one.
			if (a_loadPassword && ATCredentialStoreWrapper.LoadPassword(m_credentialStoreKey, a_dialogInit.LoginData))
			{
				a_dialogInit.ShowDummyPassword = true;
			}

			return SaveTimestamp;
		}

		/// <param name="a_loadPassword">
		/// Only load and save the password if it is necessary.</param>
		public bool SaveLastLoginData(ATConnectionDialogResult a_dialogResult, bool a_loadPassword = true)
		{
			if (a_dialogResult == null) throw new ArgumentNullException("a_dialogResult");

			var passwordHasChanged = a_dialogResult.UserHasPasswordChanged;
			var loginData = a_dialogResult.LoginData;

			if (!passwordHasChanged)
			{
				if (a_loadPassword)
				{
					ATCredentialStoreWrapper.LoadPassword(m_credentialStoreKey, loginData);
				}

				// This is true only when the user cleared SavePassword while the registry still
				// holds true. It is then treated as a password change, so StorePassword runs with
				// SavePassword false.
				if (!loginData.SavePassword && loginData.SavePassword != ShouldSavePassword)
				{
					if (!a_loadPassword)
					{
						// The stored password is loaded into the object returned by
						// CloneWithoutPassword, and that object is the one saved.
						loginData = loginData.CloneWithoutPassword();
						ATCredentialStoreWrapper.LoadPassword(m_credentialStoreKey, loginData);
					}
					passwordHasChanged = true;
				}
			}

			return SaveLastLoginData(
				loginData,
				a_dialogResult.ServerAddress,
				passwordHasChanged);
		}





        #endregion


        #region Load and Save Connection Data legacy (ATClientConnectorWindow support)

		/// <summary>
		/// Unlike the dialog overload, this always builds new objects and ignores whether a
		/// password was found.
		/// </summary>
		public string LoadLastLoginData(out ATClientLoginData a_clientLoginData, out ATServerAddressData a_servername, bool a_loadPassword = true)
		{
			a_servername = new ATServerAddressData()
			{
				ServerAddressWithAccessType = ServerUri,
				AutoServerDiscovery = AutoServerDiscovery,
			};

			a_clientLoginData = new ATClientLoginData(
				LastLoginType,
				LastUcUsername)
			{
				WindowsDomain = LastWindowsDomain,
				WindowsUsername = LastWindowsUsername,
				SavePassword = ShouldSavePassword,
				AutoAuthentication = AutoAuthentication,
			};

			if (a_loadPassword)
			{
				ATCredentialStoreWrapper.LoadPassword(m_credentialStoreKey, a_clientLoginData);
			}

			return SaveTimestamp;
		}

		/// <returns>True if any of the data, the password included, have been saved.</returns>
		public bool SaveLastLoginData(
			ATClientLoginData a_loginData, 
			ATServerAddressData a_servername,
			bool a_passwordHasChanged)
		{
			// Every comparison below is made against the current registry value before the setter
			// writes the new one.
			var anythingChanged = false;

			try
			{
				// Null login data is saved as WindowsIntegrated with an empty user name. A null
				// a_servername throws at its first use, and the catch below logs it, returning
				// whatever anythingChanged holds by then.
				if (a_loginData == null)
				{
					a_loginData = new ATClientLoginData(
						ATClientLoginMode.WindowsIntegrated,
						string.Empty);
				}

				if (LastLoginType != a_loginData.LoginMode)
				{
					anythingChanged = true;
					LastLoginType = a_loginData.LoginMode;
				}

				// The flag ignores case, but the assignment always runs and its setter compares
				// with case. So "Bob" becoming "bob" is written to the registry without counting
				// as a change or updating the timestamp.
				if (string.Compare(LastUcUsername, a_loginData.UcUsername, StringComparison.InvariantCultureIgnoreCase)!= 0)
				{
					anythingChanged = true;
				}
				LastUcUsername = a_loginData.UcUsername;

				// A null WindowsDomain against a stored "" counts as a change, yet the setter
				// turns null into "" and writes nothing. The same holds for WindowsUsername.
				if (LastWindowsDomain != a_loginData.WindowsDomain)
				{
					anythingChanged = true;
					LastWindowsDomain = a_loginData.WindowsDomain;
				}
				if (LastWindowsUsername != a_loginData.WindowsUsername)
				{
					anythingChanged = true;
					LastWindowsUsername = a_loginData.WindowsUsername;
				}
				if (ShouldSavePassword != a_loginData.SavePassword)
				{
					anythingChanged = true;
					ShouldSavePassword = a_loginData.SavePassword;
				}
				if (AutoAuthentication != a_loginData.AutoAuthentication)
				{
					anythingChanged = true;
					AutoAuthentication = a_loginData.AutoAuthentication;
				}

				if(AutoServerDiscovery != a_servername.AutoServerDiscovery)
				{
					anythingChanged = true;
					AutoServerDiscovery = a_servername.AutoServerDiscovery;
				}
				if (ServerUri != a_servername.ServerAddressWithAccessType)
				{
					anythingChanged = true;
					ServerUri = a_servername.ServerAddressWithAccessType;
				}

				if (a_passwordHasChanged)
				{
					// SavePassword is passed along so the wrapper is told whether the password
					// should be kept.
					ATCredentialStoreWrapper.StorePassword(
						m_credentialStoreKey, 
						a_loginData, 
						a_loginData.SavePassword);
				}

				if (anythingChanged)
				{
					SaveTimestamp = DateTime.UtcNow.Ticks.ToString();
				}
			}
			catch (Exception e)
			{
				Log.WARNING(e);
			}

			// This is true whenever a password change was flagged, even if storing the password
			// threw.
			return anythingChanged || a_passwordHasChanged;
		}
        #endregion



        #region Convenience Connection Management

		public ATClientConnector Connector
		{
			get { return m_connector; }
		}

		public string ConnectionStateDescription
		{
			// The static helper receives the field as it is, which may be null.
			get { return ATClientConnector.ConnectionStateDescription(m_connector); }
		}

		public bool IsConnected
		{
			get 
			{
				// Reading the field once means the null check and the State read use the same
				// instance even if the field is cleared meanwhile.
				var connector = m_connector;
				return connector != null && connector.State == ATConnectionState.Connected;
			}
		}

		/// <summary>
		/// Only closes the connector. Errors from CloseAsync are swallowed, and the field is
		/// cleared in every case.
		/// </summary>
		public async Task DisconnectAsync()
		{
			try
			{
				var connector = m_connector;

				if (connector != null)
				{
					await connector.CloseAsync().ContinueWithThreadPool();
				}
			}
			catch
			{
				// ignored
			}
			finally
			{
				m_connector = null;
			}
		}

		/// <summary>
		/// Shows the connection dialog until the user leaves it or a connection opens, and then
		/// returns IsConnected.
		/// </summary>
		public async Task<bool> ConnectAsync<TContract>(
			Func<IATConnectionDialogHandler> a_createConnectionDialog,
			bool a_forceConnectionDialog = false,
			ATConnectionDialogUiOptions a_optionsConnectionDialog =
				ATConnectionDialogUiOptions.ShowGetPassword |
				ATConnectionDialogUiOptions.AllowAdvancedMode |
				ATConnectionDialogUiOptions.ShowUsernamePasswordForAutoAuthentification |
				ATConnectionDialogUiOptions.ButtonCancelText)
			where TContract : class, IATServiceBaseContract
		{
			if (a_createConnectionDialog == null)
			{
				throw new ArgumentNullException("a_createConnectionDialog");
			}

			// The flag changes from 0 to 1 only when it is free. A second caller returns the
			// current IsConnected at once and does not wait for the first call to finish.
			if (Interlocked.CompareExchange(ref m_connectionChangePending, 1, 0) == 1)
			{
				// Someone calls this method lazily and furiously
				return IsConnected;
			}

			try
			{
				// With a live connection and no forced dialog, the method returns true without
				// showing anything.
				if (!a_forceConnectionDialog && IsConnected)
				{
					return true;
				}

				using (new ATConnectionInformationServiceClientCache())
				{
					// always request the dialog

					var initData = new ATConnectionDialogInit()
					{
						UiOptions = a_optionsConnectionDialog,
					};
				    

					LoadLastLoginData(initData);

				    // The auto flags are cleared only on the init object; the registry keeps them
				    // until a Connect result is saved.
				    initData.LoginData.AutoAuthentication = false;
				    initData.ServerAddress.AutoServerDiscovery = false;

				    initData.UseServerUrIsOnly = ATServerDiscoveryServiceBySetup.UseServerUrIsOnly();
				    		    initData.AddMissingDataFromWindows();
                  

				    var handler = a_createConnectionDialog();
					while (true)
					{
						var dlgResult = handler.Show(initData);
						if (dlgResult.Button != ATConnectionDialogResultButton.Connect)
						{
							break;
						}

						// The result is true when any setting or the password changed. The method
						// returns early only when nothing changed and a connection still exists,
						// which happens with a forced dialog.
						var passwordDidChange = SaveLastLoginData(dlgResult);
						if (!passwordDidChange && IsConnected)
						{
							return true;
						}

						// Any existing connection is closed before the new connector opens.
						await DisconnectAsync();

						var connector = ATClientConnector.CreateWithCustomLogin<TContract>(
							dlgResult.ServerAddress.ServerAddress,
							dlgResult.LoginData);

                        var result = await connector.OpenAsync();
						if (result.State == ATConnectionState.Connected)
						{
							m_connector = connector;
							break;
						}

						// After a failure the connector is disposed, and the dialog is refilled
						// from the saved settings and shows the error.
						ATCSServices.SafeDispose(connector);
						// Reloading resets the dialog fields to the values just saved before the
						// dialog is shown again.
						LoadLastLoginData(initData);
						initData.ErrorMessage = result.ErrorMessage;
					}
				}
			}
			catch (Exception e)
			{
				Log.WARNING(e);
			}
			finally
			{
				// This finally block also runs after the early returns inside the try block, so
				// the flag is always released.
				m_connectionChangePending = 0;

				Log.TRACE(ConnectionStateDescription);
			}

			// After Cancel this can still be true, when a forced dialog left an earlier connection
			// in place.
			return IsConnected;
		}

		#endregion


		#region IDisposable Support

		/// <summary>
		/// Disposes the held connector through SafeDispose. The field keeps its reference.
		/// </summary>
		public void Dispose()
		{
			ATCSServices.SafeDispose(m_connector);
		}
		#endregion
	}
}
