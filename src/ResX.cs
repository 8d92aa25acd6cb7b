/*
 * Holds the library's fixed message texts. The plain strings are built directly, with any argument
 * interpolated into the text. The Obj members wrap a text and its arguments in a new
 * ATResourceString on every access and leave the formatting to that type; a text with a {0}
 * placeholder is passed apart from its argument.
 */
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas
{
    /// <summary>
    /// The library's texts. Each Ids_X is the text, each Ids_XObj the resource string with its
    /// parameters.
    /// </summary>
    public static class ResX
    {
        /// <summary>
        /// Each member is expression-bodied with no backing field, so every access evaluates its
        /// body again.
        /// </summary>
        public static string Ids_ATIPServices_Exception_Argument => "No host name or address given.";
        /// <summary>
        /// The host is inserted as it is between quotes, so a null host leaves empty quotes.
        /// </summary>
        public static string Ids_ATIPServices_Exception_NoIPV4Address(string a_host) => $"No IPv4 address found for '{a_host}'.";
        public static string Ids_ATIPServices_Exception_NoLocalIPV4Addresses(string a_ip) => $"The local IPv4 addresses to compare '{a_ip}' with could not be determined.";
        public static string Ids_ATIPServices_Exception_NoLocalIPV4Address(string a_ip) => $"'{a_ip}' is not a local IPv4 address.";

        public static string Ids_Ex_noPinForObject => "The object is pinned; no buffer can be added while it is.";
        /// <summary>
        /// The error code is passed as the argument for the {0} placeholder, not interpolated.
        /// </summary>
        public static ATResourceString Ids_Ex_SSPIErrorExceptionObj(uint a_errorCode) => new ATResourceString("The security function failed with error code {0}.", a_errorCode);

        public static ATResourceString Ids_ConnectionAlreadyConnectedObj => new ATResourceString("The connection is already established.");
        public static ATResourceString Ids_ConnectionCouldNotStartUcSsoObj => new ATResourceString("The single sign-on process could not be started.");
        public static ATResourceString Ids_ConnectionNoAccessToUcSsoObj => new ATResourceString("The single sign-on process cannot be reached.");
        public static ATResourceString Ids_ConnectionUserChangedToOfflineModeObj => new ATResourceString("The user switched to offline mode.");
        public static ATResourceString Ids_ConnectionUserCanceledConnectionObj => new ATResourceString("The user canceled the connection.");
        /// <summary>
        /// Reads the Value of a fresh Obj, so the plain text and the Obj come from one text.
        /// </summary>
        public static string Ids_ConnectionServerNotAvailable => Ids_ConnectionServerNotAvailableObj.Value;
        public static ATResourceString Ids_ConnectionServerNotAvailableObj => new ATResourceString("The server is not available.");
        public static string Ids_ConnectionLoginFailed => "The login failed. Check user name and password.";
        public static string Ids_Connection_NoAutoLogin => "The automatic login failed. Enter user name and password.";
        public static string Ids_Connection_NoServerWithAutoConnection => "No server was found automatically. Enter the server address.";
        public static ATResourceString Ids_Connection_DataTransfer_InvalidTicketObj => new ATResourceString("The ticket of the connection data transfer is invalid.");
        public static ATResourceString Ids_Connection_InvalidSASLicenseDateObj => new ATResourceString("The date of the software assurance license is invalid.");
        public static ATResourceString Ids_Connection_OnlyLocalClientsAllowedObj => new ATResourceString("Only clients on the server's machine are allowed.");

        /// <summary>
        /// The message goes with the {0} placeholder that follows the colon.
        /// </summary>
        public static ATResourceString Ids_ExceptionGetHardwareIdObj(string a_message) => new ATResourceString("Could not determine the hardware id: {0}", a_message);
    }
}
