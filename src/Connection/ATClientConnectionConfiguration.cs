using System;
using System.Configuration;
using System.Globalization;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text.RegularExpressions;

namespace CALBEREL.Atlas.Connection
{
    /// <summary>
    /// Times of the connection, from the application's appSettings (in seconds) with defaults.
    /// </summary>
    public static class ATClientConnectionConfiguration
    {
        public const string ReconnectTimeIntervallKey = "ATReconnectTimeIntervallInSeconds";
        public const string KeepAliveTimeIntervallKey = "ATKeepAliveTimeIntervallInSeconds";
        public const string KeepAliveTimerIntervalMinKey = "ATKeepAliveTimerIntervalMinInSeconds";

        public static TimeSpan GetReconnectTimeIntervall() => TimeSpan.FromSeconds(Read(ReconnectTimeIntervallKey, 60));

        public static TimeSpan GetKeepAliveTimeIntervall() => TimeSpan.FromSeconds(Read(KeepAliveTimeIntervallKey, 30));

        /// <summary>
        /// Least time between two connection tries of the apps that share a sign-on.
        /// </summary>
        public static int GetKeepAliveTimerIntervalMinInSec() => (int)Read(KeepAliveTimerIntervalMinKey, 30);

        private static double Read(string a_key, double a_default)
        {
            return double.TryParse(ConfigurationManager.AppSettings[a_key], NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : a_default;
        }
    }

    /// <summary>
    /// Server addresses: a host, "host:port" or a full net.tcp URI.
    /// </summary>
    public static class ATServerAddressHelper
    {
        public const int DefaultPort = 2230;

        /// <summary>
        /// Adds the net.tcp scheme and the default port where they are missing.
        /// </summary>
        public static Uri CreateUri(string a_serverAddress)
        {
            if (!TryToCreateUri(a_serverAddress, out Uri uri))
            {
                throw new ArgumentException($"Invalid server address '{a_serverAddress}'.", nameof(a_serverAddress));
            }
            return uri;
        }

        public static bool TryToCreateUri(string a_serverAddress, out Uri a_uri)
        {
            a_uri = null;
            if (string.IsNullOrWhiteSpace(a_serverAddress))
            {
                return false;
            }
            string address = a_serverAddress.Trim();
            if (!address.Contains("://"))
            {
                address = "net.tcp://" + address;
            }
            if (!Uri.TryCreate(address, UriKind.Absolute, out Uri parsed) || string.IsNullOrEmpty(parsed.Host))
            {
                return false;
            }
            string authority = address.Substring(address.IndexOf("://", StringComparison.Ordinal) + 3).Split('/')[0];
            a_uri = Regex.IsMatch(authority, @":[0-9]+$") ? parsed : new UriBuilder(parsed) { Port = DefaultPort }.Uri;
            return true;
        }
    }

    /// <summary>
    /// Tells a server that does not answer from a network that does not reach it.
    /// </summary>
    public static class ATConnectionDiagnose
    {
        /// <summary>
        /// True when the server's port takes a TCP connection. a_exception tells what is wrong:
        /// the address, the network, or (with the port open) the server itself.
        /// </summary>
        public static bool CheckServerOrNetworkConnectivity(string a_serverAddress, out Exception a_exception)
        {
            if (!ATServerAddressHelper.TryToCreateUri(a_serverAddress, out Uri uri))
            {
                a_exception = new ATConnectionException($"Invalid server address '{a_serverAddress}'.");
                return false;
            }
            try
            {
                using (var client = new TcpClient())
                {
                    if (!client.ConnectAsync(uri.Host, uri.Port).Wait(TimeSpan.FromSeconds(5)))
                    {
                        throw new TimeoutException($"No answer from {uri.Host}:{uri.Port}.");
                    }
                }
            }
            catch (Exception ex)
            {
                a_exception = new ATClientConnectorServerUnavailableException($"The server {uri.Host}:{uri.Port} cannot be reached: {ex.GetBaseException().Message}", ex);
                return false;
            }
            a_exception = new ATClientConnectorServerUnavailableException($"The server {uri.Host}:{uri.Port} can be reached but does not serve clients now.");
            return true;
        }
    }

    public static class ATClientConnectorAuthenticationHelper
    {
        /// <summary>
        /// True for a refused login: the client's exception for it, or the server's fault that
        /// hands on an ATClientConnectorAuthenticationFailedException as its exception detail.
        /// </summary>
        public static bool IsAuthenticationException(Exception a_exception)
        {
            return a_exception is ATClientConnectorAuthenticationFailedException
                || (a_exception is FaultException<ExceptionDetail> fault && fault.Detail?.Type == typeof(ATClientConnectorAuthenticationFailedException).FullName);
        }
    }
}
