/*
 * WCF endpoint behavior that installs a single ATClientConnectionSynchronizer as the
 * synchronization context of the client's callback dispatch runtime. Incoming callback operations
 * on endpoints that use this behavior are then dispatched through that context's queue. Only the
 * client side is changed; the other IEndpointBehavior members do nothing.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Description;

namespace CALBEREL.Atlas.Connection.WcfExtensions
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ATClientSynchronizerBehaviorAttribute : Attribute, IEndpointBehavior
    {
        /// <summary>
        /// One synchronizer per attribute instance, so every endpoint this instance is applied to
        /// shares one callback queue.
        /// </summary>
        private readonly ATClientConnectionSynchronizer m_synchronizer;

        public ATClientSynchronizerBehaviorAttribute()
        {
            m_synchronizer = new ATClientConnectionSynchronizer();
        }

        #region IEndpointBehavior Member

        public void Validate(ServiceEndpoint a_endpoint)
        {
            // nothing to do
        }

        public void AddBindingParameters(ServiceEndpoint a_endpoint, BindingParameterCollection a_bindingParameters)
        {
            // nothing to do
        }

        public void ApplyDispatchBehavior(ServiceEndpoint a_endpoint, EndpointDispatcher a_endpointDispatcher)
        {
            // nothing to do
        }

        public void ApplyClientBehavior(ServiceEndpoint a_endpoint, ClientRuntime a_clientRuntime)
        {
            // Sets the context for callbacks the client receives, not for the calls it sends.
            a_clientRuntime.CallbackDispatchRuntime.SynchronizationContext = m_synchronizer;
        }

        #endregion
    }
}
