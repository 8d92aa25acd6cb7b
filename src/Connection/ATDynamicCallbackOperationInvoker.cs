using System;
using System.Globalization;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using CALBEREL.Atlas.Connection.WcfExtensions;

namespace CALBEREL.Atlas.Connection
{
    /// <summary>
    /// Client side of the ordered callbacks: a callback of an operation with a sync context name
    /// runs through ATClientTaskSchedulerCache in the order of the number the server stamped on
    /// it, one at a time per context and connection, and with the connection tag it carries. The
    /// call returns at once.
    /// </summary>
    public class ATDynamicCallbackOperationInvoker : IOperationInvoker
    {
        private readonly IOperationInvoker m_inner;
        private readonly Type m_contractType;
        private readonly string m_syncContextName;

        public ATDynamicCallbackOperationInvoker(IOperationInvoker a_inner, Type a_contractType, string a_syncContextName)
        {
            m_inner = a_inner;
            m_contractType = a_contractType;
            m_syncContextName = a_syncContextName;
        }

        public bool IsSynchronous => true;

        public object[] AllocateInputs() => m_inner.AllocateInputs();

        public object Invoke(object a_instance, object[] a_inputs, out object[] a_outputs)
        {
            Run(() => m_inner.Invoke(a_instance, a_inputs, out _), m_syncContextName);
            a_outputs = new object[0];
            return null;
        }

        public IAsyncResult InvokeBegin(object a_instance, object[] a_inputs, AsyncCallback a_callback, object a_state) => m_inner.InvokeBegin(a_instance, a_inputs, a_callback, a_state);

        public object InvokeEnd(object a_instance, out object[] a_outputs, IAsyncResult a_result) => m_inner.InvokeEnd(a_instance, out a_outputs, a_result);

        /// <summary>
        /// Runs a one-way callback for a dispatcher that ATWcfImplementContractGenerator made: off
        /// the channel's receive thread, in order for an operation with a sync context name. Where
        /// the platform installs no invoker on the client's callbacks (Mono), this is the path.
        /// </summary>
        public static void InvokeOneWay(IATDynamicInstanceInvoker a_dispatcher, Type a_contractType, MethodInfo a_method, object[] a_arguments)
        {
            object handler = a_dispatcher.GetInstance(a_contractType);
            if (handler == null)
            {
                return;
            }
            Action call = () => a_method.Invoke(handler, a_arguments);
            string syncContextName = a_method.GetCustomAttribute<ATDynamicCallbackInvokerOperationBehavior>()?.SyncContextName;
            if (OperationContext.Current == null)
            {
                call();
                return;
            }
            Run(call, syncContextName);
        }

        /// <summary>
        /// Runs the callback that the current operation context received, ordered by its number
        /// within a_syncContextName (unordered on the thread pool without a name).
        /// </summary>
        internal static void Run(Action a_callback, string a_syncContextName)
        {
            var headers = OperationContext.Current.IncomingMessageHeaders;
            uint.TryParse(ATSendOrderNumberMessageModifier.GetValueFromMessageHeaders(headers), NumberStyles.None, CultureInfo.InvariantCulture, out uint orderNr);
            string previousTag = ATConnectionContext.Tag;
            ATConnectionContext.Tag = ATConnectionContext.ReadTag(headers);
            try
            {
                ATClientTaskSchedulerCache.Instance.Run(a_callback, a_syncContextName, orderNr);
            }
            finally
            {
                ATConnectionContext.Tag = previousTag;
            }
        }
    }
}
