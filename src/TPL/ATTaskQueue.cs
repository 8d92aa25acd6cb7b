using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.TPL
{
    /// <summary>
    /// Runs the queued actions one at a time, in the order they were queued, on the thread pool.
    /// An action that throws is logged and the queue goes on.
    /// </summary>
    public class ATTaskQueue
    {
        private readonly object m_lock = new object();
        private readonly IATLog m_log;
        private Task m_last = Task.FromResult(true);

        public ATTaskQueue()
            : this(null)
        {
        }

        protected ATTaskQueue(IATLog a_log)
        {
            m_log = ATLogVerifier.Verify(a_log);
        }

        public Task EnqueueAction(Action a_action)
        {
            lock (m_lock)
            {
                m_last = m_last.ContinueWith(_ => Run(a_action), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
                return m_last;
            }
        }

        private void Run(Action a_action)
        {
            try
            {
                a_action();
            }
            catch (Exception ex)
            {
                m_log.ERROR(ex);
            }
        }
    }

    /// <summary>
    /// Task queue that logs to the given log (null: the default log).
    /// </summary>
    public class ATTaskQueueEx : ATTaskQueue
    {
        public ATTaskQueueEx(IATLog a_log)
            : base(a_log)
        {
        }
    }

    public static class ATTaskExtensions
    {
        /// <summary>
        /// Awaits the task; the code after the await goes on on the thread pool unless
        /// a_continueOnCapturedContext is true.
        /// </summary>
        public static ConfiguredTaskAwaitable ContinueWithThreadPool(this Task a_task, bool a_continueOnCapturedContext = false)
        {
            return a_task.ConfigureAwait(a_continueOnCapturedContext);
        }

        public static ConfiguredTaskAwaitable<T> ContinueWithThreadPool<T>(this Task<T> a_task, bool a_continueOnCapturedContext = false)
        {
            return a_task.ConfigureAwait(a_continueOnCapturedContext);
        }
    }
}
