/*
 * Keeps the client's per-user connection and single sign-on login settings. Most values sit under
 * one registry key and are read fresh on every get, while the online/offline choice and the last
 * connection attempt time live only in memory of the single shared instance. Setters write
 * through, compare with the previous value and raise PropertyChanged on the thread pool. Loading
 * and saving the last login data run under a named session-wide mutex, and the load returns a save
 * timestamp that a later conditional save compares to detect a save made in between.
 */
namespace CALBEREL.Atlas.Connection
{
  using CALBEREL.Atlas.Connection.UcSingleSignOn;
  using CALBEREL.Atlas.Log;
  using CALBEREL.Atlas.Resource;
  using Microsoft.Win32;
  using System;
  using System.ComponentModel;
  using System.Globalization;
  using System.Security;
  using System.Security.Cryptography;
  using System.Threading;
  using System.Threading.Tasks;

  internal class ATClientConnectorUcSsoConfigManager : INotifyPropertyChanged
  {
    /// <summary>
    /// Kept in memory only and starts as true, so every process begins allowed; it is never written
    /// to the registry.
    /// </summary>
    bool m_isConnectionAllowedByUser = true;

    /// <summary>
    /// Key path for every registry value here; the current-user helpers place it under the current
    /// user, and LanguageName also falls back to the local machine.
    /// </summary>
    private const string SubKey = @"Software\CALBEREL\UCSingleSignOn\";

    #region interface / properties

    #region singleton

    /// <summary>
    /// Single shared instance created at type initialization; the private constructor prevents
    /// more, so the in-memory connection state exists once per process.
    /// </summary>
    public static readonly ATClientConnectorUcSsoConfigManager Instance = new ATClientConnectorUcSsoConfigManager();

    private ATClientConnectorUcSsoConfigManager()
    {
    }

    #endregion singleton

    #region public_property

    /// <summary>
    /// Menu override: false makes AllowConnectionModeFromClient report Offline whatever mode is
    /// stored, while null or true leave the stored mode in effect. The setter raises the change
    /// under IsConnectionAllowedByUser, not under its own name.
    /// </summary>
    public bool? IsConnectionAllowedByUserTemp
    {
      get { return m_isConnectionAllowedByUserTemp; }
      set
      {
        m_isConnectionAllowedByUserTemp = value;
        RaisePropertyChanged(nameof(IsConnectionAllowedByUser));
      }
    }
    
    public bool IsConnectionAllowedByUser
    {
      get { return m_isConnectionAllowedByUser; }
      // Also sets the mode to Online or Offline, and that setter always notifies
      // IsConnectionAllowedByUser, so a real change notifies twice and an unchanged value still
      // notifies once.
      set
      {
        var oldValue = IsConnectionAllowedByUser;
        var newValue = value;
        m_isConnectionAllowedByUser = value;

        if (newValue == true)
        {
          AllowConnectionModeFromClient = ATAllowedConnectionMode.Online;
        }
        else
        {
          AllowConnectionModeFromClient = ATAllowedConnectionMode.Offline;
        }

        if (oldValue != value)
          RaisePropertyChanged(nameof(IsConnectionAllowedByUser));
      }
    }

    public ATAllowedConnectionMode AllowConnectionModeFromClient
    {
      get
      {
        // One-time derivation: while the field still holds None, the mode is taken from
        // IsConnectionAllowedByUser (true gives Online, false Offline) and stored, so later reads
        // skip this step.
        if (m_allowConnectionModeFromClient == ATAllowedConnectionMode.None)
        {
          //migration für entferne mehrstufigkeitsverbindungslogik
          var oldValue = IsConnectionAllowedByUser;
          m_allowConnectionModeFromClient = oldValue ? ATAllowedConnectionMode.Online : ATAllowedConnectionMode.Offline;
        }

        if(IsConnectionAllowedByUserTemp.HasValue && IsConnectionAllowedByUserTemp.Value == false)
          return ATAllowedConnectionMode.Offline; //user aus menu geht immer auf offline.

        return m_allowConnectionModeFromClient;
      }
      set
      {
        // Stores the value as given, including None, which the getter then derives again on the
        // next read.
        m_allowConnectionModeFromClient = value;
        RaisePropertyChanged(nameof(IsConnectionAllowedByUser));
      }
    }

