using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Connection.Discovery;
using CALBEREL.Atlas.StandIn;
using Microsoft.Win32;
using Xunit;
using static CALBEREL.Atlas.Tests.ConnectorTests;

namespace CALBEREL.Atlas.Tests
{
    /// <summary>
    /// Tests that use the sign-on settings in the registry run one after the other.
    /// </summary>
    [CollectionDefinition("Registry")]
    public class RegistryCollection
    {
    }

    /// <summary>
    /// The stand-in directory: Debian's slapd on 127.0.0.1:38900, as App.config names it.
    /// </summary>
    public sealed class DirectoryFixture : IDisposable
    {
        /// <summary>
        /// A unique temp folder per fixture holds the directory server's data and its pid file.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "calberel-atlas-slapd-" + Guid.NewGuid().ToString("N"));

        public DirectoryFixture() => Start();

        public void Start()
        {
            string script = Path.Combine(Path.GetDirectoryName(typeof(DirectoryFixture).Assembly.Location), "slapd", "start.sh");
            // The script gets the folder and the port 38900; a non-zero exit fails the fixture and
            // so every fact of the class.
            Process process = Process.Start(new ProcessStartInfo("sh", $"\"{script}\" \"{m_folder}\" 38900") { UseShellExecute = false });
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        public void Stop()
        {
            // Sends kill to the pid read from the folder, then waits up to 50 × 100 ms = 5 s for
            // the pid file to disappear, returning without error if it is still there.
            Process.Start("kill", File.ReadAllText(Path.Combine(m_folder, "slapd.pid")).Trim()).WaitForExit();
            for (int i = 0; i < 50 && File.Exists(Path.Combine(m_folder, "slapd.pid")); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        public void Dispose() => Stop();
    }

    internal static class SetupRegistry
    {
        public const string Key = @"Software\CALBEREL\UCSingleSignOn\";

        public static void Set(string a_serverUris, int? a_serverUrisOnly)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
            {
                // Null deletes the value, and false means a value that is already absent is no
                // error; any other string, including an empty one, is written as given.
                if (a_serverUris == null) key.DeleteValue("ServerUris", false); else key.SetValue("ServerUris", a_serverUris);
                // This value is written as an integer.
                if (a_serverUrisOnly == null) key.DeleteValue("ServerURIsOnly", false); else key.SetValue("ServerURIsOnly", a_serverUrisOnly.Value);
            }
        }
    }

    [Collection("Registry")]
    public class DiscoveryTests : IClassFixture<DirectoryFixture>
    {
        private readonly DirectoryFixture m_directory;

        public DiscoveryTests(DirectoryFixture a_directory)
        {
            m_directory = a_directory;
        }

        [Fact]
        public void BindingInformation_IsBuiltAndParsed()
        {
            // One binding per address, internal first then external, each prefixed with its access
            // type.
            string[] bindings = ATServerBindingInfoBuilder.CreateBindingInformation("inside:1", "outside:2");
            Assert.Equal(new[] { "Internal:inside:1", "External:outside:2" }, bindings);

            // The bindings are parsed in reverse order and still come out right, so parsing goes
            // by prefix, not by position.
            ATServerBindingInfoBuilder.CreateAddressFromBindingInformation(bindings.Reverse().ToArray(), out string internalAddress, out string externalAddress);
            Assert.Equal(("inside:1", "outside:2"), (internalAddress, externalAddress));

            // An address without a prefix parses as Unknown, and Unknown writes no prefix.
            ATServerBindingInfoBuilder.CreateAddressFromBindingInformation("plain:3", out string address, out ATServerDiscoveryAccessType accessType);
            Assert.Equal(("plain:3", ATServerDiscoveryAccessType.Unknown), (address, accessType));
            Assert.Equal("External:x", ATServerBindingInfoBuilder.CreateBindingInformation("x", ATServerDiscoveryAccessType.External));
            Assert.Equal("x", ATServerBindingInfoBuilder.CreateBindingInformation("x", ATServerDiscoveryAccessType.Unknown));
        }

        [Fact]
        public async Task Setup_ListsTheServersOfTheMachine()
        {
            try
            {
                // Semicolons and commas both separate entries. The port given for beta does not
                // survive: every entry comes back with port 2230.
                SetupRegistry.Set("alpha;beta:9000,gamma", 1);
                var servers = (await ATServerDiscoveryServiceBySetup.FindAndGetServersAsync(null)).ToList();

                Assert.Equal(new[] { "net.tcp://alpha:2230/", "net.tcp://beta:2230/", "net.tcp://gamma:2230/" }, servers.Select(s => s.Address));
                Assert.All(servers, s => Assert.Equal(ATServerDiscoverySource.Setup, s.Source));
                Assert.True(ATServerDiscoveryServiceBySetup.UseServerUrIsOnly());

                // With an empty list no servers are found, and UseServerUrIsOnly is false even
                // though the flag is still 1.
                SetupRegistry.Set("", 1);
                Assert.Empty(await ATServerDiscoveryServiceBySetup.FindAndGetServersAsync(null));
                Assert.False(ATServerDiscoveryServiceBySetup.UseServerUrIsOnly());
            }
            finally
            {
                SetupRegistry.Set(null, null);
            }
        }

        [Fact]
        public void Store_KeepsTheLastSearch()
        {
            var found = new ATServerDiscoveryResultItem { OriginalAddress = new Uri("net.tcp://found:2230/"), AccessType = ATServerDiscoveryAccessType.Internal, Source = ATServerDiscoverySource.ServiceConnectionPoint };
            var fromSetup = new ATServerDiscoveryResultItem { OriginalAddress = new Uri("net.tcp://setup:2230/"), Source = ATServerDiscoverySource.Setup };

            // The second save holds only a Setup-sourced item and does not change what Read
            // returns: the entries of the first save remain.
            ATServerDiscoveryServiceStore.Save(new[] { Tuple.Create(found, new ATServerInfo { ExternalAddress = "outside:4000" }) });
            ATServerDiscoveryServiceStore.Save(new[] { Tuple.Create(fromSetup, new ATServerInfo()) });

            var stored = ATServerDiscoveryServiceStore.Read().ToList();
            // The server's external address becomes its own entry with port 4000 and the External
            // access type, and every stored entry reports FromLastSearch.
            Assert.Equal(new[] { "net.tcp://found:2230/", "net.tcp://outside:4000/" }, stored.Select(s => s.Address));
            Assert.Equal(new[] { ATServerDiscoveryAccessType.Internal, ATServerDiscoveryAccessType.External }, stored.Select(s => s.AccessType).ToArray());
            Assert.All(stored, s => Assert.Equal(ATServerDiscoverySource.FromLastSearch, s.Source));
        }

        [Fact]
        public async Task Directory_PublishesAndFindsServers_ThatAllowDiscovery()
        {
            using (var allowed = StartServer())
            using (var hidden = StartServer())
            {
                // The hidden server reports only IsActive; it is published in the directory but
                // must not come back from the search.
                hidden.ServerInfo = new ATServerInfo { ServerInfoState = ATServerInfoStateFlags.IsActive };
                var allowedPoint = new ATUcServiceConnectionPointManager("allowed");
                var hiddenPoint = new ATUcServiceConnectionPointManager("hidden");
                try
                {
                    Assert.True(allowedPoint.Create($"Internal:127.0.0.1:{allowed.Port}", null));
                    Assert.True(hiddenPoint.Create($"Internal:127.0.0.1:{hidden.Port}", null));

                    // The client cache is passed to the search, which must return the allowed
                    // server alone.
                    var servers = (await ATServerDiscoveryServiceByAd.FindAndGetServersAsync(new ATConnectionInformationServiceClientCache())).ToList();

                    var server = Assert.Single(servers);
                    Assert.Equal(allowed.Address, server.OriginalAddress);
                    Assert.Equal(ATServerDiscoveryAccessType.Internal, server.AccessType);
                    Assert.Equal(ATServerDiscoverySource.ServiceConnectionPoint, server.Source);

                    // With the flag at 1, FindServerAsync returns only the setup server and leaves
                    // the directory aside.
                    SetupRegistry.Set("setuponly", 1);
                    var all = await new ATServerDiscoveryService(typeof(IATConnectionInformationService), new ATConnectionInformationServiceClientCache()).FindServerAsync(true, "");
                    Assert.Equal(new[] { "net.tcp://setuponly:2230/" }, all.Select(s => s.Address));
                    SetupRegistry.Set("setuponly", 0);
                    all = await new ATServerDiscoveryService(typeof(IATConnectionInformationService), new ATConnectionInformationServiceClientCache()).FindServerAsync(true, "127.0.0.1");
                    Assert.Equal(new[] { allowed.Address.ToString() }, all.Select(s => s.Address));
                }
                finally
                {
                    SetupRegistry.Set(null, null);
                    allowedPoint.Remove();
                    hiddenPoint.Remove();
                }
            }
        }

        [Fact]
        public void ConnectionPoint_IsCreatedUpdatedAndRemoved()
        {
            var manager = new ATUcServiceConnectionPointManager("managed");
            Assert.True(manager.Create(new[] { "Internal:inside:2230", "External:outside:443" }, null));

            // FindConnectionPoints lists every point in the directory; the test picks out its own
            // by one of its bindings.
            ATServiceConnectionPoint point = ATUcServiceConnectionPointManager.FindConnectionPoints().Single(p => p.SvcBindings.Contains("Internal:inside:2230"));
            Assert.Equal(new[] { "Internal:inside:2230", "External:outside:443" }, point.SvcBindings);
            Assert.Equal(point.SvcBindings, ATUcServiceConnectionPointManager.GetConnectionPointByGuid(point.ObjectGuid).SvcBindings);

            // Update replaces the whole binding list, so the two original bindings give way to the
            // single new one.
            Assert.True(manager.Update(new[] { new ATServerAddressData("Internal:moved:2230") }));
            Assert.Equal(new[] { "Internal:moved:2230" }, ATUcServiceConnectionPointManager.GetConnectionPointByGuid(point.ObjectGuid).SvcBindings);

            // Against this directory, adding a right for Everyone returns false.
            Assert.False(manager.AddRight(new NTAccount("Everyone")));

            // After Remove, the GUID lookup gives null and a further Update returns false.
            Assert.True(manager.Remove());
            Assert.Null(ATUcServiceConnectionPointManager.GetConnectionPointByGuid(point.ObjectGuid));
            Assert.False(manager.Update(new[] { new ATServerAddressData("Internal:gone:2230") }));
        }

        [Fact]
        public async Task UnreachableDirectory_GivesNoServers()
        {
            // Stops the class's shared directory server; the finally block starts it again so
            // later facts still have it.
            m_directory.Stop();
            try
            {
                Assert.Empty(await ATServerDiscoveryServiceByAd.FindAndGetServersAsync(new ATConnectionInformationServiceClientCache()));
            }
            finally
            {
                m_directory.Start();
            }
        }
    }
}
