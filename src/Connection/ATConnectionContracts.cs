using System;
using System.Runtime.Remoting.Messaging;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace CALBEREL.Atlas.Connection
{
    /// <summary>
    /// Base of the server's duplex service contracts. A contract of an application derives from it
    /// and names its own callback contract, which derives from IATServiceBaseCallbackContract.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IATServiceBaseCallbackContract))]
    public interface IATServiceBaseContract
    {
        /// <summary>
        /// Logs the session in and returns the client version that the server serves within the
        /// range. A wrong user or password is refused with an
        /// ATClientConnectorAuthenticationFailedException, which the server hands on as the
        /// exception detail of its fault.
        /// </summary>
        [OperationContract]
        ATClientVersionInfo Login(ATClientLoginMode a_loginMode, string a_user, string a_password, ATClientVersionInfo a_minVersion, ATClientVersionInfo a_maxVersion);

        [OperationContract]
        ATClientUserInfo GetCurrentUserInfo();

        [OperationContract]
        void SetClientInfo(ATClientInfo a_clientInfo);

        [OperationContract]
        void Deinitialize();
    }

    /// <summary>
    /// Base of the callback contracts: the callbacks every server sends.
    /// </summary>
    public interface IATServiceBaseCallbackContract
    {
        [OperationContract(IsOneWay = true)]
        void ConnectionClosingByServer(string a_disconnectReason, int a_reconnectTryInSeconds);

        [OperationContract(IsOneWay = true)]
        void ServerInfoStateFlagsChanged(ATServerInfoStateFlags a_serverInfoStateFlags);
    }

    /// <summary>
    /// The server's information service, at the address ATConnectionInformationServiceClientCache
    /// derives from the server's address.
    /// </summary>
    [ServiceContract]
    public interface IATConnectionInformationService
    {
        [OperationContract]
        ATServerInfo GetServerData();

        [OperationContract]
        ATServerLiveInfo GetServerLiveInfo();
    }

    /// <summary>
    /// A connection to a server: opens, closes and reports its state.
    /// </summary>
    public interface IATClientConnector : IDisposable
    {
        event EventHandler<ATConnectionStateChangedEventArgs> ConnectionStateChanged;

        ATConnectionState ConnectionState { get; }
        bool? WasConnectedBeforeOnThisMachine { get; }
        string UcUsername { get; }
        IATServiceBaseContract Connection { get; }
        ATServerAddressData ServerInfo { get; }
        ATClientUserInfo LoggedInUserInfo { get; }
        ATClientConnectorInfoFlags ConnectorInfo { get; }
        ATClientVersionInfo ClientVersion { get; }
        bool IsOnlineMode { get; }

        OpenConnectionResult Open();
        void Close(string a_disconnectReason = "", bool a_sendDeinitializeToServer = true);
        void SwitchToOnlineOrOffline(bool a_isOnline);
        void SetClientInfo(ATClientInfo a_clientInfo);
    }

    public interface IATClientConnectorFastOpen
    {
        OpenConnectionResult OpenAndIgnoreWaitTimeBetweenRetries();
    }

    public interface IATClientConnectorGetReconnectWaitTime
    {
        int WaitTimeBeforeReconnectInSeconds { get; }
    }

    /// <summary>
    /// State of the connection, as the connector's container offers it.
    /// </summary>
    public interface IATClientConnectionStateInfo
    {
        event EventHandler<ATConnectionStateChangedEventArgs> ConnectionStateChanged;

        ATConnectionState ConnectionState { get; }
        ATClientUserInfo UserInfo { get; }
        ATServerAddressData ServerInfo { get; }
        string ConnectionStateDescription { get; }
    }

    /// <summary>
    /// Control of the connection, as the connector's container offers it.
    /// </summary>
    public interface IATClientConnectionControl
    {
        ATConnectionState State { get; }
        OpenConnectionResult Open();
        void Close(string a_disconnectReason = "");
    }

    /// <summary>
    /// Looks at the exception of a call on the contract and restarts the connection where needed.
    /// </summary>
    public interface IATClientConnectionErrorHandler
    {
        void CheckException(Exception a_exception, IMethodCallMessage a_methodCall);
    }

    /// <summary>
    /// Gives the object that handles the calls of a contract.
    /// </summary>
    public interface IATDynamicInstanceInvoker
    {
        object GetInstance(Type a_contractType);
        Message HandleUnknownMessage(Message a_requestMessage);
    }
}
