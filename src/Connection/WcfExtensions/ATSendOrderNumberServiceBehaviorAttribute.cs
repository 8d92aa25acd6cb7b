/*
 * WCF service behavior that prepares the sending side of ordered callbacks. ApplyDispatchBehavior
 * adds one shared ATSendOrderNumberMessageInspector to the callback client runtime of each
 * endpoint, so every callback message sent to clients receives an order number. It then scans the
 * contracts of the service endpoints: for every callback operation that has an
 * ATDynamicCallbackInvokerOperationBehavior with a sync context name and an OperationContract with
 * an explicit Name, it builds the message action and records it in
 * ATSendOrderActionToSyncContextNameLookup. Errors are logged for each endpoint, and the scan then
 * moves on to the remaining endpoints.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace CALBEREL.Atlas.Connection.WcfExtensions
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ATSendOrderNumberServiceBehaviorAttribute : Attribute, IServiceBehavior
    {
        /// <summary>
        /// One stateless inspector instance shared by all endpoints; its counters live in
        /// ATSendOrderNumberCache.
        /// </summary>
        private static readonly IClientMessageInspector s_messageInspector = new ATSendOrderNumberMessageInspector();

        #region IServiceBehavior Member

        public void Validate(ServiceDescription a_serviceDescription, ServiceHostBase a_serviceHostBase)
        {
            // nothing to do
        }

        public void AddBindingParameters(ServiceDescription a_serviceDescription, ServiceHostBase a_serviceHostBase, Collection<ServiceEndpoint> a_endpoints, BindingParameterCollection a_bindingParameters)
        {
            // nothing to do
        }

        public void ApplyDispatchBehavior(ServiceDescription a_serviceDescription, ServiceHostBase a_serviceHostBase)
        {
            foreach (ChannelDispatcher channelDispatcher in a_serviceHostBase.ChannelDispatchers) 
            {
                foreach (EndpointDispatcher endpointDispatcher in channelDispatcher.Endpoints)
                {
                    // Skips an endpoint that already has the same instance, so applying the
                    // behavior again does not number messages twice.
                    if (!endpointDispatcher.DispatchRuntime.CallbackClientRuntime.MessageInspectors.Contains(s_messageInspector))
                    {
                        endpointDispatcher.DispatchRuntime.CallbackClientRuntime.MessageInspectors.Add(s_messageInspector);
                    }
                }
            }

            // Runs after the inspectors are attached, so the action lookup is filled before any
            // callback is sent.
            SearchAllSyncContextOperations(a_serviceDescription);
        }

        #endregion

        private void SearchAllSyncContextOperations(ServiceDescription a_serviceDescription)
        {
            string serviceNamespace = a_serviceDescription.Namespace;

            foreach (var endpoint in a_serviceDescription.Endpoints)
            {
                try
                {
                    var dictCallbackToContract = CreateCallbackToContractDictionary(endpoint.Contract.ContractType);
                    // An endpoint whose contract chain declares no callback contract is treated as
                    // an error.
                    if (dictCallbackToContract == null || dictCallbackToContract.Count == 0 || endpoint.Contract.CallbackContractType == null)
                    {
                        throw new ATConnectionException(string.Format("Error in contract '{0}' - callback contract is not available or null.", endpoint.Contract.ContractType));
                    }
                    SearchCallbackContractWithInherited(serviceNamespace, dictCallbackToContract, endpoint.Contract.CallbackContractType);
                }
                catch (Exception exc)
                {
                    // Logged as an error only; endpoints later in the list are still scanned.
                    AtlasCltLog.Connection.ERROR(exc);
                }
            }
        }


        private Dictionary<Type, Type> CreateCallbackToContractDictionary(Type a_contractType)
        {
            var dictCallbackToContract = new Dictionary<Type, Type>();
            CreateCallbackToContractDictionary(dictCallbackToContract, a_contractType);

            return dictCallbackToContract;
        }

        /// <summary>
        /// Maps each callback contract type to the contract interface that declared it, walking the
        /// contract and its interfaces; the first declarer found for a callback type is kept.
        /// </summary>
        private void CreateCallbackToContractDictionary(Dictionary<Type, Type> a_dictCallbackToContract, Type a_contractType)
        {
            // Search for Callback contract, this means the ServiceContract in the interface
            var serviceContractAttributes = a_contractType.GetCustomAttributes(typeof(ServiceContractAttribute), false);
            if (serviceContractAttributes.Length > 0)
            {
                var serviceContractAttribute = serviceContractAttributes[0] as ServiceContractAttribute;
                if (serviceContractAttribute != null)
                {
                    if (serviceContractAttribute.CallbackContract != null)
                    {
                        if (!a_dictCallbackToContract.ContainsKey(serviceContractAttribute.CallbackContract))
                        {
                            a_dictCallbackToContract.Add(serviceContractAttribute.CallbackContract, a_contractType);
                        }
                    }

                }
            }

            // GetInterfaces returns every inherited interface, so the recursion can reach one
            // interface several times; the ContainsKey check keeps the entries unique.
            foreach (var inheritedInterface in a_contractType.GetInterfaces())
            {
                CreateCallbackToContractDictionary(a_dictCallbackToContract, inheritedInterface);
            }
        }

        private void SearchCallbackContractWithInherited(string a_serviceNamespace, Dictionary<Type, Type> a_dictCallbackToContract, Type a_callbackContractType)
        {
            SearchCallbackContract(a_serviceNamespace, a_dictCallbackToContract, a_callbackContractType);

            // Inherited callback interfaces are scanned too; repeat visits are harmless because
            // the lookup keeps the first registration of each action.
            var inheritedInterfaces = a_callbackContractType.GetInterfaces();
            foreach (var inheritedInterface in inheritedInterfaces)
            {
                SearchCallbackContractWithInherited(a_serviceNamespace, a_dictCallbackToContract, inheritedInterface);
            }
        }

        private void SearchCallbackContract(string a_serviceNamespace, Dictionary<Type, Type> a_dictCallbackToContract, Type a_callbackContractType)
        {
            var methods = a_callbackContractType.GetMethods();
            foreach (var method in methods)
            {
                // Only operations marked with ATDynamicCallbackInvokerOperationBehavior take part
                // in ordering.
                var methodAttributes = method.GetCustomAttributes(typeof(ATDynamicCallbackInvokerOperationBehavior), false);
                if (methodAttributes == null || methodAttributes.Length == 0)
                {
                    continue;
                }

                string syncContextName = null;
                var dynamicCallbackInvokerOperationBehavior = methodAttributes[0] as ATDynamicCallbackInvokerOperationBehavior;
                if (dynamicCallbackInvokerOperationBehavior != null)
                {
                    syncContextName = dynamicCallbackInvokerOperationBehavior.SyncContextName;
                }

                // The attribute alone is not enough; operations without a sync context name are
                // skipped.
                if (string.IsNullOrEmpty(syncContextName))
                {
                    continue;
                }

                var operationContractAttributes = method.GetCustomAttributes(typeof(OperationContractAttribute), false);
                if (operationContractAttributes == null || operationContractAttributes.Length == 0)
                {
                    continue;
                }

                var operationContractAttribute = operationContractAttributes[0] as OperationContractAttribute;
                if (operationContractAttribute == null)
                {
                    continue;
                }

                // Only an explicitly set Name is used, so an operation that leaves Name unset is
                // not registered.
                string actionName = operationContractAttribute.Name;
                if (string.IsNullOrEmpty(actionName))
                {
                    continue;
                }

                string action = CreateActionName(a_serviceNamespace, a_dictCallbackToContract, a_callbackContractType, actionName);
                // The same action and name pair is what the message inspector later looks up on
                // each outgoing message.
                ATSendOrderActionToSyncContextNameLookup.Add(action, syncContextName);
            }
        }


        private string CreateActionName(string a_serviceNamespace, Dictionary<Type, Type> a_dictCallbackToContract, Type a_callbackContractType, string a_actionName)
        {
            // A name that already contains a scheme separator is taken to be a complete action and
            // used as it is.
            if (a_actionName.Contains("://"))
            {
                return a_actionName;
            }

            Type interfaceType;
            // Callback interfaces that are not keys in the map, such as interfaces a callback
            // contract inherits, keep the bare name.
            if (a_dictCallbackToContract.TryGetValue(a_callbackContractType, out interfaceType))
            {
                // As WCF builds the action: from the namespace and name of the contract that
                // declares the callback, where it sets them.
                var contract = interfaceType.GetCustomAttribute<ServiceContractAttribute>(false);
                // Falls back to the service namespace and the interface name where the attribute
                // sets no namespace or name.
                string contractNamespace = contract?.Namespace ?? a_serviceNamespace;
                string contractName = contract?.Name ?? interfaceType.Name;
                var stringBuilder = new StringBuilder(contractNamespace);
                // Exactly one slash separates the parts. Example: namespace "ns/", contract name
                // "IEvents" and action "Notify" give "ns/IEvents/Notify".
                if (!contractNamespace.EndsWith("/"))
                {
                    stringBuilder.Append('/');
                }
                stringBuilder.Append(contractName);
                if (!contractName.EndsWith("/"))
                {
                    stringBuilder.Append('/');
                }
                stringBuilder.Append(a_actionName);

                return stringBuilder.ToString();
            }

            return a_actionName;
        }
    }
}
