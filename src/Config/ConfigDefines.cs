/*
 * Holds the setting text "off" as a shared constant.
 */
using System.Collections.Concurrent;

namespace CALBEREL.Atlas.Config
{
    public class ConfigDefines
    {
        public const string NotificationOff = "off";
    }
}
