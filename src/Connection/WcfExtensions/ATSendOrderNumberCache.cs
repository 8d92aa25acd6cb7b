/*
 * Hands out increasing order numbers per session and per sync context key for outgoing messages.
 * Each session stores its own key generator and counters under s_sync. AddSession picks the
 * generator from the client version; a session first seen in GetAndIncrementNextValue gets V1. The
 * generator is fixed when the session entry is created, so AddSession must run before the first
 * number is taken for it to have any effect.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.ServiceModel;

namespace CALBEREL.Atlas.Connection.WcfExtensions
{
    public static class ATSendOrderNumberCache
    {
        /// <summary>
        /// Session id maps to a pair: the key generator for that session and its counters per sync
        /// context key.
        /// </summary>
        private readonly static Dictionary<string, Tuple<Func<string, string>, Dictionary<string, NumberContainer>>> s_dictionary = new Dictionary<string, Tuple<Func<string, string>, Dictionary<string, NumberContainer>>>();
        private readonly static object s_sync = new Object();

        public static uint GetAndIncrementNextValue(string a_sessionId, string a_syncContextName)
        {
            lock (s_sync)
            {
                Tuple<Func<string, string>, Dictionary<string, NumberContainer>> t;
                if (!s_dictionary.TryGetValue(a_sessionId, out t))
                {
                    // A session not added through AddSession falls back to the V1 key generator.
                    t = new Tuple<Func<string, string>, Dictionary<string, NumberContainer>>(
                            SyncContextKeyGenerator_V1,
                            new Dictionary<string, NumberContainer>()
                    );
                    s_dictionary.Add(a_sessionId, t);
                }

                // V1 uses the name as the key; V2 appends ATConnectionContext.Tag.
                string syncContextKey = t.Item1.Invoke(a_syncContextName);

                NumberContainer numberContainer;
                if (t.Item2.TryGetValue(syncContextKey, out numberContainer))
                {
                    numberContainer.Increment();
                }
                else
                {
                    // A new counter starts at 0 and is returned without an increment, so a key
                    // yields 0, 1, 2 and so on, matching NextSyncOrderNrToRun on the receiving
                    // side.
                    numberContainer = new NumberContainer();
                    t.Item2.Add(syncContextKey, numberContainer);
                }

                return numberContainer.Number;
            }
        }

        public static void RemoveSession(string a_sessionId)
        {
            lock (s_sync)
            {
                // Removing the session drops all of its counters; Dictionary.Remove does nothing
                // for an unknown id.
                s_dictionary.Remove(a_sessionId);
            }
        }

        public static void AddSession(string a_sessionId, ATClientVersionInfo a_clientVersion)
        {
            lock (s_sync)
            {
                Tuple<Func<string, string>, Dictionary<string, NumberContainer>> t;
                if (s_dictionary.TryGetValue(a_sessionId, out t))
                {
                    // An existing entry is kept, including its generator and counters, so a
                    // repeated AddSession never resets numbering.
                    return;
                }

                // Clients older than ATClientVersionInfo.V5_0_SP3 get the V1 key generator, newer
                // ones get V2.
                if (a_clientVersion < ATClientVersionInfo.V5_0_SP3)
                {
                    // compability for old versions
                    t = new Tuple<Func<string, string>, Dictionary<string, NumberContainer>>(
                            SyncContextKeyGenerator_V1,
                            new Dictionary<string, NumberContainer>());
                }
                else
                {
                    t = new Tuple<Func<string, string>, Dictionary<string, NumberContainer>>(
                            SyncContextKeyGenerator_V2,
                            new Dictionary<string, NumberContainer>());
                }

                s_dictionary.Add(a_sessionId, t);
            }
        }

        private class NumberContainer
        {
            public uint Number;

            public void Increment()
            {
                // Wraps from uint.MaxValue back to 0, matching SchedulerContainer.Increment on the
                // receiving side.
                if (Number == uint.MaxValue)
                {
                    Number = 0;
                    return;
                }

                ++Number;
            }
        }

        internal static Func<string, string> SyncContextKeyGenerator_V1 = (a_snycContextName) => { return a_snycContextName; };
        internal static Func<string, string> SyncContextKeyGenerator_V2 = (a_snycContextName) => { return a_snycContextName + ATConnectionContext.Tag; };
    }
}
