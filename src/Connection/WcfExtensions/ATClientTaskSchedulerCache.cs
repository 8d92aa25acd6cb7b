/*
 * Runs received actions one after another in the order numbers they carry, separately for each WCF
 * session and each sync context name. Run reads the session id from the current OperationContext,
 * gets or creates that session's SchedulerContainer for the name, and passes the action to
 * RunMethodWithSyncContext. That method enqueues the action when its number is the next one
 * expected, or holds it until the numbers in between have arrived. Actions without a sync context
 * name go straight to Task.Run. ConnectionClosed drops all containers of a session.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;
using CALBEREL.Atlas.TPL;
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.Connection.WcfExtensions
{
    internal class ATClientTaskSchedulerCache
    {
        /// <summary>
        /// Shared process-wide instance; the cache is keyed by session id, so sessions do not
        /// affect each other.
        /// </summary>
        public static ATClientTaskSchedulerCache Instance = new ATClientTaskSchedulerCache();

        /// <summary>
        /// Session id, then sync context key, then the container; every access is made under
        /// m_syncCache.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, SchedulerContainer>> m_cache;
        private readonly object m_syncCache = new object();

        class SchedulerContainer
        {
            public object Sync { get; private set; }
            public ATTaskQueue TaskQueue { get; private set; }
            /// <summary>
            /// Actions that arrived before their turn, keyed by order number; only read or changed
            /// under Sync.
            /// </summary>
            public SortedList<uint, Action> ActionsToRun { get; private set; }

            /// <summary>
            /// Starts at 0, the same first value that ATSendOrderNumberCache hands out for a new
            /// key on the sending side.
            /// </summary>
            public uint NextSyncOrderNrToRun { get; set; }

            public SchedulerContainer(ATTaskQueue a_queue)
            {
                TaskQueue = a_queue;
                ActionsToRun = new SortedList<uint, Action>();
                Sync = new object();
                NextSyncOrderNrToRun = 0;
            }

            public void Increment()
            {
                // Wraps from uint.MaxValue to 0, matching NumberContainer.Increment on the sending
                // side, so the sequence stays aligned after overflow.
                if (NextSyncOrderNrToRun == uint.MaxValue)
                {
                    NextSyncOrderNrToRun = 0;
                    return;
                }

                ++NextSyncOrderNrToRun;
            }
        }

        internal ATClientTaskSchedulerCache()
        {
            m_cache = new Dictionary<string, Dictionary<string, SchedulerContainer>>();
        }

        public void Run(Action a_action, string a_syncContextName, uint a_syncOrderNr)
        {
            try
            {
                DoRun(a_action, a_syncContextName, a_syncOrderNr);
            }
            catch (Exception exc)
            {
                // Any failure, including a missing OperationContext, is only traced; the action is
                // then not run.
                AtlasCltLog.Connection.TRACE(exc);
            }
        }

        private void DoRun(Action a_action, string a_syncContextName, uint a_syncOrderNr)
        {
            SchedulerContainer schedulerContainer;
            // Read before the name check, so this throws whenever there is no OperationContext,
            // even for an action without a sync context name.
            string sessionId = GetCurrentSessionId();

            if (TryGetCurrentTaskScheduler(sessionId, a_syncContextName, out schedulerContainer))
            {
                RunMethodWithSyncContext(a_action, a_syncOrderNr, schedulerContainer);
                return;
            }

            // No sync context name: the action runs on the thread pool without any ordering.
            Task.Run(a_action);
        }

        internal bool TryGetTaskQueue(string a_sessionId, string a_syncContextName, out ATTaskQueue a_taskQueue)
        {
            a_taskQueue = null;

            // Without a name there is no container, so the caller gets false and a null queue.
            if (string.IsNullOrEmpty(a_syncContextName))
            {
                return false;
            }

            SchedulerContainer schedulerContainer;
            TryGetCurrentTaskScheduler(a_sessionId, a_syncContextName, out schedulerContainer);

            // A non-empty name always yields a container, because GetTaskScheduler creates missing
            // ones.
            a_taskQueue = schedulerContainer.TaskQueue;

            return a_taskQueue != null;
        }

        private bool TryGetCurrentTaskScheduler(string a_sessionId, string a_syncContextName, out SchedulerContainer a_schedulerContainer)
        {
            a_schedulerContainer = null;

            if (string.IsNullOrEmpty(a_syncContextName))
            {
                return false;
            }

            // Always creates or returns a container for a non-empty name, so this method returns
            // false only when the name is null or empty.
            a_schedulerContainer = GetTaskScheduler(a_sessionId, a_syncContextName);
            return true;
        }

        private SchedulerContainer GetTaskScheduler(string a_sessionId, string a_syncContextName)
        {
            lock (m_syncCache)
            {
                Dictionary<string, SchedulerContainer> dictTasksSchedulers;
                if (!m_cache.TryGetValue(a_sessionId, out dictTasksSchedulers))
                {
                    dictTasksSchedulers = new Dictionary<string, SchedulerContainer>();
                    m_cache.Add(a_sessionId, dictTasksSchedulers);
                }

                // Always uses the V2 key generator, whatever generator the sending side picked for
                // the session.
                string syncContextKey = ATSendOrderNumberCache.SyncContextKeyGenerator_V2.Invoke(a_syncContextName);

                SchedulerContainer schedulerContainer;
                if (!dictTasksSchedulers.TryGetValue(syncContextKey, out schedulerContainer))
                {
                    ATTaskQueue newTaskQueue = CreateNewTaskQueue();
                    schedulerContainer = new SchedulerContainer(newTaskQueue);
                    dictTasksSchedulers.Add(syncContextKey, schedulerContainer);
                }

                return schedulerContainer;
            }
        }

        private ATTaskQueue CreateNewTaskQueue()
        {
            return new ATTaskQueue();
        }

        /// <summary>
        /// Drops the session's containers together with any actions still held in ActionsToRun; a
        /// later session with the same id starts again from number 0.
        /// </summary>
        public void ConnectionClosed(string a_sessionId)
        {
            lock (m_syncCache)
            {
                if (m_cache.ContainsKey(a_sessionId))
                {
                    m_cache.Remove(a_sessionId);
                }
            }
        }

        private string GetCurrentSessionId()
        {
            OperationContext context = OperationContext.Current;
            if (context != null)
            {
                return context.SessionId;
            }
            // Outside a WCF operation there is no session to key by, so this throws; Run catches
            // and traces it.
            throw new Exception("No Session Id found!");
        }

        private void RunMethodWithSyncContext(Action a_newAction, uint a_syncOrderNr, SchedulerContainer a_schedulerContainer)
        {
            Action<Action> enqueueNewAction = (a_action) => { a_schedulerContainer.TaskQueue.EnqueueAction(a_action); };

            // This is the "critical section"
            lock (a_schedulerContainer.Sync)
            {
                // Example with NextSyncOrderNrToRun at 0: number 2 arrives and is held, then 1 is
                // held, then 0 is enqueued and the counter moves to 1; the loop below then
                // enqueues 1 and 2 and leaves the counter at 3.
                if (a_syncOrderNr == a_schedulerContainer.NextSyncOrderNrToRun)
                {
                    // currentOrderNr is the current number
                    enqueueNewAction(a_newAction);
                    // A number that is neither next nor already held is stored; a number that is
                    // already held is dropped, so a duplicate does not replace the first action.
                    a_schedulerContainer.Increment();
                }
                else if (!a_schedulerContainer.ActionsToRun.ContainsKey(a_syncOrderNr))
                {
                    // Action should NOT be spontaneously enqueued so save it for later usage
                    a_schedulerContainer.ActionsToRun.Add(a_syncOrderNr, a_newAction);
                }

                Action actionToRun;
                // Drains every held action that is now in sequence; stops at the first missing
                // number, which stays pending until it arrives.
                if (a_schedulerContainer.ActionsToRun.TryGetValue(a_schedulerContainer.NextSyncOrderNrToRun, out actionToRun))
                {
                    do
                    {
                        // run the action with the OrderNr
                        enqueueNewAction(actionToRun);
                        a_schedulerContainer.ActionsToRun.Remove(a_schedulerContainer.NextSyncOrderNrToRun);
                        a_schedulerContainer.Increment();
                    }
                    while (a_schedulerContainer.ActionsToRun.TryGetValue(a_schedulerContainer.NextSyncOrderNrToRun, out actionToRun));
                }
            }
        }
    }
}
