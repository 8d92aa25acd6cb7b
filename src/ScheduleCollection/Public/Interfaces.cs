using System;
using System.Collections.Generic;
using CALBEREL.Atlas.ScheduleCollection.Public.DTOs;

namespace CALBEREL.Atlas.ScheduleCollection.Public
{
    /// <summary>
    /// Days of a week as flags, Sunday the lowest bit. None and Unknown select no day.
    /// </summary>
    [Flags]
    public enum ATScheduledDaysOfWeek
    {
        None = 0,
        Unknown = 0,
        Sunday = 0x01,
        Monday = 0x02,
        Tuesday = 0x04,
        Wednesday = 0x08,
        Thursday = 0x10,
        Friday = 0x20,
        Saturday = 0x40
    }

    public static class ATScheduledDaysOfWeekFlagExtensions
    {
        /// <summary>
        /// True when every flag of a_flags is set in a_days.
        /// </summary>
        public static bool IsSet(this ATScheduledDaysOfWeek a_days, ATScheduledDaysOfWeek a_flags)
        {
            return (a_days & a_flags) == a_flags;
        }
    }

    /// <summary>
    /// Opening hours of a week with exclusions (holidays, closures, special hours on a date).
    /// </summary>
    public interface IATScheduledWeekConfig : ICloneable
    {
        bool IsEmpty { get; }
        ATScheduledWeekReadonlyDto CreateReadonly();
        IATScheduledWeekWorker CreateWorker(object optionalSender = null, string workerName = "UnnamedWorker");
        void SetTimeZone(TimeZoneInfo timeZoneInfo);
        TimeZoneInfo GetTimeZoneInfo();
        void AddDays(ATScheduledDaysOfWeek days, List<(DateTime startTime, DateTime endTime)> times);
        IReadOnlyList<IATScheduledDays> GetDays();
        void AddExclusion(Guid id, string name, string description, bool annual, DateTime start, DateTime end);
        IReadOnlyList<IATScheduledExclusion> GetExclusions();
        ATScheduledWeek GetOldObjForClientCompability();
        bool DaysAreEqual(IATScheduledWeekConfig scheduledWeek);
        bool IsEqual(IATScheduledWeekConfig scheduledWeek);
    }

    /// <summary>
    /// Tells whether now is inside the schedule and raises OnScheduleTimeChanged while it runs.
    /// </summary>
    public interface IATScheduledWeekWorker : IDisposable
    {
        bool IsRunning { get; }
        event EventHandler<ATScheduledTimeChangedEventArgs> OnScheduleTimeChanged;
        (bool, IATScheduledExclusion) GetIsItNowWithinBusinessHours();
        void Start();
        void Stop();
    }

    public interface IATScheduledDays
    {
        ATScheduledDaysOfWeek Days { get; }
        IReadOnlyList<IATScheduledTime> Times { get; }
    }

    public interface IATScheduledTime
    {
        DateTime Start { get; }
        DateTime End { get; }
    }

    public interface IATScheduledExclusion
    {
        Guid ID { get; }
        string Name { get; }
        string Description { get; }
        bool Annual { get; }
        DateTime Start { get; }
        DateTime End { get; }
    }

    public interface IATScheduledWeekReadonly
    {
        TimeZoneInfo TimeZoneInfo { get; }
        IReadOnlyList<IATScheduledDays> Days { get; }
        IReadOnlyList<IATScheduledExclusion> Exclusions { get; }
    }

    public abstract class ATScheduledTimeChangedEventArgs : EventArgs
    {
        protected ATScheduledTimeChangedEventArgs(object a_sender)
        {
            Sender = a_sender;
        }

        public object Sender { get; }

        public abstract bool IsInSchedule { get; }
    }

    public class ATScheduledTimeChangedToInScheduleEventArgs : ATScheduledTimeChangedEventArgs
    {
        public ATScheduledTimeChangedToInScheduleEventArgs(object a_sender)
            : base(a_sender)
        {
        }

        public override bool IsInSchedule => true;
    }

    /// <summary>
    /// ExclusionId is the exclusion that closes, or Guid.Empty when the weekly hours do.
    /// </summary>
    public class ATScheduledTimeChangedToOutOfScheduleEventArgs : ATScheduledTimeChangedEventArgs
    {
        public ATScheduledTimeChangedToOutOfScheduleEventArgs(object a_sender, Guid a_exclusionId)
            : base(a_sender)
        {
            ExclusionId = a_exclusionId;
        }

        public override bool IsInSchedule => false;

        public Guid ExclusionId { get; }
    }
}
