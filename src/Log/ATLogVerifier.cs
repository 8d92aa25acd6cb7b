/*
 * Writes the library's log entries through System.Diagnostics.Trace. ATLogVerifier hands callers a
 * shared default ATTraceLog when they pass none. Each ERROR, WARNING, INFO, TRACE and ASSERT
 * overload funnels into one Write, which filters by level, formats the message with its parameters
 * and prints one line carrying the caller's file, line and member. Activity tracers set the trace
 * correlation activity id while they live and restore the previous id on Dispose. The log manager
 * flushes the trace listeners.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using CALBEREL.Atlas.Log.TraceListenerExtensions;

namespace CALBEREL.Atlas.Log
{
    public static class ATLogVerifier
    {
        /// <summary>
        /// One shared instance, named Atlas and at the default Information level, serves every
        /// caller that passes null.
        /// </summary>
        private static readonly IATLog s_defaultLog = new ATTraceLog("Atlas");

        /// <summary>
        /// Returns the given log, or the default log for null.
        /// </summary>
        public static IATLog Verify(IATLog a_log)
        {
            return a_log ?? s_defaultLog;
        }
    }

    /// <summary>
    /// Default log: writes the entries of its level and the more severe ones through
    /// System.Diagnostics.Trace.
    /// </summary>
    public class ATTraceLog : IATLog
    {
        private readonly string m_name;

        public ATTraceLog(string a_name, ATLogLevel a_level = ATLogLevel.Information)
        {
            m_name = a_name;
            Level = a_level;
        }

        public ATLogLevel Level { get; set; }

        /// <summary>
        /// Lower level values are the more severe, as the Auto mapping in Write also assumes, so an
        /// entry passes when its level is at or below the configured one.
        /// </summary>
        public bool IsLogEnabled(ATLogLevel a_logLevel) => a_logLevel <= Level;

        /// <summary>
        /// The compiler fills in the caller attributes at each call site, so the written line
        /// points at the caller. The message is wrapped in a lambda so that this overload can share
        /// Write with the lazy overloads.
        /// </summary>
        public void ERROR(object a_msg, IEnumerable<object> a_params = null, ATLogLevel a_level = ATLogLevel.Error,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0)
            => Write(a_level, ATLogEventType.Error, () => a_msg, a_params, a_memberName, a_filePath, a_lineNumber);

        /// <summary>
        /// The message function runs only when the level is enabled, so costly text is built only
        /// for entries that are written.
        /// </summary>
        public void ERROR(Func<object> a_msgFunc, ATLogLevel a_level = ATLogLevel.Error,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0)
            => Write(a_level, ATLogEventType.Error, a_msgFunc, null, a_memberName, a_filePath, a_lineNumber);

        public void WARNING(object a_msg, IEnumerable<object> a_params = null, ATLogLevel a_level = ATLogLevel.Warning,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0)
            => Write(a_level, ATLogEventType.Warning, () => a_msg, a_params, a_memberName, a_filePath, a_lineNumber);

        public void WARNING(Func<object> a_msgFunc, ATLogLevel a_level = ATLogLevel.Warning,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0)
            => Write(a_level, ATLogEventType.Warning, a_msgFunc, null, a_memberName, a_filePath, a_lineNumber);

        public void INFO(object a_msg, IEnumerable<object> a_params = null, ATLogLevel a_level = ATLogLevel.Information,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0)
            => Write(a_level, ATLogEventType.Information, () => a_msg, a_params, a_memberName, a_filePath, a_lineNumber);

        public void INFO(Func<object> a_msgFunc, ATLogLevel a_level = ATLogLevel.Information,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0)
            => Write(a_level, ATLogEventType.Information, a_msgFunc, null, a_memberName, a_filePath, a_lineNumber);

        /// <summary>
        /// With Auto, Write derives the event type from the level.
        /// </summary>
        public void TRACE(object a_msg, IEnumerable<object> a_params = null, ATLogEventType a_type = ATLogEventType.Auto, ATLogLevel a_level = ATLogLevel.Debug,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0)
            => Write(a_level, a_type, () => a_msg, a_params, a_memberName, a_filePath, a_lineNumber);

        public void TRACE(Func<object> a_msgFunc, ATLogEventType a_type = ATLogEventType.Auto, ATLogLevel a_level = ATLogLevel.Debug,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0)
            => Write(a_level, a_type, a_msgFunc, null, a_memberName, a_filePath, a_lineNumber);

        public void ASSERT(object a_msg, IEnumerable<object> a_params = null, bool? a_condition = null,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0)
        {
            // Only an explicit true suppresses the entry; false and the default null both write it
            // at Error level.
            if (a_condition != true)
            {
                Write(ATLogLevel.Error, ATLogEventType.Error, () => "ASSERT: " + a_msg, a_params, a_memberName, a_filePath, a_lineNumber);
            }
        }

        public IATActivityTracer StartTraceActivity(string a_activityName, Guid? a_guid = null)
        {
            // The tracer is created first, so the start message already carries the new activity
            // id. That message is at Debug level and is written only when the log's level lets
            // Debug through.
            var tracer = new ATActivityTracer(a_guid ?? Guid.NewGuid());
            TRACE(() => $"Activity '{a_activityName}' started", ATLogEventType.Information);
            return tracer;
        }

        /// <summary>
        /// Switches to an existing activity id without writing a start message.
        /// </summary>
        public IATActivityTracer UseTraceActivity(Guid a_guid) => new ATActivityTracer(a_guid);

        private void Write(ATLogLevel a_level, ATLogEventType a_type, Func<object> a_msgFunc, IEnumerable<object> a_params, string a_memberName, string a_filePath, int a_lineNumber)
        {
            if (!IsLogEnabled(a_level))
            {
                return;
            }

            // Convert.ToString turns a null message into an empty string.
            string text = Convert.ToString(a_msgFunc(), CultureInfo.InvariantCulture);
            object[] args = a_params?.ToArray();
            if (args != null && args.Length > 0)
            {
                try
                {
                    // For example, the text 'Value {0}' with args [5] gives 'Value 5'.
                    text = string.Format(CultureInfo.InvariantCulture, text, args);
                }
                catch (FormatException)
                {
                    // When the text does not fit the arguments, the arguments are appended
                    // instead: 'Count {1}' with the single arg 5 gives 'Count {1} 5'.
                    text += " " + string.Join(", ", args);
                }
            }

            if (a_type == ATLogEventType.Auto)
            {
                // Levels at or below Error map to Error, Warning maps to Warning, and everything
                // else to Information.
                a_type = a_level <= ATLogLevel.Error ? ATLogEventType.Error : a_level == ATLogLevel.Warning ? ATLogEventType.Warning : ATLogEventType.Information;
            }

            // Only the file name of the caller's path is kept. The timestamp is local time in
            // round-trip format.
            Trace.WriteLine($"{DateTime.Now:O} {a_type} [{m_name}] {Path.GetFileName(a_filePath)}:{a_lineNumber} {a_memberName}: {text}");
        }

        /// <summary>
        /// Sets the trace activity id for the span of the activity and restores the previous one.
        /// </summary>
        private sealed class ATActivityTracer : IATActivityTracer
        {
            /// <summary>
            /// The id that was current before this tracer, put back by Dispose. Nested tracers
            /// restore correctly only when they are disposed innermost first.
            /// </summary>
            private readonly Guid m_previous;

            public ATActivityTracer(Guid a_guid)
            {
                ActivityGuid = a_guid;
                m_previous = Trace.CorrelationManager.ActivityId;
                Trace.CorrelationManager.ActivityId = a_guid;
            }

            public Guid ActivityGuid { get; }

            public void Dispose() => Trace.CorrelationManager.ActivityId = m_previous;
        }
    }

    /// <summary>
    /// The library's log manager.
    /// </summary>
    public class ATLogManagerBase
    {
        public static ATLogManagerBase Instance { get; } = new ATLogManagerBase();

        /// <summary>
        /// Flushes all trace listeners.
        /// </summary>
        public void FlushAll() => Trace.Flush();
    }
}
