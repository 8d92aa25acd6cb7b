/*
 * Supplies the objects that answer WCF duplex callbacks on a client connection. Create reads the
 * callback contract from the service contract's ServiceContractAttribute and asks
 * ATWcfImplementContractGenerator for a type that derives from this class and also implements that
 * contract, passing the name of HandleUnknownMessage. It then creates that type and binds a Unity
 * container to it. GetInstance later resolves the object for a requested contract type from that
 * container. The container can be bound only once.
 */
namespace CALBEREL.Atlas.Connection
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using Unity;
    using System.Threading;

    /// <summary>
    /// Multiple lets callbacks run in parallel, and UseSynchronizationContext makes WCF post them
    /// to the synchronization context captured when the channel was opened, such as a UI thread.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = true)]
    public class ATClientBaseCallbackDispatcher : IATDynamicInstanceInvoker
    {
        /// <summary>
        /// UnityContainer
        /// </summary>
        private IUnityContainer m_unity;

        /// <summary>
        /// Initializes a new instance of the ATClientBaseCallbackDispatcher class.
        /// </summary>
        public ATClientBaseCallbackDispatcher()
            : this(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the ATClientBaseCallbackDispatcher class.
        /// </summary>
        /// <param name="a_unity">UnityContainer</param>
        public ATClientBaseCallbackDispatcher(IUnityContainer a_unity)
        {
            // The parameterless constructor passes null, which leaves the container unset so that
            // Create can bind it after Activator.CreateInstance.
            this.SetUnityContainer(a_unity);
        }

        /// <summary>
        /// Set UnityContainer
        /// </summary>
        /// <param name="a_unity">UnityContainer</param>
        public void SetUnityContainer(IUnityContainer a_unity)
        {
            // Only a non-null container blocks a change, so binding null leaves the field empty
            // and a later call still succeeds.
            if (this.m_unity != null)
            {
                throw new ApplicationException("Changes of Unity containier not allowed");
            }

            this.m_unity = a_unity;
        }

        /// <summary>
        /// Gets Instance for Contract  
        /// </summary>
        /// <param name="a_contractType">Type of Contract</param>
        /// <returns>Instance</returns>
        [DebuggerNonUserCode]
        public object GetInstance(Type a_contractType)
        {
            try
            {
                object instance = null;

                if (this.m_unity != null)
                {
                    // The name argument is null and the out flag is discarded. For the base
                    // callback contract only, a null result falls back to resolving directly from
                    // the container.
                    instance = ATContractObjectFactory.ResolveInstance(a_contractType, null, this.m_unity, out bool _);
                    if (typeof(IATServiceBaseCallbackContract) == a_contractType && instance == null)
                    {
                        instance = this.m_unity.Resolve<IATServiceBaseCallbackContract>();
                    }
                }
                else
                {
                    AtlasCltLog.Connection.TRACE("Unity Container ist nicht verfügbar.");
                }

                // A missing instance returns null rather than throwing. The warning records the
                // connection tag, thread id and AppDomain name to show which connection lacked a
                // registration.
                if (instance == null)
                {
                    AtlasCltLog.Connection.WARNING($"ClientBaseCallbackDispatcher: Not found: CallbackType {a_contractType} for tag {ATConnectionContext.Tag ?? "<null>"}, Thread={Thread.CurrentThread.ManagedThreadId}/{AppDomain.CurrentDomain.FriendlyName}");
                }

                return instance;
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.WARNING(ex);
                // A bare throw rethrows after logging and keeps the original stack trace, for
                // example when the direct Resolve fails.
                throw;
            }
        }

        /// <summary>
        /// HandleUnknownMessage
        /// </summary>
        /// <param name="a_requestMessage">Request Message</param>
        /// <returns>Response Message</returns>
        [DebuggerNonUserCode]
        public Message HandleUnknownMessage(Message a_requestMessage)
        {
            // The message's Action header names the operation that was called. A null message is
            // reported as "unknown".
            string methodName = a_requestMessage != null ? a_requestMessage.Headers.Action : "unknown";
            string message = $"Method '{methodName}' is not available!";
            AtlasCltLog.Connection.WARNING(message);
            return null;
        }

        /// <summary>
        /// Create ATClientBaseCallbackDispatcher
        /// </summary>
        /// <param name="a_contractType">Type of contract</param>
        /// <param name="a_unity">UnityContainer</param>
        /// <returns>ClientBaseCallbackDispatcher</returns>
        internal static ATClientBaseCallbackDispatcher Create(Type a_contractType, IUnityContainer a_unity)
        {
            Type callbackContract = GetCallbackContract(a_contractType);
            Type serviceContactType = ATWcfImplementContractGenerator.GetOrCreateType(
                "CALBEREL.Atlas.ClientConnection.ClientBaseCallbackDispatcher",
                typeof(ATClientBaseCallbackDispatcher),
                new[] { callbackContract },
                "HandleUnknownMessage");

            // The as-cast yields null if the generated type does not derive from this class, and
            // then null is returned with no container bound.
            ATClientBaseCallbackDispatcher callbackDispatcher = Activator.CreateInstance(serviceContactType) as ATClientBaseCallbackDispatcher;
            if (callbackDispatcher != null)
            {
                callbackDispatcher.SetUnityContainer(a_unity);
            }

            return callbackDispatcher;
        }

        /// <summary>
        /// Get Callback Contract
        /// </summary>
        /// <param name="a_contractType">Type of Contract</param>
        /// <returns>Callback Contract</returns>
        private static Type GetCallbackContract(Type a_contractType)
        {
            // Passing false reads only attributes declared on this type, not inherited ones. Only
            // the first attribute is checked, and a contract without one, or without a
            // CallbackContract, reaches the throw below.
            object[] serviceContractAttributes = a_contractType.GetCustomAttributes(typeof(ServiceContractAttribute), false);
            if (serviceContractAttributes.Any())
            {
                if (serviceContractAttributes[0] is ServiceContractAttribute serviceContractAttribute)
                {
                    Type callbackContractType = serviceContractAttribute.CallbackContract;
                    if (callbackContractType != null)
                    {
                        return callbackContractType;
                    }
                }
            }

            throw new Exception("No callbackContract implemented.");
        }
    }
}
