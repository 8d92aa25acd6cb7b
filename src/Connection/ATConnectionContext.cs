using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Threading;

namespace CALBEREL.Atlas.Connection
{
    /// <summary>
    /// The tag of the connection whose call or callback runs: on the server the session of the
    /// calling client, on the client the tag that the server's callback carries.
    /// </summary>
    public static class ATConnectionContext
    {
        internal const string HeaderName = "CALBERELConnectionTag";
        internal const string HeaderNamespace = "http://CALBEREL.XPhone.ConnectionTag";

        private static readonly AsyncLocal<string> s_tag = new AsyncLocal<string>();

        public static string Tag
        {
            get => s_tag.Value;
            internal set => s_tag.Value = value;
        }

        internal static void AddTag(MessageHeaders a_headers, string a_tag)
        {
            a_headers.RemoveAll(HeaderName, HeaderNamespace);
            a_headers.Add(MessageHeader.CreateHeader(HeaderName, HeaderNamespace, a_tag, false));
        }

        internal static string ReadTag(MessageHeaders a_headers)
        {
            int index = a_headers.FindHeader(HeaderName, HeaderNamespace);
            return index >= 0 ? a_headers.GetHeader<string>(index) : null;
        }
    }

    /// <summary>
    /// Server side: a call runs with the tag of its connection, its session.
    /// </summary>
    public class ATConnectionContextDispatchMessageInspector : IDispatchMessageInspector
    {
        public object AfterReceiveRequest(ref Message a_request, IClientChannel a_channel, InstanceContext a_instanceContext)
        {
            string previous = ATConnectionContext.Tag;
            ATConnectionContext.Tag = OperationContext.Current?.SessionId ?? a_channel?.SessionId;
            return previous;
        }

        public void BeforeSendReply(ref Message a_reply, object a_correlationState)
        {
            ATConnectionContext.Tag = (string)a_correlationState;
        }
    }

    /// <summary>
    /// Server side: a callback carries the tag of the call it is sent from, else of its channel.
    /// </summary>
    public class ATConnectionContextMessageInspector : IClientMessageInspector
    {
        public object BeforeSendRequest(ref Message a_request, IClientChannel a_channel)
        {
            ATConnectionContext.AddTag(a_request.Headers, ATConnectionContext.Tag ?? a_channel.SessionId);
            return null;
        }

        public void AfterReceiveReply(ref Message a_reply, object a_correlationState)
        {
        }
    }
}
