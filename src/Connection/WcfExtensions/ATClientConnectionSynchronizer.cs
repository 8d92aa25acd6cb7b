/*
 * SynchronizationContext that sends every posted or sent callback through one ATTaskQueue it owns.
 * Post enqueues and returns at once. Send enqueues and blocks on the work item's event until the
 * callback has run. While a queued callback runs, this context is current, so a nested Send runs
 * inline. CreateCopy returns the same instance, so every copy shares the one queue.
 */
using System;
using System.Threading;
using CALBEREL.Atlas.TPL;

namespace CALBEREL.Atlas.Connection.WcfExtensions
{
    public class ATClientConnectionSynchronizer : SynchronizationContext
    {
        /// <summary>
        /// Created once per context and shared by every copy, since CreateCopy returns this.
        /// </summary>
        private readonly ATTaskQueue m_taskQueue;

        public ATClientConnectionSynchronizer()
        {
            m_taskQueue = new ATTaskQueue();
        }

        public override void Post(SendOrPostCallback a_method, object a_state)
        {
            var newWorkItem = new WorkItem(a_method, a_state);
            // Post has no waiter, so the event is disposed right after the callback runs.
            Action runMethod = () => { ExecuteMethod(newWorkItem); newWorkItem.AsyncWaitHandle.Dispose(); };
            m_taskQueue.EnqueueAction(runMethod);
        }

        public override void Send(SendOrPostCallback a_method, object a_state)
        {
            // Already on this context, which means a queued callback is running; enqueueing and
            // waiting here could block on the very queue that is busy running the caller, so the
            // callback runs directly instead.
            if (Current == this)
            {
                a_method(a_state);
                return;
            }

            var newWorkItem = new WorkItem(a_method, a_state);
            Action runMethod = () => { ExecuteMethod(newWorkItem); };
            m_taskQueue.EnqueueAction(runMethod);
            // Blocks until WorkItem.CallBack sets the event. CallBack sets it in a finally block,
            // so the wait also ends when the callback throws.
            newWorkItem.AsyncWaitHandle.WaitOne();
            // Disposed only after the wait, because the queued action still uses the event to
            // signal.
            newWorkItem.AsyncWaitHandle.Dispose();
        }

        private void ExecuteMethod(object a_state)
        {
            var workItem = a_state as WorkItem;
            if (workItem != null)
            {
                // The queued item runs with this context as current, so a Send from inside it
                // runs inline instead of waiting for its own queue.
                SynchronizationContext previous = Current;
                SetSynchronizationContext(this);
                try
                {
                    workItem.CallBack();
                }
                finally
                {
                    SetSynchronizationContext(previous);
                }
            }
        }

        public override SynchronizationContext CreateCopy()
        {
            // Returning the same instance keeps one queue and lets the Current == this check in
            // Send recognise copies.
            return this;
        }

        /// <summary>
        /// Pairs a callback and its state with a manual-reset event that is signalled once the
        /// callback has finished.
        /// </summary>
        private class WorkItem
        {
            private readonly object m_state;
            private readonly SendOrPostCallback m_method;
            private readonly ManualResetEvent m_asyncWaitHandle;

            public WaitHandle AsyncWaitHandle
            {
                get { return m_asyncWaitHandle; }
            }

            internal WorkItem(SendOrPostCallback a_method, object a_state)
            {
                m_method = a_method;
                m_state = a_state;
                m_asyncWaitHandle = new ManualResetEvent(false);
            }

            internal void CallBack()
            {
                try
                {
                    m_method(m_state);
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and swallowed, so a failing callback never reaches the
                    // queue and never leaves a Send waiting.
                    AtlasCltLog.Connection.WARNING(ex);
                }
                finally
                {
                    m_asyncWaitHandle.Set();
                }
            }
        }
    }
}
