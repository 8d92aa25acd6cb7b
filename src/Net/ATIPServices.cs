using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Diagnostics.CodeAnalysis;

namespace CALBEREL.Atlas.Net
{
    /// <summary>
    /// Static helpers for host and IP checks. They depend on the local addresses that the static
    /// constructor resolves once per process.
    /// </summary>
    public class ATIPServices
    {
        #region fields
        protected static IPAddress[] m_localIPs = null; // wenn die Datenhaltung aus irgendwelchen Gründen  in einer .Net-Konfiguration nicht funktioniert, z.B. .Net 3.5 in IIS-Umgebung, Server unterzugehen ist das KEIN Problem..
        #endregion

        #region constructors
        /// <summary>
        /// Resolves the local addresses once. If DNS fails, the cache stays null, and then
        /// LocalIPsAvailable is false and IsLocalIP and IsRemoteIP both return false.
        /// </summary>
        static ATIPServices()
        {
            try
            {
                IPHostEntry localHost = Dns.GetHostEntry(Dns.GetHostName());
                m_localIPs = localHost.AddressList;
            }
            catch
            {
                m_localIPs = null;
            }
        }

        /// <summary>
        /// Provider für Methoden und Services in Verbindung mit den IP-Adressen
        /// </summary>
        private ATIPServices() { }

        #endregion constructors

        #region properties

        /// <summary>
        /// Gibt den DNS-Domänennamen des lokalen Computers zurück oder eine leere Zeichenfolge, wenn er nicht ermittelt werden konnte.
        /// </summary>
        public static string DomainName
        {
            get
            {
                string name = null;
                IPGlobalProperties glob = null;
                // A null domain name is mapped to an empty string, so callers never get null.
                if ((glob = IPGlobalProperties.GetIPGlobalProperties()) != null)
                {
                    name = glob.DomainName;
                }

                if (name == null)
                {
                    return string.Empty;
                }
                else
                {
                    return name;
                }
            }
        }

        #endregion properties

