using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Connection.Discovery;
using CALBEREL.Atlas.CredentialStore;
using CALBEREL.Atlas.StandIn;
using Unity;
using Xunit;

namespace CALBEREL.Atlas.Tests
{
    public class ConnectorTests
    {
        internal class MessageHandler : IStandInCallback
        {
            public readonly TaskCompletionSource<string> Received = new TaskCompletionSource<string>();
            public void OnMessage(string a_text) => Received.TrySetResult(a_text);
            public void ConnectionClosingByServer(string a_disconnectReason, int a_reconnectTryInSeconds) { }
            public void ServerInfoStateFlagsChanged(ATServerInfoStateFlags a_serverInfoStateFlags) { }
            public void OnOrdered(int a_number) { }
        }

        internal static StandInServer StartServer()
        {
            // The dictionary is the server's only account, and FreePort picks a port nothing
            // listens on, so parallel tests can each start their own server.
            var server = new StandInServer(StandInServer.FreePort(), new Dictionary<string, string> { { "alice", "secret" } });
            server.Start();
            return server;
        }

        internal static ATClientLoginData Login(string a_user, string a_password)
        {
            return new ATClientLoginData(ATClientLoginMode.Atlas, a_user) { Password = a_password.CreateSecureStringFromString() };
        }

        /// <summary>
        /// Checks the condition, then waits 100 ms, until a_seconds have passed. With the default
        /// 20 seconds that is about 200 checks. The final check after the loop still catches a
        /// condition that turned true during the last delay.
        /// </summary>
        internal static async Task<bool> Eventually(Func<bool> a_condition, int a_seconds = 20)
        {
            for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(a_seconds); await Task.Delay(100))
            {
                if (a_condition())
                {
                    return true;
                }
            }
            return a_condition();
        }

        [Fact]
        public void EveryFactory_GivesAConnectorThatLogsIn()
        {
            using (var server = StartServer())
            {
                // The parameter object gives host and port separately and turns off command-line
                // overrides and automatic reconnect, so only the values set here are used.
                var param = new ATClientConnectorWithCustomLoginParam(typeof(IStandInContract)) { ServerHost = "127.0.0.1", ServerPort = server.Port, User = "alice", Password = "secret", CommandLineOverwrite = false, AutomaticReconnect = false };
                // The four factory overloads tried here are: a full address string, a host:port
                // string with the contract given as a Type, separate user and password strings
                // with the port as a named argument, and the parameter object.
                var connectors = new[]
                {
                    ATClientConnector.CreateWithCustomLogin<IStandInContract>(server.Address.ToString(), Login("alice", "secret"), false),
                    ATClientConnector.CreateWithCustomLogin(typeof(IStandInContract), $"127.0.0.1:{server.Port}", Login("alice", "secret"), false),
                    ATClientConnector.CreateWithCustomLogin<IStandInContract>("127.0.0.1", "alice", "secret", false, false, a_serverPort: server.Port),
                    ATClientConnector.CreateWithCustomLogin(param)
                };
                foreach (ATClientConnector connector in connectors)
                {
                    using (connector)
                    {
                        Assert.Equal(ATConnectionState.Connected, connector.OpenInstantly().State);
                        // The connector registers itself in its own Unity container as the
                        // connection-control service.
                        Assert.Same(connector, connector.Unity.Resolve<IATClientConnectionControl>());
                        Assert.Equal("alice", connector.ClientLoginData.UcUsername);
                        Assert.Equal("alice", connector.UcUsername);
                        connector.Close();
                    }
                }
                // This connector is disposed while still open, without Close; the zero session
                // count below shows that Dispose alone ends the server session.
                using (var connector = ATClientConnector.CreateWithCustomLogin<IStandInContract>(server.Address.ToString(), Login("alice", "secret"), false))
                {
                    connector.OpenInstantly();
                }
                Assert.Equal(0, server.LoggedInSessions);
            }
        }

