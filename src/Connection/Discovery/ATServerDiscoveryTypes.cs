using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.Connection.Discovery
{
    /// <summary>
    /// How a server is reached: from inside the network or from outside. Unknown carries no
    /// prefix.
    /// </summary>
    public enum ATServerDiscoveryAccessType
    {
        Unknown = 0,
        Internal,
        External
    }

    /// <summary>
    /// Where a server was found.
    /// </summary>
    public enum ATServerDiscoverySource
    {
        ServiceConnectionPoint,
        Setup,
        FromLastSearch
    }

    public class ATServerDiscoveryResultItem
    {
        public ATServerDiscoveryAccessType AccessType { get; set; }

        public Uri OriginalAddress { get; set; }

        public ATServerDiscoverySource Source { get; set; }

        public string Address => OriginalAddress?.ToString();

        public override string ToString() => $"{Address} ({AccessType}, from {Source})";
    }

    /// <summary>
    /// Server search as a dialog offers it.
    /// </summary>
    public interface IATServerDiscoveryUiSupport
    {
        /// <summary>
        /// The servers found; a_refresh searches again instead of giving the last result, a
        /// non-empty a_filter keeps the addresses that contain it.
        /// </summary>
        Task<IEnumerable<ATServerDiscoveryResultItem>> FindServerAsync(bool a_refresh, string a_filter);
    }

    /// <summary>
    /// Finds servers in the directory, in the setup and in the last search; with the setup's
    /// ServerURIsOnly only in the setup. Each address is given once.
    /// </summary>
    public class ATServerDiscoveryService : IATServerDiscoveryUiSupport
    {
        private readonly Type m_contractType;
        private readonly ATConnectionInformationServiceClientCache m_connectionInfo;
        private IEnumerable<ATServerDiscoveryResultItem> m_lastResult;

        /// <summary>
        /// a_contractType is the contract that the servers to find offer.
        /// </summary>
        public ATServerDiscoveryService(Type a_contractType, ATConnectionInformationServiceClientCache a_connectionInfo)
        {
            m_contractType = a_contractType;
            m_connectionInfo = a_connectionInfo;
        }

        public async Task<IEnumerable<ATServerDiscoveryResultItem>> FindServerAsync(bool a_refresh, string a_filter)
        {
            IEnumerable<ATServerDiscoveryResultItem> result = m_lastResult;
            if (a_refresh || result == null)
            {
                var found = new List<ATServerDiscoveryResultItem>(await ATServerDiscoveryServiceBySetup.FindAndGetServersAsync(m_connectionInfo).ConfigureAwait(false));
                if (!ATServerDiscoveryServiceBySetup.UseServerUrIsOnly())
                {
                    found.AddRange(await ATServerDiscoveryServiceByAd.FindAndGetServersAsync(m_connectionInfo).ConfigureAwait(false));
                    found.AddRange(await ATServerDiscoveryServiceStore.FindAndGetServersAsync().ConfigureAwait(false));
                }
                AtlasCltLog.Connection.TRACE("Servers of {0} found: {1}", m_contractType?.Name, found.Count);
                result = m_lastResult = found.GroupBy(item => item.Address, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
            }
            return string.IsNullOrEmpty(a_filter) ? result : result.Where(item => item.Address.IndexOf(a_filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }
    }
}
