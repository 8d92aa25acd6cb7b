/*
 * Declares the logging contracts. IATLogging offers level queries and a level setter and getter,
 * failure and assertion reporting, plain and conditional line writing, and per-level LOG_ methods
 * (INFO, ERROR, WARNING, ALERT, DEBUG, DEBUGHIGH), each with and without trailing message
 * arguments. IATLoggingEx builds on IATLog and widens the per-level methods with ATLogEventType,
 * Exception and Resource.ATFormatString overloads. IATLoggingSupportChangedEvent lets an object
 * announce through LogDataChanged that its log data changed.
 */
using System;

namespace CALBEREL.Atlas.Log
{
    public interface IATLogging
    {
        bool IsDebugEnabled { get; }
        bool IsLogEnabled(ATLogLevel a_logLevel);
        bool IsActive(ATLogLevel a_logLevel);
        /// <summary>
        /// IATLoggingEx below does not redeclare this setter and getter pair; only IATLogging lists
        /// them among its own members.
        /// </summary>
        void SetLogLevel(ATLogLevel a_logLevel);
        ATLogLevel GetLogLevel();

        /// <summary>
        /// A call with only a source and a message binds to this two-string overload, because C#
        /// prefers a non-params candidate over an expanded params form; adding any further value
        /// selects the params overload instead.
        /// </summary>
        void Fail(string a_logSource, string a_msg);
        void Fail(string a_logSource, string a_msg
            , params object[] a_msgArgs);

        /// <summary>
        /// This overload takes no message text at all, so whatever the failure output contains can
        /// come only from the switch and the source.
        /// </summary>
        void Assert(bool a_switch, string a_logSource);
        void Assert(bool a_switch, string a_logSource, string a_msg);
        void Assert(bool a_switch, string a_logSource, string a_msg
            , params object[] a_msgArgs);

        void WriteLine(string a_logSource, string a_msg);
        /// <summary>
        /// The level-taking overloads put ATLogLevel first, so WriteLine(source, msg, x) reaches
        /// this params overload with x as a message argument, while WriteLine(level, source, msg)
        /// reaches the level overload; argument order, not count, separates them.
        /// </summary>
        void WriteLine(string a_logSource, string a_msg
            , params object[] a_msgArgs);
        void WriteLine(ATLogLevel a_logLevel, string a_logSource, string a_msg);
        void WriteLine(ATLogLevel a_logLevel, string a_logSource, string a_msg
            , params object[] a_msgArgs);
        /// <summary>
        /// C# evaluates every argument before the call, so message text and a_msgArgs values are
        /// built even when a_condition is false; guarding the call itself avoids that cost.
        /// </summary>
        void WriteLineIf(bool a_condition, string a_logSource, string a_msg);
        void WriteLineIf(bool a_condition, string a_logSource, string a_msg
            , params object[] a_msgArgs);

        /// <summary>
        /// Here INFO, ERROR, WARNING and ALERT name their string a_msgResId, while the DEBUG and
        /// DEBUGHIGH methods name it a_msg; both are plain strings, and each level offers a params
        /// form and a two-argument form.
        /// </summary>
        void LOG_INFO(string a_source, string a_msgResId
            , params object[] a_msgArgs);
        void LOG_INFO(string a_source, string a_msgResId);

        void LOG_ERROR(string a_source, string a_msgResId
            , params object[] a_msgArgs);
        void LOG_ERROR(string a_source, string a_msgResId);

        void LOG_WARNING(string a_source, string a_msgResId
            , params object[] a_msgArgs);
        void LOG_WARNING(string a_source, string a_msgResId);

        void LOG_ALERT(string a_source, string a_msgResId
            , params object[] a_msgArgs);
        void LOG_ALERT(string a_source, string a_msgResId);

        void LOG_DEBUG(string a_source, string a_msg
            , params object[] a_msgArgs);
        void LOG_DEBUG(string a_source, string a_msg);

        void LOG_DEBUGHIGH(string a_source, string a_msg
            , params object[] a_msgArgs);
        void LOG_DEBUGHIGH(string a_source, string a_msg);
    }

    /// <summary>
    /// The parameters here are named a_source rather than a_logSource, and several methods pair a
    /// string overload with an Exception overload.
    /// </summary>
    public interface IATLoggingEx : IATLog
    {
        bool IsDebugEnabled { get; }
        bool IsLogEnabled(ATLogLevel a_logLevel);
        bool IsActive(ATLogLevel a_logLevel);

        /// <summary>
        /// Because string and Exception overloads sit side by side, a bare null passed as the
        /// message matches both and fails to compile as ambiguous; callers must cast null to the
        /// intended type.
        /// </summary>
        void Fail(string a_source, string a_msg);
        void Fail(string a_source, Exception a_msg);
        void Fail(string a_source, string a_msg
            , params object[] a_msgArgs);

        void Assert(bool a_switch, string a_source);
        void Assert(bool a_switch, string a_source, string a_msg);
        void Assert(bool a_switch, string a_source, Exception a_msg);
        void Assert(bool a_switch, string a_source, string a_msg
            , params object[] a_msgArgs);

