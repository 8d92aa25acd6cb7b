/*
 * Builds a weekly schedule in a chosen time zone from weekday time slots and dated exclusions, and
 * hands it out as a worker, a read-only DTO or an older ATScheduledWeek object. Added days go into
 * _daysOrig and are merged on demand into _days, where consecutive weekdays with equal times
 * collapse into one entry. Added exclusions go into _exclusions; on merge they are checked against
 * today, finished non-annual ones move to _exclusionsFromPast and annual ones roll forward a year.
 * Each Add clears the matching merged flag, and each reader merges when that flag is clear.
 * Equality, cloning and ToString read through the same getters, so they also trigger merging.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.ScheduleCollection.Public;
using CALBEREL.Atlas.ScheduleCollection.Public.DTOs;

namespace CALBEREL.Atlas.ScheduleCollection
{
    /// <summary>
    /// Objekt, in dem eine Woche mit ihren Tagen definiert wird.
    /// Tage, die erlaubt werden, füllen die Liste "<see cref="_days"/> <br/>
    /// Tage, die ausgeschlossen werden, kommen in die Liste "<see cref="_exclusions"/> <br/>
    /// </summary>
    /// <created>16.10.2019, 08:01:19</created>
    internal class ATScheduledWeekConfigImpl : IATScheduledWeekConfig, ICloneable
    {
        #region private fields

        /// <summary>
        /// Set by the constructor from ATLogVerifier.Verify; every caught exception is logged
        /// through it before being rethrown.
        /// </summary>
        private IATLog _log;
        /// <summary>
        /// True means _days reflects _daysOrig; AddDays sets it back to false.
        /// </summary>
        private bool _daysMerged;
        /// <summary>
        /// True means _exclusions has been checked against the current date; AddExclusion sets it
        /// back to false.
        /// </summary>
        private bool _exclusionMerged;
        /// <summary>
        /// Zone used for "now" in MergeExclusions and passed on to the read-only and older objects;
        /// defaults to UTC.
        /// </summary>
        private TimeZoneInfo _timeZoneInfo = TimeZoneInfo.Utc;
        /// <summary>
        /// AddDays appends one entry here per call, unchanged. Clone replays this list, not the
        /// merged one.
        /// </summary>
        private readonly List<ATScheduledDaysImpl> _daysOrig = new List<ATScheduledDaysImpl>();
        /// <summary>
        /// Merged view, rebuilt from _daysOrig by MergeDays with one entry per run of consecutive
        /// weekdays that have equal times.
        /// </summary>
        private readonly List<ATScheduledDaysImpl> _days = new List<ATScheduledDaysImpl>();
        /// <summary>
        /// Non-annual exclusions that ended before today. They are kept so that GetExclusions,
        /// IsEmpty and Clone still see them.
        /// </summary>
        private readonly List<ATScheduledExclusionImpl> _exclusionsFromPast = new List<ATScheduledExclusionImpl>();
        /// <summary>
        /// Exclusions still current or recurring. This is the only list checked for duplicate IDs
        /// and the only one MergeExclusions adjusts.
        /// </summary>
        private readonly List<ATScheduledExclusionImpl> _exclusions = new List<ATScheduledExclusionImpl>();

        #endregion

        #region ctor

        private ATScheduledWeekConfigImpl()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <exception cref="ArgumentNullException">Argument cannot be null</exception>
        /// <param name="logger"></param>
        internal ATScheduledWeekConfigImpl(IATLog logger) : this()
        {
            _log = ATLogVerifier.Verify(logger);
        }

        #endregion

        #region properties

        /// <summary>
        /// True only when all four lists are empty, so exclusions moved into the past list still
        /// count as content.
        /// </summary>
        public bool IsEmpty
        {
            get { return _days.Count == 0 && _daysOrig.Count == 0 && _exclusions.Count == 0 && _exclusionsFromPast.Count == 0; }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Merges if needed, then copies the merged days and the current exclusions into plain DTOs
        /// through ATScheduledWeekReadonlyImpl. Exclusions in _exclusionsFromPast are not included.
        /// </summary>
        public ATScheduledWeekReadonlyDto CreateReadonly()
        {
            if (!_daysMerged)
            {
                MergeDays();
            }
            if (!_exclusionMerged)
            {
                MergeExclusions();
            }

            ATScheduledWeekReadonlyImpl readonlyObj = new ATScheduledWeekReadonlyImpl(_days, _exclusions, _timeZoneInfo);

            List<ATScheduledDaysDto> days = new List<ATScheduledDaysDto>();
            foreach (IATScheduledDays d in readonlyObj.Days)
            {
                List<(DateTime start, DateTime end)> times = new List<(DateTime start, DateTime end)>();
                foreach (IATScheduledTime time in d.Times)
                {
                    times.Add((time.Start, time.End));
                }
                days.Add(new ATScheduledDaysDto() { Days = d.Days, Times = times });
            }

            List<ATScheduledExclusionDto> exclusions = new List<ATScheduledExclusionDto>();
            foreach (IATScheduledExclusion ex in readonlyObj.Exclusions)
            {
                exclusions.Add(new ATScheduledExclusionDto()
                {
                    ID = ex.ID,
                    Name = ex.Name,
                    Description = ex.Description,
                    Annual = ex.Annual,
                    Start = ex.Start,
                    End = ex.End
                });
            }

            return new ATScheduledWeekReadonlyDto { TimeZoneInfo = _timeZoneInfo, Days = days, Exclusions = exclusions };
        }

        /// <summary>
        /// Gives the worker the merged day and exclusion lists, its sender and its name. The time
        /// zone and past exclusions are not passed.
        /// </summary>
        public IATScheduledWeekWorker CreateWorker(object optionalSender = null, string workerName = "UnnamedWorker")
        {
            if (!_daysMerged)
            {
                MergeDays();
            }
            if (!_exclusionMerged)
            {
                MergeExclusions();
            }

            return new ATScheduledWeekWorkerImpl(_days, _exclusions, optionalSender, _log, workerName);
        }

        /// <summary>
        /// Only stores the zone; times and exclusions added earlier are not converted.
        /// </summary>
        public void SetTimeZone(TimeZoneInfo timeZoneInfo)
        {
            if (timeZoneInfo == null)
            {
                throw new ArgumentNullException(nameof(timeZoneInfo));
            }
            _timeZoneInfo = timeZoneInfo;
        }

        public TimeZoneInfo GetTimeZoneInfo()
        {
            return _timeZoneInfo;
        }

        /// <summary>
        /// Validates the input and appends one unmerged entry. For example, Monday|Tuesday with
        /// 08:00–12:00 is stored as given and is split per day only in MergeDays.
        /// </summary>
        public void AddDays(ATScheduledDaysOfWeek days, List<(DateTime startTime, DateTime endTime)> times)
        {
            if (days == ATScheduledDaysOfWeek.Unknown)
            {
                throw new ArgumentException(nameof(days));
            }
            // An empty list is rejected with ArgumentNullException, the same as null.
            if (times == null || times.Count == 0)
            {
                throw new ArgumentNullException(nameof(times));
            }

            // All time entries are built before anything is stored, so one pair with an end not
            // after its start rejects the whole call and leaves _daysOrig unchanged.
            List<ATScheduledTimeImpl> t = new List<ATScheduledTimeImpl>();
            foreach ((DateTime startTime, DateTime endTime) in times)
            {
                if (endTime <= startTime)
                {
                    throw new ArgumentException("Invalid time pairs");
                }

                t.Add(new ATScheduledTimeImpl(startTime, endTime));
            }
            _daysOrig.Add(new ATScheduledDaysImpl(days, t));
            _daysMerged = false;
        }

        /// <summary>
        /// Returns the internal merged list typed as read-only. If _daysOrig is empty, MergeDays
        /// returns early and _days keeps whatever it held.
        /// </summary>
        public IReadOnlyList<IATScheduledDays> GetDays()
        {
            if (!_daysMerged)
            {
                MergeDays();
                _daysMerged = true;
            }

            return _days;
        }

        /// <summary>
        /// An end equal to DateTime.MinValue means the exclusion has no end. Annual exclusions
        /// whose dates already passed are moved into the current year, or into the next year if
        /// this year's date has also passed.
        /// </summary>
        public void AddExclusion(Guid id, string name, string description, bool annual, DateTime start, DateTime end)
        {
            if (id == Guid.Empty)
            {
                throw new ArgumentException(nameof(id));
            }
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }
            // The start must be set, and an end that is given must be later than the start.
            if (start == DateTime.MinValue || (end != DateTime.MinValue && end <= start))
            {
                throw new ArgumentException("Invalid time pair start, end");
            }
            // Duplicates are checked against current exclusions only, so an ID already moved to
            // _exclusionsFromPast can be added again.
            if (_exclusions.FirstOrDefault(x => x.ID == id) != null)
            {
                throw new ArgumentOutOfRangeException("id already exists!");
            }

            // Any failure here, such as AddYears going past DateTime.MaxValue, is logged and
            // rethrown.
            try
            {
                // check, if dates are in past (old exclusion without annual = true)
                int startYear = start.Year;
                int endYear = end.Year;
                int diffYears = 0;
                if (annual)
                {
                    // Example: start 2019-12-30 and end 2020-01-02, with now in June 2024.
                    // diffYears is 1, startYear becomes 2024 and endYear 2025, giving 2024-12-30
                    // to 2025-01-02; newEnd is still ahead, so there is no extra year.
                    if (end != DateTime.MinValue && end < DateTime.Now)
                    {
                        // years shortern with this foluw: add this difference to startYear and endYear
                        diffYears = endYear - startYear;
                        startYear = start.Year + (DateTime.Now.Year - start.Year);
                        endYear = end.Year + (DateTime.Now.Year - end.Year) + diffYears;

                        // check, if date is in past by month and day
                        DateTime newEnd = end.AddYears(endYear - end.Year);
                        if (newEnd < DateTime.Now)
                        {
                            startYear++;
                            endYear++;
                        }
                    }
                    else if (end == DateTime.MinValue && start < DateTime.Now)
                    {
                        startYear = start.Year + (DateTime.Now.Year - start.Year);

                        // check, if date is in past by month and day
                        DateTime newStart = start.Date.AddYears(startYear - start.Year);
                        if (newStart < DateTime.Today)
                        {
                            startYear++;
                        }
                    }
                }

                // Rebuilding the date keeps the time only to the second and sets Kind to
                // Unspecified; AddYears turns February 29 into February 28 outside leap years.
                start = new DateTime(start.Year, start.Month, start.Day, start.Hour, start.Minute, start.Second).AddYears(startYear - start.Year);
                if (end != DateTime.MinValue)
                {
                    end = new DateTime(end.Year, end.Month, end.Day, end.Hour, end.Minute, end.Second).AddYears(endYear - end.Year);
                }

                // Stored with the adjusted dates; the next reader runs MergeExclusions over it.
                _exclusions.Add(new ATScheduledExclusionImpl(id, name, description, annual, start, end));
                _exclusionMerged = false;
            }
            catch (Exception ex)
            {
                _log.ERROR(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns a new list: current exclusions first, then past ones. Adding to or removing from
        /// it does not change the internal lists.
        /// </summary>
        public IReadOnlyList<IATScheduledExclusion> GetExclusions()
        {
            if (!_exclusionMerged)
            {
                MergeExclusions();
                _exclusionMerged = true;
            }

            List<ATScheduledExclusionImpl> ex = _exclusions.ToList();
            foreach (ATScheduledExclusionImpl pastE in _exclusionsFromPast)
            {
                ex.Add(pastE);
            }

            return ex;
        }

        /// <summary>
        /// Merges first, then rebuilds the data in the older ATScheduled* types. Past exclusions
        /// are left out.
        /// </summary>
        public ATScheduledWeek GetOldObjForClientCompability()
        {
            try
            {
                // make fresh
                if (!_daysMerged)
                {
                    MergeDays();
                }
                if (!_exclusionMerged)
                {
                    MergeExclusions();
                }

                // make days
                List<ATScheduledDays> scheduledDays = null;
                // The days list stays null when there are no merged days, while the exclusions
                // list below is always created.
                if (_days.Count > 0)
                {
                    scheduledDays = new List<ATScheduledDays>();
                    foreach (ATScheduledDaysImpl day in _days)
                    {
                        var times = new List<ATScheduledTime>();
                        foreach (IATScheduledTime time in day.Times)
                        {
                            times.Add(new ATScheduledTime(time.Start, time.End));
                        }
                        
                        // Converts between the two day enums by numeric value.
                        scheduledDays.Add(new ATScheduledDays((ATDaysOfWeek)day.Days, times));
                    }
                }

                // make exclusions
                List<ATScheduledExclusion> scheduledExclusions = new List<ATScheduledExclusion>();
                foreach (ATScheduledExclusionImpl exclusion in _exclusions)
                {
                    scheduledExclusions.Add(new ATScheduledExclusion(exclusion.ID, exclusion.Name, exclusion.Description, exclusion.Annual, exclusion.Start, exclusion.End));
                }

                // Built in the config's time zone and then converted to UTC.
                ATScheduledWeek scheduledWeek = new ATScheduledWeek(scheduledDays, scheduledExclusions, false, _timeZoneInfo);
                return scheduledWeek.ConvertToTimeZoneInfo(TimeZoneInfo.Utc);
            }
            catch (Exception ex)
            {
                _log.ERROR(ex);
                throw;
            }
        }

        /// <summary>
        /// Only the base UTC offsets are compared, so two zones with the same standard offset but
        /// different daylight rules count as equal here. After that, the merged days are compared.
        /// </summary>
        public bool DaysAreEqual(IATScheduledWeekConfig scheduledWeek)
        {
            if (scheduledWeek == null)
            {
                throw new ArgumentNullException(nameof(scheduledWeek));
            }
            // compare with itself 
            if (ReferenceEquals(scheduledWeek, this))
            {
                return true;
            }

            if (_timeZoneInfo.BaseUtcOffset != scheduledWeek.GetTimeZoneInfo().BaseUtcOffset)
            {
                return false;
            }

            try
            {
                return EqualDays(scheduledWeek.GetDays());
            }
            catch (Exception ex)
            {
                _log.ERROR(ex);
                throw;
            }
        }

        /// <summary>
        /// Two configs are equal when their time zones are equal and their merged days and all
        /// exclusions match in order. A null argument throws instead of returning false.
        /// </summary>
        public bool IsEqual(IATScheduledWeekConfig scheduledWeek)
        {
            if (scheduledWeek == null)
            {
                throw new ArgumentNullException(nameof(scheduledWeek));
            }

            try
            {
                // compare with itself 
                if (ReferenceEquals(scheduledWeek, this))
                {
                    return true;
                }
                // Requires an equal time zone (id and rules), unlike DaysAreEqual which compares
                // offsets only.
                if (!_timeZoneInfo.Equals(scheduledWeek.GetTimeZoneInfo()))
                {
                    return false;
                }
                // Both sides compare their current and past exclusions.
                if (!EqualDays(scheduledWeek.GetDays()) || !EqualExclusions(scheduledWeek.GetExclusions()))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                _log.ERROR(ex);
                throw;
            }

            return true;
        }

        /// <summary>
        /// Builds a new config through the factory and replays the original day entries and all
        /// exclusions through the public Add methods. Annual dates are therefore adjusted again,
        /// and past exclusions land in the clone's current list until its next merge moves them
        /// out.
        /// </summary>
        public object Clone()
        {
            try
            {
                // The factory is called with a null logger argument.
                IATScheduledWeekConfig newScheduledWeek = ATScheduledWeekConfigFactory.GetAnInstance(null);
                newScheduledWeek.SetTimeZone(_timeZoneInfo);

                // insert days
                foreach (ATScheduledDaysImpl day in _daysOrig)
                {
                    List<(DateTime start, DateTime end)> times = new List<(DateTime start, DateTime end)>();
                    foreach (IATScheduledTime time in day.Times)
                    {
                        times.Add((time.Start, time.End));
                    }
                    newScheduledWeek.AddDays(day.Days, times);
                }

                // insert exclusions
                foreach (ATScheduledExclusionImpl ex in _exclusionsFromPast)
                {
                    // Past exclusions are added before current ones, so they come first in the
                    // clone's _exclusions.
                    newScheduledWeek.AddExclusion(ex.ID, ex.Name, ex.Description, ex.Annual, ex.Start, ex.End);
                }

                foreach (ATScheduledExclusionImpl ex in _exclusions)
                {
                    newScheduledWeek.AddExclusion(ex.ID, ex.Name, ex.Description, ex.Annual, ex.Start, ex.End);
                }

                return newScheduledWeek;
            }
            catch (Exception ex)
            {
                _log.ERROR(ex);
                throw;
            }
        }

        /// <summary>
        /// Calls GetDays and GetExclusions, so printing a config also merges it.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("TimeZoneInfo: {0}", _timeZoneInfo));
            sb.AppendLine("Days:");
            foreach (IATScheduledDays d in GetDays())
            {
                sb.AppendLine(d.ToString());
            }
            sb.AppendLine("Exclusions:");
            foreach (IATScheduledExclusion e in GetExclusions())
            {
                sb.AppendLine(e.ToString());
            }

            return sb.ToString();
        }

        #endregion

        #region private methods

        /// <summary>
        /// Merges the days of week "<see cref="_daysOrig"/>" <br/>
        /// To "<see cref="_days"/>"
        /// </summary>
        private void MergeDays()
        {
            // With no original entries this returns before clearing, so _days keeps its earlier
            // contents.
            if (_daysOrig.Count == 0)
            {
                return;
            }

            _days.Clear();
            _days.AddRange(MergeDays(_daysOrig));
        }

        /// <summary>
        /// Merges the given days of week into a new list
        /// </summary>
        internal static List<ATScheduledDaysImpl> MergeDays(List<ATScheduledDaysImpl> days)
        {
            // sorted dictionary, because order of days affect whole calculation
            SortedList<ATScheduledDaysOfWeek, ATScheduledDaysImpl> sorted = new SortedList<ATScheduledDaysOfWeek, ATScheduledDaysImpl>();
            // Starting from Sunday, the first Increment step reaches the first weekday, and
            // Unknown is stepped past when it appears. The loop therefore visits each weekday and
            // stops after handling Sunday.
            ATScheduledDaysOfWeek currentDay = ATScheduledDaysOfWeek.Sunday;
            // first fill up dictionary
            do
            {
                currentDay = currentDay.Increment();
                if (currentDay == ATScheduledDaysOfWeek.Unknown)
                {
                    currentDay = currentDay.Increment();
                }

                // Each input entry that covers currentDay adds its times to a single-day entry for
                // that day, so two entries that both cover Monday end up as one Monday entry
                // holding both sets of times.
                foreach (ATScheduledDaysImpl d in days.ToArray())
                {
                    if (d.Days.IsSet(currentDay))
                    {
                        // exist already => take it
                        if (sorted.TryGetValue(currentDay, out ATScheduledDaysImpl existingDays))
                        {
                            // Merges the times into the object already stored under this day.
                            existingDays.AddScheduledTimes(d.Times);
                        }
                        else
                        {
                            sorted.Add(currentDay, new ATScheduledDaysImpl(currentDay, d.Times));
                        }
                    }
                }
            } while (currentDay != ATScheduledDaysOfWeek.Sunday);

            // second make new days => merge days, when possible
            ATScheduledDaysImpl remaining = null;
            // Second pass, in order from Monday to Sunday: consecutive days with equal times fold
            // into the first day of the run. A day with no entry ends the run, and Sunday does not
            // join up with Monday. For example, Mon A, Tue A, Thu A gives Mon|Tue and Thu.
            List<ATScheduledDaysImpl> newDays = new List<ATScheduledDaysImpl>();
            currentDay = ATScheduledDaysOfWeek.Sunday;
            do
            {
                currentDay = currentDay.Increment();
                if (currentDay == ATScheduledDaysOfWeek.Unknown)
                {
                    currentDay = currentDay.Increment();
                }

                // no day in list with currentDay as mask
                if (!sorted.TryGetValue(currentDay, out ATScheduledDaysImpl newDay))
                {
                    // A gap day breaks the run, so the next day found starts a new entry.
                    remaining = null;
                    continue;
                }
                // first run
                if (remaining == null)
                {
                    remaining = newDay;
                    newDays.Add(newDay);

                    continue;
                }
                // add day
                if (remaining.ContainsEqualTimes(newDay.Times))
                {
                    // Widens the entry already placed in newDays, which is the same object held in
                    // sorted.
                    remaining.AddDays(newDay.Days);
                }
                // new day
                else
                {
                    // newDay starts the next group, so Mon A, Tue B, Wed B gives two entries.
                    remaining = newDay;
                    newDays.Add(newDay);
                }
            } while (currentDay != ATScheduledDaysOfWeek.Sunday);

            return newDays;
        }

        /// <summary>
        /// Check every exclusion, if complete after now
        /// </summary>
        private void MergeExclusions()
        {
            // no exclusion defined => nothing to do!
            if (_exclusions.Count == 0)
            {
                return;
            }

            // convert UTC date to curent time zone
            DateTime now = TimeZoneInfo.ConvertTime(DateTime.UtcNow, TimeZoneInfo.Utc, _timeZoneInfo);

            // Iterates over a copy so that entries can be removed from _exclusions inside the
            // loop.
            foreach (ATScheduledExclusionImpl e in _exclusions.ToArray())
            {
                // Only exclusions that start before today are touched; all others are left as they
                // are.
                if (e.Start.Date < now.Date)
                {
                    // exlusion for multiple days and end => not finished yet
                    if (e.IsForMoreDays)
                    {
                        // A multi-day exclusion whose end is today or later is still running and
                        // is left unchanged.
                        if (e.End.Date >= now.Date)
                        {
                            continue;
                        }
                    }
                    // delete non-annual exclusions
                    if (!e.Annual)
                    {
                        // A finished one-off exclusion moves to the past list, so it no longer
                        // affects the worker or the read-only output.
                        _exclusionsFromPast.Add(e);
                        _exclusions.Remove(e);
                    }
                    // adjust dates to current year
                    else
                    {
                        // Moves the start into the current year, e.g. an exclusion from 2019 gets
                        // yearsSinceStart = 5 in 2024.
                        int yearsSinceStart = now.Year - e.Start.Year;

                        // reoccuring exclusion for the complete day
                        if (e.IsForTheCompleteDay)
                        {
                            // A recurring whole-day exclusion keeps no end. Unlike a short
                            // exclusion, it stays in the current year even when its date has
                            // already passed.
                            e.Update(e.Name, e.Description, e.Annual, e.Start.AddYears(yearsSinceStart), DateTime.MinValue);
                        }
                        // exclusion for multiple day(s)
                        else if (e.IsForMoreDays)
                        {
                            // Start and end move by the same number of years. For example,
                            // 2019-12-30 to 2020-01-02 seen in June 2024 becomes 2024-12-30 to
                            // 2025-01-02.
                            e.Update(e.Name, e.Description, e.Annual, e.Start.AddYears(yearsSinceStart), e.End.AddYears(yearsSinceStart));
                        }
                        // exclusion for minutes
                        else
                        {
                            // Short exclusions go on to next year when this year's date has passed too.
                            int years = e.Start.AddYears(yearsSinceStart).Date < now.Date ? yearsSinceStart + 1 : yearsSinceStart;
                            // Example: start 2019-03-01 on 2024-06-10. This year's date,
                            // 2024-03-01, has passed, so years becomes 6 and the exclusion moves
                            // to 2025-03-01.
                            e.Update(e.Name, e.Description, e.Annual, e.Start.AddYears(years), e.End.AddYears(years));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks, if all days from <see cref="_days"/> are euqal to the given days
        /// </summary>
        /// <param name="days"></param>
        /// <returns></returns>
        private bool EqualDays(IReadOnlyList<IATScheduledDays> days)
        {
            // This side is merged first, as the other side is by its GetDays.
            GetDays();
            // Compares position by position, so equal schedules must come out of merging in the
            // same order.
            if (days.Count != _days.Count)
            {
                return false;
            }
            if (_days.Count > 0)
            {
                try
                {
                    // there are days to check
                    for (int i = 0; i < _days.Count; i++)
                    {
                        // Any exception from a per-entry comparison is logged and rethrown.
                        if (!(_days[i].IsEqual(days[i])))
                        {
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.ERROR(ex);
                    throw;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks, if all exclusions from <see cref="_exclusions"/> are euqal to the given exclusions
        /// </summary>
        /// <param name="exclusions"></param>
        /// <returns></returns>
        private bool EqualExclusions(IReadOnlyList<IATScheduledExclusion> exclusions)
        {
            // The cast holds because GetExclusions builds a List<ATScheduledExclusionImpl>; this
            // list holds current and past exclusions.
            List<ATScheduledExclusionImpl> own = (List<ATScheduledExclusionImpl>)GetExclusions();
            if (own.Count != exclusions.Count)
            {
                return false;
            }
            // return, when Count = 0
            if (exclusions.Count == 0)
            {
                return true;
            }

            try
            {
                // Pairs are compared by index, so the same exclusions added in a different order
                // count as unequal.
                for (int i = 0; i < own.Count; i++)
                {
                    if (own[i] == null || exclusions[i] == null)
                    {
                        return false;
                    }
                    if (!(own[i].IsEquals(exclusions[i])))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                _log.ERROR(ex);
                throw;
            }
        }

        #endregion
    }
}
