/*
 * Runs a client connector against servers started through ConnectorTests and checks when it
 * reconnects. It comes back once a lost server returns, but not after an explicit Close. It waits
 * out a server-requested delay, and never retries a wrong password. It drops an auto-discovered
 * server that stops being active, waits behind traffic shaping, and restarts after a timed-out
 * call unless the method forbids it. Checks poll with Eventually or wait fixed times, so each test
 * runs for seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.StandIn;
using Unity;
using Xunit;
using static CALBEREL.Atlas.Tests.ConnectorTests;

namespace CALBEREL.Atlas.Tests
{
    public class ReconnectTests
    {
        /// <summary>
        /// Handlers may run on other threads, so both the handler and every reader of the list lock
        /// it.
        /// </summary>
        private static List<ATConnectionStateChangedEventArgs> Record(ATClientConnector a_connector)
        {
            var events = new List<ATConnectionStateChangedEventArgs>();
            a_connector.ConnectionStateInfo.ConnectionStateChanged += (s, e) => { lock (events) events.Add(e); };
            return events;
        }

        [Fact]
        public async Task LostServer_IsNoticed_AndReconnectedWhenBack_UntilClose()
        {
            var server = StartServer();
            // The port is kept so the second server listens where the connector already points.
            int port = server.Port;
            using (var connector = ATClientConnector.CreateWithCustomLogin<IStandInContract>(server.Address.ToString(), Login("alice", "secret")))
            {
                var events = Record(connector);
                connector.OpenInstantly();

                server.Stop();
                Assert.True(await Eventually(() => connector.State != ATConnectionState.Connected));
                // The connector itself reports, through AutoReconnectLater, that it will try
                // again.
                Assert.True(await Eventually(() => { lock (events) return events.Any(e => e.State == ATConnectionState.Disconnected && e.AutoReconnectLater); }));
                // An open attempted while the server is down does not connect.
                Assert.NotEqual(ATConnectionState.Connected, (await connector.OpenAsync()).State);

                // The same credentials as before let the automatic reconnect log in.
                using (server = new StandInServer(port, new Dictionary<string, string> { { "alice", "secret" } }))
                {
                    server.Start();
                    Assert.True(await Eventually(() => connector.State == ATConnectionState.Connected, 30));
                    Assert.Equal("hi", connector.Unity.Resolve<IStandInSampleContract>().Echo("hi"));
                    // The open that failed while the server was away is not what a later open reports.
                    Assert.Equal(ATConnectionState.Connected, connector.OpenInstantly().State);

                    // After an explicit Close, a server closing sessions with a short delay does
                    // not bring the connector back: six seconds later it is still Disconnected and
                    // no session is logged in.
                    connector.Close();
                    server.CloseAllSessions("gone", 1);
                    await Task.Delay(6000);
                    Assert.Equal(ATConnectionState.Disconnected, connector.State);
                    Assert.Equal(0, server.LoggedInSessions);
                }
            }
        }

        [Fact]
        public async Task ClosingByServer_ReconnectsAfterTheServersDelay()
        {
            using (var server = StartServer())
            using (var connector = ATClientConnector.CreateWithCustomLogin<IStandInContract>(server.Address.ToString(), Login("alice", "secret")))
            {
                connector.OpenInstantly();

                // The second argument is the delay the server asks for; the check after five
                // seconds shows the connector has not returned early, and the next poll shows it
                // returns afterwards.
                server.CloseAllSessions("maintenance", 7);
                Assert.True(await Eventually(() => connector.State == ATConnectionState.Disconnected));
                await Task.Delay(5000);
                Assert.Equal(ATConnectionState.Disconnected, connector.State);
                Assert.True(await Eventually(() => connector.State == ATConnectionState.Connected));
            }
        }

        [Fact]
        public async Task WrongPassword_IsNotRetried()
        {
            using (var server = StartServer())
            using (var connector = ATClientConnector.CreateWithCustomLogin<IStandInContract>(server.Address.ToString(), Login("alice", "wrong")))
            {
                // An authentication failure throws; after nine seconds the server has still seen
                // only that one login, so no retry was made.
                Assert.Throws<ATClientConnectorAuthenticationFailedException>(() => connector.OpenInstantly(false));
                await Task.Delay(9000);
                Assert.Equal(1, server.LoginAttempts);
            }
        }

        [Fact]
        public async Task AutoDiscoveredConnection_IsClosedWhenTheServerIsNoLongerActive()
        {
            using (var server = StartServer())
            {
                // The connector is assembled by hand so that AutoServerDiscovery can be set on the
                // server data; the same cache instance goes to the authentication and to the
                // decorator.
                IUnityContainer unity = ATThreadSafeUnityContainer.Create();
                var cache = new ATConnectionInformationServiceClientCache();
                var serverData = new ATServerAddressData(server.Address) { AutoServerDiscovery = true };
                var authentication = new ConnectorAuthentication<IStandInContract>(serverData, Login("alice", "secret"), ATClientBaseCallbackDispatcher.Create(typeof(IStandInContract), unity), null, null, cache, ATClientVersionInfo.Version_7, ATClientVersionInfo.Version_94);
                var decorator = new ATClientConnectorConnectionControlDecorator(authentication, ATClientConnectorConnectionControlDecorator.ReconnectOptions.TryToReconnect, cache);
                using (var connector = new ATClientConnector(typeof(IStandInContract), decorator, unity))
                {
                    connector.OpenInstantly();
                    Assert.True(decorator.ConnectorInfo.HasFlag(ATClientConnectorInfoFlags.UseAutoDiscoveredServer));

                    // Leaving only IsDiscoveryAllowed set makes the server no longer active for
                    // discovery clients.
                    server.ChangeServerFlags(ATServerInfoStateFlags.IsDiscoveryAllowed);

                    Assert.True(await Eventually(() => connector.State == ATConnectionState.Disconnected));
                    // The connection is closed without the reconnect-later flag, so no retry
                    // follows.
                    Assert.False(decorator.ConnectorInfo.HasFlag(ATClientConnectorInfoFlags.IsAutoReconnectLater));
                }
            }
        }

        [Fact]
        public async Task TrafficShaping_RedWaits_GreenConnects_IgnoreSkips()
        {
            using (var server = StartServer())
            {
                server.LiveInfo = new ATServerLiveInfo { LiveState = ATServerLiveState.Red, WaitTimeInSeconds = 2 };
                // Created with the two extra true arguments, this connector connects at once
                // despite the Red state.
                using (var connector = ATClientConnector.CreateWithCustomLogin<IStandInContract>(server.Address.ToString(), Login("alice", "secret"), true, true))
                {
                    Assert.Equal(ATConnectionState.Connected, connector.OpenInstantly().State);
                }
                using (var connector = ATClientConnector.CreateWithCustomLogin<IStandInContract>(server.Address.ToString(), Login("alice", "secret")))
                {
                    Task<OpenConnectionResult> open = connector.OpenAsync();
                    Assert.True(await Eventually(() => connector.State == ATConnectionState.ConnectionPending));
                    // Three seconds exceed the server's two-second wait, yet the open stays
                    // pending while the state is still Red.
                    await Task.Delay(3000);
                    Assert.Equal(ATConnectionState.ConnectionPending, connector.State);
                    Assert.Equal(1, server.LoginAttempts);

                    server.LiveInfo = new ATServerLiveInfo { LiveState = ATServerLiveState.Green };
                    // Once the state is Green, the pending open completes by itself within the
                    // 20-second bound.
                    Assert.Same(open, await Task.WhenAny(open, Task.Delay(20000)));
                    Assert.Equal(ATConnectionState.Connected, open.Result.State);
                }
            }
        }

        [Fact]
        public async Task TimedOutCall_RestartsTheConnection_UnlessTheMethodSaysNo()
        {
            using (var server = StartServer())
            using (var connector = ATClientConnector.CreateWithCustomLogin<IStandInContract>(server.Address.ToString(), Login("alice", "secret"), false))
            {
                connector.OpenInstantly();
                // Recording starts after the open, so the initial connect is not among the
                // recorded events.
                var events = Record(connector);
                var contract = connector.Unity.Resolve<ATContractWrapper<IStandInSampleContract, IStandInContract>>().Contract;
                Assert.Equal("via wrapper", contract.Echo("via wrapper"));

                connector.SetOperationTimeout(TimeSpan.FromSeconds(1));
                // A one-second timeout against a 2500 ms wait makes the call time out; for
                // WaitQuietly no Disconnected event follows within seven seconds.
                Assert.Throws<TimeoutException>(() => contract.WaitQuietly(2500));
                await Task.Delay(7000);
                lock (events) Assert.DoesNotContain(events, e => e.State == ATConnectionState.Disconnected);

                connector.SetOperationTimeout(TimeSpan.FromSeconds(1));
                // The same timeout on Wait drops the connection; the connector then reconnects and
                // keeps the one-second timeout set before.
                Assert.Throws<TimeoutException>(() => contract.Wait(2500));
                Assert.True(await Eventually(() => { lock (events) return events.Any(e => e.State == ATConnectionState.Disconnected); }));
                Assert.True(await Eventually(() => connector.State == ATConnectionState.Connected));
                Assert.Equal(TimeSpan.FromSeconds(1), connector.GetOperationTimeout());
            }
        }
    }
}
