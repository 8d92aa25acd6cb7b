using System;
using System.Threading.Tasks;

namespace CALBEREL.Atlas
{
    /// <summary>
    /// Small helpers used across the library.
    /// </summary>
    public static class ATCSServices
    {
        /// <summary>
        /// Disposes the object when it is disposable. Null is ignored and an exception from
        /// Dispose is logged, never thrown.
        /// </summary>
        public static void SafeDispose(this object a_object)
        {
            try
            {
                (a_object as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                Log.ATLogVerifier.Verify(null).WARNING(ex);
            }
        }

        /// <summary>
        /// Lets a task run on without waiting for it; a fault is observed and logged.
        /// </summary>
        public static void Forget(Task a_task)
        {
            a_task?.ContinueWith(t => Log.ATLogVerifier.Verify(null).WARNING(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
