/*
 * Asks servers' information services over net.tcp, creating one channel per server URI on first
 * use and keeping it in a dictionary guarded by a lock. Any failure during a call is logged. The
 * failing channel is then removed from the dictionary, aborted and reported as a null answer,
 * which GetServerLiveInfo turns into a NotSpecified live state. CloseAllConnections empties the
 * dictionary and aborts every channel; Dispose does the same.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace CALBEREL.Atlas.Connection
{
    /// <summary>
    /// Asks servers' information services, keeping one channel per server until
    /// CloseAllConnections. A server that does not answer gives null server data and the live
    /// state NotSpecified.
    /// </summary>
    public class ATConnectionInformationServiceClientCache : IDisposable
    {
        /// <summary>
        /// Address of the information service, relative to the server's address.
        /// </summary>
        public const string InformationServiceAddress = "ConnectionInformation";

        /// <summary>
        /// Keyed by the full server URI, so two URIs with the same host and port but different
        /// paths get separate channels.
        /// </summary>
        private readonly Dictionary<Uri, IATConnectionInformationService> m_channels = new Dictionary<Uri, IATConnectionInformationService>();

        public ATServerInfo GetServerData(Uri a_serverUri)
        {
            return Ask(a_serverUri, c => c.GetServerData());
        }

        public ATServerLiveInfo GetServerLiveInfo(Uri a_serverUri)
        {
            return Ask(a_serverUri, c => c.GetServerLiveInfo()) ?? new ATServerLiveInfo { LiveState = ATServerLiveState.NotSpecified };
        }

        public void CloseAllConnections()
        {
            List<IATConnectionInformationService> channels;
            lock (m_channels)
            {
                // Channels are copied and the dictionary cleared under the lock, and then aborted
                // outside it.
                channels = new List<IATConnectionInformationService>(m_channels.Values);
                m_channels.Clear();
            }
            channels.ForEach(Close);
        }

        public void Dispose() => CloseAllConnections();

        private T Ask<T>(Uri a_serverUri, Func<IATConnectionInformationService, T> a_call) where T : class
        {
            IATConnectionInformationService channel = null;
            try
            {
                lock (m_channels)
                {
                    if (!m_channels.TryGetValue(a_serverUri, out channel))
                    {
                        // No transport security; opening gives up after 5 s and a send after 10 s.
                        var binding = new NetTcpBinding(SecurityMode.None) { OpenTimeout = TimeSpan.FromSeconds(5), SendTimeout = TimeSpan.FromSeconds(10) };
                        var address = new EndpointAddress(new Uri(new Uri(a_serverUri.GetLeftPart(UriPartial.Authority) + "/"), InformationServiceAddress));
                        channel = new ChannelFactory<IATConnectionInformationService>(binding, address).CreateChannel();
                        m_channels.Add(a_serverUri, channel);
                    }
                }
                // The call runs outside the lock, so a slow server does not block calls to others,
                // and two threads may use one channel at once.
                return a_call(channel);
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.TRACE("Information service of {0} does not answer: {1}", a_serverUri, ex.Message);
                lock (m_channels)
                {
                    // Removed only if the dictionary still holds this very channel, so a channel
                    // that another thread created meanwhile stays.
                    if (channel != null && m_channels.TryGetValue(a_serverUri, out var cached) && cached == channel)
                    {
                        m_channels.Remove(a_serverUri);
                    }
                }
                // A null channel is not an ICommunicationObject, so Close does nothing when
                // creating the channel failed.
                Close(channel);
                return null;
            }
        }

        private static void Close(IATConnectionInformationService a_channel)
        {
            if (a_channel is ICommunicationObject channel)
            {
                // Abort ends the channel at once without waiting on a server that may not answer.
                channel.Abort();
            }
        }
    }
}
