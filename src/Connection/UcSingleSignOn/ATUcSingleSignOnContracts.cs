using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace CALBEREL.Atlas.Connection.UcSingleSignOn
{
    /// <summary>
    /// What the sign-on peer knows of the user's session.
    /// </summary>
    [Flags]
    public enum ATUcSsoSessionStateFlags
    {
        None = 0,
        WasUserConnectedBefore = 1,
        WasUserConnectedBeforeInThisSession = 2
    }

    /// <summary>
    /// The sign-on peer's service: one lock for connecting, the mode shared by all apps of the
    /// user, the session flags and the broadcast of client methods.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IATUcSingleSignOnCallbackContract))]
    public interface IATUcSingleSignOnContract
    {
        [OperationContract]
        void Initialize();

        [OperationContract]
        void Deinitialize();

        [OperationContract]
        bool IsConnectionAlive();

        /// <summary>
        /// Waits up to a_wait for the lock; a positive id when it is granted, else 0.
        /// </summary>
        [OperationContract]
        int Lock(TimeSpan a_wait);

        [OperationContract]
        void Unlock(int a_lockId);

        [OperationContract]
        ATUcSsoSessionStateFlags GetSessionFlags(int a_lockId);

        [OperationContract]
        ATAllowedConnectionMode GetConnectionAllowed();

        [OperationContract]
        void SetConnectionAllowed(int a_lockId, ATAllowedConnectionMode a_mode);

        [OperationContract]
        void SetConnectionState(ATConnectionState a_state, string a_connectedUsername, string a_clientName, string a_errorDescription);

        [OperationContract]
        long GetTimeOfLastConnectionTryInSeconds(int a_lockId);

        [OperationContract]
        void SetConnectionTryTime(int a_lockId);

        [OperationContract]
        void SwitchToOnlineOrOfflineMode(bool a_isOnline);

        [OperationContract]
        List<ATUcSingleSignOnMethodResult> ExecuteMethodOnAllClients(ATUcSingleSignOnMethodParam a_param);

        [OperationContract]
        void ShowConnectionSettings();
    }

    public interface IATUcSingleSignOnCallbackContract
    {
        [OperationContract(IsOneWay = true)]
        void IsConnectionAllowedByUserChanged(ATAllowedConnectionMode a_connectionAllowedStateNew);

        [OperationContract]
        ATUcSingleSignOnMethodResult ExecuteMethod(ATUcSingleSignOnMethodParam a_param);
    }

    /// <summary>
    /// The sign-on peer as the connector uses it.
    /// </summary>
    internal interface IATUcSingleSignOnConnectionWrapper
    {
        event EventHandler<ATIsConnectionAllowedByUserChangedEventArgs> ConnectionAllowedByUserChanged;

        int Lock();
        void Unlock(int a_lockId);
        ATUcSsoSessionStateFlags GetSessionFlags(int a_lockId);
        ATAllowedConnectionMode GetConnectionAllowed();
        void SetConnectionAllowed(int a_lockId, ATAllowedConnectionMode a_allowConnection);
        void SetConnectionState(ATConnectionState a_connectionState, string a_connectedUsername, string a_errorDescription);
        long GetTimeOfLastConnectionTryInSeconds(int a_lockId);
        void SetConnectionTryTime(int a_lockId);
        void SwitchToOnlineOrOfflineMode(bool a_isOnline);
    }

    /// <summary>
    /// Methods that all apps of the user run on request of one of them, through the sign-on peer.
    /// </summary>
    public interface IATUcSingleSignOnService
    {
        List<ATUcSingleSignOnMethodResult> ExecuteMethodOnAllClients(ATUcSingleSignOnMethodParam a_message);
        void RegisterAndReplaceClientMethod(string a_methodId, Func<ATUcSingleSignOnMethodParam, ATUcSingleSignOnMethodResult> a_clientMethod);
        void ClearRegisteredClientMethod(string a_methodId);
        void ShowConnectionSettings();
    }
}

namespace CALBEREL.Atlas.Connection
{
    /// <summary>
    /// Whether the apps of the user may connect. None is the unset value.
    /// </summary>
    public enum ATAllowedConnectionMode
    {
        None = 0,
        Online,
        Offline,
        ConnectionCurrentlyNotAvailable,
        ClientChangedToTemporaryOffline
    }
}
