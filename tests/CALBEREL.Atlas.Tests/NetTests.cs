/*
 * Checks the IP helpers against the local machine, then checks the adapter list read from a
 * capture tool's output. That list is read three times: from tcpdump with a custom pattern, from a
 * generated script with the default pattern, and from a path that does not exist. The local checks
 * need an IPv4 address on the host, and the tcpdump test needs tcpdump to be runnable.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using CALBEREL.Atlas.Net;
using Xunit;

namespace CALBEREL.Atlas.Tests
{
    public class NetTests
    {
        [Fact]
        public void LocalAddressesAndHostChecks()
        {
            Assert.NotEmpty(ATIPServices.LocalIPs);
            Assert.Equal(System.Net.Sockets.AddressFamily.InterNetwork, ATIPServices.FirstLocalIP_v4.AddressFamily);
            Assert.True(ATIPServices.IsLocalIP(IPAddress.Loopback));
            Assert.True(ATIPServices.IsLocalIP(ATIPServices.LocalIPs[0]));
            Assert.False(ATIPServices.IsRemoteIP(ATIPServices.LocalIPs[0]));

            bool isLoopback = false;
            // The ref flag reports that the name resolved to a loopback address.
            Assert.True(ATIPServices.IsLocalIPOrHost("localhost", true, false, ref isLoopback, false));
            Assert.True(isLoopback);
            Assert.True(ATIPServices.IsLocalIPOrHost(Dns.GetHostName(), true, false));
            Assert.True(ATIPServices.IsLocalIPOrHost("::1", true, true));

            Assert.Equal(ResX.Ids_ATIPServices_Exception_Argument, Assert.Throws<ArgumentException>(() => ATIPServices.IsLocalIPOrHost(" ", false)).Message);
            // With the second argument false, an IPv6-only input throws under the default last
            // argument, and returns false once that argument is false.
            Assert.Equal(ResX.Ids_ATIPServices_Exception_NoIPV4Address("::1"), Assert.Throws<Exception>(() => ATIPServices.IsLocalIPOrHost("::1", false)).Message);
            Assert.False(ATIPServices.IsLocalIPOrHost("::1", false, false));

            Assert.True(ATIPServices.IsValidIPHost("localhost"));
            Assert.False(ATIPServices.IsValidIPHost("bad host!"));
            Assert.True(ATIPServices.IsValidIPEndpoint("127.0.0.1", 0));
            // Port 0 is accepted; 65536 is past the 16-bit port range.
            Assert.False(ATIPServices.IsValidIPEndpoint("127.0.0.1", 65536));

            Assert.Equal("127.0.0.1", ATIPServices.GetIPAddress("localhost"));
            // GetIPAddress gives an IPv4 string for localhost and throws for an IPv6 literal.
            Assert.Throws<ArgumentException>(() => ATIPServices.GetIPAddress("::1"));
            Assert.NotNull(ATIPServices.DomainName);
        }

        /// <summary>
        /// Matches one tcpdump -D line: index, dot, name, optional description in parentheses, then
        /// bracketed flags; the loopback group is set only when the brackets contain Loopback. For
        /// example, 1.lo [Up, Running, Loopback] gives index 1, name lo and a loopback match.
        /// </summary>
        private static readonly Regex TcpdumpPattern = new Regex(@"^(?<index>[0-9]+)[.](?<name>\S+)(?:\s+[(](?<description>.*)[)])?\s+\[(?:[^\]]*(?<loopback>Loopback)[^\]]*|[^\]]*)\]$");

        [Fact]
        public void AdapterList_FromTcpdump()
        {
            var infos = new ATWinDumpAdapterInfos();

            // The error text is used as the assert message, so a failure shows why loading failed.
            Assert.True(infos.TryReload(out string error, TcpdumpPattern, "tcpdump"), error);

            Assert.True(infos.TryGetDefaultLoopbackAdapter(out ATWinDumpAdapter loopback, out error), error);
            Assert.Equal("lo", loopback.Name);
            Assert.True(infos.TryGetDefaultStandardAdapter(out ATWinDumpAdapter standard, out error), error);
            Assert.False(standard.IsLoopback);
            Assert.Contains(infos.AdapterList, a => a.Index == loopback.Index);
        }

        [Fact]
        public void AdapterList_DefaultPattern_ReadsCaptureToolLines()
        {
            // A temporary shell script prints two adapter lines in the default pattern's format;
            // the unique file name keeps runs from clashing.
            string tool = Path.Combine(Path.GetTempPath(), "windump-" + Guid.NewGuid().ToString("N") + ".sh");
            File.WriteAllText(tool, "#!/bin/sh\n" +
                "echo '1.\\Device\\NPF_{6C2FFE4B-0A3C-4E1B-8C2F-0E9A4D1F0001} (Intel(R) Ethernet Connection)'\n" +
                "echo '2.\\Device\\NPF_Loopback (Adapter for loopback traffic capture)'\n");
            try
            {
                // The script must be executable before TryReload can start it.
                Assert.Equal(0, System.Diagnostics.Process.Start("chmod", "+x " + tool).WaitForExitAndCode());
                var infos = new ATWinDumpAdapterInfos();

                // A null pattern selects the class's default pattern.
                Assert.True(infos.TryReload(out string error, null, tool), error);

                Assert.Equal(2, infos.AdapterList.Count);
                // The description is taken whole, its inner parentheses included.
                Assert.Equal("Intel(R) Ethernet Connection", infos.AdapterList[0].Description);
                Assert.True(infos.TryGetDefaultLoopbackAdapter(out ATWinDumpAdapter loopback, out error));
                // The second line is picked as the loopback adapter, so its index 2 is returned.
                Assert.Equal(2, loopback.Index);
            }
            finally
            {
                File.Delete(tool);
            }
        }

        [Fact]
        public void AdapterList_MissingTool_GivesFalseWithTheError()
        {
            var infos = new ATWinDumpAdapterInfos();

            // A tool that cannot be started makes TryReload return false and fill error rather
            // than throw.
            Assert.False(infos.TryReload(out string error, TcpdumpPattern, "/nonexistent/tcpdump"));

            Assert.False(string.IsNullOrEmpty(error));
            Assert.False(infos.AdapterInfoLoaded);
            // Until a reload succeeds, lookups fail with this fixed message.
            Assert.False(infos.TryGetDefaultLoopbackAdapter(out _, out error));
            Assert.Equal("Adapter infos aren't loaded! Use 'TryReload'!", error);
        }
    }

    internal static class ProcessExtensions
    {
        /// <summary>
        /// Waits first because ExitCode can be read only after the process has exited; the chmod
        /// check above depends on this.
        /// </summary>
        public static int WaitForExitAndCode(this System.Diagnostics.Process a_process)
        {
            a_process.WaitForExit();
            return a_process.ExitCode;
        }
    }
}
