using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas
{
    /// <summary>
    /// Format forms of the log calls: the arguments fill the placeholders of the message.
    /// </summary>
    public static class ATLogExtensions
    {
        public static void TRACE(this IATLog a_log, string a_format, params object[] a_args) => a_log.TRACE(a_format, a_args);

        public static void INFO(this IATLog a_log, string a_format, params object[] a_args) => a_log.INFO(a_format, a_args);

        public static void WARNING(this IATLog a_log, string a_format, params object[] a_args) => a_log.WARNING(a_format, a_args);

        public static void ERROR(this IATLog a_log, string a_format, params object[] a_args) => a_log.ERROR(a_format, a_args);
    }

    /// <summary>
    /// The library's own logs.
    /// </summary>
    public static class AtlasCltLog
    {
        public static IATLog Connection { get; } = new ATTraceLog("Connection");

        public static IATLog Common { get; } = ATLogVerifier.Verify(null);
    }
}
