/*
 * Reads a server list that setup wrote to a machine-wide registry value and turns each entry into
 * a discovery result tagged as coming from setup. FindAndGetServersAsync runs the synchronous read
 * on the thread pool. The value is split into entries, any text after an entry's first colon is
 * dropped, and each remaining entry goes through the binding-info builder. UseServerUrIsOnly
 * reports whether a registry flag limits discovery to this list.
 */
using System;
using System.Collections.Generic;
using CALBEREL.Atlas.Log;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.Connection.Discovery
{
    public static class ATServerDiscoveryServiceBySetup
    {
        /// <summary>
        /// Both ';' and ',' separate entries, so "a;b,c" gives three entries; empty entries from
        /// doubled separators are dropped by the split.
        /// </summary>
        private static readonly char[] s_separator = new char[] { ';', ',' };

        private const string RegistryBaseKey = @"Software\CALBEREL\UCSingleSignOn\";
        private const string RegistryValueServerUris = "ServerUris";
        private const string RegistryValueServerUrisOnly = "ServerURIsOnly";

        public static Task<IEnumerable<ATServerDiscoveryResultItem>> FindAndGetServersAsync(ATConnectionInformationServiceClientCache a_connectionInfo)
        {
            return Task.Run(() =>
                {
                    return FindAndGetServers();
                }
            );
        }

        /// <summary>
        /// Wenn der Wert vorgegeben ist, dürfen auch keine anderen Werte eingetragen sein!
        /// </summary>
        public static bool UseServerUrIsOnly()
        {
            var useOnly = ATRegistryHelper.ReadLocalMachine<int>(RegistryBaseKey, RegistryValueServerUrisOnly, 0, ATClientConnectionDefines.RegistryView);

            // The flag must be exactly 1 and the server list non-empty; a flag of 1 with no
            // servers listed returns false. A missing flag reads as 0.
            return useOnly == 1 && !String.IsNullOrEmpty(GetDistributedServerValue());
        }

        private static IEnumerable<ATServerDiscoveryResultItem> FindAndGetServers()
        {
            var results = new List<ATServerDiscoveryResultItem>();

            try
            {
                var serverAddresses = GetDistributedServerValue();

                var servers = serverAddresses.Split(s_separator, StringSplitOptions.RemoveEmptyEntries);
                foreach (var server in servers)
                {
                    // Text from the first colon on is cut off, so "srv01:9009" adds "srv01"; a
                    // colon at index 0 gives IndexOf 0, which is not greater than 0, so that entry
                    // is passed whole.
                    if (server.IndexOf(':') > 0)
                    {
                        AddItem(results, server.Substring(0, server.IndexOf(':')));
                    }
                    else
                    {
                        AddItem(results, server);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure ends the loop, but entries added before it are still returned.
                AtlasCltLog.Connection.TRACE(ex);
            }

            return results;
        }

        private static string GetDistributedServerValue()
        {
            // A missing value reads as an empty string, which yields no entries.
            return ATRegistryHelper.ReadLocalMachine<string>(RegistryBaseKey, RegistryValueServerUris, String.Empty, ATClientConnectionDefines.RegistryView);
        }

        private static void AddItem(List<ATServerDiscoveryResultItem> a_list, string a_bindingInfo)
        {
            string address;
            ATServerDiscoveryAccessType accessType;
            ATServerBindingInfoBuilder.CreateAddressFromBindingInformation(a_bindingInfo, out address, out accessType);

            // Entries for which the builder yields no address are skipped.
            if (!String.IsNullOrEmpty(address))
            {
                // Source Setup is one of the two sources that
                // ATServerDiscoveryServiceStore.ShouldSave does not count as new.
                a_list.Add(new ATServerDiscoveryResultItem()
                {
                    OriginalAddress = ATServerAddressHelper.CreateUri(address),
                    AccessType = accessType,
                    Source = ATServerDiscoverySource.Setup
                });
            }
        }
    }
}
