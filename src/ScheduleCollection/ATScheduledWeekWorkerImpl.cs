/*
 * Decides whether a weekly schedule of opening hours, overridden by dated exclusions, is open at a
 * given local time, and raises OnScheduleTimeChanged as time passes. Start creates a one-shot
 * System.Threading.Timer and arms it about 100 ms ahead. Each firing evaluates GetStateAtTime,
 * queues the matching event on _infoEventQueue, asks GetNextChangeTime for the next boundary and
 * rearms the timer. The timer, its recorded due time, the running flag and the exclusions are
 * shared and guarded by _syncRoot. That lock is reentrant, so locked members call each other
 * freely. After Dispose, every member that calls Verify throws ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CALBEREL.Atlas.TPL;
using CALBEREL.Atlas.ScheduleCollection.Public;
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.ScheduleCollection
{
    public class ATScheduledWeekWorkerImpl : IATScheduledWeekWorker, IDisposable
    {
        #region Ctor

        /// <summary>
        /// Chains to the full constructor with the name "UnnamedWorker", which is used only as the
        /// prefix of log messages.
        /// </summary>
        public ATScheduledWeekWorkerImpl(List<ATScheduledDaysImpl> days, List<ATScheduledExclusionImpl> exclusions, object optionalSender, IATLog logger) : this(days, exclusions, optionalSender, logger, "UnnamedWorker")
        {
        }

        /// <summary>
        /// Exclusions are keyed by their start, so two exclusions on the same day, such as a morning
        /// and an afternoon closure, are both kept.
        /// </summary>
        public ATScheduledWeekWorkerImpl(List<ATScheduledDaysImpl> days, List<ATScheduledExclusionImpl> exclusions, object optionalSender, IATLog logger, string workerName)
        {
            if (workerName == null)
            {
                throw new ArgumentNullException(nameof(workerName));
            }
            this._days = days;
            this._optionalSender = optionalSender;
            // A null exclusions list is treated as empty.
            if (exclusions != null)
            {
                foreach (var exclusion in exclusions)
                {
                    // SortedList.Add throws ArgumentException when two exclusions share the same
                    // Start value, so that input makes the constructor fail.
                    _exclusions.Add(exclusion.Start, exclusion);
                }
            }
            this._log = ATLogVerifier.Verify(logger);
            this._workerName = workerName;
        }

        private ATScheduledWeekWorkerImpl()
        {
            // Private for deactivation of default ctor
        }

        #endregion

        #region IATScheduledWeekWorker Implementation

        /// <summary>
        /// Read under the lock, and throws ObjectDisposedException once the worker is disposed.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                bool isRunning = false;
                lock(_syncRoot)
                {
                    Verify();
                    isRunning = this._isRunning;
                }
                return isRunning;
            }
        }

        private readonly object _optionalSender;

        /// <summary>
        /// Each handler added or removed is mirrored in _registeredEvents so Dispose can detach
        /// them one by one. Adding the same handler twice records it twice, and removing one that
        /// was never added changes nothing.
        /// </summary>
        public event EventHandler<ATScheduledTimeChangedEventArgs> OnScheduleTimeChanged
        {
            add
            {
                lock(_syncRoot)
                {
                    Verify();
                    this._onScheduleTimeChanged += value;
                    this._registeredEvents.Add(value);
                }
            }
            remove
            {
                lock(_syncRoot)
                {
                    Verify();
                    this._onScheduleTimeChanged -= value;
                    this._registeredEvents.Remove(value);
                }
            }
        }

        private event EventHandler<ATScheduledTimeChangedEventArgs> _onScheduleTimeChanged;
        private readonly List<EventHandler<ATScheduledTimeChangedEventArgs>> _registeredEvents = new List<EventHandler<ATScheduledTimeChangedEventArgs>>();
        private bool _disposed;
        private Timer _statusChangeTimer;
        /// <summary>
        /// DateTime.MinValue means the timer is not armed; the elapsed handler logs an error and
        /// raises nothing when it finds that value.
        /// </summary>
        private DateTime _statusChangeTimerTime = DateTime.MinValue;
        private bool _isRunning;
        /// <summary>
        /// Event handlers run from actions queued here rather than directly inside the timer
        /// callback.
        /// </summary>
        private readonly ATTaskQueueEx _infoEventQueue = new ATTaskQueueEx(null);
        private readonly List<ATScheduledDaysImpl> _days;
        /// <summary>
        /// Kept sorted by start, so FirstOrDefault in TryGetActiveExclusion returns the
        /// earliest-starting exclusion that matches.
        /// </summary>
        private readonly SortedList<DateTime, ATScheduledExclusionImpl> _exclusions = new SortedList<DateTime, ATScheduledExclusionImpl>();
        private readonly object _syncRoot = new object();
        private readonly IATLog _log;
        private string _workerName;

        /// <summary>
        /// The disposed flag is checked and set under the lock, so a second call returns at once.
        /// The cleanup itself runs after the lock is released, and any exception from it is logged
        /// rather than thrown.
        /// </summary>
        public void Dispose()
        {
            lock (_syncRoot)
            {
                if (_disposed)
                    return;

                this._disposed = true;
            }

            try
            {
                DestroyTimer();
                // _days is the config's live list, so it is left as it is.
                _exclusions.Clear();
                foreach (var i in _registeredEvents)
                {
                    _onScheduleTimeChanged -= i;
                }
            }
            catch (Exception ex)
            {
                this._log.ERROR(string.Format("[{0}] Encountered error while disposing, Error: {1}", _workerName, ex));
            }
        }

        /// <summary>
        /// Evaluates the current local time and converts the implementation tuple to the interface
        /// type.
        /// </summary>
        public (bool, IATScheduledExclusion) GetIsItNowWithinBusinessHours()
        {
            var tuple = this.GetStateAtTime(DateTime.Now);
            return (tuple.Item1, tuple.Item2);
        }

        /// <summary>
        /// A second Start while running only logs a warning; any failure is logged and rethrown to
        /// the caller.
        /// </summary>
        public void Start()
        {
            lock (this._syncRoot)
            {
                try
                {
                    Verify();
                    if (this._isRunning)
                    {
                        this._log.WARNING("[" + _workerName + "] Tried starting worker that is already running");
                        return;
                    }
                    else
                    {
                        // Order matters: SetTimerToNextChange returns without arming when no timer
                        // exists, so the timer must be created first.
                        CreateTimer();
                        // Passing the current time gives a due time of zero plus the 100 ms
                        // margin, so the first firing reports the present state almost at once.
                        SetTimerToNextChange(DateTime.Now);
                        this._isRunning = true;
                    }
                }
                catch (Exception ex)
                {
                    this._log.ERROR(string.Format("[{0}] Encountered error while starting, Error: {1}", _workerName, ex));
                    throw;
                }
            }
        }

        /// <summary>
        /// Disposes the timer so no further events are raised; calling it when not running does
        /// nothing, but after Dispose it throws.
        /// </summary>
        public void Stop()
        {
            lock (this._syncRoot)
            {
                try
                {
                    Verify();
                    if (!this._isRunning)
                    {
                        return;
                    }
                    else
                    {
                        DestroyTimer();
                        this._isRunning = false;
                    }
                }
                catch (Exception ex)
                {
                    this._log.ERROR(string.Format("[{0}] Encountered error while stopping, Error: {1}", _workerName, ex));
                    throw;
                }
            }
        }

        #endregion

        #region Implementation

        private void CreateTimer()
        {
            lock (this._syncRoot)
            {
                DestroyTimer();
                // The single-argument Timer constructor leaves the timer unarmed until Change is
                // called in SetTimerToNextChange.
                this._statusChangeTimer = new Timer(EvtOnChangeStateTimerElapsed);
                this._statusChangeTimerTime = DateTime.MinValue;
            }
        }

        private void DestroyTimer()
        {
            lock (this._syncRoot)
            {
                this._statusChangeTimer?.Dispose();
                this._statusChangeTimer = null;
                // With the time reset, a callback already in flight finds no recorded time and
                // returns after logging an error.
                this._statusChangeTimerTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Rules in order: with no days and no exclusions the result is open, and a matching
        /// exclusion decides next. That is the only path that returns a non-null exclusion. With no
        /// days the result is open, and a weekday with no entry is closed.
        /// </summary>
        public (bool, ATScheduledExclusionImpl) GetStateAtTime(DateTime now /*local time*/)
        {
            lock (this._syncRoot)
            {
                try
                {
                    Verify();
                    if (this._days.Count == 0 && this._exclusions.Count == 0)
                    {
                        return (true, null);
                    }
                    bool isOpen;
                    ATScheduledExclusionImpl exclusion;
                    if (TryGetActiveExclusion(now, out isOpen, out exclusion))
                    {
                        return (isOpen, exclusion);
                    }
                    if (_days.Count == 0)
                    {
                        return (true, null);
                    }
                    else
                    {
                        ATScheduledDaysImpl day = null;
                        IATScheduledTime time = null;
                        if ((day = GetDayForDayOfTheWeek(now.DayOfWeek)) == null)
                        {
                            return (false, null);
                        }
                        else
                        {
                            // Start is inclusive and End exclusive on the time of day: with
                            // 08:00–17:00, 08:00 is open and 17:00 is closed. A range whose end
                            // time of day lies before its start never matches.
                            if ((time = day.Times.FirstOrDefault(x => x.Start.TimeOfDay <= now.TimeOfDay && x.End.TimeOfDay > now.TimeOfDay)) == null)
                            {
                                return (false, null);
                            }
                            else
                            {
                                return (true, null);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    this._log.ERROR(string.Format("[{0}] Encountered error: {1}", _workerName, ex));
                    throw;
                }
            }
        }

        public void SetTimerToNextChange(DateTime nextChange)
        {
            lock (this._syncRoot)
            {
                // Returns silently when the worker has not been started or has been stopped.
                if (this._statusChangeTimer == null)
                {
                    return;
                }
                TimeSpan dueTime = nextChange - DateTime.Now;
                // A time already past is clamped to zero so the timer fires right away.
                if (dueTime < TimeSpan.Zero)
                {
                    dueTime = TimeSpan.Zero;
                }
                // The margin makes the timer fire just after the boundary rather than on it. For
                // example, a change at 09:00:00 requested at 08:59:58 gives a due time of 2.1 s.
                dueTime = dueTime.Add(TimeSpan.FromMilliseconds(100));
                // The recorded time lets the elapsed handler detect an early firing and rearm for
                // the same moment; the infinite period makes each arming fire once.
                this._statusChangeTimerTime = nextChange;
                this._statusChangeTimer.Change(dueTime, Timeout.InfiniteTimeSpan);
                this._log.TRACE(string.Format("[{0}] Setting timer to trigger at {1:T}", _workerName, nextChange));
            }
        }

        /// <summary>
        /// Takes no lock and does not call Verify; the shown callers hold _syncRoot when calling
        /// it. An exclusion matches if it starts on now's date, or started on an earlier date and
        /// ends on or after now's date. The earliest start among the matches wins. Full-day and
        /// multi-day exclusions always give isOpen false.
        /// </summary>
        public bool TryGetActiveExclusion(DateTime now, out bool isOpen, out ATScheduledExclusionImpl exclusion)
        {
            isOpen = false;
            exclusion = null;
            exclusion = _exclusions.Values.FirstOrDefault(x => x.Start.Date == now.Date ||
                                                                                                                    x.Start.Date < now.Date && x.End.Date >= now.Date);
            if (exclusion == null)
            {
                return false;
            }
            if (exclusion.IsForTheCompleteDay || exclusion.IsForMoreDays)
            {
                isOpen = false;
            }
            else
            {
                // Both comparisons are strict, so at exactly the start or end time of day isOpen
                // is false.
                if ((now.TimeOfDay > exclusion.Start.TimeOfDay) &&
                    (now.TimeOfDay < exclusion.End.TimeOfDay))
                {
                    isOpen = true;
                }
                else
                {
                    isOpen = false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reports false when the timer is unarmed or destroyed, so the elapsed handler can tell a
        /// stale callback from a due one.
        /// </summary>
        private bool TryGetStatusChangeTimerTime(out DateTime statusChangeTimerTime)
        {
            statusChangeTimerTime = DateTime.MinValue;
            lock (this._syncRoot)
            {
                if (this._statusChangeTimerTime == DateTime.MinValue ||
                    this._statusChangeTimer == null)
                {
                    return false;
                }
                statusChangeTimerTime = this._statusChangeTimerTime;
                return true;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Every shown caller already holds _syncRoot, so the flag is read under the lock.
        /// </summary>
        private void Verify()
        {
            if (this._disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        /// <summary>
        /// Days is a flag set, so one entry can cover several weekdays. When more than one entry
        /// covers a day, only the first in list order is used.
        /// </summary>
        private ATScheduledDaysImpl GetDayForDayOfTheWeek(DayOfWeek day)
        {
            return _days.FirstOrDefault(x => x.Days.IsEqual(day));
        }

        /// <summary>
        /// Not guarded by Verify. A full-day or multi-day exclusion gives the next midnight, so a
        /// multi-day exclusion is re-evaluated once per day. For a partial exclusion the result is
        /// its End while isOpen, its Start if still ahead, and otherwise the next midnight. With no
        /// days, or a weekday with no entry, the result is the next midnight.
        /// </summary>
        public DateTime GetNextChangeTime(DateTime now)
        {
            lock (this._syncRoot)
            {
                bool isOpen;
                ATScheduledExclusionImpl exclusion;
                if (TryGetActiveExclusion(now, out isOpen, out exclusion))
                {
                    if (exclusion.IsForMoreDays || exclusion.IsForTheCompleteDay)
                    {
                        return now.Date.AddDays(1);
                    }
                    else
                    {
                        if (isOpen)
                        {
                            return exclusion.End;
                        }
                        if (exclusion.Start > now)
                        {
                            return exclusion.Start;
                        }
                        return now.Date.AddDays(1);
                    }
                }
                if (_days == null || _days.Count == 0)
                {
                    return (now.AddDays(1)).Date;
                }
                var day = GetDayForDayOfTheWeek(now.DayOfWeek);
                if (day == null)
                {
                    return (now.AddDays(1)).Date;
                }

                // Ranges are scanned in list order and the first that qualifies wins. A start not
                // yet passed gives that start today, and a range now lies strictly inside gives
                // its end. With 08:00–12:00 and 13:00–17:00 at 12:30, the first range is skipped
                // and 13:00 is returned. Results keep only hour, minute and second. At exactly a
                // start time that start itself is returned, which SetTimerToNextChange turns into
                // a 100 ms wait.
                foreach (var time in day.Times)
                {
                    if (now.TimeOfDay <= time.Start.TimeOfDay)
                    {
                        return new DateTime(now.Year, now.Month, now.Day, time.Start.Hour, time.Start.Minute, time.Start.Second);
                    }
                    else if (now.TimeOfDay > time.Start.TimeOfDay && now.TimeOfDay < time.End.TimeOfDay)
                    {
                        return new DateTime(now.Year, now.Month, now.Day, time.End.Hour, time.End.Minute, time.End.Second);
                    }
                }
                // Every range today has passed, so the next check is at midnight.
                return (now.AddDays(1)).Date;
            }
        }


        /// <summary>
        /// Null args are ignored. The handler field is read when the queued action runs, not when
        /// it is queued, and handler exceptions are logged so they never reach the queue.
        /// </summary>
        private void FireEvent(ATScheduledTimeChangedEventArgs args)
        {
            if (args == null)
            {
                return;
            }
            this._infoEventQueue.EnqueueAction(() =>
            {
                try
                {
                    this._onScheduleTimeChanged?.Invoke(this, args);
                }
                catch (Exception ex)
                {
                    this._log.ERROR(() => { return string.Format("[{0}] Encountered error while firing event, Error: {1}", _workerName, ex); });
                }
            });
        }

        #endregion

        #region Timer Listener

        /// <summary>
        /// Exceptions are logged and not rethrown, so none escapes the timer callback.
        /// </summary>
        private void EvtOnChangeStateTimerElapsed(object a_object)
        {
            try
            {
                DateTime statusChangeTimerTime;
                if (!TryGetStatusChangeTimerTime(out statusChangeTimerTime))
                {
                    this._log.ERROR("[" + _workerName + "] Timer triggered but _statusChangeTimerTime was undefined. The timer ALWAYS has to be configured via SetTimerToNextChange().");
                    return;
                }
                DateTime now = DateTime.Now;
                // An early firing rearms for the same recorded time and raises nothing.
                if (statusChangeTimerTime > now)
                {
                    SetTimerToNextChange(statusChangeTimerTime);
                    this._log.INFO(string.Format("[{0}] Timer triggered at {1:T}. This was too early. Rescheduling timer to trigger after {2:T}", _workerName, now, statusChangeTimerTime));
                    return;
                }

                ATScheduledTimeChangedEventArgs args = null;
                var state = GetStateAtTime(now);
                if (state.Item1)
                {
                    args = new ATScheduledTimeChangedToInScheduleEventArgs(this._optionalSender ?? this);
                }
                else
                {
                    // The optional sender, or this worker when none was given, is the event
                    // source; the out-of-schedule args carry the exclusion ID, or Guid.Empty when
                    // no exclusion decided. An event is queued on every due firing, even when the
                    // state matches the previous one, and the next change is computed from a fresh
                    // clock reading.
                    args = new ATScheduledTimeChangedToOutOfScheduleEventArgs(this._optionalSender ?? this, state.Item2 == null ? Guid.Empty : state.Item2.ID);
                }
                FireEvent(args);

                DateTime nextChange = GetNextChangeTime(DateTime.Now);
                SetTimerToNextChange(nextChange);
            }
            catch (Exception ex)
            {
                this._log.ERROR(string.Format("[{0}] Encountered error: {1}", _workerName, ex));
            }
        }
        #endregion
    }

    /// <summary>
    /// StartOfDay returns the date at midnight; EndOfDay returns the last tick of that same day.
    /// </summary>
    internal static class DateTimeExtensions
    {
        internal static DateTime StartOfDay(this DateTime a_date)
        {
            return a_date.Date;
        }

        internal static DateTime EndOfDay(this DateTime a_date)
        {
            // Last tick before midnight of the following day
            return a_date.Date.AddDays(1).AddTicks(-1);
        }
    }
}