        #region methods
        /// <summary>
        /// Retrieves a value indicating whether the specified string is a valid network endpoint. This method doesn't check if the network endpoint really exists!
        /// </summary>
        /// <param name="hostNameOrAddress">An IP address or host name.</param>
        /// <param name="port">Portnummer zwischen 0 und 65535 (einschließlich).</param>
        /// <returns>true if the hostNameOrAddress argument is a valid host name or a valid IP address and port is in valid range; otherwise, false.</returns>
        public static bool IsValidIPEndpoint(string hostNameOrAddress, int port)
        {
            try
            {
                // 0 to 65535 inclusive. Port 0 is accepted.
                if ((port >= 0) && (port <= UInt16.MaxValue))
                {
                    return IsValidIPHost(hostNameOrAddress);
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Retrieves a value indicating whether the specified string is a valid network host. This method doesn't check if the network host really exists!
        /// </summary>
        /// <param name="hostNameOrAddress">An IP address or host name.</param>
        /// <returns>true if the hostNameOrAddress argument is a valid host name or a valid IP address; otherwise, false</returns>
        public static bool IsValidIPHost(string hostNameOrAddress)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(hostNameOrAddress))
                {
                    IPAddress addr = null;
                    // A literal IP is accepted without any DNS lookup. Only host names are
                    // resolved. Lookup failures are swallowed by the catch block and give false.
                    if (IPAddress.TryParse(hostNameOrAddress, out addr))
                    {
                        return true;
                    }
                    else
                    {
                        IPHostEntry info = Dns.GetHostEntry(hostNameOrAddress);
                        return (info.AddressList.Length > 0);
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Liefert alle lokalen IPs (über DNS ermittelt).
        /// Sollte man Änderungen gerade zur Laufzeit machen dürfen, dann sollten diese durch Neustart der Anwendung übernehmen!
        /// </summary>
        /// <value>Gibt eine Kopie aller lokalen IPs (über DNS ermittelt) zurück.</value>
        public static IPAddress[] LocalIPs
        {
            get
            {
                if (m_localIPs == null)
                {
                    return null;
                }
                else
                {
                    // A clone is returned so that callers cannot change the shared cache.
                    return (IPAddress[])m_localIPs.Clone();
                }
            }
        }

        /// <summary>
        /// Retrieves information about the automatically detected cached local IPs.
        /// A value of false indicates that the use of property LocalIPs will fail or can't be used for IP-related checks, that need special knowledge of the local system network configuration).
        /// Methods validating whether an address or host is local (that means on the local network) will most likely fail with an exception, cause the current system network configuration can't be used.
        /// </summary>
        /// <value>Returns true if the local IPs could be determined; otherwise false.</value>
        public static bool LocalIPsAvailable
        {
            get
            {
                return (m_localIPs != null);
            }
        }

        /// <summary>
        /// liefert die erste lokale IP in IP-V4-Format (in 99%, wenn man Pech hat könnte beim Systemstart eine IP-V6 die Bühne betreten)
        /// </summary>
        public static IPAddress FirstLocalIP_v4
        {
            get
            {
                if (m_localIPs != null)
                {
                    foreach (var a in m_localIPs)
                    {
                        if (a.AddressFamily == AddressFamily.InterNetwork)
                        {
                            return a;
                        }
                    }
                }
                return IPAddress.Loopback; // falls dazu kein vernünftiges Interface existiert scheint ohnehin nicht viel zu gehen
            }
        }

        /// <summary>
        /// Überprüft, ob die als Argument geliefere IP eine lokale IP (oder LoopbackIP) des Systems ist
        /// </summary>
        /// <param name="a_ip">Zu testende IP</param>
        /// <returns>true, wenn die IP eine lokale System-IP ist, sonst false</returns>
        public static Boolean IsLocalIP(IPAddress a_ip)
        {
            // Without the cache, even a loopback argument gives false, because this check comes
            // before the loopback test.
            if ((m_localIPs == null) || (a_ip == null))
            {
                return false;
            }
            if (IPAddress.IsLoopback(a_ip))
            {
                return true;
            }
            // Addresses of both families are compared here, unlike IsLocalIPOrHost, which only
            // matches IPv4 local addresses.
            foreach (var item in m_localIPs)
            {
                if (item.Equals(a_ip))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Überprüft, ob die über hostNameOrAddress festgelegte Adresse eine lokale IP oder ein lokaler Host ist. Throwt Ausnahmen anstelle einer Rückgabe von false.
        /// </summary>
        /// <param name="hostNameOrAddress">Netzwerkname des Hosts (etwa FQDN) oder Netzwerkadresse</param>
        /// <returns>true, wenn die IP eine lokale System-IP ist, sonst false</returns>
        public static Boolean IsLocalIPOrHost(string hostNameOrAddress, Boolean a_acceptIPV6Address)
        {
            // Throws instead of returning false, and uses a live DNS lookup of the local addresses
            // rather than the cache.
            return IsLocalIPOrHost(hostNameOrAddress, true, a_acceptIPV6Address);
        }

        /// <summary>
        /// Überprüft, ob die über hostNameOrAddress festgelegte Adresse eine lokale IP oder ein lokaler Host ist. Throwt Ausnahmen anstelle einer Rückgabe von false.
        /// </summary>
        /// <param name="hostNameOrAddress">Netzwerkname des Hosts (etwa FQDN) oder Netzwerkadresse</param>
        /// <param name="throwException">Falls true, wird anstelle der Rückgabe von false eine Ausnahme geworfen (Ausnahmemeldung beschreibt das Problem)</param>
        /// <returns>true, wenn die IP eine lokale System-IP ist, sonst false</returns>
        public static Boolean IsLocalIPOrHost(string hostNameOrAddress, Boolean throwException, Boolean a_acceptIPV6Address)
        {
            // Always queries the local addresses live, never from the cache.
            return IsLocalIPOrHost(hostNameOrAddress, throwException, false, a_acceptIPV6Address);
        }

        /// <summary>
        /// Überprüft, ob die über hostNameOrAddress festgelegte Adresse eine lokale IP oder ein lokaler Host ist (ca. 100 mal langsamer als IsLocalIP)
        /// </summary>
        /// <param name="hostNameOrAddress">Netzwerkname des Hosts (etwa FQDN) oder Netzwerkadresse</param>
        /// <param name="throwException">Falls true, wird anstelle der Rückgabe von false eine Ausnahme geworfen (Ausnahmemeldung beschreibt das Problem)</param>
        /// <param name="useCachedLocalIPs">Ist dieser Parameter true, so wird ausschließlich auf die in Property LocalIPs enthaltene Liste von IPs verwendet, ansonsten wird vorher eine diesbezügliche Information von der lokalen Netzwerkkonfiguration des Rechners angefordert.</param>
        /// <returns>true, wenn die IP eine lokale System-IP ist, sonst false</returns>
        public static Boolean IsLocalIPOrHost(string hostNameOrAddress, Boolean throwException, Boolean useCachedLocalIPs, Boolean a_acceptIPV6Address)
        {
            // Discards the loopback flag.
            Boolean isLoopback = false;
            return IsLocalIPOrHost(hostNameOrAddress, throwException, useCachedLocalIPs, ref isLoopback, a_acceptIPV6Address);
        }

        /// <summary>
        /// Überprüft, ob die über hostNameOrAddress festgelegte Adresse eine lokale IP oder ein lokaler Host ist (ca. 100 mal langsamer als IsLocalIP)
        /// </summary>
        /// <param name="hostNameOrAddress">Netzwerkname des Hosts (etwa FQDN) oder Netzwerkadresse</param>
        /// <param name="throwException">Falls true, wird anstelle der Rückgabe von false eine Ausnahme geworfen (Ausnahmemeldung beschreibt das Problem)</param>
        /// <param name="useCachedLocalIPs">Ist dieser Parameter true, so wird ausschließlich auf die in Property LocalIPs enthaltene Liste von IPs verwendet, ansonsten wird vorher eine diesbezügliche Information von der lokalen Netzwerkkonfiguration des Rechners angefordert.</param>
        /// <param name="isLoopback">Ist der Aufruf erfolgreich und ist hostNameOrAddress die Loopback-Adresse (127.0.0.1 bzw. 127.0.0.1 und 0:0:0:0:0:0:0:1) gibt diese Ausgangsvariable true zurück. Sowohl sie wie die Rückgabe von der Funktion müssen entsprechend ausgewertet werden.</param>
        /// <returns>true, wenn die IP eine lokale System-IP ist, sonst false</returns>
        public static Boolean IsLocalIPOrHost(string hostNameOrAddress, Boolean throwException, Boolean useCachedLocalIPs, ref Boolean isLoopback, Boolean a_acceptIPV6Address)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(hostNameOrAddress))
                {
                    if (throwException)
                    {
                        throw new ArgumentException(ResX.Ids_ATIPServices_Exception_Argument);
                    }
                    else
                    {
                        return false;
                    }
                }

                IPAddress checkedArg = null;

                if (IPAddress.TryParse(hostNameOrAddress, out checkedArg))
                {
                    // An IPv6 literal is only kept when a_acceptIPV6Address is true. Otherwise it
                    // is treated as having no usable address.
                    if (checkedArg.AddressFamily == AddressFamily.InterNetwork ||
                        (checkedArg.AddressFamily == AddressFamily.InterNetworkV6 && a_acceptIPV6Address))
                    {
                        // nichts tun
                    }
                    else
                    {
                        checkedArg = null;
                    }
                }
                else
                {
                    IPHostEntry info = Dns.GetHostEntry(hostNameOrAddress);

                    checkedArg = null;
                    // The last IPv4 result from resolving the name wins; a name that resolves only
                    // to IPv6 gives its first IPv6 address when IPv6 is accepted.
                    foreach (IPAddress ip in info.AddressList)
                    {
                        if (ip.AddressFamily == AddressFamily.InterNetwork || (checkedArg == null && ip.AddressFamily == AddressFamily.InterNetworkV6 && a_acceptIPV6Address))
                        {
                            checkedArg = ip;
                        }
                    }
                }

                if (checkedArg == null)
                {
                    // Es gibt keine IP-V4-Adresse zum ermittelten "Host"
                    if (throwException)
                    {
                        throw new Exception(ResX.Ids_ATIPServices_Exception_NoIPV4Address(hostNameOrAddress));
                    }
                    else
                    {
                        return false;
                    }
                }

                Boolean found = false;
                if ((!checkedArg.Equals(IPAddress.Any)) &&
                    (!(isLoopback = checkedArg.Equals(IPAddress.Loopback))) &&
                    (!(checkedArg.Equals(IPAddress.IPv6Any) && a_acceptIPV6Address)) &&
                    (!((isLoopback = checkedArg.Equals(IPAddress.IPv6Loopback)) && a_acceptIPV6Address)))
                {
                    // Argument ist keine "0.0.0.0" oder "Loopback" Adresse

                    IPAddress[] localIPs = null;

                    if (useCachedLocalIPs)
                    {
                        localIPs = m_localIPs;
                    }
                    else
                    {
                        // A live lookup here can throw, which the outer catch block turns into
                        // false or rethrows.
                        localIPs = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
                    }

                    if ((localIPs == null) || (localIPs.Length.Equals(0)))
                    {
                        // Es können keine lokalen IPs ermittelt werden
                        if (throwException)
                        {
                            throw new Exception(ResX.Ids_ATIPServices_Exception_NoLocalIPV4Addresses(checkedArg.ToString()));
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // prüfen, ob aus den lokalen IPs in Frage kommt

                        foreach (IPAddress localIP in localIPs)
                        {
                            // An accepted IPv6 address is found among the local IPv6 addresses.
                            if (localIP.Equals(checkedArg))
                            {
                                found = true;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    found = true;
                }
                if (found)
                {
                    return true;
                }
                if (throwException)
                {
                    throw new Exception(ResX.Ids_ATIPServices_Exception_NoLocalIPV4Address(checkedArg.ToString()));
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (throwException)
                {
                    // Rethrowing with "throw ex" resets the stack trace to this point.
                    throw ex;
                }
                return false;
            }
        }

        /// <summary>
        /// Überprüft, ob die als Argument geliefere IP eine nicht lokale IP (keinesfalls aber LoopbackIP) des Systems ist (gleich schnell wie IsLocalIP).
        /// </summary>
        /// <param name="a_ip">Zu testende IP</param>
        /// <returns>false, wenn die IP eine lokale System-IP ist, sonst true</returns>
        public static Boolean IsRemoteIP(IPAddress a_ip)
        {
            // Returns false, not true, when the cache is missing or the argument is null. So "not
            // remote" does not mean local.
            if ((m_localIPs == null) || (a_ip == null))
            {
                return false;
            }
            if (IPAddress.IsLoopback(a_ip))
            {
                return false;
            }
            foreach (var item in m_localIPs)
            {
                if (item.Equals(a_ip))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the first IPv4 address as text. A literal IPv6 address, or a name with no IPv4
        /// result, throws ArgumentException. DNS errors are passed through to the caller.
        /// </summary>
        public static string GetIPAddress(string a_Server)
        {
            IPAddress _ip = null;
            if (IPAddress.TryParse(a_Server, out _ip))
            {
                if (_ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return _ip.ToString();
                }
                else
                {
                    throw new ArgumentException(String.Format("CALBEREL.Atlas.Net.ATIPServices.GetIPAddress: andere Adressen als IP-V4-Adressen ({0}) werden nicht unterstützt.", a_Server));
                }
            }
            else
            {
                IPHostEntry ipHostInfo = Dns.GetHostEntry(a_Server);
                foreach (IPAddress ipAddress in ipHostInfo.AddressList)
                {
                    if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return ipAddress.ToString();
                    }
                }
                throw new ArgumentException(String.Format("CALBEREL.Atlas.Net.ATIPServices.GetIPAddress: keine IP-V4-Adresse für \"{0}\" gefunden.", a_Server));
            }
        }
        #endregion methods
    }

}
