using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Connection.Connector;
using CALBEREL.Atlas.CredentialStore;
using CALBEREL.Atlas.StandIn;
using Microsoft.Win32;
using Xunit;
using static CALBEREL.Atlas.Tests.ConnectorTests;

namespace CALBEREL.Atlas.Tests
{
    /// <summary>
    /// Shares the Registry collection with DiscoveryTests, so registry writes from the two classes
    /// never run at the same time.
    /// </summary>
    [Collection("Registry")]
    public class ConfigManagerTests : System.IDisposable
    {
        private const string AppKey = @"Software\CALBEREL\ConfigManagerTests";
        private const string StoreKey = "CALBEREL ConfigManagerTests";
        /// <summary>
        /// These defaults are what ClearAllSettings falls back to at the end of the first fact: the
        /// guest user, the default server and Atlas mode.
        /// </summary>
        private readonly ATClientConnectorConfigManager m_config = new ATClientConnectorConfigManager(AppKey, StoreKey, a_defaultUcUserName: "guest", a_defaultServerUri: "Internal:net.tcp://default:2230/", a_defaultLoginMode: ATClientLoginMode.Atlas);

        public ConfigManagerTests()
        {
            // Passing false makes a missing key no error, so the very first run starts cleanly
            // too; the machine key is opened in the 32-bit view because the language test writes
            // there.
            Registry.CurrentUser.DeleteSubKeyTree(AppKey, false);
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).DeleteSubKeyTree(AppKey, false);
            ATCredentialStoreWrapper.DeletePassword(StoreKey);
        }

        /// <summary>
        /// Each fact gets a fresh instance of this class, so the manager is disposed once per fact.
        /// </summary>
        public void Dispose() => m_config.Dispose();

        [Fact]
        public void Settings_AreSavedAndLoaded_WithThePasswordInTheStore()
        {
            ATClientLoginData login = Login("alice", "secret");
            login.SavePassword = true;
            var server = new ATServerAddressData("Internal:net.tcp://server:2230/");
            // True means the save changed what is stored; the case-only change of the user name
            // below returns false.
            Assert.True(m_config.SaveLastLoginData(login, server, true));
            // The returned stamp identifies the stored login; loading the same data into a dialog
            // init later must give back the identical stamp.
            string stamp = m_config.LoadLastLoginData(out ATClientLoginData loaded, out ATServerAddressData loadedServer);
            Assert.NotEmpty(stamp);
            Assert.Equal((ATClientLoginMode.Atlas, "secret", "Internal:net.tcp://server:2230/"), (loaded.LoginMode, loaded.Password.ToUnsecureString(), loadedServer.ServerAddressWithAccessType));
            // A user name that differs only in case is no change, but its spelling is kept.
            loaded.UcUsername = "ALICE";
            Assert.False(m_config.SaveLastLoginData(loaded, loadedServer, false));

            var init = new ATConnectionDialogInit();
            Assert.Equal(stamp, m_config.LoadLastLoginData(init));
            // Both flags are set because the password was saved with SavePassword on, so the
            // dialog shows a placeholder instead of the real password.
            Assert.True(init.ShowDummyPassword && init.SaveUserPassword);
            Assert.Equal("ALICE", init.LoginData.UcUsername);

            // The language is the user's, else the machine's, else the UI culture.
            Assert.Equal(CultureInfo.CurrentUICulture.Name, m_config.LanguageName);
            // No user-level value exists yet, so after this write LanguageName reads the
            // machine-wide value.
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(AppKey))
            {
                machine.SetValue("Language", "de-DE");
            }
            Assert.Equal("de-DE", m_config.LanguageName);
            // Setting the property writes a user-level value, which then outranks the machine
            // value written above.
            m_config.LanguageName = "fr-FR";
            Assert.Equal("fr-FR", m_config.LanguageName);

            // Clearing drops the saved user, server and password flag, so the manager reports the
            // constructor's defaults again.
            m_config.ClearAllSettings();
            Assert.Equal(("guest", "Internal:net.tcp://default:2230/", false), (m_config.LastUcUsername, m_config.ServerUri, m_config.ShouldSavePassword));
        }

        [Fact]
        public async Task ConnectAsync_SavesTheDialogsAnswer_ConnectsAndDisconnects()
        {
            using (StandInServer server = StartServer())
            {
                var dialog = new ScriptedDialog(ScriptedDialog.Connect("alice", "secret", "Internal:" + server.Address));

                // ConnectAsync takes a factory, so a dialog is only built when one must be shown.
                Assert.True(await m_config.ConnectAsync<IStandInContract>(() => dialog));

                Assert.True(m_config.IsConnected);
                Assert.Equal(ATConnectionState.Connected, m_config.Connector.State);
                Assert.Equal("Internal:" + server.Address, m_config.ServerUri);
                Assert.Equal("alice", m_config.LastUcUsername);
                Assert.Equal(1, server.LoggedInSessions);
                // While already connected, a second call returns true without showing anything:
                // the first dialog still has a single recorded showing.
                Assert.True(await m_config.ConnectAsync<IStandInContract>(() => new ScriptedDialog()));
                Assert.Single(dialog.Shown);
                // A new password alone connects again with it.
                ATClientConnector first = m_config.Connector;
                // This answer clears the Windows user name and domain before returning; the true
                // argument below makes ConnectAsync show the dialog again and replace the
                // connector.
                var newPassword = new ScriptedDialog(a_init =>
                {
                    ATConnectionDialogResult answer = ScriptedDialog.Connect("alice", "secret", "Internal:" + server.Address)(a_init);
                    answer.LoginData.WindowsUsername = answer.LoginData.WindowsDomain = "";
                    return answer;
                });
                Assert.True(await m_config.ConnectAsync<IStandInContract>(() => newPassword, true));
                Assert.NotSame(first, m_config.Connector);

                // Disconnecting drops the connector itself, not just its state.
                await m_config.DisconnectAsync();
                Assert.False(m_config.IsConnected);
                Assert.Null(m_config.Connector);
            }
        }

        [Fact]
        public async Task ConnectAsync_ShowsTheErrorAfterAFailure_AndStopsOnCancel()
        {
            using (StandInServer server = StartServer())
            {
                // The first answer carries a wrong password, so the loop shows the dialog again,
                // this time with the failure text in ErrorMessage, and the second answer connects.
                var dialog = new ScriptedDialog(
                    ScriptedDialog.Connect("alice", "wrong", "Internal:" + server.Address),
                    ScriptedDialog.Connect("alice", "secret", "Internal:" + server.Address));
                Assert.True(await m_config.ConnectAsync<IStandInContract>(() => dialog));
                Assert.Null(dialog.Shown[0].ErrorMessage);
                Assert.NotEmpty(dialog.Shown[1].ErrorMessage);
                await m_config.DisconnectAsync();

                // A cancel ends the loop at once: ConnectAsync returns false after one showing.
                var cancel = new ScriptedDialog(ScriptedDialog.Cancel);
                Assert.False(await m_config.ConnectAsync<IStandInContract>(() => cancel));
                Assert.Single(cancel.Shown);

                // An empty server address ends the connect without a connector.
                var noServer = new ScriptedDialog(ScriptedDialog.Connect("alice", "secret", ""));
                Assert.False(await m_config.ConnectAsync<IStandInContract>(() => noServer));
                Assert.Single(noServer.Shown);
                Assert.Null(m_config.Connector);
            }
        }
    }
}
