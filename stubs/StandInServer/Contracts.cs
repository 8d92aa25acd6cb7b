// Stand-in for the server that the connector's contracts belong to: a small sample contract that
// the example and the tests use.
using System.ServiceModel;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Helper;

namespace CALBEREL.Atlas.StandIn
{
    [ServiceContract]
    public interface IStandInSampleContract
    {
        [OperationContract]
        string Echo(string a_text);

        /// <summary>
        /// The client info that the session gave with SetClientInfo.
        /// </summary>
        [OperationContract]
        ATClientInfo GetClientInfo();

        /// <summary>
        /// Sends a_text back through the callback OnMessage.
        /// </summary>
        [OperationContract]
        void SendMessage(string a_text);

        [OperationContract]
        void Wait(int a_milliseconds);

        /// <summary>
        /// Sends OnOrdered(0) to OnOrdered(a_count - 1), numbered in that order; a_reversed sends
        /// them last first.
        /// </summary>
        [OperationContract]
        void SendOrdered(int a_count, bool a_reversed);

        /// <summary>
        /// The connection tag of this call.
        /// </summary>
        [OperationContract]
        string GetConnectionTag();

        /// <summary>
        /// Waits like Wait; a time-out of this call does not restart the connection.
        /// </summary>
        [OperationContract]
        [ATClientConnectionErrorHandlerConfig(SuppressConnectionResetOnError = true)]
        void WaitQuietly(int a_milliseconds);
    }

    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IStandInCallback))]
    public interface IStandInContract : IATServiceBaseContract, IStandInSampleContract
    {
    }

    public interface IStandInCallback : IATServiceBaseCallbackContract
    {
        [OperationContract(IsOneWay = true)]
        void OnMessage(string a_text);

        [OperationContract(IsOneWay = true, Name = "OnOrdered")]
        [ATDynamicCallbackInvokerOperationBehavior(SyncContextName = "orders")]
        void OnOrdered(int a_number);
    }
}
