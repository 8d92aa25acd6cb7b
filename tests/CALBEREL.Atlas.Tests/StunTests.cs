/*
 * Integration tests run the STUN query service against a local stund server and check three
 * things: an open-network result with the socket's own endpoint, a failure report when nothing
 * answers, and rejection of unusable server URIs. IClassFixture creates one server for the whole
 * class, so it starts before the first test and is killed after the last.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas.StunTurn;
using Xunit;

namespace CALBEREL.Atlas.Tests
{
    /// <summary>
    /// Debian's stund on 127.0.0.1 with 127.0.0.2 as its alternate address.
    /// </summary>
    public sealed class StunServerFixture : IDisposable
    {
        public const int Port = 34790;
        private readonly Process m_server;

        public StunServerFixture()
        {
            // Port + 1 (34791) is the second port passed to the server with -o; both output
            // streams are redirected, so its messages stay out of the test output.
            m_server = Process.Start(new ProcessStartInfo("stund", $"-h 127.0.0.1 -a 127.0.0.2 -p {Port} -o {Port + 1}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // This fixed sleep is the only wait for the server to start listening before the tests
            // query it.
            Thread.Sleep(500);
        }

        public void Dispose()
        {
            m_server.Kill();
            m_server.WaitForExit();
        }
    }

    public class StunTests : IClassFixture<StunServerFixture>
    {
        [Fact]
        public async Task Query_ReportsOpenInternet_WithTheSocketsOwnEndpoint()
        {
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // Port 0 lets the system pick a free port, and on loopback that same port is
                // expected back as the public one.
                socket.Bind(new IPEndPoint(IPAddress.Any, 0));

                var result = Assert.IsType<ATStunResult>(await ATStunServices.QueryAsync("127.0.0.1", StunServerFixture.Port, socket));

                Assert.Null(result.ErrorMessage);
                Assert.Equal(ATStunNetType.OpenInternet, result.NetType);
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)socket.LocalEndPoint).Port), result.PublicEndPoint);
            }

            // /proc/net/udp has one line per open UDP socket, so equal counts before and after the
            // URI query show its socket was closed.
            int udpSockets = File.ReadAllLines("/proc/net/udp").Length;
            var byUri = Assert.IsType<ATStunResult>(await ATStunServices.QueryAsync(new ATUri($"stun:localhost:{StunServerFixture.Port}")));
            Assert.Equal(ATStunNetType.OpenInternet, byUri.NetType);
            Assert.Equal(IPAddress.Loopback, byUri.PublicEndPoint.Address);
            // The query's own socket is closed with it.
            Assert.Equal(udpSockets, File.ReadAllLines("/proc/net/udp").Length);
        }

        [Fact]
        public async Task Query_WithoutAnswer_ReportsTheFailure()
        {
            // Nothing listens on Port + 7 (34797), so no answer ever arrives.
            var query = ATStunServices.QueryAsync("127.0.0.1", StunServerFixture.Port + 7);

            // The 20-second delay caps the wait, and the query must give up on its own before
            // that.
            Assert.Same(query, await Task.WhenAny(query, Task.Delay(20000)));
            var result = Assert.IsType<ATStunResult>(query.Result);
            Assert.Equal(ATStunNetType.UdpBlocked, result.NetType);
            Assert.Equal("Unable to resolve public endpoint.", result.ErrorMessage);
        }

        [Fact]
        public async Task Query_RefusesSecureMissingAndInvalidServers()
        {
            Assert.Equal("Secure StunServer not supported", (await ATStunServices.QueryAsync(new ATUri("stuns:localhost"))).ErrorMessage);
            Assert.Equal("Invalid/Missing StunServer", (await ATStunServices.QueryAsync((ATUri)null)).ErrorMessage);
            Assert.Equal("Invalid/Missing StunServer", (await ATStunServices.QueryAsync(new ATUri("turn:localhost:3478"))).ErrorMessage);
            Assert.Equal("Invalid/Missing StunServer", (await ATStunServices.QueryAsync(new ATUri("stun:bad host"))).ErrorMessage);
            // 70000 exceeds the largest UDP port, 65535.
            Assert.Equal("Invalid/Missing StunServer", (await ATStunServices.QueryAsync(new ATUri("stun:localhost:70000"))).ErrorMessage);
        }
    }
}
