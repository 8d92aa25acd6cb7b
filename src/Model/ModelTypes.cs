using System;

namespace CALBEREL.Atlas.Model
{
    public interface IATSmartDisposable : IDisposable
    {
    }

    /// <summary>
    /// Tells that several properties changed at once.
    /// </summary>
    public class PropertiesChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Describes an observed property.
    /// </summary>
    public class ATPropertyInfo
    {
    }

    /// <summary>
    /// Snapshot of keyed command or toolbar data.
    /// </summary>
    public class ATCommandDataContainer
    {
    }
}
