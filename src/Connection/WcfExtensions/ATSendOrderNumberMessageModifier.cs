/*
 * Writes and reads one string-valued SOAP header that carries the order number of a message.
 * Writing removes any earlier header with the same name and namespace before adding the new one,
 * and both directions trace and swallow exceptions, so a failure leaves the message without a
 * value instead of failing the call.
 */
using System;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Linq.Expressions;

namespace CALBEREL.Atlas.Connection.WcfExtensions
{
    public static class ATSendOrderNumberMessageModifier
    {
        private const string HeaderName = "CALBERELOrderNr";
        private const string HeaderNamespace = "http://CALBEREL.XPhone.OrderNr";

        public static void AddValueToMessage(ref Message a_message, string a_value)
        {
            try
            {
                // Clears an earlier value first, so a message handled twice carries exactly one
                // order number header.
                a_message.Headers.RemoveAll(HeaderName, HeaderNamespace);
                // mustUnderstand is false, so a receiver that does not process this header does
                // not reject the message.
                var messageHeader = MessageHeader.CreateHeader(HeaderName, HeaderNamespace, a_value, false);
                a_message.Headers.Add(messageHeader);
            }
            catch (Exception exc)
            {
                // On failure the message may be left without the header.
                AtlasCltLog.Connection.TRACE(exc);
            }
        }

        public static string GetValueFromMessage(Message a_message)
        {
            return GetValueFromMessageHeaders(a_message.Headers);
        }

        public static string GetValueFromMessageHeaders(MessageHeaders a_messageHeaders)
        {
            string value = null;
            try
            {
                var index = a_messageHeaders.FindHeader(HeaderName, HeaderNamespace);
                // FindHeader returns a negative index when the header is missing, in which case
                // this returns null.
                if (index >= 0)
                {
                    // Deserialization errors are caught below, and the method then returns null as
                    // well.
                    value = a_messageHeaders.GetHeader<string>(index);
                }
            }
            catch (Exception exc)
            {
                AtlasCltLog.Connection.TRACE(exc);
            }

            return value;
        }
    }
}
