using System;

namespace CALBEREL.Atlas.Helper
{
    /// <summary>
    /// On a contract method: SuppressConnectionResetOnError keeps a time-out of this method from
    /// restarting the connection.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ATClientConnectionErrorHandlerConfigAttribute : Attribute
    {
        public bool SuppressConnectionResetOnError { get; set; }
    }
}
