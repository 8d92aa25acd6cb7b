/*
 * Process-wide map from a message action to the sync context name of the callback operation that
 * uses it. ATSendOrderNumberServiceBehaviorAttribute fills it while scanning contracts, and
 * ATSendOrderNumberMessageInspector reads it for each outgoing message.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace CALBEREL.Atlas.Connection.WcfExtensions
{
    public static class ATSendOrderActionToSyncContextNameLookup
    {
        private readonly static ConcurrentDictionary<string, string> s_dictionary = new ConcurrentDictionary<string, string>();

        public static void Add(string a_action, string a_syncContextName)
        {
            // TryAdd keeps the first name registered for an action; later registrations for the
            // same action are ignored.
            s_dictionary.TryAdd(a_action, a_syncContextName);
        }

        public static bool TryGetSyncContextName(string a_action, out string a_syncContextName)
        {
            // Actions that were never registered return false with a null name.
            return s_dictionary.TryGetValue(a_action, out a_syncContextName);
        }
    }

}
