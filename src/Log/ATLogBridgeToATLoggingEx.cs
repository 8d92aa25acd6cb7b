/*
 * Adapts an IATLog so that code written against the legacy IATLoggingEx calls can use it, while
 * also exposing every IATLog member unchanged. Each legacy call joins the source and message into
 * one text, source first and the message after Environment.NewLine, and passes it to the wrapped
 * TRACE or ASSERT with a fixed level. The event type is either given by the caller or chosen by
 * the overload. The native IATLog members hand their arguments, including caller member, file and
 * line, straight through. The only state is the wrapped log, set once in the constructor and
 * shared by every call.
 */
namespace CALBEREL.Atlas.Log
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using CALBEREL.Atlas.Resource;

    // Allow logging via ATLoggingEx
    public class ATLogBridgeToATLoggingEx : IATLoggingEx, IATLog
    {
        // Log implementation
        private readonly IATLog m_log;

        // Initializes a new instance of the ATLogBridgeToATLoggingEx class
        public ATLogBridgeToATLoggingEx(IATLog a_log)
        {
            // The argument is stored without a check, and every member dereferences m_log, so a
            // null a_log makes each later call throw NullReferenceException rather than failing
            // here.
            m_log = a_log;
        }

		
		/// <summary>
		/// Asks only about ATLogLevel.Debug. Whether DebugHigh output is also enabled at that point
		/// is decided by the wrapped log, not here.
		/// </summary>
		public bool IsDebugEnabled => m_log.IsLogEnabled(ATLogLevel.Debug);

		/// <summary>
		/// IATLog and IATLoggingEx both declare IsLogEnabled with the same signature, so each is
		/// implemented explicitly and is reachable only through a reference of that interface type.
		/// Both forward to the same wrapped call, as does IsActive.
		/// </summary>
		bool IATLog.IsLogEnabled(ATLogLevel a_logLevel)
        {
            return m_log.IsLogEnabled(a_logLevel);
        }

        #region IATLog implementation not using extension methods

        /// <inheritdoc/>
        public bool IsActive(ATLogLevel a_logLevel)
        {
            // Public, non-interface-qualified way to ask the same question. It gives the same
            // answer as either explicit IsLogEnabled.
            return m_log.IsLogEnabled(a_logLevel);
        }

        // -------------------- Assert messages -------------------- //

        // Note: The parameter signature of the Assert method differ from the legacy
        // ATLoggingEx signature because the method in here always uses the extended
        // overload of IATLog. This extended signature describes an additional 3
        // parameters for the current method name, the current file path and the
        // current line number, which are set automatically when invoking the method.

        /// <inheritdoc/>
        public void Fail(string a_source, string a_msg)
        {
			// The fixed false condition is what separates Fail from Assert, which passes the
			// caller's switch instead. Example: Fail("Conn", "lost") sends the text "Conn" +
			// NewLine + "lost" with no arguments. No caller member, file or line is passed, so the
			// wrapped log never receives the location of whoever called Fail.
			m_log.ASSERT(a_source + Environment.NewLine + a_msg, null, false);
        }

        /// <inheritdoc/>
        public void Fail(string a_source, Exception a_msg)
        {
			// Interpolating the exception uses its ToString(), which includes type, message and
			// stack trace. A null exception or source interpolates as an empty string instead of
			// throwing.
			m_log.ASSERT($"{a_source}{Environment.NewLine}{a_msg}", null, false);
        }

        /// <inheritdoc/>
        public void Fail(string a_source, string a_msg, params object[] a_msgArgs)
        {
			// The arguments travel unformatted alongside the joined text. Because the source is
			// part of that same text, any braces in a_source are seen as placeholders if the
			// wrapped log formats with a_msgArgs.
			m_log.ASSERT(a_source + Environment.NewLine + a_msg, a_msgArgs, false);
        }

        /// <inheritdoc/>
        public void Assert(bool a_switch, string a_source)
        {
			// With no message, the source alone is the text and no NewLine is appended.
			m_log.ASSERT(a_source, null, a_switch);
        }

        /// <inheritdoc/>
        public void Assert(bool a_switch, string a_source, string a_msg)
        {
			// The bool switch converts implicitly to the bool? that ASSERT takes, so these legacy
			// overloads never pass null. Only the native ASSERT below can do that.
			m_log.ASSERT(a_source + Environment.NewLine + a_msg, null, a_switch);
        }

        /// <inheritdoc/>
        public void Assert(bool a_switch, string a_source, Exception a_msg)
        {
			// Same joining as the Fail exception overload; only the condition differs.
			m_log.ASSERT($"{a_source}{Environment.NewLine}{a_msg}", null, a_switch);
        }

        /// <inheritdoc/>
        public void Assert(bool a_switch, string a_source, string a_msg, params object[] a_msgArgs)
        {
			// Concatenating a null a_msg or a_source with + yields an empty piece, so the text
			// still contains the NewLine separator.
			m_log.ASSERT(a_source + Environment.NewLine + a_msg, a_msgArgs, a_switch);
        }

        // -------------------- Write messages -------------------- //

        // Note: The parameter signature of the WriteLine method differ from the legacy
        // ATLoggingEx signature because the method in here always uses the extended
        // overload of IATLog. This extended signature describes an additional 3
        // parameters for the current method name, the current file path and the
        // current line number, which are set automatically when invoking the method.

        /// <inheritdoc/>
        public void WriteLine(string a_source, string a_msg)
        {
            // The event type is left to Auto at DebugHigh level.
            m_log.TRACE(a_source + Environment.NewLine + a_msg, null, ATLogEventType.Auto, ATLogLevel.DebugHigh);
        }

        /// <inheritdoc/>
        public void WriteLine(string a_source, Exception a_msg)
        {
            // Unlike the string overloads, which use Auto, an exception is always tagged
            // ATLogEventType.Error here. The level stays at DebugHigh.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, ATLogEventType.Error, ATLogLevel.DebugHigh);
        }

        /// <inheritdoc/>
        public void WriteLine(string a_source, string a_msg, params object[] a_msgArgs)
        {
            // Same level and type as the two-argument string overload. The arguments are handed on
            // so the wrapped log can apply them.
            m_log.TRACE(a_source + Environment.NewLine + a_msg, a_msgArgs, ATLogEventType.Auto, ATLogLevel.DebugHigh);
        }

        /// <inheritdoc/>
        public void WriteLineIf(bool a_condition, string a_source, string a_msg)
        {
            // The condition only skips the forwarding. The caller has already evaluated and built
            // every argument before this check runs.
            if (a_condition)
            {
                // Delegating to WriteLine keeps the level (DebugHigh) and event type identical to
                // an unconditional call.
                this.WriteLine(a_source, a_msg);
            }
        }

        /// <inheritdoc/>
        public void WriteLineIf(bool a_condition, string a_source, Exception a_msg)
        {
            if (a_condition)
            {
                // The exception path leads to the Error event type, as in the matching WriteLine.
                this.WriteLine(a_source, a_msg);
            }
        }

        /// <inheritdoc/>
        public void WriteLineIf(bool a_condition, string a_source, string a_msg, params object[] a_msgArgs)
        {
            if (a_condition)
            {
                // Overload resolution picks the params WriteLine because a_msgArgs is an object[].
                this.WriteLine(a_source, a_msg, a_msgArgs);
            }
        }

        // -------------------- LOG_ALERT -------------------- //

        /// <inheritdoc/>
        public void LOG_ALERT(ATLogEventType a_type, string a_source, string a_msg, params object[] a_msgArgs)
        {
            // Every LOG_ALERT overload fixes the level at Alert. This one and the next let the
            // caller pick the event type.
            m_log.TRACE(a_source + Environment.NewLine + a_msg, a_msgArgs, a_type, ATLogLevel.Alert);
        }

        /// <inheritdoc/>
        public void LOG_ALERT(ATLogEventType a_type, string a_source, string a_msg)
        {
            // Passes null arguments, so the message text reaches the wrapped log as it stands.
            m_log.TRACE(a_source + Environment.NewLine + a_msg, null, a_type, ATLogLevel.Alert);
        }

        /// <inheritdoc/>
        public void LOG_ALERT(string a_source, ATFormatString a_msg)
        {
            // The ATFormatString becomes text through interpolation, meaning its string
            // conversion, and null arguments are sent. Any formatting therefore has to be done by
            // that conversion.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, ATLogEventType.Auto, ATLogLevel.Alert);
        }

        /// <inheritdoc/>
        public void LOG_ALERT(ATLogEventType a_type, string a_source, ATFormatString a_msg)
        {
            // Same as the previous overload except that the caller picks the event type.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, a_type, ATLogLevel.Alert);
        }

        /// <inheritdoc/>
        public void LOG_ALERT(string a_source, Exception a_msg)
        {
            // Among the exception overloads without a type, this is the only one that sends Auto.
            // The Error, Warning, Info, Debug and DebugHigh variants send Error instead.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, ATLogEventType.Auto, ATLogLevel.Alert);
        }

        /// <inheritdoc/>
        public void LOG_ALERT(ATLogEventType a_type, string a_source, Exception a_msg)
        {
            // Caller-chosen type; the exception text is its ToString() output.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, a_type, ATLogLevel.Alert);
        }

        // -------------------- LOG_ERROR -------------------- //

        /// <inheritdoc/>
        public void LOG_ERROR(ATLogEventType a_type, string a_source, string a_msg, params object[] a_msgArgs)
        {
            // Every LOG_ERROR overload fixes the level at Error; this one hands the format
            // arguments on.
            m_log.TRACE(a_source + Environment.NewLine + a_msg, a_msgArgs, a_type, ATLogLevel.Error);
        }

        /// <inheritdoc/>
        public void LOG_ERROR(ATLogEventType a_type, string a_source, string a_msg)
        {
            // No arguments are sent, so the joined text is passed unformatted.
            m_log.TRACE(a_source + Environment.NewLine + a_msg, null, a_type, ATLogLevel.Error);
        }

        /// <inheritdoc/>
        public void LOG_ERROR(string a_source, ATFormatString a_msg)
        {
            // When no type is given, LOG_ERROR tags the entry with the Error event type. This
            // holds for both the ATFormatString and the exception forms.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, ATLogEventType.Error, ATLogLevel.Error);
        }

        /// <inheritdoc/>
        public void LOG_ERROR(ATLogEventType a_type, string a_source, ATFormatString a_msg)
        {
            // The caller-given type replaces the Error default of the overload above.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, a_type, ATLogLevel.Error);
        }

        /// <inheritdoc/>
        public void LOG_ERROR(string a_source, Exception a_msg)
        {
            // Error type at Error level, matching the ATFormatString overload without a type.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, ATLogEventType.Error, ATLogLevel.Error);
        }

        /// <inheritdoc/>
        public void LOG_ERROR(ATLogEventType a_type, string a_source, Exception a_msg)
        {
            // The caller may tag an exception with any type, for example Information, while the
            // level stays at Error.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, a_type, ATLogLevel.Error);
        }

        // -------------------- LOG_WARNING -------------------- //

        /// <inheritdoc/>
        public void LOG_WARNING(ATLogEventType a_type, string a_source, string a_msg, params object[] a_msgArgs)
        {
            // Every LOG_WARNING overload fixes the level at Warning.
            m_log.TRACE(a_source + Environment.NewLine + a_msg, a_msgArgs, a_type, ATLogLevel.Warning);
        }

        /// <inheritdoc/>
        public void LOG_WARNING(ATLogEventType a_type, string a_source, string a_msg)
        {
            // Caller-chosen type with no formatting arguments.
            m_log.TRACE(a_source + Environment.NewLine + a_msg, null, a_type, ATLogLevel.Warning);
        }

        /// <inheritdoc/>
        public void LOG_WARNING(string a_source, ATFormatString a_msg)
        {
            // Without a type, the event type matches the level: Warning.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, ATLogEventType.Warning, ATLogLevel.Warning);
        }

        /// <inheritdoc/>
        public void LOG_WARNING(ATLogEventType a_type, string a_source, ATFormatString a_msg)
        {
            // Caller-chosen type overrides the Warning default.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, a_type, ATLogLevel.Warning);
        }

        /// <inheritdoc/>
        public void LOG_WARNING(string a_source, Exception a_msg)
        {
            // An exception logged as a warning is still tagged with the Error event type, so event
            // type and level can differ. Example: Error type at Warning level.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, ATLogEventType.Error, ATLogLevel.Warning);
        }

        /// <inheritdoc/>
        public void LOG_WARNING(ATLogEventType a_type, string a_source, Exception a_msg)
        {
            // Caller-chosen type at Warning level.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, a_type, ATLogLevel.Warning);
        }

        // -------------------- LOG_INFO -------------------- //

        /// <inheritdoc/>
        public void LOG_INFO(ATLogEventType a_type, string a_source, string a_msg, params object[] a_msgArgs)
        {
            // Every LOG_INFO overload fixes the level at Information.
            m_log.TRACE(a_source + Environment.NewLine + a_msg, a_msgArgs, a_type, ATLogLevel.Information);
        }

        /// <inheritdoc/>
        public void LOG_INFO(ATLogEventType a_type, string a_source, string a_msg)
        {
            // Caller-chosen type, no formatting arguments.
            m_log.TRACE(a_source + Environment.NewLine + a_msg, null, a_type, ATLogLevel.Information);
        }

        /// <inheritdoc/>
        public void LOG_INFO(string a_source, ATFormatString a_msg)
        {
            // Without a type, the event type is Information.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, ATLogEventType.Information, ATLogLevel.Information);
        }

        /// <inheritdoc/>
        public void LOG_INFO(ATLogEventType a_type, string a_source, ATFormatString a_msg)
        {
            // Caller-chosen type overrides the Information default.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, a_type, ATLogLevel.Information);
        }

        /// <inheritdoc/>
        public void LOG_INFO(string a_source, Exception a_msg)
        {
            // The exception variant again uses the Error type, here at Information level.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, ATLogEventType.Error, ATLogLevel.Information);
        }

        /// <inheritdoc/>
        public void LOG_INFO(ATLogEventType a_type, string a_source, Exception a_msg)
        {
            // Caller-chosen type at Information level.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, a_type, ATLogLevel.Information);
        }

        // -------------------- LOG_DEBUG -------------------- //

        /// <inheritdoc/>
        public void LOG_DEBUG(string a_source, string a_msg, params object[] a_msgArgs)
        {
            // LOG_DEBUG overloads without a type send Information, not Auto as WriteLine does,
            // although both are debug-level outputs.
            m_log.TRACE(a_source + Environment.NewLine + a_msg, a_msgArgs, ATLogEventType.Information, ATLogLevel.Debug);
        }

        /// <inheritdoc/>
        public void LOG_DEBUG(string a_source, string a_msg)
        {
            // Same defaults as above, without arguments.
            m_log.TRACE(a_source + Environment.NewLine + a_msg, null, ATLogEventType.Information, ATLogLevel.Debug);
        }

        /// <inheritdoc/>
        public void LOG_DEBUG(ATLogEventType a_type, string a_source, string a_msg, params object[] a_msgArgs)
        {
            // Caller-chosen type at Debug level, with arguments.
            m_log.TRACE(a_source + Environment.NewLine + a_msg, a_msgArgs, a_type, ATLogLevel.Debug);
        }

        /// <inheritdoc/>
        public void LOG_DEBUG(ATLogEventType a_type, string a_source, string a_msg)
        {
            // Caller-chosen type at Debug level, without arguments.
            m_log.TRACE(a_source + Environment.NewLine + a_msg, null, a_type, ATLogLevel.Debug);
        }

        /// <inheritdoc/>
        public void LOG_DEBUG(string a_source, ATFormatString a_msg)
        {
            // ATFormatString converted by interpolation; Information type by default.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, ATLogEventType.Information, ATLogLevel.Debug);
        }

        /// <inheritdoc/>
        public void LOG_DEBUG(ATLogEventType a_type, string a_source, ATFormatString a_msg)
        {
            // Caller-chosen type for the ATFormatString form.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, a_type, ATLogLevel.Debug);
        }

        /// <inheritdoc/>
        public void LOG_DEBUG(string a_source, Exception a_msg)
        {
            // The exception form defaults to the Error type at Debug level.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, ATLogEventType.Error, ATLogLevel.Debug);
        }

        /// <inheritdoc/>
        public void LOG_DEBUG(ATLogEventType a_type, string a_source, Exception a_msg)
        {
            // Caller-chosen type for the exception form.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, a_type, ATLogLevel.Debug);
        }

        // -------------------- LOG_DEBUGHIGH -------------------- //

        /// <inheritdoc/>
        public void LOG_DEBUGHIGH(string a_source, string a_msg, params object[] a_msgArgs)
        {
            // LOG_DEBUGHIGH repeats the LOG_DEBUG pattern at DebugHigh level: Information by
            // default, Error for exceptions.
            m_log.TRACE(a_source + Environment.NewLine + a_msg, a_msgArgs, ATLogEventType.Information, ATLogLevel.DebugHigh);
        }

        /// <inheritdoc/>
        public void LOG_DEBUGHIGH(string a_source, string a_msg)
        {
            // No arguments; Information type.
            m_log.TRACE(a_source + Environment.NewLine + a_msg, null, ATLogEventType.Information, ATLogLevel.DebugHigh);
        }

        /// <inheritdoc/>
        public void LOG_DEBUGHIGH(ATLogEventType a_type, string a_source, string a_msg, params object[] a_msgArgs)
        {
            // Caller-chosen type with arguments.
            m_log.TRACE(a_source + Environment.NewLine + a_msg, a_msgArgs, a_type, ATLogLevel.DebugHigh);
        }

        /// <inheritdoc/>
        public void LOG_DEBUGHIGH(ATLogEventType a_type, string a_source, string a_msg)
        {
            // Caller-chosen type without arguments.
            m_log.TRACE(a_source + Environment.NewLine + a_msg, null, a_type, ATLogLevel.DebugHigh);
        }

        /// <inheritdoc/>
        public void LOG_DEBUGHIGH(string a_source, ATFormatString a_msg)
        {
            // ATFormatString form with the Information default.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, ATLogEventType.Information, ATLogLevel.DebugHigh);
        }

		/// <inheritdoc/>
		public void LOG_DEBUGHIGH(ATLogEventType a_type, string a_source, ATFormatString a_msg)
        {
            // Caller-chosen type for the ATFormatString form.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, a_type, ATLogLevel.DebugHigh);
        }

		/// <inheritdoc/>
		public void LOG_DEBUGHIGH(string a_source, Exception a_msg)
        {
            // Exception at DebugHigh with the Error type, the same output the WriteLine exception
            // overload produces.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, ATLogEventType.Error, ATLogLevel.DebugHigh);
        }

		/// <inheritdoc/>
		public void LOG_DEBUGHIGH(ATLogEventType a_type, string a_source, Exception a_msg)
        {
            // Caller-chosen type for the exception form.
            m_log.TRACE($"{a_source}{Environment.NewLine}{a_msg}", null, a_type, ATLogLevel.DebugHigh);
        }

		#endregion IATLog implementation not using extension methods

		/// <summary>
		/// The IATLoggingEx view of the same query, kept separate from the IATLog one by explicit
		/// implementation.
		/// </summary>
		bool IATLoggingEx.IsLogEnabled(ATLogLevel a_logLevel)
        {
            return m_log.IsLogEnabled(a_logLevel);
        }

        #region IATLog implementation

        /// <inheritdoc/>
        public void ERROR(
            object a_msg,
            IEnumerable<object> a_params = null,
            ATLogLevel a_level = ATLogLevel.Error,
            [CallerMemberName] string a_memberName = "",
            [CallerFilePath] string a_filePath = "",
            [CallerLineNumber] int a_lineNumber = 0)
        {
            // Unlike the legacy methods, all three caller-info values are passed on explicitly.
            // The attributes on this method capture the bridge's caller, so the wrapped log
            // records that location rather than this file.
            m_log.ERROR(a_msg, a_params, a_level, a_memberName, a_filePath, a_lineNumber);
        }

        /// <inheritdoc/>
        public void ERROR(
            Func<object> a_msgFunc,
            ATLogLevel a_level = ATLogLevel.Error,
            [CallerMemberName] string a_memberName = "",
            [CallerFilePath] string a_filePath = "",
            [CallerLineNumber] int a_lineNumber = 0)
        {
            // The delegate is handed on unevaluated. Whether and when it runs is up to the wrapped
            // log.
            m_log.ERROR(a_msgFunc, a_level, a_memberName, a_filePath, a_lineNumber);
        }

        /// <inheritdoc/>
        public void WARNING(
            object a_msg,
            IEnumerable<object> a_params = null,
            ATLogLevel a_level = ATLogLevel.Warning,
            [CallerMemberName] string a_memberName = "",
            [CallerFilePath] string a_filePath = "",
            [CallerLineNumber] int a_lineNumber = 0)
        {
            // Same caller-info pass-through as ERROR; the default level is Warning.
            m_log.WARNING(a_msg, a_params, a_level, a_memberName, a_filePath, a_lineNumber);
        }

        /// <inheritdoc/>
        public void WARNING(
            Func<object> a_msgFunc,
            ATLogLevel a_level = ATLogLevel.Warning,
            [CallerMemberName] string a_memberName = "",
            [CallerFilePath] string a_filePath = "",
            [CallerLineNumber] int a_lineNumber = 0)
        {
            // Deferred message form; the delegate is not invoked here.
            m_log.WARNING(a_msgFunc, a_level, a_memberName, a_filePath, a_lineNumber);
        }

        /// <inheritdoc/>
        public void INFO(
            object a_msg,
            IEnumerable<object> a_params = null,
            ATLogLevel a_level = ATLogLevel.Information,
            [CallerMemberName] string a_memberName = "",
            [CallerFilePath] string a_filePath = "",
            [CallerLineNumber] int a_lineNumber = 0)
        {
            // Same pass-through, with Information as the default level.
            m_log.INFO(a_msg, a_params, a_level, a_memberName, a_filePath, a_lineNumber);
        }

        /// <inheritdoc/>
        public void INFO(
            Func<object> a_msgFunc,
            ATLogLevel a_level = ATLogLevel.Information,
            [CallerMemberName] string a_memberName = "",
            [CallerFilePath] string a_filePath = "",
            [CallerLineNumber] int a_lineNumber = 0)
        {
            // Deferred message form at Information level.
            m_log.INFO(a_msgFunc, a_level, a_memberName, a_filePath, a_lineNumber);
        }

        /// <inheritdoc/>
        public void TRACE(
            object a_msg,
            IEnumerable<object> a_params = null,
            ATLogEventType a_type = ATLogEventType.Auto,
            ATLogLevel a_level = ATLogLevel.Debug,
            [CallerMemberName] string a_memberName = "",
            [CallerFilePath] string a_filePath = "",
            [CallerLineNumber] int a_lineNumber = 0)
        {
            // The native TRACE defaults to Debug level, whereas the legacy WriteLine calls fix
            // DebugHigh. Both paths still end in this same wrapped method.
            m_log.TRACE(a_msg, a_params, a_type, a_level, a_memberName, a_filePath, a_lineNumber);
        }

        /// <inheritdoc/>
        public void TRACE(
            Func<object> a_msgFunc,
            ATLogEventType a_type = ATLogEventType.Auto,
            ATLogLevel a_level = ATLogLevel.Debug,
            [CallerMemberName] string a_memberName = "",
            [CallerFilePath] string a_filePath = "",
            [CallerLineNumber] int a_lineNumber = 0)
        {
            // Deferred TRACE; caller info and type pass through unchanged.
            m_log.TRACE(a_msgFunc, a_type, a_level, a_memberName, a_filePath, a_lineNumber);
        }

        /// <inheritdoc/>
        public void ASSERT(
            object a_msg,
            IEnumerable<object> a_params = null,
            bool? a_condition = null,
            [CallerMemberName] string a_memberName = "",
            [CallerFilePath] string a_filePath = "",
            [CallerLineNumber] int a_lineNumber = 0)
        {
            // A null condition is forwarded as is. Only this native form can send null, because
            // the legacy Fail and Assert always supply a concrete bool.
            m_log.ASSERT(a_msg, a_params, a_condition, a_memberName, a_filePath, a_lineNumber);
        }

        /// <inheritdoc/>
        public TraceListenerExtensions.IATActivityTracer StartTraceActivity(string a_activityName, Guid? a_guid = null)
        {
            // A null a_guid is forwarded, so any choice of activity id in that case is made by the
            // wrapped log. The tracer it returns is handed back unchanged.
            return m_log.StartTraceActivity(a_activityName, a_guid);
        }

        /// <inheritdoc/>
        public TraceListenerExtensions.IATActivityTracer UseTraceActivity(Guid a_guid)
        {
            // Joins an activity by its existing id; the tracer comes directly from the wrapped
            // log.
            return m_log.UseTraceActivity(a_guid);
        }

        #endregion IATLog implementation
    }
}
