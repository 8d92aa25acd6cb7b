/*
 * Keeps the servers found by the last discovery in a per-user multi-string registry value and
 * reads them back as discovery results. Save receives each discovered item paired with its server
 * info. It writes only when at least one item came from a source other than setup or the stored
 * list. It then stores an internal binding entry for each item with server info, plus an external
 * entry when that info has an external address. Read converts stored entries back through the
 * binding-info builder and marks them as from the last search. Errors are logged and do not escape
 * Read or Save.
 */
using System;
using System.Collections.Generic;
using CALBEREL.Atlas.Log;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.Connection.Discovery
{
    public static class ATServerDiscoveryServiceStore
    {
        public static Task<IEnumerable<ATServerDiscoveryResultItem>> FindAndGetServersAsync()
        {
            // Read catches its own errors, so the task completes with an empty result rather than
            // faulting.
            return Task.Run(() =>
                {
                    return Read();
                }
            );
        }

        internal static IEnumerable<ATServerDiscoveryResultItem> Read()
        {
            try
            {
                // Read from HKCU, so each user has their own list; a missing value reads as an
                // empty array.
                var serverAddresses = ATRegistryHelper.ReadCurrentUser<string[]>(@"Software\CALBEREL\UCSingleSignOn\Discovery", "ServerList", new string[0], ATClientConnectionDefines.RegistryView);
                return CreateServerDiscoveryResultItems(serverAddresses);
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.ERROR(ex);
            }

            // Reached only after an exception.
            return new ATServerDiscoveryResultItem[0];
        }

        internal static void Save(IEnumerable<Tuple<ATServerDiscoveryResultItem, ATServerInfo>> a_allServers)
        {
            try
            {
                // If every item came from setup or from the stored list, nothing new was found and
                // the stored list is left as it is.
                if (!ShouldSave(a_allServers))
                {
                    AtlasCltLog.Connection.TRACE("Keine neuen Server vorhanden! Speichern nicht notwendig.");
                    return;
                }

                AtlasCltLog.Connection.TRACE("Serverliste wird gespeichert.");

                var serverAddresses = CreateServerList(a_allServers);

                // Overwrites the whole value with the new list; nothing from the old list is
                // merged in.
                ATRegistryHelper.WriteCurrentUser(@"Software\CALBEREL\UCSingleSignOn\Discovery", "ServerList", serverAddresses, ATClientConnectionDefines.RegistryView);
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.ERROR(ex);
            }
        }

        private static string[] CreateServerList(IEnumerable<Tuple<ATServerDiscoveryResultItem, ATServerInfo>> a_allServers)
        {
            var servers = new List<string>();

            foreach (var itemPair in a_allServers)
            {
                var item = itemPair.Item1;
                var serverInfo = itemPair.Item2;

                // A pair without server info contributes nothing, so that server drops out of the
                // stored list even if it was in it before.
                if (serverInfo != null)
                {
                    // Each item's original address is stored as an internal binding entry, and its
                    // server's external address, when set, follows it as an external one.
                    servers.Add(ATServerBindingInfoBuilder.CreateBindingInformationInternal(item.OriginalAddress.ToString()));

                    if (!String.IsNullOrEmpty(serverInfo.ExternalAddress))
                    {
                        servers.Add(ATServerBindingInfoBuilder.CreateBindingInformationExternal(serverInfo.ExternalAddress));
                    }
                }
            }

            return servers.ToArray();
        }

        private static IEnumerable<ATServerDiscoveryResultItem> CreateServerDiscoveryResultItems(IEnumerable<string> a_servers)
        {
            var results = new List<ATServerDiscoveryResultItem>();

            foreach (var server in a_servers)
            {
                ATServerDiscoveryAccessType accessType;
                string address;
                ATServerBindingInfoBuilder.CreateAddressFromBindingInformation(server, out address, out accessType);

                // Entries whose address comes back empty or exactly ":0" are skipped.
                if (!String.IsNullOrEmpty(address) && address != ":0")
                {
                    try
                    {
                        Uri uri;
                        // Addresses that TryToCreateUri rejects are dropped without logging;
                        // exceptions are caught per entry, so one bad entry does not lose the
                        // others.
                        if (ATServerAddressHelper.TryToCreateUri(address, out uri))
                        {
                            results.Add(new ATServerDiscoveryResultItem()
                            {
                                AccessType = accessType,
                                OriginalAddress = uri,
                                Source = ATServerDiscoverySource.FromLastSearch
                            });
                        }
                    }
                    catch(Exception ex)
                    {
                        AtlasCltLog.Connection.ERROR("Es ist beim Erstellen der DiscoveryResults beim Server: {0} Adresse: {1} folgender Fehler aufgetreten: {2}. ", server, address, ex);
                    }
                }
            }

            return results.ToArray();
        }

        private static bool ShouldSave(IEnumerable<Tuple<ATServerDiscoveryResultItem, ATServerInfo>> a_allServers)
        {
            // A null sequence, or an empty one, means nothing to save.
            if (a_allServers == null)
                return false;

            foreach (var item in a_allServers)
            {
                // Returns true at the first item whose source is neither Setup nor FromLastSearch,
                // without looking at the rest.
                switch(item.Item1.Source)
                {
                    case ATServerDiscoverySource.Setup:
                    case ATServerDiscoverySource.FromLastSearch:
                        break;
                    default:
                        return true;
                }
            }

            return false;
        }
    }
}
