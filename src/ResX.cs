using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas
{
    /// <summary>
    /// The library's texts. Each Ids_X is the text, each Ids_XObj the resource string with its
    /// parameters.
    /// </summary>
    public static class ResX
    {
        public static string Ids_ATIPServices_Exception_Argument => "No host name or address given.";
        public static string Ids_ATIPServices_Exception_NoIPV4Address(string a_host) => $"No IPv4 address found for '{a_host}'.";
        public static string Ids_ATIPServices_Exception_NoLocalIPV4Addresses(string a_ip) => $"The local IPv4 addresses to compare '{a_ip}' with could not be determined.";
        public static string Ids_ATIPServices_Exception_NoLocalIPV4Address(string a_ip) => $"'{a_ip}' is not a local IPv4 address.";

        public static string Ids_Ex_noPinForObject => "The object is pinned; no buffer can be added while it is.";
        public static ATResourceString Ids_Ex_SSPIErrorExceptionObj(uint a_errorCode) => new ATResourceString("The security function failed with error code {0}.", a_errorCode);

        public static ATResourceString Ids_ExceptionGetHardwareIdObj(string a_message) => new ATResourceString("Could not determine the hardware id: {0}", a_message);
    }
}
