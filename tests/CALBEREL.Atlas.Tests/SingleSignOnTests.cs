/*
 * Exercises the single sign-on path of the client connector against a test server, a shared peer
 * process and a second app running in its own process. ScriptedDialog stands in for the user: it
 * answers each connection dialog from a queue and records what was shown. The last-login state
 * lives under a per-user registry key and in the credential store. The constructor and Dispose
 * reset the peer, the registry, the stored password and the setup registry, so every test starts
 * from the same empty state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Connection.UcSingleSignOn;
using CALBEREL.Atlas.CredentialStore;
using CALBEREL.Atlas.StandIn;
using Microsoft.Win32;
using Unity;
using Xunit;
using static CALBEREL.Atlas.Tests.ConnectorTests;

namespace CALBEREL.Atlas.Tests
{
    /// <summary>
    /// The caller's dialog, answering from a script.
    /// </summary>
    internal class ScriptedDialog : IATConnectionDialogHandler
    {
        /// <summary>
        /// Answers are used in order, one per Show call. Once the queue is empty, every further
        /// call reports Failed, so an unexpected dialog fails the connection and still appears in
        /// Shown.
        /// </summary>
        private readonly Queue<Func<ATConnectionDialogInit, ATConnectionDialogResult>> m_answers;

        public ScriptedDialog(params Func<ATConnectionDialogInit, ATConnectionDialogResult>[] a_answers)
        {
            m_answers = new Queue<Func<ATConnectionDialogInit, ATConnectionDialogResult>>(a_answers);
        }

        /// <summary>
        /// Holds the error message and UI options of every dialog, including those past the
        /// script's end. Tests count these entries and check why each dialog appeared.
        /// </summary>
        public List<(string ErrorMessage, ATConnectionDialogUiOptions Options)> Shown { get; } = new List<(string, ATConnectionDialogUiOptions)>();

        public ATConnectionDialogResult Show(ATConnectionDialogInit a_init)
        {
            Shown.Add((a_init.ErrorMessage, a_init.UiOptions));
            return m_answers.Count > 0 ? m_answers.Dequeue()(a_init) : new ATConnectionDialogResult { Button = ATConnectionDialogResultButton.Failed };
        }

        public static Func<ATConnectionDialogInit, ATConnectionDialogResult> Connect(string a_user, string a_password, string a_server = null)
        {
            // The answer keeps AutoAuthentication from the dialog's own init data and keeps the
            // init's server unless a server is given. It always reports the password as changed.
            return a_init => new ATConnectionDialogResult
            {
                Button = ATConnectionDialogResultButton.Connect,
                LoginData = new ATClientLoginData(ATClientLoginMode.Atlas, a_user) { Password = a_password.CreateSecureStringFromString(), AutoAuthentication = a_init.LoginData.AutoAuthentication },
                ServerAddress = a_server == null ? a_init.ServerAddress : new ATServerAddressData(a_server),
                UserHasPasswordChanged = true
            };
        }

        /// <summary>
        /// Button None is what the connector turns into a user cancel, as the offline test shows by
        /// expecting UserCanceled; Failed is reserved for an exhausted script.
        /// </summary>
        public static ATConnectionDialogResult Cancel(ATConnectionDialogInit a_init) => new ATConnectionDialogResult { Button = ATConnectionDialogResultButton.None };
    }

    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these never overlap with any
    /// other class in the "Registry" collection that touches the same key.
    /// </summary>
    [Collection("Registry")]
    public class SingleSignOnTests : IDisposable
    {
        /// <summary>
        /// Per-user key for the last login settings; its Discovery subkey holds the list of found
        /// servers.
        /// </summary>
        private const string SsoKey = @"Software\CALBEREL\UCSingleSignOn";

        /// <summary>
        /// Passing false to DeleteSubKeyTree keeps it from throwing when the key does not exist
        /// yet, which is the normal case on a first run.
        /// </summary>
        public SingleSignOnTests()
        {
            StopPeer();
            Registry.CurrentUser.DeleteSubKeyTree(SsoKey, false);
            ATCredentialStoreWrapper.DeletePassword(ATUcSingleSignOnHelper.CredentialStoreKey);
            SetupRegistry.Set(null, null);
        }

        public void Dispose()
        {
            StopPeer();
            SetupRegistry.Set(null, null);
        }

        private static void StopPeer()
        {
            // After the kill, waits at most 50 × 100 ms = 5 seconds for the process to disappear.
            // Comparing with true treats any other result as not running.
            ATUcSingleSignOnProcessObserver.KillIfExist();
            for (int i = 0; i < 50 && ATUcSingleSignOnProcessObserver.IsRunning() == true; i++)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        private static void StoreFoundServers(params StandInServer[] a_servers)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SsoKey + @"\Discovery"))
            {
                // Each entry is "Internal:" plus the address, the same form that ServerUri and
                // LoadLastServer use, so tests can compare them directly.
                key.SetValue("ServerList", a_servers.Select(s => "Internal:" + s.Address).ToArray());
            }
        }

        /// <summary>
        /// Writes a manual-mode last login: discovery and automatic authentication off, a fixed
        /// user name, and the password in the credential store. A null server leaves ServerUri
        /// unset, so the connector has no server and must ask for one.
        /// </summary>
        private static void StoreLastLogin(StandInServer a_server, bool a_connectedBefore = true)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SsoKey))
            {
                key.SetValue("AutoServerDiscovery", "False");
                key.SetValue("AutoAuthentication", "False");
                key.SetValue("LastLoginType", "Atlas");
                key.SetValue("UcUsername", "alice");
                key.SetValue("WasConnectedBeforeOnThisMachine", a_connectedBefore.ToString());
                if (a_server != null)
                {
                    key.SetValue("ServerUri", "Internal:" + a_server.Address);
                }
            }
            ATCredentialStoreWrapper.StorePassword(ATUcSingleSignOnHelper.CredentialStoreKey, Login("alice", "secret"), true);
        }

        /// <summary>
        /// Another app of the user, in a process of its own: the stand-in server's program in its
        /// single sign-on mode.
        /// </summary>
        private sealed class OtherApp : IDisposable
        {
            private readonly Process m_process;
            private readonly List<string> m_lines = new List<string>();

            public OtherApp(string a_flags = "")
            {
                // The peer writes to the output of the app that started it; started from here, it
                // does not write to a pipe that ends with the other app.
                using (var peer = new ATUcSingleSignOnConnector())
                {
                    peer.Start();
                    // The peer must be connected within 60 seconds before the other app is
                    // launched; otherwise the assertion fails in the constructor.
                    Assert.True(peer.WaitForConnected(TimeSpan.FromSeconds(60), false));
                }
                string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StandInServer.exe");
                // Runs the program under mono with the given flags after --sso-app. Its stdout
                // lines are collected for assertions, and closing its stdin is how Dispose asks it
                // to end.
                m_process = Process.Start(new ProcessStartInfo("mono", $"\"{program}\" --sso-app {a_flags}") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
                // The handler runs on a reader thread while tests poll Lines, hence the lock; a
                // null Data marks the end of the stream and is dropped.
                m_process.OutputDataReceived += (s, e) => { lock (m_lines) if (e.Data != null) m_lines.Add(e.Data); };
                m_process.BeginOutputReadLine();
            }

            public string[] Lines { get { lock (m_lines) return m_lines.ToArray(); } }

            /// <summary>
            /// Takes the latest line starting with "State " and cuts the six-character prefix:
            /// "State Connected" gives "Connected". The result is null until such a line arrives.
            /// </summary>
            public string State => Lines.LastOrDefault(l => l.StartsWith("State "))?.Substring(6);

            public void Kill() => m_process.Kill();

            public void Dispose()
            {
                // A process that already exited, such as one killed by a test, is only disposed;
                // otherwise it gets 20 seconds to quit after its stdin closes before being killed.
                if (!m_process.HasExited)
                {
                    m_process.StandardInput.Close();
                    if (!m_process.WaitForExit(20000))
                    {
                        m_process.Kill();
                    }
                }
                m_process.Dispose();
            }
        }

        private static ATClientConnector Create(ScriptedDialog a_dialog, bool a_automaticReconnect = false)
        {
            return ATClientConnector.CreateWithUcSingleSignOn<IStandInContract>(a_dialog, a_automaticReconnect);
        }

        [Fact]
        public async Task AutoMode_FirstStart_AsksForCredentials_SavesSuccess_ThenReconnectsQuietly()
        {
            using (var server = StartServer())
            {
                StoreFoundServers(server);
                // The first answer uses a wrong password, so the second dialog shows the
                // login-failed message before the right password succeeds.
                var dialog = new ScriptedDialog(ScriptedDialog.Connect("alice", "wrong"), ScriptedDialog.Connect("alice", "secret"));
                using (var connector = Create(dialog))
                {
                    OpenConnectionResult result = await connector.OpenAsync();

                    Assert.Equal(ATConnectionState.Connected, result.State);
                    Assert.Equal("alice", connector.UcUsername);
                    // The first dialog explains that no automatic login was possible, and the
                    // second that the login failed. The server and user saved afterwards come from
                    // the successful attempt.
                    Assert.Equal(new[] { ResX.Ids_Connection_NoAutoLogin, ResX.Ids_ConnectionLoginFailed }, dialog.Shown.Select(s => s.ErrorMessage));
                    Assert.Equal("Internal:" + server.Address, ATClientConnectorUcSsoConfigManager.Instance.LoadLastServer());
                    Assert.Equal("alice", ATClientConnectorUcSsoConfigManager.Instance.LoadLastUsername());
                    connector.Close();
                }

                // An empty script turns any dialog into a recorded failure, so this open must
                // succeed from the saved settings alone.
                var quiet = new ScriptedDialog();
                using (var connector = Create(quiet))
                {
                    Assert.Equal(ATConnectionState.Connected, (await connector.OpenAsync()).State);
                    Assert.Empty(quiet.Shown);
                    Assert.True(connector.WasConnectedBeforeOnThisMachine);
                }

                // In a new session, without a saved password, the password is asked for; a wrong one
                // under the same name asks again.
                StopPeer();
                // Simulates a new session: the peer is stopped and the settings are rewritten from
                // scratch, with automatic server discovery switched back on.
                Registry.CurrentUser.DeleteSubKeyTree(SsoKey, false);
                StoreLastLogin(server);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SsoKey))
                {
                    key.SetValue("AutoServerDiscovery", "True");
                }
                var again = new ScriptedDialog(ScriptedDialog.Connect("alice", "wrong"), ScriptedDialog.Connect("alice", "secret"));
                using (var connector = Create(again))
                {
                    Assert.Equal(ATConnectionState.Connected, (await connector.OpenAsync()).State);
                    Assert.Equal(2, again.Shown.Count);
                    // The retry after a wrong password must offer the same dialog options as the
                    // first attempt.
                    Assert.Equal(again.Shown[0].Options, again.Shown[1].Options);
                }
            }
        }

        [Fact]
        public async Task AutoMode_CancelInTheDialog_WorksOffline()
        {
            using (var server = StartServer())
            {
                StoreFoundServers(server);
                using (var connector = Create(new ScriptedDialog(ScriptedDialog.Cancel)))
                {
                    OpenConnectionResult result = await connector.OpenAsync();

                    Assert.Equal(ATConnectionState.NotConnected, result.State);
                    Assert.True(result.UserCanceled);
                    // A cancel must leave the connector offline without any session having logged
                    // in on the server.
                    Assert.Equal(0, server.LoggedInSessions);
                }
            }
        }

        [Fact]
        public async Task AutoMode_AllServersDown_AsksForAServer()
        {
            using (var server = StartServer())
            {
                StoreFoundServers(server);
                // The server is listed as found but then stopped, so discovery can only turn up a
                // server that does not answer.
                server.Stop();
                var dialog = new ScriptedDialog(ScriptedDialog.Cancel);
                using (var connector = Create(dialog))
                {
                    OpenConnectionResult result = await connector.OpenAsync();

                    Assert.Equal(ATConnectionState.NotConnected, result.State);
                    var shown = Assert.Single(dialog.Shown);
                    Assert.Equal(ResX.Ids_Connection_NoServerWithAutoConnection, shown.ErrorMessage);
                    // The single dialog names the missing server and offers the field for entering
                    // a server address.
                    Assert.True(shown.Options.HasFlag(ATConnectionDialogUiOptions.ShowGetServerAddress));
                }
            }
        }

        [Fact]
        public async Task ManualMode_StoredServer_AndUnknownServerAskedFor()
        {
            using (var server = StartServer())
            {
                StoreLastLogin(server);
                var quiet = new ScriptedDialog();
                using (var connector = Create(quiet))
                {
                    Assert.Equal(ATConnectionState.Connected, (await connector.OpenAsync()).State);
                    Assert.Empty(quiet.Shown);
                }

                Registry.CurrentUser.DeleteSubKeyTree(SsoKey, false);
                // Second phase: no stored server, not connected before on this machine, and only
                // the discovery list to go on, so a dialog must appear.
                StoreLastLogin(null, false);
                StoreFoundServers(server);
                var offered = new List<string>();
                var dialog = new ScriptedDialog(a_init =>
                {
                    // The search for the dialog ran while it was shown: what it found stays offered.
                    System.Threading.Thread.Sleep(3000);
                    // Deleting the Discovery key after the wait checks that results found earlier
                    // stay offered, instead of the search reading the now empty list again.
                    Registry.CurrentUser.DeleteSubKeyTree(SsoKey + @"\Discovery");
                    offered.AddRange(a_init.ServerDiscoveryUiSupport.FindServerAsync(false, "").Result.Select(s => s.Address));
                    // The dialog then connects by giving the server address explicitly.
                    return ScriptedDialog.Connect("alice", "secret", "Internal:" + server.Address)(a_init);
                });
                using (var connector = Create(dialog))
                {
                    Assert.Equal(ATConnectionState.Connected, (await connector.OpenAsync()).State);
                    Assert.True(Assert.Single(dialog.Shown).Options.HasFlag(ATConnectionDialogUiOptions.ShowGetServerAddress));
                    Assert.Contains(server.Address.ToString(), offered);
                }
            }
        }

        [Fact]
        public async Task ManualMode_WithServerUrisOnly_FallsBackToTheSetupServers()
        {
            // The server on the default port accepts only one account. The last-login server is
            // stopped before connecting, so the counted session can only come from the setup
            // registry's server at 127.0.0.1.
            using (var server = new StandInServer(ATServerAddressHelper.DefaultPort, new Dictionary<string, string> { { "alice", "secret" } }))
            using (var other = StartServer())
            {
                server.Start();
                SetupRegistry.Set("127.0.0.1", 1);
                StoreLastLogin(other);
                other.Stop();
                using (var connector = Create(new ScriptedDialog()))
                {
                    Assert.Equal(ATConnectionState.Connected, (await connector.OpenAsync()).State);
                    Assert.Equal(1, server.LoggedInSessions);
                }
            }
        }

        [Fact]
        public async Task OnlineMode_IsSharedByAllApps()
        {
            using (var server = StartServer())
            {
                StoreLastLogin(server);
                using (var first = Create(new ScriptedDialog()))
                using (var second = new OtherApp("--reconnect"))
                {
                    Assert.Equal(ATConnectionState.Connected, (await first.OpenAsync()).State);
                    Assert.True(await Eventually(() => second.State == "Connected", 60));

                    // Going offline through one connector must reach the other process through the
                    // peer; the mode is shared, not per app.
                    first.SwitchToOnlineOrOffline(false);

                    Assert.True(await Eventually(() => second.State == "Disconnected"));
                    Assert.True(await Eventually(() => first.State == ATConnectionState.NotConnected && !first.IsOnlineMode));

                    first.SwitchToOnlineOrOffline(true);

                    Assert.True(await Eventually(() => second.State == "Connected" && first.State == ATConnectionState.Connected, 30));

                    // A connector that was closed stays closed when the shared mode goes online.
                    first.Close();
                    first.SwitchToOnlineOrOffline(false);
                    Assert.True(await Eventually(() => second.State == "Disconnected"));
                    first.SwitchToOnlineOrOffline(true);
                    Assert.True(await Eventually(() => second.State == "Connected", 30));
                    // Gives the closed connector three seconds in which it could reconnect; it
                    // must still be NotConnected.
                    await Task.Delay(3000);
                    Assert.Equal(ATConnectionState.NotConnected, first.State);
                }
            }
        }

        [Fact]
        public async Task Lock_OfAnAppThatIsGone_IsFreed()
        {
            using (var server = StartServer())
            {
                StoreFoundServers(server);
                using (var connector = Create(new ScriptedDialog()))
                {
                    using (var other = new OtherApp("--hang-in-dialog"))
                    {
                        Assert.True(await Eventually(() => other.Lines.Contains("Dialog shown"), 60));
                        other.Kill();
                    }
                    // Settings are stored only after the kill, so this open can log in quietly
                    // once the lock is free.
                    StoreLastLogin(server);
                    Task<OpenConnectionResult> open = connector.OpenAsync();
                    // WhenAny returns whichever task ends first; Assert.Same fails if the
                    // 45-second delay wins, meaning the lock was never freed.
                    Assert.Same(open, await Task.WhenAny(open, Task.Delay(45000)));
                    Assert.Equal(ATConnectionState.Connected, open.Result.State);
                }
            }
        }

        [Fact]
        public async Task ClientMethods_RunThroughThePeer()
        {
            using (var server = StartServer())
            {
                StoreLastLogin(server);
                using (var connector = Create(new ScriptedDialog()))
                using (var other = new OtherApp())
                {
                    await connector.OpenAsync();
                    Assert.True(await Eventually(() => other.State == "Connected", 60));
                    var service = connector.Unity.Resolve<IATUcSingleSignOnService>();

                    // The local handler answers "hello", and the other app answers "hello from the
                    // app" and prints "Greet ran". Results are sorted so the check does not depend
                    // on the order the clients answer in.
                    service.RegisterAndReplaceClientMethod("Greet", p => new ATUcSingleSignOnMethodResult { MethodId = p.MethodId, Result = true, ErrorMessage = "hello" });
                    var results = service.ExecuteMethodOnAllClients(new ATUcSingleSignOnMethodParam("Greet"));
                    Assert.Equal(new[] { "hello", "hello from the app" }, results.Select(r => r.ErrorMessage).OrderBy(m => m));
                    Assert.All(results, r => Assert.True(r.Result));
                    Assert.Contains("Greet ran", other.Lines);

                    service.ClearRegisteredClientMethod("Greet");
                    results = service.ExecuteMethodOnAllClients(new ATUcSingleSignOnMethodParam("Greet"));
                    // After the clear, the local client reports false while the other app still
                    // reports true; sorting puts false first.
                    Assert.Equal(new[] { false, true }, results.Select(r => r.Result).OrderBy(r => r));
                    Assert.Equal(new[] { true, true }, service.ExecuteMethodOnAllClients(new ATUcSingleSignOnMethodParam(ATUcSingleSignOnMethodParam.MethodIds.FlushLog)).Select(r => r.Result));
                    service.ShowConnectionSettings();
                }
            }
        }

        [Fact]
        public async Task PeerChannel_StartsThePeer_AndReconnectsAfterItWasRestarted()
        {
            using (var connector = new ATUcSingleSignOnConnector())
            {
                var states = new List<ATConnectionState>();
                // States are added by the event while the polling below reads them, so both sides
                // lock the list.
                connector.ConnectionToUcSingleSignOnChanged += (s, e) => { lock (states) states.Add(e.State); };
                connector.Start();
                Assert.True(connector.WaitForConnected(TimeSpan.FromSeconds(60), false));
                Assert.True(ATUcSingleSignOnProcessObserver.IsRunning());
                // Lock hands out a positive id. A call with any other id fails with a fault whose
                // detail names the wrong-id exception type, and the lock is then released with the
                // right id.
                int lockId = connector.Connection.Lock();
                Assert.True(lockId > 0);
                var wrongId = Assert.Throws<FaultException<ExceptionDetail>>(() => connector.Connection.SetConnectionAllowed(lockId + 1, ATAllowedConnectionMode.Online));
                Assert.Equal(typeof(ATUcSingleSignOnWrongIdException).FullName, wrongId.Detail.Type);
                connector.Connection.Unlock(lockId);
                // The mode that the peer reports is known without a handler for its change.
                Assert.Equal(ATAllowedConnectionMode.Online, connector.Connection.GetConnectionAllowed());
                connector.Connection.SwitchToOnlineOrOfflineMode(false);
                Assert.True(await Eventually(() => connector.Connection.GetConnectionAllowed() == ATAllowedConnectionMode.Offline));
                connector.Connection.SwitchToOnlineOrOfflineMode(true);

                // Killing the peer must raise a NotConnected change within 45 seconds.
                // WaitForConnected then shows the connector coming back on its own within 60
                // seconds.
                StopPeer();

                Assert.True(await Eventually(() => { lock (states) return states.Contains(ATConnectionState.NotConnected); }, 45));
                Assert.True(connector.WaitForConnected(TimeSpan.FromSeconds(60), false));
                connector.Stop();
            }

            // A connector disposed without Stop does not start the peer again.
            using (var disposed = new ATUcSingleSignOnConnector())
            {
                disposed.Start();
                Assert.True(disposed.WaitForConnected(TimeSpan.FromSeconds(60), false));
            }
            StopPeer();
            // Waits 13 seconds after killing the peer and expects nothing to have started it
            // again.
            await Task.Delay(13000);
            Assert.NotEqual(true, ATUcSingleSignOnProcessObserver.IsRunning());

            // Stop ends the start's retries against a peer that does not answer.
            string silent = Path.Combine(Path.GetTempPath(), "UcSingleSignOn");
            // A copy of /bin/sleep under the peer's name runs for 60 seconds without ever
            // answering the channel; Stop must still return within 15 seconds.
            File.Copy("/bin/sleep", silent, true);
            using (Process.Start(silent, "60"))
            using (var connector = new ATUcSingleSignOnConnector())
            {
                connector.Start();
                await Task.Delay(2000);
                var watch = Stopwatch.StartNew();
                connector.Stop();
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), watch.Elapsed.ToString());
            }
        }

        [Fact]
        public void PeerChannel_PeerThatCannotBeStarted_IsReported()
        {
            string peer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UcSingleSignOn.exe");
            // The peer program is moved away for this test and moved back in finally, even when an
            // assertion fails.
            File.Move(peer, peer + ".away");
            try
            {
                using (var connector = new ATUcSingleSignOnConnector())
                {
                    connector.Start();
                    // With its last argument true, WaitForConnected throws an
                    // ATConnectionException carrying the no-access message within 5 seconds, where
                    // other tests assert on a returned result.
                    var error = Assert.Throws<ATConnectionException>(() => connector.WaitForConnected(TimeSpan.FromSeconds(5), true));
                    Assert.Equal(ResX.Ids_ConnectionNoAccessToUcSsoObj.Value, error.Message);
                    connector.Stop();
                }
            }
            finally
            {
                File.Move(peer + ".away", peer);
            }
        }

        [Fact]
        public async Task Settings_AreSavedOnlyOverTheSameTimestamp()
        {
            var config = ATClientConnectorUcSsoConfigManager.Instance;
            // The returned token marks the state that was read. Fresh settings have automatic
            // server discovery on.
            string token = config.LoadLastLoginData(out ATClientLoginData login, out ATServerAddressData server);
            Assert.True(server.AutoServerDiscovery);

            login = Login("alice", "secret");
            login.SavePassword = true;
            var changed = new List<string>();
            System.ComponentModel.PropertyChangedEventHandler handler = (s, e) => { lock (changed) changed.Add(e.PropertyName); };
            config.PropertyChanged += handler;
            try
            {
                // Saving with an unchanged token succeeds and marks the password for saving.
                Assert.True(config.SaveLastLoginDataIfTimestampNotChanged(login, new ATServerAddressData("Internal:host:2230"), true, token));
                config.WasConnectedBeforeOnThisMachine = true;
                config.LanguageName = "fr-FR";
                // Each setting that changed is announced.
                var names = new[] { "ShouldSavePassword", "WasConnectedBeforeOnThisMachine", "Language" };
                Assert.True(await Eventually(() => { lock (changed) return names.All(changed.Contains); }, 5));
            }
            finally
            {
                config.PropertyChanged -= handler;
            }
            // The earlier saves changed the stored state, so the old token is refused and the
            // second login is not written.
            Assert.False(config.SaveLastLoginDataIfTimestampNotChanged(Login("bob", "x"), new ATServerAddressData("Internal:other:2230"), true, token));

            string newToken = config.LoadLastLoginData(out login, out server);
            Assert.NotEqual(token, newToken);
            Assert.Equal("alice", login.UcUsername);
            Assert.Equal("secret", login.Password.ToUnsecureString());
            Assert.Equal("host:2230", server.ServerAddress);
            // LoadLastServer keeps the "Internal:" prefix that ServerAddress does not carry.
            Assert.Equal("host:2230", config.LoadLastServer().Substring("Internal:".Length));
        }
    }
}
