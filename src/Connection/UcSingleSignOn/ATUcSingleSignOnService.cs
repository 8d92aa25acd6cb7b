/*
 * Keeps a registry of handlers keyed by method id for calls that arrive on this side, and forwards
 * outgoing calls and the settings dialog to the connection wrapper. Handlers are added, replaced
 * and removed under m_lock. ExecuteClientMethod resolves a handler through FindMethod and then
 * runs it outside the lock. A handler registered with a null id is stored under string.Empty, and
 * that entry is also the fallback for ids that have no handler of their own.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.Connection.UcSingleSignOn
{
    /// <summary>
    /// Send calls to CLT.
    /// </summary>
    internal class ATUcSingleSignOnService : IATUcSingleSignOnService
    {
        /// <summary>
        /// Maps a method id to its handler; a handler stored under string.Empty serves as the
        /// default. Every access is made under m_lock.
        /// </summary>
        private Dictionary<string, Func<ATUcSingleSignOnMethodParam, ATUcSingleSignOnMethodResult>> m_clientMethods;

        private readonly ATUcSingleSignOnConnectionWrapper m_connectionWrapper;
        private readonly object m_lock = new object();

        internal ATUcSingleSignOnService(ATUcSingleSignOnConnectionWrapper a_connectionWrapper)
        {
            m_connectionWrapper = a_connectionWrapper;
            m_clientMethods = new Dictionary<string, Func<ATUcSingleSignOnMethodParam, ATUcSingleSignOnMethodResult>>();
        }

        public List<ATUcSingleSignOnMethodResult> ExecuteMethodOnAllClients(ATUcSingleSignOnMethodParam a_message)
        {
            return m_connectionWrapper.ExecuteMethodOnAllClients(a_message);
        }

        public void RegisterAndReplaceClientMethod(string a_methodId, Func<ATUcSingleSignOnMethodParam, ATUcSingleSignOnMethodResult> a_clientMethod)
        {
            if (a_methodId == null)
            {
                // A null id shares the string.Empty key, so this also sets or replaces the default
                // handler that FindMethod falls back to.
                a_methodId = string.Empty;    // use empty string as key
            }

            lock (m_lock)
            {
                // The indexer overwrites any earlier handler for the same id instead of throwing
                // on a duplicate.
                m_clientMethods[a_methodId] = a_clientMethod;
            }
        }

        public void ClearRegisteredClientMethod(string a_methodId)
        {
            if (a_methodId == null)
            {
                // A null id clears the default handler.
                a_methodId = string.Empty;    // use empty string as key
            }

            lock (m_lock)
            {
                if (m_clientMethods.ContainsKey(a_methodId))
                {
                    m_clientMethods.Remove(a_methodId);
                }
            }
        }

        public void ShowConnectionSettings()
        {
            m_connectionWrapper.ShowConnectionSettings();
        }

        #region Client methods

        internal ATUcSingleSignOnMethodResult ExecuteClientMethod(ATUcSingleSignOnMethodParam  a_message)
        {
            // The handler runs outside m_lock, so it can register or clear handlers without
            // deadlocking.
            try
            {
                var method = FindMethod(a_message);

                if (method != null)
                {
                    return method.Invoke(a_message);
                }
                else
                {
                    // When no specific or default handler exists, the reply has Result false and
                    // no ErrorMessage, which tells it apart from a handler that threw.
                    return new ATUcSingleSignOnMethodResult
                    {
                        MethodId = a_message.MethodId,
                        Result = false
                    };
                }
            }
            catch (Exception exc)
            {
                // An exception from lookup or from the handler is logged as a warning and returned
                // to the caller as ErrorMessage instead of propagating.
                AtlasCltLog.Connection.WARNING(exc);

                return new ATUcSingleSignOnMethodResult
                {
                    MethodId = a_message.MethodId,
                    ErrorMessage = exc.Message,
                    Result = false
                };
            }
        }

        internal Func<ATUcSingleSignOnMethodParam, ATUcSingleSignOnMethodResult> FindMethod(ATUcSingleSignOnMethodParam a_message)
        {
            Func<ATUcSingleSignOnMethodParam, ATUcSingleSignOnMethodResult> method = null;

            lock (m_lock)
            {
                // A null MethodId is looked up as string.Empty, matching the key used at
                // registration. Example: with only "FlushLog" and string.Empty registered, an id
                // of "X" misses here and gets the string.Empty handler below.
                if (!m_clientMethods.TryGetValue(a_message.MethodId ?? string.Empty, out method))
                {
                    // If neither key is present, method stays null and the caller reports Result
                    // false.
                    m_clientMethods.TryGetValue(string.Empty, out method);    // try to find default method
                }
            }

            return method;
        }

        #endregion
    }
}
