using System;
using System.Net;
using System.Net.Sockets;
using System.Security;

using Unity;
using CALBEREL.Atlas.CredentialStore;
using CALBEREL.Atlas.Helper;

namespace CALBEREL.Atlas.Connection
{
  /// <summary>
  /// Class containing connection parameters for a self implemented authentication process.
  /// e.g Remoting w/o UIF
  /// </summary>
  public abstract class ATClientConnectoParam
  {
    /// <summary>
    /// Type of the contract that defines the entry point in the server.
    /// </summary>
    public Type ContractType { get; protected set; }

    /// <summary>
    /// Gets or sets a value indicating whether automatic reconnection shall be active.
    /// </summary>
    /// <value>
    ///   <c>true</c> if automatic reconnection shall be active; otherwise, <c>false</c>.
    /// </value>
    public bool AutomaticReconnect { get; set; }

    /// <summary>
    /// An optional unity container which shall be used for resolving dependencies
    /// within the client connection
    /// </summary>
    public IUnityContainer Unity { get; set; }

    /// <summary>
    /// Time interval after which the connection attempt is to be viewed as cancel.
    /// If time span is null or infinite.
    /// </summary>
    public TimeSpan? SendTimeout { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ATClientConnectoParam"/> class.
    /// </summary>
    protected ATClientConnectoParam(Type a_contractType)
    {
      ContractType = a_contractType;
      // Automatic reconnect is on unless the caller turns it off.
      AutomaticReconnect = true;
      Unity = null;
    }
  }

  /// <summary>
  /// <para>
  /// Class containing connection parameters for a UMS service based authentication.
  /// The ConnectionDialogHandler allows an integration with the UCUIF for the authentication.
  /// </para>
  /// </summary>
  public class ATClientConnectorWithUcSsoLoginParam : ATClientConnectoParam
  {
    /// <summary>
    /// <para>
    /// The connection dialog handler.
    /// --> When an instance and a type is specified, the handler is used for the login process.
    /// </para>
    /// </summary>
    public IATConnectionDialogHandler ConnectionDialogHandler { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ATClientConnectorWithUcSsoLoginParam"/> class.
    /// </summary>
    public ATClientConnectorWithUcSsoLoginParam(Type a_contractType) :
      base(a_contractType)
    {
    }
  }

  /// <summary>
  /// <para>
  /// Class containing connection parameters for a UMS service based authentication. Remoting w/o UCUIF.
  /// The login info dialog shows up on login failure thats allows a user
  /// an immediate credential/connection change.
  /// </para>
  /// </summary>
  public class ATClientConnectorWithCustomLoginParam : ATClientConnectoParam
  {
    /// <summary>
    /// Gets or sets the server host.
    /// </summary>
    /// <value>
    /// The server host.
    /// </value>
    public string ServerHost { get; set; }

    /// <summary>
    /// Gets or sets the server port.
    /// </summary>
    /// <value>
    /// The server port.
    /// </value>
    public int ServerPort { get; set; }

    /// <summary>
    /// Gets or sets the user.
    /// </summary>
    /// <value>
    /// The user.
    /// </value>
    public string User { get; set; }

    /// <summary>
    /// Gets or sets the password.
    /// </summary>
    /// <value>
    /// The password.
    /// </value>
    public string Password { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the user credentials from the command line start shall overwrite the stored credential files.
    /// </summary>
    public bool CommandLineOverwrite { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the traffic shaping indicator shall be ignored.
    /// </summary>
    public bool IgnoreTrafficShaping { get; set; }

    /// <summary>
    /// Minimum client version the server is supporting.
    /// </summary>
    public ATClientVersionInfo MinVersion { get; set; }

    /// <summary>
    /// Maximum client version the server is supporting.
    /// </summary>
    public ATClientVersionInfo MaxVersion { get; set; }

    /// <summary>
    /// Gets or sets client login data object with enhanced data elements e.g AccessToken, Password.
    /// </summary>
    public ATClientLoginData ClientLoginData
    {
      set
      {
        m_loginData = value;
      }
    }

    public ATClientLoginData CreateLoginData()
    {
      // Login data that was already set or created wins, and User and Password are then not read
      // again.
      if (m_loginData != null)
        return m_loginData;

      ATClientLoginData clientLoginData = new ATClientLoginData(ATClientLoginMode.Atlas, User)
      {
        Password = CredentialStoreHelper.CreateSecureStringFromString(Password),
      };

      //we can only zero this accessible string
      Password = string.Empty;

      m_loginData = clientLoginData;

      return m_loginData;
    }

    /// <summary>
    /// Sets the server uri.
    /// </summary>
    public void SetServerUri(Uri a_uri)
    {
      m_serverUri = a_uri;
    }

    /// <summary>
    /// Returns the server uri.
    /// </summary>
    /// <returns></returns>
    public Uri CreateServerUri()
    {
      // The URI is built once and then cached. Changes to ServerHost or ServerPort after the first
      // call, or after SetServerUri, are ignored.
      if (m_serverUri == null)
      {
        string host = ServerHost;
        if (IPAddress.TryParse(host, out IPAddress address))
        {
          if (address.AddressFamily == AddressFamily.InterNetworkV6)
          {
            if (!host.StartsWith("["))
              host = "[" + host;
            if (!host.EndsWith("]"))
              host += "]";
          }
        }
        m_serverUri = new Uri($"net.tcp://{host}:{ServerPort}");
      }
      return m_serverUri;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ATClientConnectorWithCustomLoginParam"/> class.
    /// </summary>
    public ATClientConnectorWithCustomLoginParam(Type a_contractType) :
      base(a_contractType)
    {
      // Defaults target a local server on the default port with the admin account. Callers set
      // real values before connecting.
      this.ServerHost = "localhost";
      this.ServerPort = ATServerAddressHelper.DefaultPort;
      this.User = "admin";
      this.Password = "admin";
      this.IgnoreTrafficShaping = false;
      this.MinVersion = ATClientVersionInfo.Version_7;
      this.MaxVersion = ATClientVersionInfo.Version_94;

      // By default, credentials given on the command line take precedence over stored ones.
      this.CommandLineOverwrite = true;
    }


    /// <summary>
    /// Create login data in enhanced version
    /// </summary>
    private ATClientLoginData m_loginData;

    /// <summary>
    /// Server URI object built from ServerHost and ServerPort elements
    /// </summary>
    private Uri m_serverUri;
  }
}