    public bool WasConnectedBeforeOnThisMachine
    {
      get { return ATRegistryHelper.ReadCurrentUser<bool>(SubKey, "WasConnectedBeforeOnThisMachine", false, ATClientConnectionDefines.RegistryView); }
      set
      {
        // The old value is read before the write so that only a real change notifies; the write
        // happens either way.
        var oldValue = WasConnectedBeforeOnThisMachine;
        ATRegistryHelper.WriteCurrentUser(SubKey, "WasConnectedBeforeOnThisMachine", value, ATClientConnectionDefines.RegistryView);
        if (oldValue != value)
        {
          RaisePropertyChanged(nameof(WasConnectedBeforeOnThisMachine));
        }
      }
    }

    public bool ShouldSavePassword
    {
      get { return ATRegistryHelper.ReadCurrentUser<bool>(SubKey, "ShouldSavePassword", false, ATClientConnectionDefines.RegistryView); }
      set
      {
        var oldValue = ShouldSavePassword;
        ATRegistryHelper.WriteCurrentUser(SubKey, "ShouldSavePassword", value, ATClientConnectionDefines.RegistryView);
        if (oldValue != value)
        {
          RaisePropertyChanged(nameof(ShouldSavePassword));
        }
      }
    }

    private bool AutoServerDiscovery
    {
      // Defaults to true when the value is absent, unlike the two flags above.
      get { return ATRegistryHelper.ReadCurrentUser<bool>(SubKey, "AutoServerDiscovery", true, ATClientConnectionDefines.RegistryView); }
      set
      {
        var oldValue = AutoServerDiscovery;
        ATRegistryHelper.WriteCurrentUser(SubKey, "AutoServerDiscovery", value, ATClientConnectionDefines.RegistryView);
        if (oldValue != value)
        {
          RaisePropertyChanged(nameof(AutoServerDiscovery));
        }
      }
    }

    private bool AutoAuthentication
    {
      get { return ATRegistryHelper.ReadCurrentUser<bool>(SubKey, "AutoAuthentication", true, ATClientConnectionDefines.RegistryView); }
      set
      {
        var oldValue = AutoAuthentication;
        ATRegistryHelper.WriteCurrentUser(SubKey, "AutoAuthentication", value, ATClientConnectionDefines.RegistryView);
        if (oldValue != value)
        {
          RaisePropertyChanged(nameof(AutoAuthentication));
        }
      }
    }

    private string LastUcUsername
    {
      get
      {
        return ATRegistryHelper.ReadCurrentUser<string>(SubKey, "UcUsername", "", ATClientConnectionDefines.RegistryView);
      }
      set
      {
        // Listeners are notified under the registry value name "UcUsername", not the property
        // name; a null old value always notifies.
        AtlasCltLog.Connection.TRACE("LastUcUsername Changed: " + value);
        var oldValue = LastUcUsername;
        ATRegistryHelper.WriteCurrentUser(SubKey, "UcUsername", value, ATClientConnectionDefines.RegistryView);

        if (oldValue != null && oldValue.Equals(value))
          return;

        RaisePropertyChanged("UcUsername");
      }
    }

    private string LastWindowsUsername
    {
      get
      {
        return ATRegistryHelper.ReadCurrentUser<string>(SubKey, "WindowsUsername", "", ATClientConnectionDefines.RegistryView);
      }
      set
      {
        AtlasCltLog.Connection.TRACE("LastWindowsUsername Changed: " + value);
        var oldValue = LastWindowsUsername;
        ATRegistryHelper.WriteCurrentUser(SubKey, "WindowsUsername", value, ATClientConnectionDefines.RegistryView);

        if (oldValue != null && oldValue.Equals(value))
          return;

        RaisePropertyChanged("WindowsUsername");
      }
    }

