/*
 * Shared data types of the client connection. They cover the connection states with their display
 * text, flag and version enums, login data that owns a SecureString password, the user and client
 * descriptions exchanged by data contract, open and state-change results, and the connection
 * exception types. ATClientLoginData keeps its password non-null and gives each clone its own
 * SecureString, so disposing one instance never clears another's password.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Security;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.User;

namespace CALBEREL.Atlas.Connection
{
    /// <summary>
    /// State of a connection. NotConnected is the same state as Disconnected: a connector starts
    /// in it and returns to it, and reconnects only from it.
    /// </summary>
    public enum ATConnectionState
    {
        Disconnected = 0,
        /// <summary>
        /// Same value 0 as Disconnected, so comparisons and switches cannot tell the two names
        /// apart.
        /// </summary>
        NotConnected = Disconnected,
        ConnectionPending,
        Connected,
        Disconnecting,
        ConnectionLost
    }

    public static class ATConnectionStateExtensions
    {
        /// <summary>
        /// Text for the state; a connected state names the user and the server.
        /// </summary>
        public static string ToStringWithUsername(this ATConnectionState a_state, string a_fullname, string a_host)
        {
            // The default branch covers Disconnected/NotConnected and any undefined value.
            switch (a_state)
            {
                case ATConnectionState.Connected:
                    return $"Connected as {a_fullname} to {a_host}";
                case ATConnectionState.ConnectionPending:
                    return "Connecting";
                case ATConnectionState.Disconnecting:
                    return "Disconnecting";
                case ATConnectionState.ConnectionLost:
                    return "Connection lost";
                default:
                    return "Not connected";
            }
        }
    }

    /// <summary>
    /// Each value is its own bit, so they combine: UseAutoDiscoveredServer | IsAutoReconnectLater
    /// is 3.
    /// </summary>
    [Flags]
    public enum ATClientConnectorInfoFlags
    {
        None = 0,
        UseAutoDiscoveredServer = 1,
        IsAutoReconnectLater = 2,
        IsReconnectCanceledByUser = 4
    }

    [Flags]
    public enum ATServerInfoStateFlags
    {
        None = 0,
        IsActive = 1,
        IsDiscoveryAllowed = 2
    }

    /// <summary>
    /// Client versions a server serves, from the oldest to the newest.
    /// </summary>
    public enum ATClientVersionInfo
    {
        /// <summary>
        /// The numeric values rise with the version, and Unknown is 0.
        /// </summary>
        Unknown = 0,
        V5_0_SP3,
        Version_7,
        Version_94
    }

    public enum ATClientLoginMode
    {
        WindowsIntegrated,
        WindowsWithUserCredentials,
        Atlas
    }

    /// <summary>
    /// Error states that connection exceptions carry in their HResult.
    /// </summary>
    public enum ATClientExceptionState
    {
        None = 0,
        /// <summary>
        /// Used as an HResult through the ATConnectionException constructor that takes an error
        /// state.
        /// </summary>
        ConnectionAlreadyConnected = 1
    }

    public enum ATServerLiveState
    {
        NotSpecified,
        Green,
        Red
    }

    /// <summary>
    /// Live state of a server: Red asks clients to wait WaitTimeInSeconds before connecting.
    /// </summary>
    [DataContract]
    public class ATServerLiveInfo
    {
        [DataMember]
        public ATServerLiveState LiveState { get; set; }

        [DataMember]
        public int WaitTimeInSeconds { get; set; }

        public override string ToString() => $"{LiveState} (wait {WaitTimeInSeconds} s)";
    }

    /// <summary>
    /// What a server's information service tells about the server.
    /// </summary>
    [DataContract]
    public class ATServerInfo
    {
        [DataMember]
        public ATServerInfoStateFlags ServerInfoState { get; set; }

        [DataMember]
        public string ExternalAddress { get; set; }

        public override string ToString() => $"{ServerInfoState}, external address '{ExternalAddress}'";
    }

    public class OpenConnectionResult
    {
        public OpenConnectionResult(ATConnectionState a_state, Exception a_exception, bool autoReconnectLater, bool a_userCanceled = false)
        {
            State = a_state;
            InternalException = a_exception;
            AutoReconnectLater = autoReconnectLater;
            UserCanceled = a_userCanceled;
        }

        public ATConnectionState State { get; set; }

        public Exception InternalException { get; set; }

        public bool AutoReconnectLater { get; set; }

        /// <summary>
        /// Set only through the constructor, unlike the settable State, InternalException and
        /// AutoReconnectLater.
        /// </summary>
        public bool UserCanceled { get; }

        public string ErrorMessage => InternalException?.Message;
    }

    public class ATConnectionStateChangedEventArgs : EventArgs
    {
        public ATConnectionStateChangedEventArgs(ATConnectionState a_state, Exception a_exception, bool a_autoReconnectLater, bool a_userCanceled, bool a_isOnlineMode)
        {
            State = a_state;
            InternalException = a_exception;
            AutoReconnectLater = a_autoReconnectLater;
            UserCanceled = a_userCanceled;
            IsOnlineMode = a_isOnlineMode;
        }

        public ATConnectionState State { get; set; }

        public Exception InternalException { get; set; }

        public bool AutoReconnectLater { get; set; }

        public bool UserCanceled { get; }

        public bool IsOnlineMode { get; }

        /// <summary>
        /// True when the connection ended because the channel failed, not because it was closed.
        /// </summary>
        public bool ClosedByFault { get; set; }

        public string ErrorMessage => InternalException?.Message;

        /// <summary>
        /// A shallow copy: the clone shares the same exception object, and ClosedByFault is copied
        /// too.
        /// </summary>
        public ATConnectionStateChangedEventArgs Clone() => (ATConnectionStateChangedEventArgs)MemberwiseClone();

        public override string ToString() => $"{State} AutoReconnectLater={AutoReconnectLater} UserCanceled={UserCanceled} ClosedByFault={ClosedByFault} Error={ErrorMessage}";
    }

    public interface IATReadOnlyClientLoginData
    {
        ATClientLoginMode LoginMode { get; }
        string UcUsername { get; }
        string WindowsDomain { get; }
        string WindowsUsername { get; }
        bool SavePassword { get; }
        bool AutoAuthentication { get; }
    }

    /// <summary>
    /// How and as whom to log in. The password is never null.
    /// </summary>
    public class ATClientLoginData : IATReadOnlyClientLoginData, IDisposable
    {
        /// <summary>
        /// Starts as an empty SecureString, and the setter replaces null with a new one, so
        /// Password never returns null.
        /// </summary>
        private SecureString m_password = new SecureString();

        public ATClientLoginData(ATClientLoginMode a_loginMode, string a_ucUsername = null)
        {
            LoginMode = a_loginMode;
            UcUsername = a_ucUsername;
        }

        public ATClientLoginMode LoginMode { get; set; }

        public string UcUsername { get; set; }

        public string WindowsDomain { get; set; }

        public string WindowsUsername { get; set; }

        public bool SavePassword { get; set; }

        public bool AutoAuthentication { get; set; }

        public SecureString Password
        {
            get => m_password;
            set => m_password = value ?? new SecureString();
        }

        public ATClientLoginData Clone()
        {
            ATClientLoginData clone = CloneWithoutPassword();
            // SecureString.Copy gives the clone its own instance, so disposing either object
            // leaves the other's password intact.
            clone.Password = m_password.Copy();
            return clone;
        }

        public ATClientLoginData CloneWithoutPassword()
        {
            // MemberwiseClone copies the user names, mode and flags. The password field is then
            // replaced, so that the two objects never share one SecureString.
            var clone = (ATClientLoginData)MemberwiseClone();
            clone.m_password = new SecureString();
            return clone;
        }

        public void Dispose()
        {
            // Disposing only disposes the password; the other values stay readable.
            m_password.Dispose();
        }
    }

    /// <summary>
    /// The logged-in user as the server knows it.
    /// </summary>
    [DataContract]
    public class ATClientUserInfo
    {
        /// <summary>
        /// The culture travels as its name. Culture rebuilds it on each read through
        /// GetCultureInfo: it returns null when no culture was given and throws
        /// CultureNotFoundException for an unknown name.
        /// </summary>
        [DataMember]
        private string m_cultureName;

        public ATClientUserInfo(ATGuid a_id, string a_ucUsername, string a_fullname, CultureInfo a_culture, bool a_isLoggedIn)
        {
            Id = a_id;
            UcUsername = a_ucUsername;
            Fullname = a_fullname;
            m_cultureName = a_culture?.Name;
            IsLoggedIn = a_isLoggedIn;
        }

        [DataMember]
        public ATGuid Id { get; private set; }

        [DataMember]
        public string UcUsername { get; private set; }

        [DataMember]
        public string Fullname { get; private set; }

        [DataMember]
        public bool IsLoggedIn { get; private set; }

        public CultureInfo Culture => m_cultureName == null ? null : CultureInfo.GetCultureInfo(m_cultureName);
    }

    /// <summary>
    /// Description and group of a client, as the server shows them.
    /// </summary>
    [DataContract]
    public class ATClientInfo
    {
        [DataMember]
        public string ClientDescription { get; set; }

        [DataMember]
        public string ClientGroup { get; set; }
    }

    [Serializable]
    public class ATConnectionException : ATException
    {
        public ATConnectionException(string a_message, Exception a_innerException = null)
            : base(a_message, a_innerException)
        {
        }

        public ATConnectionException(ATResourceString a_message, Exception a_innerException = null, int? a_errorState = null)
            : base(a_message, a_innerException)
        {
            // Without an error state the HResult set by the base stays; with 1 it holds
            // ConnectionAlreadyConnected.
            HResult = a_errorState ?? HResult;
        }

        public ATConnectionException(ATResourceString a_message, int a_errorState)
            : this(a_message, null, a_errorState)
        {
        }

        /// <summary>
        /// Deserialization constructor required by [Serializable] exception types; the derived
        /// exceptions below follow the same pattern.
        /// </summary>
        protected ATConnectionException(SerializationInfo a_info, StreamingContext a_context)
            : base(a_info, a_context)
        {
        }
    }

    [Serializable]
    public class ATClientConnectorAuthenticationFailedException : ATConnectionException
    {
        public ATClientConnectorAuthenticationFailedException(string a_message, Exception a_innerException = null)
            : base(a_message, a_innerException)
        {
        }

        protected ATClientConnectorAuthenticationFailedException(SerializationInfo a_info, StreamingContext a_context)
            : base(a_info, a_context)
        {
        }
    }

    [Serializable]
    public class ATClientConnectorServerUnavailableException : ATConnectionException
    {
        public ATClientConnectorServerUnavailableException(string a_message, Exception a_innerException = null)
            : base(a_message, a_innerException)
        {
        }

        protected ATClientConnectorServerUnavailableException(SerializationInfo a_info, StreamingContext a_context)
            : base(a_info, a_context)
        {
        }
    }

    /// <summary>
    /// An error that the user caused and can mend.
    /// </summary>
    [Serializable]
    public class ATUserException : ATException
    {
        public ATUserException(string a_message)
            : base(a_message)
        {
        }

        protected ATUserException(SerializationInfo a_info, StreamingContext a_context)
            : base(a_info, a_context)
        {
        }
    }

    /// <summary>
    /// A user error because something else holds the object.
    /// </summary>
    [Serializable]
    public class ATUserExceptionInterlock : ATUserException
    {
        public ATUserExceptionInterlock(string a_message)
            : base(a_message)
        {
        }

        protected ATUserExceptionInterlock(SerializationInfo a_info, StreamingContext a_context)
            : base(a_info, a_context)
        {
        }
    }
}
