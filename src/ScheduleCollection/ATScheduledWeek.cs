using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CALBEREL.Atlas.ScheduleCollection
{
    /// <summary>
    /// Days of a week of the older model; the same bits as ATScheduledDaysOfWeek.
    /// </summary>
    [Flags]
    public enum ATDaysOfWeek
    {
        Unknown = 0,
        Sunday = 0x01,
        Monday = 0x02,
        Tuesday = 0x04,
        Wednesday = 0x08,
        Thursday = 0x10,
        Friday = 0x20,
        Saturday = 0x40
    }

    /// <summary>
    /// Opening time of the older model.
    /// </summary>
    [DataContract]
    public class ATScheduledTime
    {
        public ATScheduledTime(DateTime a_start, DateTime a_end)
        {
            Start = a_start;
            End = a_end;
        }

        [DataMember]
        public DateTime Start { get; private set; }

        [DataMember]
        public DateTime End { get; private set; }
    }

    /// <summary>
    /// Days with their opening times, older model.
    /// </summary>
    [DataContract]
    public class ATScheduledDays
    {
        public ATScheduledDays(ATDaysOfWeek a_days, List<ATScheduledTime> a_times)
        {
            Days = a_days;
            Times = a_times;
        }

        [DataMember]
        public ATDaysOfWeek Days { get; private set; }

        [DataMember]
        public List<ATScheduledTime> Times { get; private set; }
    }

    /// <summary>
    /// Exclusion of the older model; End == DateTime.MinValue means the whole day of Start.
    /// </summary>
    [DataContract]
    public class ATScheduledExclusion
    {
        public ATScheduledExclusion(Guid a_id, string a_name, string a_description, bool a_annual, DateTime a_start, DateTime a_end)
        {
            ID = a_id;
            Name = a_name;
            Description = a_description;
            Annual = a_annual;
            Start = a_start;
            End = a_end;
        }

        [DataMember]
        public Guid ID { get; private set; }

        [DataMember]
        public string Name { get; private set; }

        [DataMember]
        public string Description { get; private set; }

        [DataMember]
        public bool Annual { get; private set; }

        [DataMember]
        public DateTime Start { get; private set; }

        [DataMember]
        public DateTime End { get; private set; }
    }

    /// <summary>
    /// Week schedule of the older model, for older clients. Its times are in TimeZone.
    /// </summary>
    [DataContract]
    public class ATScheduledWeek
    {
        private TimeZoneInfo m_timeZone;

        public ATScheduledWeek(List<ATScheduledDays> a_days, List<ATScheduledExclusion> a_exclusions, bool a_timesInUtc, TimeZoneInfo a_timeZone)
        {
            Days = a_days;
            Exclusions = a_exclusions;
            TimesInUtc = a_timesInUtc;
            m_timeZone = a_timeZone;
        }

        /// <summary>
        /// Null when the week has no opening hours.
        /// </summary>
        [DataMember]
        public List<ATScheduledDays> Days { get; private set; }

        [DataMember]
        public List<ATScheduledExclusion> Exclusions { get; private set; }

        [DataMember]
        public bool TimesInUtc { get; private set; }

        [DataMember]
        public string TimeZoneId
        {
            get => m_timeZone.Id;
            private set => m_timeZone = TimeZoneInfo.FindSystemTimeZoneById(value);
        }

        public TimeZoneInfo TimeZone => m_timeZone;

        /// <summary>
        /// Returns a copy with every time converted into a_target. A time whose start moves to the
        /// day before or after moves its days with it.
        /// </summary>
        public ATScheduledWeek ConvertToTimeZoneInfo(TimeZoneInfo a_target)
        {
            List<ATScheduledDays> days = null;
            if (Days != null)
            {
                days = new List<ATScheduledDays>();
                foreach (ATScheduledDays day in Days)
                {
                    var converted = day.Times.Select(t => new ATScheduledTime(Convert(t.Start, a_target), Convert(t.End, a_target)))
                        .Zip(day.Times, (c, t) => new { Time = c, Shift = (c.Start.Date - t.Start.Date).Days });
                    foreach (var group in converted.GroupBy(c => c.Shift))
                    {
                        ATDaysOfWeek shifted = group.Key < 0 ? day.Days.DayBevore() : group.Key > 0 ? day.Days.DayAfter() : day.Days;
                        days.Add(new ATScheduledDays(shifted, group.Select(c => c.Time).ToList()));
                    }
                }
            }

            var exclusions = Exclusions?.Select(e => new ATScheduledExclusion(e.ID, e.Name, e.Description, e.Annual, Convert(e.Start, a_target),
                e.End == DateTime.MinValue ? DateTime.MinValue : Convert(e.End, a_target))).ToList();
            return new ATScheduledWeek(days, exclusions, a_target.Equals(TimeZoneInfo.Utc), a_target);
        }

        private DateTime Convert(DateTime a_time, TimeZoneInfo a_target)
        {
            return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(a_time, DateTimeKind.Unspecified), m_timeZone, a_target);
        }
    }
}
