/*
 * Narrows discovery results to servers that report discovery as allowed. Each item's address is
 * turned into a URI and its server data is fetched from the connection-information cache. Items
 * are handled in parallel, and those that pass are gathered under a lock into one list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.Connection.Discovery
{
    public static class ATServerDiscoveryFilterHelper
    {
        internal static IEnumerable<ATServerDiscoveryResultItem> GetOnlyPublishedServers(IEnumerable<ATServerDiscoveryResultItem> a_resultItems, ATConnectionInformationServiceClientCache a_connectionInformation)
        {
            List<ATServerDiscoveryResultItem> result = new List<ATServerDiscoveryResultItem>();
            // Parallel.ForEach returns only after every item has been handled, so the list is
            // complete when returned, but its order need not match the input order.
            Parallel.ForEach(a_resultItems, (item) =>
                                                {
                                                    try
                                                    {
                                                        // An exception here, whether from building the URI
                                                        // or from fetching data, is logged at trace level
                                                        // and only drops this item; the other items carry
                                                        // on.
                                                        var serverInfo = a_connectionInformation.GetServerData(ATServerAddressHelper.CreateUri(item.Address));
                                                        if (serverInfo != null)
                                                        {
                                                            // Items with no server data, or without the
                                                            // IsDiscoveryAllowed flag, are left out and only
                                                            // traced.
                                                            if (serverInfo.ServerInfoState.HasFlag(ATServerInfoStateFlags.IsDiscoveryAllowed))
                                                            {
                                                                AtlasCltLog.Connection.TRACE("Discovery allowed for: {0}", item.Address);
                                                                // List<T> does not support concurrent Add calls, so
                                                                // the parallel bodies take turns through this lock.
                                                                lock (result)
                                                                {
                                                                    result.Add(item);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                AtlasCltLog.Connection.TRACE("No discovery allowed for: {0}", item.Address);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            AtlasCltLog.Connection.TRACE("No server data for: {0}", item.Address);
                                                        }
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        AtlasCltLog.Connection.TRACE(e);
                                                    }
                                                });
            return result;
        }
    }
}
