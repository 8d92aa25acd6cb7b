using System;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.ServiceModel.Channels;
using CALBEREL.Atlas.ExternalProcess.Shared;
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.ExternalProcess.Shared
{
    /// <summary>
    /// Addresses and bindings of the channels between processes of one user on one machine:
    /// named pipes on Windows; where the runtime has none (Mono), TCP on 127.0.0.1 with a port
    /// taken from the address name.
    /// </summary>
    public static class ATExternalProcessHelper
    {
        private const int FirstPort = 20000;
        private const int PortCount = 20000;

        public static bool HasNamedPipes => Type.GetType("Mono.Runtime") == null;

        public static Uri CreateAddress(string a_addressName)
        {
            if (string.IsNullOrWhiteSpace(a_addressName))
            {
                throw new ArgumentException("An address name is needed.", nameof(a_addressName));
            }
            if (HasNamedPipes)
            {
                return new Uri("net.pipe://localhost/" + Uri.EscapeDataString(a_addressName));
            }
            uint hash = 2166136261;
            foreach (char c in a_addressName)
            {
                hash = (hash ^ c) * 16777619;
            }
            return new Uri($"net.tcp://127.0.0.1:{FirstPort + hash % PortCount}/{Uri.EscapeDataString(a_addressName)}");
        }

        public static Binding CreateBinding()
        {
            if (HasNamedPipes)
            {
                return new NetNamedPipeBinding(NetNamedPipeSecurityMode.None) { ReceiveTimeout = TimeSpan.MaxValue };
            }
            // Mono's channel does not notice a peer that ended: a call waits for its time-out.
            return new NetTcpBinding(SecurityMode.None) { ReceiveTimeout = TimeSpan.MaxValue, SendTimeout = TimeSpan.FromSeconds(20) };
        }
    }
}

namespace CALBEREL.Atlas.ExternalProcess.Server
{
    /// <summary>
    /// A duplex channel to the service of another process of this user, under an address name.
    /// </summary>
    public class ATWcfNamedPipeConnector<T> : IDisposable where T : class
    {
        private readonly object m_callbackInstance;
        private readonly IATLog m_log;
        private DuplexChannelFactory<T> m_factory;

        public ATWcfNamedPipeConnector(object a_callbackInstance, IATLog a_log)
        {
            m_callbackInstance = a_callbackInstance;
            m_log = ATLogVerifier.Verify(a_log);
        }

        public T Connection { get; private set; }

        /// <summary>
        /// Opens the channel, trying a_retries times; throws the last error when none succeeds.
        /// </summary>
        public void Start(string a_addressName, int a_retries)
        {
            Uri address = ATExternalProcessHelper.CreateAddress(a_addressName);
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    m_factory = new DuplexChannelFactory<T>(new InstanceContext(m_callbackInstance), ATExternalProcessHelper.CreateBinding(), new EndpointAddress(address));
                    T connection = m_factory.CreateChannel();
                    ((ICommunicationObject)connection).Open();
                    Connection = (T)new SerializedCalls(connection).GetTransparentProxy();
                    return;
                }
                catch (Exception ex)
                {
                    m_log.TRACE(() => $"Channel to {address} not opened ({attempt}/{a_retries}): {ex.Message}");
                    Stop();
                    if (attempt >= a_retries)
                    {
                        throw;
                    }
                }
            }
        }

        public void Stop()
        {
            var connection = Connection as ICommunicationObject;
            Connection = null;
            try
            {
                // Mono's duplex channel never completes the close handshake: it is aborted there.
                if (ATExternalProcessHelper.HasNamedPipes)
                {
                    connection?.Close(TimeSpan.FromSeconds(2));
                }
                else
                {
                    connection?.Abort();
                }
            }
            catch
            {
                connection.Abort();
            }
            m_factory?.Abort();
            m_factory = null;
        }

        public void Dispose() => Stop();

        /// <summary>
        /// The calls of the contract go over the channel one at a time: Mono's duplex channel
        /// mixes up the replies of calls that overlap its first call.
        /// </summary>
        private sealed class SerializedCalls : RealProxy, IRemotingTypeInfo
        {
            private readonly T m_channel;

            public SerializedCalls(T a_channel)
                : base(typeof(T))
            {
                m_channel = a_channel;
            }

            public string TypeName { get; set; }

            public bool CanCastTo(Type a_type, object a_proxy) => a_type.IsInstanceOfType(m_channel);

            public override IMessage Invoke(IMessage a_message)
            {
                var call = (IMethodCallMessage)a_message;
                try
                {
                    object result;
                    if (call.MethodBase.DeclaringType.IsAssignableFrom(typeof(T)) && call.MethodBase.DeclaringType.IsDefined(typeof(ServiceContractAttribute), false))
                    {
                        lock (this)
                        {
                            result = call.MethodBase.Invoke(m_channel, call.Args);
                        }
                    }
                    else
                    {
                        result = call.MethodBase.Invoke(m_channel, call.Args);
                    }
                    return new ReturnMessage(result, call.Args, call.ArgCount, call.LogicalCallContext, call);
                }
                catch (TargetInvocationException ex)
                {
                    return new ReturnMessage(ex.InnerException, call);
                }
            }
        }
    }
}
