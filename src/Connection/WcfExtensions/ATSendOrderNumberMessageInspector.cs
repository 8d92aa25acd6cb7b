/*
 * Client message inspector that puts an order number header on each outgoing message. It maps the
 * message action to a sync context name, takes the next number for the channel's session and that
 * name from ATSendOrderNumberCache, and writes it through ATSendOrderNumberMessageModifier.
 * Replies are left as they are.
 */
using System;
using System.Dynamic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace CALBEREL.Atlas.Connection.WcfExtensions
{
    public class ATSendOrderNumberMessageInspector : IClientMessageInspector
    {
        public void AfterReceiveReply(ref Message a_reply, object a_correlationState)
        {
            return;
        }

        public object BeforeSendRequest(ref Message a_request, IClientChannel a_channel)
        {
            var action = a_request.Headers.Action;
            // The output session id keys the counters, so each session is numbered on its own.
            var sessionId = a_channel.OutputSession.Id;
            var nextOrderNr = GetNextOrderNr(sessionId, action);
            // Invariant culture keeps the number free of culture-specific formatting, so the
            // receiver can parse it the same way everywhere.
            ATSendOrderNumberMessageModifier.AddValueToMessage(ref a_request, nextOrderNr.ToString(System.Globalization.CultureInfo.InvariantCulture));

            return null;
        }

        private uint GetNextOrderNr(string a_sessionId, string a_action)
        {
            // Actions without a registered sync context name still get a header, with value 0, and
            // advance no counter.
            uint result = 0;
            string syncContextName;

            ATSendOrderActionToSyncContextNameLookup.TryGetSyncContextName(a_action, out syncContextName);

            if (!string.IsNullOrEmpty(syncContextName))
            {
                result = ATSendOrderNumberCache.GetAndIncrementNextValue(a_sessionId, syncContextName);
            }

            return result;
        }
    }
}