        void WriteLine(string a_source, string a_msg);
        void WriteLine(string a_source, Exception a_msg);
        void WriteLine(string a_source, string a_msg
            , params object[] a_msgArgs);
        void WriteLineIf(bool a_condition, string a_source, string a_msg);
        void WriteLineIf(bool a_condition, string a_source, Exception a_msg);
        void WriteLineIf(bool a_condition, string a_source, string a_msg
            , params object[] a_msgArgs);

        /// <summary>
        /// For ALERT, ERROR, WARNING and INFO this interface declares plain-string overloads only
        /// with an ATLogEventType in front; without a type, only the ATFormatString and Exception
        /// forms exist.
        /// </summary>
        void LOG_ALERT(ATLogEventType a_type, string a_source, string a_msg
            , params object[] a_msgArgs);
        void LOG_ALERT(ATLogEventType a_type, string a_source, string a_msg);
        void LOG_ALERT(string a_source, Resource.ATFormatString a_msg);
        void LOG_ALERT(ATLogEventType a_type, string a_source, Resource.ATFormatString a_msg);
        void LOG_ALERT(string a_source, Exception a_msg);
        void LOG_ALERT(ATLogEventType a_type, string a_source, Exception a_msg);

        void LOG_ERROR(ATLogEventType a_type, string a_source, string a_msg
            , params object[] a_msgArgs);
        void LOG_ERROR(ATLogEventType a_type, string a_source, string a_msg);
        void LOG_ERROR(string a_source, Resource.ATFormatString a_msg);
        void LOG_ERROR(ATLogEventType a_type, string a_source, Resource.ATFormatString a_msg);
        void LOG_ERROR(string a_source, Exception a_msg);
        void LOG_ERROR(ATLogEventType a_type, string a_source, Exception a_msg);

        void LOG_WARNING(ATLogEventType a_type, string a_source, string a_msg
            , params object[] a_msgArgs);
        void LOG_WARNING(ATLogEventType a_type, string a_source, string a_msg);
        void LOG_WARNING(string a_source, Resource.ATFormatString a_msg);
        void LOG_WARNING(ATLogEventType a_type, string a_source, Resource.ATFormatString a_msg);
        void LOG_WARNING(string a_source, Exception a_msg);
        void LOG_WARNING(ATLogEventType a_type, string a_source, Exception a_msg);

        void LOG_INFO(ATLogEventType a_type, string a_source, string a_msg
            , params object[] a_msgArgs);
        void LOG_INFO(ATLogEventType a_type, string a_source, string a_msg);
        void LOG_INFO(string a_source, Resource.ATFormatString a_msg);
        void LOG_INFO(ATLogEventType a_type, string a_source, Resource.ATFormatString a_msg);
        void LOG_INFO(string a_source, Exception a_msg);
        void LOG_INFO(ATLogEventType a_type, string a_source, Exception a_msg);

        /// <summary>
        /// DEBUG and DEBUGHIGH each have eight overloads, one for every pairing of an optional
        /// ATLogEventType with a string plus arguments, a plain string, an ATFormatString or an
        /// Exception.
        /// </summary>
        void LOG_DEBUG(string a_source, string a_msg
            , params object[] a_msgArgs);
        void LOG_DEBUG(string a_source, string a_msg);
        void LOG_DEBUG(ATLogEventType a_type, string a_source, string a_msg
            , params object[] a_msgArgs);
        void LOG_DEBUG(ATLogEventType a_type, string a_source, string a_msg);
        void LOG_DEBUG(string a_source, Resource.ATFormatString a_msg);
        void LOG_DEBUG(ATLogEventType a_type, string a_source, Resource.ATFormatString a_msg);
        void LOG_DEBUG(string a_source, Exception a_msg);
        void LOG_DEBUG(ATLogEventType a_type, string a_source, Exception a_msg);

        void LOG_DEBUGHIGH(string a_source, string a_msg
            , params object[] a_msgArgs);
        void LOG_DEBUGHIGH(string a_source, string a_msg);
        void LOG_DEBUGHIGH(ATLogEventType a_type, string a_source, string a_msg
            , params object[] a_msgArgs);
        void LOG_DEBUGHIGH(ATLogEventType a_type, string a_source, string a_msg);
        void LOG_DEBUGHIGH(string a_source, Resource.ATFormatString a_msg);
        void LOG_DEBUGHIGH(ATLogEventType a_type, string a_source, Resource.ATFormatString a_msg);
        void LOG_DEBUGHIGH(string a_source, Exception a_msg);
        void LOG_DEBUGHIGH(ATLogEventType a_type, string a_source, Exception a_msg);
    }

    /// <summary>
    /// Must be supported by listeners
    /// </summary>
    public interface IATLoggingSupportChangedEvent
    {
        /// <summary>
        /// Declared as a plain EventHandler, so the event signature carries no change details;
        /// handlers get only a sender and an EventArgs and must read the changed data themselves.
        /// </summary>
        event EventHandler LogDataChanged;
    }
}