    private string LastWindowsDomain
    {
      get
      {
        return ATRegistryHelper.ReadCurrentUser<string>(SubKey, "WindowsDomain", "", ATClientConnectionDefines.RegistryView);
      }
      set
      {
        AtlasCltLog.Connection.TRACE("LastWindowsDomain Changed: " + value);
        var oldValue = LastWindowsDomain;
        ATRegistryHelper.WriteCurrentUser(SubKey, "WindowsDomain", value, ATClientConnectionDefines.RegistryView);
        if (oldValue != null && oldValue.Equals(value))
          return;

        RaisePropertyChanged("WindowsDomain");
      }
    }

    private ATClientLoginMode LastLoginType
    {
      get
      {
        // Defaults to WindowsIntegrated when nothing is stored.
        var type = ATRegistryHelper.ReadCurrentUser<ATClientLoginMode>(SubKey, "LastLoginType", ATClientLoginMode.WindowsIntegrated, ATClientConnectionDefines.RegistryView);
        return type;
      }
      set
      {
        var oldValue = LastLoginType;
        ATRegistryHelper.WriteCurrentUser(SubKey, "LastLoginType", value, ATClientConnectionDefines.RegistryView);
        if (oldValue == value)
          return;

        // Unlike the string properties, the trace is written only when the value really changed.
        AtlasCltLog.Connection.TRACE("LastLoginType Changed: " + value.ToString());
        RaisePropertyChanged(nameof(LastLoginType));
      }
    }

    public string LanguageName
    {
      get
      {
        var currentUICultureName = CultureInfo.CurrentUICulture.Name;

        // The current-user value wins over the local-machine value; when neither exists, the
        // current UI culture name comes back.
        var lang = ATRegistryHelper.ReadFirstCurrentUserThenLocalMachine(SubKey, "Language", currentUICultureName, ATClientConnectionDefines.RegistryView);
        // A stored blank value also falls back, e.g. a stored " " on a German UI yields "de-DE".
        if (string.IsNullOrWhiteSpace(lang))
          lang = currentUICultureName;
				return lang;
		  }
      set
      {
        AtlasCltLog.Connection.TRACE("Language Changed: " + value);
        var oldValue = LanguageName;
        // Writes only the current-user value, so it overrides a local-machine setting without
        // altering it; the notification name is "Language".
        ATRegistryHelper.WriteCurrentUser(SubKey, "Language", value, ATClientConnectionDefines.RegistryView);
        if (oldValue != null && oldValue.Equals(value))
          return;

        RaisePropertyChanged("Language");
      }
    }

    private string ServerUri
    {
      get
      {
        return ATRegistryHelper.ReadCurrentUser<string>(SubKey, "ServerUri", "", ATClientConnectionDefines.RegistryView);
      }
      set
      {
        AtlasCltLog.Connection.TRACE("Save ServerUri: {0}", value);
        var oldValue = ServerUri;
        ATRegistryHelper.WriteCurrentUser(SubKey, "ServerUri", value, ATClientConnectionDefines.RegistryView);
        // Besides equal values, two nulls also count as unchanged, so no "ServerUri" notification
        // is raised for them.
        if ((oldValue != null && oldValue.Equals(value)) || (oldValue == null && value == null))
          return;

        RaisePropertyChanged("ServerUri");
      }
    }

    internal string SaveTimestamp
    {
      get
      {
        return ATRegistryHelper.ReadCurrentUser<string>(SubKey, "SaveTimestamp", "", ATClientConnectionDefines.RegistryView);
      }

      // Only SaveLastLoginData sets it; every set writes and notifies without comparing with the
      // old value.
      private set
      {
        AtlasCltLog.Connection.TRACE("SaveTimestamp Changed: " + value);
        ATRegistryHelper.WriteCurrentUser(SubKey, "SaveTimestamp", value, ATClientConnectionDefines.RegistryView);
        RaisePropertyChanged(nameof(SaveTimestamp));
      }
    }

