using System;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Unity;

namespace CALBEREL.Atlas.Connection
{
    /// <summary>
    /// Calls a contract of the connection: TContract is the sub-contract to call, TService the
    /// connector's whole contract that derives from it.
    /// </summary>
    public abstract class ATContractWrapper<TContract, TService>
        where TContract : class
        where TService : class, TContract
    {
        /// <summary>
        /// The contract; a call goes to the connection's channel, and its exception to the
        /// connection's error handler before it reaches the caller.
        /// </summary>
        public abstract TContract Contract { get; }
    }

    /// <summary>
    /// The client's contract wrapper, made by the connector's container.
    /// </summary>
    public class ATContractWrapperClientImpl<TContract, TService> : ATContractWrapper<TContract, TService>
        where TContract : class
        where TService : class, TContract
    {
        private readonly TContract m_contract;

        public ATContractWrapperClientImpl(IUnityContainer a_unity)
        {
            m_contract = (TContract)new CallProxy(a_unity).GetTransparentProxy();
        }

        public override TContract Contract => m_contract;

        private sealed class CallProxy : RealProxy
        {
            private readonly IUnityContainer m_unity;

            public CallProxy(IUnityContainer a_unity)
                : base(typeof(TContract))
            {
                m_unity = a_unity;
            }

            public override IMessage Invoke(IMessage a_message)
            {
                var call = (IMethodCallMessage)a_message;
                try
                {
                    object channel = m_unity.Resolve(typeof(TContract), null);
                    object result = call.MethodBase.Invoke(channel, call.Args);
                    return new ReturnMessage(result, call.Args, call.ArgCount, call.LogicalCallContext, call);
                }
                catch (Exception ex)
                {
                    Exception error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                    ((IATClientConnectionErrorHandler)m_unity.Resolve(typeof(IATClientConnectionErrorHandler), null)).CheckException(error, call);
                    return new ReturnMessage(error, call);
                }
            }
        }
    }
}
