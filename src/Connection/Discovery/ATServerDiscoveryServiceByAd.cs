/*
 * Finds servers through service connection points and then validates them. Each point's binding
 * strings are split into an internal and an external address, and each non-empty one becomes a
 * result item with its access type. The whole list then passes through the published-servers
 * filter, all on a thread-pool task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.Connection.Discovery
{
    public static class ATServerDiscoveryServiceByAd
    {
        public static Task<IEnumerable<ATServerDiscoveryResultItem>> FindAndGetServersAsync(ATConnectionInformationServiceClientCache a_connectionInfo)
        {
            // A failure anywhere in lookup or filtering is logged as a warning and yields an empty
            // array, so the returned task completes normally instead of faulting.
            return Task.Run(() =>
                            {
                                try
                                {
                                    IEnumerable<ATServerDiscoveryResultItem> unvalidatedResults = FindAndGetServers();
                                    return ATServerDiscoveryFilterHelper.GetOnlyPublishedServers(unvalidatedResults, a_connectionInfo);
                                }
                                catch (Exception e)
                                {
                                    AtlasCltLog.Connection.WARNING(e);
                                    return new ATServerDiscoveryResultItem[0];
                                }
                            });
        }

        /// <summary>
        /// Each connection point gives zero, one or two items, depending on which prefixed bindings
        /// it carries.
        /// </summary>
        static IEnumerable<ATServerDiscoveryResultItem> FindAndGetServers()
        {
            List<ATServerDiscoveryResultItem> results = new List<ATServerDiscoveryResultItem>();

            // SCP: ServiceConnectionPoints
            List<ATServiceConnectionPoint> cpResult = ATUcServiceConnectionPointManager.FindConnectionPoints();
            foreach (var serviceConnectionPoint in cpResult)
            {
                string internalAddress;
                string externalAddress;

                ATServerBindingInfoBuilder.CreateAddressFromBindingInformation(serviceConnectionPoint.SvcBindings, out internalAddress, out externalAddress);

                // The decoder leaves a kind empty when no binding with that prefix exists, so this
                // test skips kinds the point does not publish.
                if (!string.IsNullOrEmpty(internalAddress))
                {
                    results.Add(new ATServerDiscoveryResultItem
                    {
                        AccessType = ATServerDiscoveryAccessType.Internal,
                        OriginalAddress = ATServerAddressHelper.CreateUri(internalAddress),
                        Source = ATServerDiscoverySource.ServiceConnectionPoint
                    });
                }

                if (!string.IsNullOrEmpty(externalAddress))
                {
                    results.Add(new ATServerDiscoveryResultItem
                    {
                        AccessType = ATServerDiscoveryAccessType.External,
                        OriginalAddress = ATServerAddressHelper.CreateUri(externalAddress),
                        Source = ATServerDiscoverySource.ServiceConnectionPoint
                    });
                }
            }
            // The array is fully built before filtering starts.
            return results.ToArray();
        }
    }
}