    #endregion public_property

    #endregion interface / properties

    #region interface / methods

    /// <summary>
    /// Copies the handler to a local so an unsubscribe between the null check and the call cannot
    /// null it. Each notification runs as its own thread-pool task, so subscribers run off the
    /// caller's thread and in no guaranteed order. The catch covers only reading the handler and
    /// scheduling; exceptions from subscribers stay in the task that Task.Run returns.
    /// </summary>
    void RaisePropertyChanged(string a_propertyName)
    {
      try
      {
        PropertyChangedEventHandler handler = PropertyChanged;
        if (handler != null)
        {
          Task.Run(() => handler(this, new PropertyChangedEventArgs(a_propertyName)));
        }
      }
      catch (Exception error)
      {
        AtlasCltLog.Connection.ERROR(error);
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Resets each setting through its setter, so changed values notify, then deletes every value
    /// named in RegistryUcSsoConfig.AllConnectionValues. A deleted value reads back as its getter
    /// default, e.g. AutoServerDiscovery reads true again if its name is in that list. Nothing here
    /// calls the credential store.
    /// </summary>
    public void ClearAllSettings()
    {
      ShouldSavePassword = false;
      WasConnectedBeforeOnThisMachine = false;
      ServerUri = string.Empty;
      LastUcUsername = string.Empty;
      LastWindowsUsername = string.Empty;
      LastWindowsDomain = string.Empty;
      LastLoginType = ATClientLoginMode.WindowsIntegrated;
      AutoAuthentication = false;
      AutoServerDiscovery = false;

      foreach (var value in ATClientConnectionDefines.RegistryUcSsoConfig.AllConnectionValues)
      {
        ATRegistryHelper.RemoveCurrentUserValue(SubKey, value, ATClientConnectionDefines.RegistryView);
      }
    }

    /// <summary>
    /// Sets the mode, then IsConnectionAllowedByUser, which sets it again and notifies, plus one
    /// explicit notification. IsConnectionAllowedByUserTemp is left as it is, so while it is false
    /// the effective mode stays Offline even after allowing.
    /// </summary>
    internal void SetAllowConnectionByMenu(bool a_isAllowed)
    {
      if (a_isAllowed == true)
      {
        AllowConnectionModeFromClient = ATAllowedConnectionMode.Online;
      }
      else
      {
        AllowConnectionModeFromClient = ATAllowedConnectionMode.Offline;
      }

      IsConnectionAllowedByUser = a_isAllowed;
      RaisePropertyChanged("IsConnectionAllowedByUser");
    }

    /// <summary>
    /// Pushes a refresh of the connection state to listeners without changing any value.
    /// </summary>
    internal void RaiseAllowConnectionChanged()
    {
      RaisePropertyChanged("IsConnectionAllowedByUser");
    }
    #endregion interface / methods

    #region credential store

    internal static bool ExistsPassword()
    {
      return ATCredentialStoreWrapper.ExistsPassword(ATUcSingleSignOnHelper.CredentialStoreKey);
    }

    #endregion

    #region load/save password

    /// <summary>
    /// Reads the server and login settings, and the password when a_loadPassword is true, in one
    /// mutex hold, and returns the SaveTimestamp read in that same hold for
    /// SaveLastLoginDataIfTimestampNotChanged. The out parameters are set through locals after the
    /// call because a lambda cannot capture out parameters.
    /// </summary>
    internal string LoadLastLoginData(out ATClientLoginData a_clientLoginData, out ATServerAddressData a_servername, bool a_loadPassword = true)
    {
      ATClientLoginData clientLoginData = null;
      ATServerAddressData servername = null;
      var returnValue = DoInMutex(() =>
      {
        // Assigning ServerAddressWithAccessType splits the stored string into address and access
        // type.
        servername = new ATServerAddressData()
        {
          ServerAddressWithAccessType = ServerUri,
          AutoServerDiscovery = AutoServerDiscovery,
        };
        clientLoginData = new ATClientLoginData(LastLoginType, LastUcUsername)
        {
          WindowsDomain = LastWindowsDomain,
          WindowsUsername = LastWindowsUsername,
          SavePassword = ShouldSavePassword,
          AutoAuthentication = AutoAuthentication,
        };

        if (a_loadPassword)
        {
          ATCredentialStoreWrapper.LoadPassword(ATUcSingleSignOnHelper.CredentialStoreKey, clientLoginData);
        }

        return SaveTimestamp;
      });

      a_servername = servername;
      a_clientLoginData = clientLoginData;
      return returnValue;
    }

    /// <summary>
    /// Single reads also take the mutex, so they cannot interleave with a save from another thread
    /// or from another process in this session.
    /// </summary>
    internal string LoadLastServer()
    {
      return DoInMutex(() =>
      {
        return ServerUri;
      });
    }

    internal string LoadLastUsername()
    {
      return DoInMutex(() =>
      {
        var username = LastUcUsername;
        return username;
      });
    }

    /// <summary>
    /// Optimistic save: if the stored timestamp no longer equals the one the caller got from
    /// LoadLastLoginData, it returns false and writes nothing. The nested DoInMutex in
    /// SaveLastLoginData does not block, because the thread that owns a Windows mutex can acquire
    /// it again, and each acquisition is released by its own finally.
    /// </summary>
    internal bool SaveLastLoginDataIfTimestampNotChanged(
      ATClientLoginData a_loginData,
      ATServerAddressData a_servername,
      bool a_passwordHasChanged,
      string a_timestamp)
    {
      return DoInMutex(() =>
      {
        if (a_timestamp != SaveTimestamp)
          return false;

        SaveLastLoginData(a_loginData, a_servername, a_passwordHasChanged);
        return true;
      });
    }

    /// <summary>
    /// Writes only the fields that differ from the stored values and, if any did, sets a new
    /// SaveTimestamp. The password is stored only when a_passwordHasChanged is true, and a password
    /// change alone does not move the timestamp. Any exception is logged as a warning and
    /// swallowed, and values already written stay in place.
    /// </summary>
    internal void SaveLastLoginData(ATClientLoginData a_loginData, ATServerAddressData a_servername, bool a_passwordHasChanged)
    {
      DoInMutex(() =>
      {
        AtlasCltLog.Connection.TRACE("SaveLastLoginData");

        try
        {
          var valueChanged = false;
          // Null login data is treated as WindowsIntegrated with an empty UC user name.
          if (a_loginData == null)
          {
            a_loginData = new ATClientLoginData(ATClientLoginMode.WindowsIntegrated, string.Empty);
          }

          if (LastLoginType != a_loginData.LoginMode)
          {
            valueChanged = true;
            LastLoginType = a_loginData.LoginMode;
          }
          // This check ignores case, yet the name is written regardless, so "User1" replacing
          // "user1" is stored without counting as a change.
          if (string.Compare(LastUcUsername, a_loginData.UcUsername, StringComparison.InvariantCultureIgnoreCase) != 0)
          {
            valueChanged = true;
          }

          LastUcUsername = a_loginData.UcUsername;
          // String != here is ordinal and case-sensitive, so case-only differences do count as
          // changes.
          if(LastWindowsDomain != a_loginData.WindowsDomain)
          {
            valueChanged = true;
            LastWindowsDomain = a_loginData.WindowsDomain;
          }
          if (LastWindowsUsername != a_loginData.WindowsUsername)
          {
            valueChanged = true;
            LastWindowsUsername = a_loginData.WindowsUsername;
          }
          if (ShouldSavePassword != a_loginData.SavePassword)
          {
            valueChanged = true;
            ShouldSavePassword = a_loginData.SavePassword;
          }

          if (AutoAuthentication != a_loginData.AutoAuthentication)
          {
            valueChanged = true;
            AutoAuthentication = a_loginData.AutoAuthentication;
          }

          // A null a_servername throws here; the catch logs it, the login fields above stay
          // written and no timestamp is set.
          if (AutoServerDiscovery != a_servername.AutoServerDiscovery)
          {
            valueChanged = true;
            AutoServerDiscovery = a_servername.AutoServerDiscovery;
          }

          if (ServerUri != a_servername.ServerAddressWithAccessType)
          {
            valueChanged = true;
            ServerUri = a_servername.ServerAddressWithAccessType;
          }

          if (a_passwordHasChanged)
          {
            ATCredentialStoreWrapper.StorePassword(ATUcSingleSignOnHelper.CredentialStoreKey, a_loginData, a_loginData.SavePassword);
          }

          if (valueChanged)
          {
            // UTC ticks as decimal text, which the conditional save compares as a string.
            SaveTimestamp = DateTime.UtcNow.Ticks.ToString();
          }
        }
        catch (Exception error)
        {
          AtlasCltLog.Connection.WARNING(error);
        }

      });
    }

    /// <summary>
    /// Adapter that runs an action through the generic version with a dummy result, so both share
    /// the timeout and release logic.
    /// </summary>
    private void DoInMutex(Action a_action)
    {
      DoInMutex<bool?>(() => 
      {
        a_action();
        return null;
      });
    }

    /// <summary>
    /// The Local\ prefix scopes this named mutex to the processes of one Windows session.
    /// </summary>
    private const string MutexSingleSignOnStarter = @"Local\C4BATClientConnectorUcSsoConfigManager";

    /// <summary>
    /// Opens a new handle to the named mutex on each call without owning it initially, and waits up
    /// to two minutes. On success it returns a_func's result; the finally releases only an acquired
    /// mutex, also when a_func throws, and always disposes the handle. A timeout skips the return
    /// and ends in the exception below.
    /// </summary>
    private T DoInMutex<T>(Func<T> a_func)
    {
      var mutex = new Mutex(false, MutexSingleSignOnStarter);

      bool gotLockOnMutex = false;

      try
      {
        AtlasCltLog.Connection.TRACE("ATClientConnectorUcSsoConfigManager. Try to get mutex.");
        gotLockOnMutex = mutex.WaitOne(TimeSpan.FromMinutes(2));
        if (gotLockOnMutex)
        {
          return a_func();
        }
      }
      finally
      {
        if (gotLockOnMutex)
        {
          // A failed release is only traced, so it cannot replace a_func's result or exception.
          try
          {
            mutex.ReleaseMutex();
            AtlasCltLog.Connection.TRACE("ATClientConnectorUcSsoConfigManager. Mutex released.");
          }
          catch (Exception error) //when in TestProcess
          {
            AtlasCltLog.Connection.TRACE(error);
          }
        }

        mutex.Dispose();
      }

      throw new ATConnectionException("Could not get Mutex:" + nameof(ATClientConnectorUcSsoConfigManager));
    }

    #endregion

    #region Timestamp last try

    internal void SetConnectionTryTime()
    {
      m_lastReconnectTryTime = DateTime.UtcNow;
    }

    DateTime m_lastReconnectTryTime;

    /// <summary>
    /// Whole seconds since the last SetConnectionTryTime, truncated, e.g. 2.9 s gives 2. Before any
    /// call the field holds DateTime.MinValue, so the result is very large.
    /// </summary>
    internal long GetTimeOfLastConnectionTryInSeconds()
    {
      var timeLastTry = DateTime.UtcNow - m_lastReconnectTryTime;
      return (long)timeLastTry.TotalSeconds;
    }

    #endregion

    #region fields

    /// <summary>
    /// Null means no menu override is active.
    /// </summary>
    bool? m_isConnectionAllowedByUserTemp;

    ATAllowedConnectionMode m_allowConnectionModeFromClient;


    #endregion
  }
}
