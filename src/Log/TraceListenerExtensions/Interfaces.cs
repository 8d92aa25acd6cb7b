/*
 * Declares activity-type and roll-file-exists choices plus a disposable tracer that exposes its
 * activity Guid.
 */
using System;

namespace CALBEREL.Atlas.Log.TraceListenerExtensions
{
    public enum ATLogActivityType
    {
        Default,
        Custom
    }

    public enum ATRollFileExistsBehavior
    {
        Overwrite,
        Increment,
        Append
    }

    public interface IATActivityTracer : IDisposable
    {
        Guid ActivityGuid { get; }
    }
}
