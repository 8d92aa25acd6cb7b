using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CALBEREL.Atlas.Log
{
    /// <summary>
    /// Levels from the most severe to the most verbose. A log with a level writes that level and
    /// every more severe one.
    /// </summary>
    public enum ATLogLevel
    {
        Alert,
        Error,
        Warning,
        Information,
        Debug,
        DebugHigh
    }

    /// <summary>
    /// Kind of a log entry. Auto takes the kind from the level.
    /// </summary>
    public enum ATLogEventType
    {
        Auto,
        Error,
        Warning,
        Information
    }

    /// <summary>
    /// Log interface. a_params are the format arguments of a_msg; the Func forms build their
    /// message only when the level is on. The caller details are filled in by the compiler.
    /// </summary>
    public interface IATLog
    {
        bool IsLogEnabled(ATLogLevel a_logLevel);

        void ERROR(object a_msg, IEnumerable<object> a_params = null, ATLogLevel a_level = ATLogLevel.Error,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0);
        void ERROR(Func<object> a_msgFunc, ATLogLevel a_level = ATLogLevel.Error,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0);

        void WARNING(object a_msg, IEnumerable<object> a_params = null, ATLogLevel a_level = ATLogLevel.Warning,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0);
        void WARNING(Func<object> a_msgFunc, ATLogLevel a_level = ATLogLevel.Warning,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0);

        void INFO(object a_msg, IEnumerable<object> a_params = null, ATLogLevel a_level = ATLogLevel.Information,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0);
        void INFO(Func<object> a_msgFunc, ATLogLevel a_level = ATLogLevel.Information,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0);

        void TRACE(object a_msg, IEnumerable<object> a_params = null, ATLogEventType a_type = ATLogEventType.Auto, ATLogLevel a_level = ATLogLevel.Debug,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0);
        void TRACE(Func<object> a_msgFunc, ATLogEventType a_type = ATLogEventType.Auto, ATLogLevel a_level = ATLogLevel.Debug,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0);

        /// <summary>
        /// Writes the message when a_condition is not true; null writes it always.
        /// </summary>
        void ASSERT(object a_msg, IEnumerable<object> a_params = null, bool? a_condition = null,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0);

        TraceListenerExtensions.IATActivityTracer StartTraceActivity(string a_activityName, Guid? a_guid = null);
        TraceListenerExtensions.IATActivityTracer UseTraceActivity(Guid a_guid);
    }
}