        [Fact]
        public void Example_RunsAndTakesTheLoginFromTheCommandLine()
        {
            // The example program must sit beside the test assembly; it is run under mono with its
            // output captured.
            string example = Path.Combine(Path.GetDirectoryName(typeof(ConnectorTests).Assembly.Location), "ATConnectorExample.exe");
            Func<string, (int, string)> run = a_args =>
            {
                var process = Process.Start(new ProcessStartInfo("mono", $"\"{example}\" {a_args}") { UseShellExecute = false, RedirectStandardOutput = true });
                // All output is read before WaitForExit, so the child cannot stall on a full
                // output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            };

            (int exitCode, string output) = run("");
            Assert.Equal(0, exitCode);
            Assert.Contains("State: Connected, user: User admin", output);
            Assert.Contains("Callback: Hello from the server", output);

            (exitCode, output) = run("-user nobody -password wrong");
            Assert.Equal(1, exitCode);
            Assert.Contains("ATClientConnectorAuthenticationFailedException: Wrong user name or password for 'nobody'", output);
        }

        [Fact]
        public async Task OpenWatchAndClose()
        {
            using (var server = StartServer())
            using (var connector = ATClientConnector.CreateWithCustomLogin<IStandInContract>(server.Address.ToString(), Login("alice", "secret"), false))
            {
                var states = new List<ATConnectionState>();
                // The event may fire on another thread, so the list is locked both when adding and
                // when reading.
                connector.ConnectionStateInfo.ConnectionStateChanged += (s, e) => { lock (states) states.Add(e.State); };
                Assert.Equal(ATConnectionState.Disconnected, connector.State);

                OpenConnectionResult result = await connector.OpenAsync();

                Assert.Equal(ATConnectionState.Connected, result.State);
                Assert.Equal("User alice", connector.ConnectionStateInfo.UserInfo.Fullname);
                Assert.Equal(server.Address, connector.ConnectionStateInfo.ServerInfo.CreateUri());
                Assert.Equal("Connected as User alice to 127.0.0.1", ATClientConnector.ConnectionStateDescription(connector));
                Assert.Equal(connector.ConnectionStateInfo.ConnectionStateDescription, ATClientConnector.ConnectionStateDescription(connector, false));

                connector.SetOperationTimeout(TimeSpan.FromSeconds(7));
                Assert.Equal(TimeSpan.FromSeconds(7), connector.GetOperationTimeout());
                connector.SetClientInfo(new ATClientInfo { ClientDescription = "test client", ClientGroup = "tests" });
                // The description set here is read back through the sample contract resolved from
                // the connector's container, which proves it reached the server.
                Assert.Equal("test client", connector.Unity.Resolve<IStandInSampleContract>().GetClientInfo().ClientDescription);

                await connector.CloseAsync();
                Assert.Equal(ATConnectionState.Disconnected, connector.State);
                // State events can still arrive after CloseAsync returns, so the test waits for
                // four before checking the order: pending, connected, disconnecting, disconnected.
                Assert.True(await Eventually(() => { lock (states) return states.Count >= 4; }));
                Assert.Equal(new[] { ATConnectionState.ConnectionPending, ATConnectionState.Connected, ATConnectionState.Disconnecting, ATConnectionState.Disconnected }, states.ToArray());
                Assert.Equal("Not connected", ATClientConnector.ConnectionStateDescription(connector));
                Assert.Equal(0, server.LoggedInSessions);
            }
        }

        [Fact]
        public async Task FailedOpens_EndWithTheirCause_AndNeverHang()
        {
            using (var server = StartServer())
            {
                using (var connector = ATClientConnector.CreateWithCustomLogin<IStandInContract>(server.Address.ToString(), Login("alice", "wrong"), false))
                {
                    // A five-second limit per operation keeps the failing opens below from waiting
                    // long.
                    connector.OperationTimeout = TimeSpan.FromSeconds(5);
                    Assert.Throws<ATClientConnectorAuthenticationFailedException>(() => connector.OpenInstantly());

                    // After a failed OpenInstantly, OpenAsync returns a result instead of
                    // throwing, and that result is not Connected.
                    OpenConnectionResult again = await connector.OpenAsync();
                    Assert.NotEqual(ATConnectionState.Connected, again.State);
                }
                // An empty user name and password fail as authentication, not as some other error.
                using (var connector = ATClientConnector.CreateWithCustomLogin<IStandInContract>(server.Address.ToString(), Login("", ""), false))
                {
                    Assert.Throws<ATClientConnectorAuthenticationFailedException>(() => connector.OpenInstantly());
                }
            }
            // Nobody listens on a fresh free port, so the open fails as server-unavailable.
            using (var connector = ATClientConnector.CreateWithCustomLogin<IStandInContract>($"127.0.0.1:{StandInServer.FreePort()}", Login("alice", "secret"), false))
            {
                Assert.Throws<ATClientConnectorServerUnavailableException>(() => connector.OpenInstantly());
                // With these arguments the failure is returned in the result as an
                // ATConnectionException instead of being thrown.
                OpenConnectionResult result = connector.OpenInstantly(true, false);
                Assert.IsAssignableFrom<ATConnectionException>(result.InternalException);
            }
        }

        [Fact]
        public async Task BaseCallbacks_ReachTheConnector()
        {
            using (var server = StartServer())
            using (var gone = ATClientConnector.CreateWithCustomLogin<IStandInContract>(server.Address.ToString(), Login("alice", "secret"), false))
            using (var connector = ATClientConnector.CreateWithCustomLogin<IStandInContract>(server.Address.ToString(), Login("alice", "secret"), false))
            {
                gone.OpenInstantly();
                connector.OpenInstantly();
                // Both connectors log in, then one leaves, so the server's broadcasts below meet a
                // session that has already gone.
                gone.Close();

                // A flag change is pushed to clients by callback; half a second later the
                // remaining connector must still be connected.
                server.ChangeServerFlags(ATServerInfoStateFlags.None);
                await Task.Delay(500);
                Assert.Equal(ATConnectionState.Connected, connector.State);

                // Closing all sessions with a reason and a 60-second reconnect delay must drive
                // the connector to Disconnected within Eventually's limit.
                server.CloseAllSessions("maintenance", 60);
                Assert.True(await Eventually(() => connector.State == ATConnectionState.Disconnected));
            }
        }

        [Fact]
        public void Container_InTheLogicalCallContext_SurvivesSerialization()
        {
            IUnityContainer container = ATThreadSafeUnityContainer.Create();
            try
            {
                // Only the first call stores the container; the second sees it already there and
                // returns false.
                Assert.True(container.SetToCallContext());
                Assert.False(container.SetToCallContext());
                Assert.Same(container, CallContextUnityWrapper.GetFromCallContext());

                var stream = new MemoryStream();
                // Serializes the raw value stored under the AT_UnityContainer slot, as happens
                // when a logical call context crosses a boundary.
                new BinaryFormatter().Serialize(stream, CallContext.LogicalGetData("AT_UnityContainer"));
                container.RemoveFromCallContext();
                Assert.Null(CallContextUnityWrapper.GetFromCallContext());

                stream.Position = 0;
                // After the round trip the wrapper still yields the very same container instance,
                // as Assert.Same shows.
                CallContext.LogicalSetData("AT_UnityContainer", new BinaryFormatter().Deserialize(stream));
                Assert.Same(container, CallContextUnityWrapper.GetFromCallContext());
            }
            finally
            {
                // Removing in finally keeps later tests on this thread from finding the container
                // in the call context.
                container.RemoveFromCallContext();
                container.Dispose();
            }
        }

        [Fact]
        public void Container_KeepsRegisteredInstancesAlive()
        {
            var disposable = new MemoryStream();
            IUnityContainer container = ATThreadSafeUnityContainer.Create();
            // The stream is registered twice and stays readable after the container is disposed,
            // so disposing the container leaves such instances undisposed.
            container.RegisterInstance<IDisposable>(disposable);
            container.RegisterInstance<IDisposable>(disposable);
            container.Dispose();
            Assert.True(disposable.CanRead);
        }

        [Fact]
        public void StoredPasswords_ByKeyAndLoginMode()
        {
            // A new Guid in the key keeps every run apart from entries already in the store.
            string key = "atlas-test-" + Guid.NewGuid();
            try
            {
                Assert.False(ATCredentialStoreWrapper.ExistsPassword(key));
                Assert.True(ATCredentialStoreWrapper.StorePassword(key, Login("alice", "secret"), true));
                Assert.True(ATCredentialStoreWrapper.ExistsPassword(key));

                var atlas = new ATClientLoginData(ATClientLoginMode.Atlas, "alice");
                Assert.True(ATCredentialStoreWrapper.LoadPassword(key, atlas));
                Assert.Equal("secret", atlas.Password.ToUnsecureString());

                // For Windows with user credentials, the load leaves an empty password, and for
                // Windows-integrated login it returns false.
                var windows = new ATClientLoginData(ATClientLoginMode.WindowsWithUserCredentials, "alice");
                ATCredentialStoreWrapper.LoadPassword(key, windows);
                Assert.Equal(0, windows.Password.Length);
                Assert.False(ATCredentialStoreWrapper.LoadPassword(key, new ATClientLoginData(ATClientLoginMode.WindowsIntegrated)));
            }
            finally
            {
                ATCredentialStoreWrapper.DeletePassword(key);
            }
            Assert.False(ATCredentialStoreWrapper.ExistsPassword(key));
        }

        [Fact]
        public void Addresses_AndParameters()
        {
            // The text before the first colon is the access type and the rest is host and port.
            var address = new ATServerAddressData("External:server.example:4000");
            Assert.Equal(ATServerDiscoveryAccessType.External, address.AccessType);
            Assert.Equal("server.example:4000", address.ServerAddress);
            Assert.Equal("External:server.example:4000", address.ServerAddressWithAccessType);
            Assert.Equal(new Uri("net.tcp://server.example:4000/"), address.CreateUri());
            // A bare host gets the net.tcp scheme and the default port 2230.
            Assert.Equal(new Uri("net.tcp://plain:2230/"), new ATServerAddressData("plain").CreateUri());
            Assert.True(address.AreUrisEqual(address.Clone()));
            // Same host and port, but a different access type plus auto discovery, makes the URIs
            // unequal.
            Assert.False(address.AreUrisEqual(new ATServerAddressData("Internal:server.example:4000") { AutoServerDiscovery = true }));

            // An IPv6 host is put in brackets. This URI has no trailing slash, unlike the ones
            // CreateUri gives.
            var param = new ATClientConnectorWithCustomLoginParam(typeof(IStandInContract)) { ServerHost = "::1", ServerPort = 4000, User = "bob", Password = "pw" };
            Assert.Equal(new Uri("net.tcp://[::1]:4000"), param.CreateServerUri());
            ATClientLoginData login = param.CreateLoginData();
            Assert.Equal("bob", login.UcUsername);
            Assert.Equal("pw", login.Password.ToUnsecureString());
            // CreateLoginData builds the login once and returns that same instance on later calls.
            Assert.Same(login, param.CreateLoginData());
            // With no host or port set, the parameter object points at localhost on port 2230.
            Assert.Equal(new Uri("net.tcp://localhost:2230"), new ATClientConnectorWithCustomLoginParam(typeof(IStandInContract)).CreateServerUri());

            Assert.Equal(new[] { ATClientLoginMode.WindowsIntegrated, ATClientLoginMode.WindowsWithUserCredentials, ATClientLoginMode.Atlas }, ATClientLoginModeHelper.GetAll());
            Assert.False(string.IsNullOrEmpty(ATConnectionResourceHelper.Create_InvalidTicket().Value));
        }
    }
}
