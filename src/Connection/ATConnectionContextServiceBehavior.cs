/*
 * Adds connection-context message inspection to a service as a class attribute. When the host
 * applies dispatch behavior, it visits every endpoint of every channel dispatcher. It adds one
 * shared inspector for incoming service messages and another for messages on the callback client
 * channel. Validation and binding parameters are left as no-ops.
 */
namespace CALBEREL.Atlas.Connection
{
    using System;
    using System.Collections.ObjectModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;


    /// <summary>
    /// Represents a Of type Attribute
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    // ReSharper disable InconsistentNaming
    public class ATConnectionContextServiceBehavior : Attribute, IServiceBehavior
    {
        #region attributes

        /// <summary>
        /// One instance is shared by every service and endpoint, so the Contains checks below can
        /// tell whether it is already registered.
        /// </summary>
        private static readonly ATConnectionContextDispatchMessageInspector s_dispatchMessageInspector
            = new ATConnectionContextDispatchMessageInspector();

        /// <summary>
        /// Shared instance for callback traffic. It is registered on the callback client runtime,
        /// not on the dispatch runtime.
        /// </summary>
        private static readonly ATConnectionContextMessageInspector s_messageInspector
            = new ATConnectionContextMessageInspector();

        #endregion
        #region interfaces

        #region IService

        /// <summary>
        /// Intentionally empty: the behavior puts no constraints on the service description.
        /// </summary>
        public void Validate(ServiceDescription a_serviceDescription, System.ServiceModel.ServiceHostBase a_serviceHostBase)
        {
        }

        public void AddBindingParameters(ServiceDescription a_serviceDescription, System.ServiceModel.ServiceHostBase a_serviceHostBase,
            Collection<ServiceEndpoint> a_endpoints, BindingParameterCollection a_bindingParameters)
        {
        }

        /// <summary>
        /// This can run for several endpoints of one host. The checks keep each shared inspector
        /// from being added twice to the same runtime.
        /// </summary>
        public void ApplyDispatchBehavior(ServiceDescription a_serviceDescription, System.ServiceModel.ServiceHostBase a_serviceHostBase)
        {
            foreach (ChannelDispatcher dispatcher in a_serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpointDispatcher in dispatcher.Endpoints)
                {
                    if (!endpointDispatcher.DispatchRuntime.MessageInspectors.Contains(s_dispatchMessageInspector))
                        endpointDispatcher.DispatchRuntime.MessageInspectors.Add(s_dispatchMessageInspector);
                    // The callback runtime has its own inspector list, separate from the dispatch
                    // runtime's list, so it is checked and filled on its own.
                    if (!endpointDispatcher.DispatchRuntime.CallbackClientRuntime.MessageInspectors.Contains(s_messageInspector))
                        endpointDispatcher.DispatchRuntime.CallbackClientRuntime.MessageInspectors.Add(s_messageInspector);
                }
            }
        }

        #endregion

        #endregion
    }
}
