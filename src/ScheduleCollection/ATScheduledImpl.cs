/*
 * Implements the schedule interfaces as value holders: time ranges, groups of weekdays sharing
 * those ranges, named exclusions, and a read-only week that copies all of them. Copies are taken
 * at every boundary. AddScheduledTimes rebuilds times, and the week constructors rebuild days and
 * exclusions, so later changes to the caller's objects do not reach a stored schedule. Day groups
 * compare and sort only by time of day, so the date parts of Start and End do not matter there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.ScheduleCollection.Public;
using CALBEREL.Atlas.ScheduleCollection.Public.DTOs;

namespace CALBEREL.Atlas.ScheduleCollection
{
    internal class ATScheduledTimeImpl : IATScheduledTime
    {
        public ATScheduledTimeImpl(DateTime a_start, DateTime a_end)
        {
            Start = a_start;
            End = a_end;
        }

        public DateTime Start { get; }

        public DateTime End { get; }

        /// <summary>
        /// Prints only the time of day, for example 08:00:00-12:30:00, which matches how the times
        /// are compared.
        /// </summary>
        public override string ToString() => $"{Start:HH:mm:ss}-{End:HH:mm:ss}";
    }

    /// <summary>
    /// Days of the week with their opening times. The times are copied and kept sorted by their
    /// start time of day.
    /// </summary>
    public class ATScheduledDaysImpl : IATScheduledDays
    {
        /// <summary>
        /// Kept sorted by Start.TimeOfDay after every add. ContainsEqualTimes relies on this order
        /// to pair entries.
        /// </summary>
        private readonly List<IATScheduledTime> m_times = new List<IATScheduledTime>();

        public ATScheduledDaysImpl(ATScheduledDaysOfWeek a_days, IEnumerable<IATScheduledTime> a_times)
        {
            Days = a_days;
            AddScheduledTimes(a_times);
        }

        public ATScheduledDaysOfWeek Days { get; private set; }

        public IReadOnlyList<IATScheduledTime> Times => m_times;

        public void AddScheduledTimes(IEnumerable<IATScheduledTime> a_times)
        {
            // Each time is rebuilt as a new ATScheduledTimeImpl so that caller instances are never
            // shared. Duplicates are kept.
            m_times.AddRange(a_times.Select(t => new ATScheduledTimeImpl(t.Start, t.End)));
            // The whole list is re-sorted, so times added in any order end up ordered by start of
            // day. For example, 14:00 then 08:00 becomes 08:00, 14:00.
            m_times.Sort((a, b) => a.Start.TimeOfDay.CompareTo(b.Start.TimeOfDay));
        }

        /// <summary>
        /// True when the given times are the same times of day as these, pair by pair.
        /// </summary>
        public bool ContainsEqualTimes(IEnumerable<IATScheduledTime> a_times)
        {
            // The other side is sorted the same way and copied to a list so that its count is
            // known. Zip then pairs element i with element i, so [13-17, 08-12] equals a stored
            // [08-12, 13-17].
            var other = a_times.OrderBy(t => t.Start.TimeOfDay).ToList();
            return other.Count == m_times.Count
                && m_times.Zip(other, (a, b) => a.Start.TimeOfDay == b.Start.TimeOfDay && a.End.TimeOfDay == b.End.TimeOfDay).All(x => x);
        }

        public void AddDays(ATScheduledDaysOfWeek a_days)
        {
            // Bitwise OR merges the flags, so adding days that are already present changes
            // nothing.
            Days |= a_days;
        }

        public bool IsEqual(IATScheduledDays a_other)
        {
            // Days must match as whole flag values, so a group for Monday and Tuesday does not
            // equal a group for Monday alone.
            return a_other != null && a_other.Days == Days && ContainsEqualTimes(a_other.Times);
        }

        public override string ToString() => $"{Days}: {string.Join(", ", m_times)}";
    }

    /// <summary>
    /// An exclusion. End == DateTime.MinValue means the whole day of Start.
    /// </summary>
    public class ATScheduledExclusionImpl : IATScheduledExclusion
    {
        public ATScheduledExclusionImpl(Guid a_id, string a_name, string a_description, bool a_annual, DateTime a_start, DateTime a_end)
        {
            ID = a_id;
            Update(a_name, a_description, a_annual, a_start, a_end);
        }

        public Guid ID { get; }

        public string Name { get; private set; }

        public string Description { get; private set; }

        public bool Annual { get; private set; }

        public DateTime Start { get; private set; }

        public DateTime End { get; private set; }

        /// <summary>
        /// DateTime.MinValue is the sentinel for no end, so the exclusion covers the date of Start.
        /// </summary>
        public bool IsForTheCompleteDay => End == DateTime.MinValue;

        /// <summary>
        /// True only when there is a real End on a later calendar date, for example Start on the
        /// 24th at 22:00 and End on the 25th at 02:00. The times of day are ignored.
        /// </summary>
        public bool IsForMoreDays => End != DateTime.MinValue && End.Date > Start.Date;

        public void Update(string a_name, string a_description, bool a_annual, DateTime a_start, DateTime a_end)
        {
            Name = a_name;
            Description = a_description;
            Annual = a_annual;
            Start = a_start;
            End = a_end;
        }

        public bool IsEquals(IATScheduledExclusion a_other)
        {
            // Compares every field including ID, so two exclusions with the same content but
            // different IDs are not equal.
            return a_other != null && a_other.ID == ID && a_other.Name == Name && a_other.Description == Description
                && a_other.Annual == Annual && a_other.Start == Start && a_other.End == End;
        }

        public override string ToString() => $"{ID} {Name} ({Description}) {Start:s} - {(IsForTheCompleteDay ? "whole day" : End.ToString("s"))}{(Annual ? " annual" : "")}";
    }

    /// <summary>
    /// Read-only copy of a schedule.
    /// </summary>
    internal class ATScheduledWeekReadonlyImpl : IATScheduledWeekReadonly
    {
        public ATScheduledWeekReadonlyImpl(IEnumerable<IATScheduledDays> a_days, IEnumerable<IATScheduledExclusion> a_exclusions, TimeZoneInfo a_timeZoneInfo)
        {
            // Rebuilding each group through ATScheduledDaysImpl also copies and sorts its times.
            Days = a_days.Select(d => new ATScheduledDaysImpl(d.Days, d.Times)).ToList();
            Exclusions = a_exclusions.Select(e => new ATScheduledExclusionImpl(e.ID, e.Name, e.Description, e.Annual, e.Start, e.End)).ToList();
            TimeZoneInfo = a_timeZoneInfo;
        }

        /// <summary>
        /// Null Days, Exclusions or Times lists in the DTO become empty, so the lists here are
        /// never null. A null TimeZoneInfo is passed through unchanged.
        /// </summary>
        public ATScheduledWeekReadonlyImpl(ATScheduledWeekReadonlyDto a_dto)
            : this((a_dto.Days ?? new List<ATScheduledDaysDto>()).Select(d => new ATScheduledDaysImpl(d.Days, (d.Times ?? new List<(DateTime, DateTime)>()).Select(t => new ATScheduledTimeImpl(t.Start, t.End)))),
                   (a_dto.Exclusions ?? new List<ATScheduledExclusionDto>()).Select(e => new ATScheduledExclusionImpl(e.ID, e.Name, e.Description, e.Annual, e.Start, e.End)),
                   a_dto.TimeZoneInfo)
        {
        }

        public TimeZoneInfo TimeZoneInfo { get; }

        public IReadOnlyList<IATScheduledDays> Days { get; }

        public IReadOnlyList<IATScheduledExclusion> Exclusions { get; }
    }
}
