/*
 * Checks the scheduled-week configuration. It covers how days with equal spans merge, how
 * arguments and exclusions are validated and annual exclusions roll forward, and how a readonly
 * snapshot survives DataContract serialization. It also covers how a worker reports business hours
 * and changes, equality and cloning, and conversion to the older week model with its time-zone
 * shifts. Spans are built from the fixed Day plus hours, so expected times can be traced by hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using CALBEREL.Atlas.ScheduleCollection;
using CALBEREL.Atlas.ScheduleCollection.Public;
using CALBEREL.Atlas.ScheduleCollection.Public.DTOs;
using Xunit;

namespace CALBEREL.Atlas.Tests
{
    public class ScheduleTests
    {
        private static readonly DateTime Day = new DateTime(2001, 3, 5);

        /// <summary>
        /// Reads the hours in pairs as start and end on Day, so Times(8, 12, 13, 17) gives 8–12 and
        /// 13–17; an odd count would index past the end of the array.
        /// </summary>
        private static List<(DateTime startTime, DateTime endTime)> Times(params int[] a_hours)
        {
            var list = new List<(DateTime, DateTime)>();
            for (int i = 0; i < a_hours.Length; i += 2)
            {
                list.Add((Day.AddHours(a_hours[i]), Day.AddHours(a_hours[i + 1])));
            }
            return list;
        }

        /// <summary>
        /// Monday to Wednesday get the same two spans, with Wednesday's added in reverse order;
        /// Thursday has one span, the weekend two, Friday none. The exclusion has a fixed ID, so
        /// two calls build equal configs.
        /// </summary>
        private static IATScheduledWeekConfig OfficeWeek()
        {
            var config = ATScheduledWeekConfigFactory.GetAnInstance();
            config.AddDays(ATScheduledDaysOfWeek.Monday | ATScheduledDaysOfWeek.Tuesday, Times(8, 12, 13, 17));
            config.AddDays(ATScheduledDaysOfWeek.Wednesday, Times(13, 17, 8, 12));
            config.AddDays(ATScheduledDaysOfWeek.Thursday, Times(8, 12));
            config.AddDays(ATScheduledDaysOfWeek.Saturday | ATScheduledDaysOfWeek.Sunday, Times(8, 12, 13, 17));
            config.AddExclusion(new Guid("11111111-1111-1111-1111-111111111111"), "Holiday", "closed", false, new DateTime(2999, 5, 1), DateTime.MinValue);
            return config;
        }

        [Fact]
        public void Config_MergesEqualDays_AndChecksArguments()
        {
            var config = ATScheduledWeekConfigFactory.GetAnInstance();
            Assert.True(config.IsEmpty);
            // A new config uses UTC until SetTimeZone is called.
            Assert.Same(TimeZoneInfo.Utc, config.GetTimeZoneInfo());

            // An Unknown day, an empty span list (ArgumentNullException) and a zero-length span
            // are each rejected, and the config is still empty after these failed calls.
            Assert.Throws<ArgumentException>(() => config.AddDays(ATScheduledDaysOfWeek.Unknown, Times(8, 12)));
            Assert.Throws<ArgumentNullException>(() => config.AddDays(ATScheduledDaysOfWeek.Monday, new List<(DateTime, DateTime)>()));
            Assert.Throws<ArgumentException>(() => config.AddDays(ATScheduledDaysOfWeek.Monday, Times(12, 12)));
            Assert.Throws<ArgumentNullException>(() => config.SetTimeZone(null));
            Assert.True(config.IsEmpty);

            config = OfficeWeek();
            var days = config.GetDays();

            // Wednesday merges with Monday and Tuesday although its spans were added in reverse
            // order; the merged group's spans come out sorted by start, 8 then 13.
            Assert.Equal(new[]
            {
                ATScheduledDaysOfWeek.Monday | ATScheduledDaysOfWeek.Tuesday | ATScheduledDaysOfWeek.Wednesday,
                ATScheduledDaysOfWeek.Thursday,
                ATScheduledDaysOfWeek.Saturday | ATScheduledDaysOfWeek.Sunday
            }, days.Select(d => d.Days).ToArray());
            Assert.Equal(new[] { 8, 13 }, days[0].Times.Select(t => t.Start.Hour));
            Assert.False(config.IsEmpty);
            Assert.Contains("Holiday", config.ToString());

            // Every group here has different spans (8–12 plus 13–15, 8–17, 9–12 plus 13–16), so
            // nothing merges; the new and the old model both hold three groups.
            config = ATScheduledWeekConfigFactory.GetAnInstance();
            config.AddDays(ATScheduledDaysOfWeek.Monday, Times(8, 12, 13, 15));
            config.AddDays(ATScheduledDaysOfWeek.Tuesday | ATScheduledDaysOfWeek.Wednesday | ATScheduledDaysOfWeek.Thursday | ATScheduledDaysOfWeek.Friday, Times(8, 17));
            config.AddDays(ATScheduledDaysOfWeek.Saturday | ATScheduledDaysOfWeek.Sunday, Times(9, 12, 13, 16));
            Assert.Equal(3, config.GetDays().Count);
            Assert.Equal(3, config.GetOldObjForClientCompability().Days.Count);
        }

        [Fact]
        public void Exclusions_AreChecked_RolledForward_AndPastOnesListedLast()
        {
            var config = ATScheduledWeekConfigFactory.GetAnInstance();
            var id = Guid.NewGuid();
            // An empty ID, an empty name, a MinValue start and an end before the start are each
            // rejected; MinValue as the end alone is accepted, as the later calls show.
            Assert.Throws<ArgumentException>(() => config.AddExclusion(Guid.Empty, "x", null, false, Day, DateTime.MinValue));
            Assert.Throws<ArgumentNullException>(() => config.AddExclusion(id, "", null, false, Day, DateTime.MinValue));
            Assert.Throws<ArgumentException>(() => config.AddExclusion(id, "x", null, false, DateTime.MinValue, Day));
            Assert.Throws<ArgumentException>(() => config.AddExclusion(id, "x", null, false, Day, Day.AddHours(-1)));

            var past = Guid.NewGuid();
            config.AddExclusion(past, "Fair", null, false, new DateTime(2001, 1, 1, 10, 0, 0), new DateTime(2001, 1, 2, 10, 0, 0));
            config.AddExclusion(id, "Christmas", null, true, new DateTime(2001, 12, 24), new DateTime(2002, 1, 2));
            // Reusing an ID that is already present is refused with ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => config.AddExclusion(id, "again", null, false, Day, DateTime.MinValue));
            var today = Guid.NewGuid();
            // An annual exclusion set years back on today's month and day rolls forward so that it
            // starts today.
            config.AddExclusion(today, "Anniversary", null, true, new DateTime(2012, DateTime.Today.Month, DateTime.Today.Day), DateTime.MinValue);

            var exclusions = config.GetExclusions();

            // The two annual exclusions come before the non-annual one that has already ended,
            // which is listed last.
            Assert.Equal(new[] { id, today, past }, exclusions.Select(e => e.ID));
            Assert.Equal(DateTime.Today, exclusions[1].Start);
            var christmas = exclusions[0];
            // The annual span is moved by whole years until its end lies ahead, keeping its month
            // and day bounds and its step into the next year.
            Assert.True(christmas.End > DateTime.Now);
            Assert.True(christmas.Start.Year >= DateTime.Now.Year - 1);
            Assert.Equal(new DateTime(christmas.Start.Year, 12, 24), christmas.Start);
            Assert.Equal(new DateTime(christmas.Start.Year + 1, 1, 2), christmas.End);
        }

        [Fact]
        public void Snapshot_SurvivesSerialization_AndBuildsTheSameReadonlyWeek()
        {
            var config = OfficeWeek();
            var zone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
            config.SetTimeZone(zone);

            var serializer = new DataContractSerializer(typeof(ATScheduledWeekReadonlyDto));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, config.CreateReadonly());
            stream.Position = 0;
            var dto = (ATScheduledWeekReadonlyDto)serializer.ReadObject(stream);

            var week = ATScheduledWeekReadonlyFactory.CreateReadonly(dto);

            // Time zone, day groups (compared by their text) and the single exclusion with its
            // start and description all survive the round trip.
            Assert.Equal(zone.Id, week.TimeZoneInfo.Id);
            Assert.Equal(config.GetDays().Select(d => d.ToString()), week.Days.Select(d => d.ToString()));
            var exclusion = Assert.Single(week.Exclusions);
            Assert.Equal(new DateTime(2999, 5, 1), exclusion.Start);
            Assert.Equal("closed", exclusion.Description);
            Assert.Throws<ArgumentNullException>(() => ATScheduledWeekReadonlyFactory.CreateReadonly(null));
        }

        [Fact]
        public async Task Worker_ReportsTheExclusionOfToday_AndLeavesTheConfigIntact()
        {
            var config = ATScheduledWeekConfigFactory.GetAnInstance();
            // ORs the flags 1<<0 to 1<<6, which covers all seven days only while each weekday is
            // one of the lowest seven bits.
            var allDays = Enumerable.Range(0, 7).Aggregate(ATScheduledDaysOfWeek.None, (d, i) => d | (ATScheduledDaysOfWeek)(1u << i));
            // One span from Day's midnight to one tick before the next midnight covers the whole
            // day, so any moment on any weekday is within business hours.
            config.AddDays(allDays, new List<(DateTime, DateTime)> { (Day, Day.AddDays(1).AddTicks(-1)) });

            var worker = config.CreateWorker();
            Assert.True(worker.GetIsItNowWithinBusinessHours().Item1);
            // Asked at 23:59:24 (23.99 hours), the next change is reported at 23:59:59, the span's
            // end cut to whole seconds.
            Assert.Equal(Day.AddDays(1).AddSeconds(-1), ((ATScheduledWeekWorkerImpl)worker).GetNextChangeTime(Day.AddHours(23.99)));
            // Disposing the worker leaves the config's days in place.
            worker.Dispose();
            Assert.Single(config.GetDays());

            var closed = Guid.NewGuid();
            // Today's exclusion makes the worker report out of schedule at once, with this
            // exclusion as the reason, even though every day is fully scheduled.
            config.AddExclusion(closed, "Closed today", null, false, DateTime.Today, DateTime.MinValue);
            // A morning and an afternoon closure on the same day.
            config.AddExclusion(Guid.NewGuid(), "Morning", null, false, new DateTime(2999, 5, 1, 8, 0, 0), new DateTime(2999, 5, 1, 10, 0, 0));
            config.AddExclusion(Guid.NewGuid(), "Afternoon", null, false, new DateTime(2999, 5, 1, 14, 0, 0), new DateTime(2999, 5, 1, 16, 0, 0));
            var sender = new object();
            worker = config.CreateWorker(sender, "test");
            var changed = new TaskCompletionSource<ATScheduledTimeChangedEventArgs>();
            // TrySetResult keeps only the first event; later ones are ignored.
            worker.OnScheduleTimeChanged += (s, e) => changed.TrySetResult(e);

            worker.Start();
            Assert.True(worker.IsRunning);
            var state = worker.GetIsItNowWithinBusinessHours();
            Assert.False(state.Item1);
            Assert.Equal(closed, state.Item2.ID);

            // The switch to out of schedule must arrive within five seconds and carry the
            // exclusion ID and the sender given to CreateWorker.
            Assert.Same(changed.Task, await Task.WhenAny(changed.Task, Task.Delay(5000)));
            var args = Assert.IsType<ATScheduledTimeChangedToOutOfScheduleEventArgs>(changed.Task.Result);
            Assert.Equal(closed, args.ExclusionId);
            Assert.Same(sender, args.Sender);

            worker.Stop();
            Assert.False(worker.IsRunning);
            worker.Dispose();
            // After Dispose, even reading IsRunning throws.
            Assert.Throws<ObjectDisposedException>(() => worker.IsRunning);
        }

        [Fact]
        public void CompareAndClone()
        {
            var a = OfficeWeek();
            var b = OfficeWeek();

            // Two configs built the same way are equal because OfficeWeek uses a fixed exclusion
            // ID.
            Assert.True(a.IsEqual(b));
            Assert.True(a.DaysAreEqual(b));

            var copy = (IATScheduledWeekConfig)a.Clone();
            Assert.True(copy.IsEqual(a));

            b.AddDays(ATScheduledDaysOfWeek.Friday, Times(9, 10));
            Assert.False(a.DaysAreEqual(b));
            Assert.False(a.IsEqual(b));
            // IsEqual also compares exclusions, while DaysAreEqual looks at days only.
            copy.AddExclusion(Guid.NewGuid(), "Extra", null, false, new DateTime(2999, 6, 1), DateTime.MinValue);
            Assert.True(copy.DaysAreEqual(a));
            Assert.False(copy.IsEqual(a));
            Assert.Throws<ArgumentNullException>(() => a.IsEqual(null));

            b = OfficeWeek();
            foreach (var week in new[] { a, b })
            {
                week.SetTimeZone(TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin"));
                // Both weeks get the same zone and the same exclusion, fixed ID included, so
                // equality holds in both directions.
                week.AddExclusion(new Guid("22222222-2222-2222-2222-222222222222"), "Fair", null, false, Day, DateTime.MinValue);
            }
            Assert.True(a.IsEqual(b));
            Assert.True(b.IsEqual(a));
        }

        [Fact]
        public void OldModel_KeepsDaysAndExclusions()
        {
            var config = ATScheduledWeekConfigFactory.GetAnInstance();
            config.AddDays(ATScheduledDaysOfWeek.Monday | ATScheduledDaysOfWeek.Tuesday, Times(11, 13));
            var id = Guid.NewGuid();
            config.AddExclusion(id, "Holiday", null, false, new DateTime(2999, 5, 1, 12, 0, 0), DateTime.MinValue);
            // The times are the config's, in its time zone.
            config.SetTimeZone(TimeZoneInfo.CreateCustomTimeZone("plus2", TimeSpan.FromHours(2), "plus2", "plus2"));

            var week = config.GetOldObjForClientCompability();

            var days = Assert.Single(week.Days);
            Assert.Equal(ATDaysOfWeek.Monday | ATDaysOfWeek.Tuesday, days.Days);
            // The old model gets the spans in UTC: 11:00 in the plus-two zone becomes 9:00.
            Assert.Equal(Day.AddHours(9), days.Times[0].Start);
            Assert.Equal(id, Assert.Single(week.Exclusions).ID);
            // With no days, the old model's Days is null rather than an empty list.
            Assert.Null(ATScheduledWeekConfigFactory.GetAnInstance().GetOldObjForClientCompability().Days);

            // The factory keeps all six values as given.
            var standalone = ATScheduledExclusionFactory.GetAnInstance(id, "n", "d", true, Day, Day.AddHours(1));
            Assert.Equal(new object[] { id, "n", "d", true, Day, Day.AddHours(1) },
                new object[] { standalone.ID, standalone.Name, standalone.Description, standalone.Annual, standalone.Start, standalone.End });
        }

        [Fact]
        public void OldModel_TimesCrossingMidnightMoveTheirDays()
        {
            var plusTwo = TimeZoneInfo.CreateCustomTimeZone("plus2", TimeSpan.FromHours(2), "plus2", "plus2");
            // Monday and Sunday have 1–3 and 10–12 in a plus-two zone.
            var week = new ATScheduledWeek(new List<ATScheduledDays>
            {
                new ATScheduledDays(ATDaysOfWeek.Monday | ATDaysOfWeek.Sunday, new List<ATScheduledTime>
                {
                    new ATScheduledTime(Day.AddHours(1), Day.AddHours(3)),
                    new ATScheduledTime(Day.AddHours(10), Day.AddHours(12))
                })
            }, new List<ATScheduledExclusion>(), false, plusTwo);

            // In UTC, 1–3 becomes 23:00 on the day before until 1:00, so that span moves to the
            // previous days (Sunday and Saturday); 10–12 becomes 8–10 and stays on Monday and
            // Sunday, which splits the group in two.
            var utc = week.ConvertToTimeZoneInfo(TimeZoneInfo.Utc);

            Assert.True(utc.TimesInUtc);
            Assert.Equal(2, utc.Days.Count);
            Assert.Equal(ATDaysOfWeek.Sunday | ATDaysOfWeek.Saturday, utc.Days[0].Days);
            Assert.Equal(Day.AddHours(-1), utc.Days[0].Times[0].Start);
            Assert.Equal(ATDaysOfWeek.Monday | ATDaysOfWeek.Sunday, utc.Days[1].Days);
            Assert.Equal(Day.AddHours(8), utc.Days[1].Times[0].Start);
        }

        [Fact]
        public void LegacyDayHelpers()
        {
            var days = ATDaysOfWeek.Monday;
            // The set is now Monday and Friday; DayBevore shifts each day back (Sunday, Thursday),
            // DayAfter forward (Tuesday, Saturday).
            ATDaysOfWeek.Friday.AddTo(ref days);
            Assert.True(days.IsSet(ATDaysOfWeek.Friday));
            // IsEqual is true here although Friday is also set.
            Assert.True(days.IsEqual(DayOfWeek.Monday));
            Assert.Equal(ATDaysOfWeek.Sunday | ATDaysOfWeek.Thursday, days.DayBevore());
            Assert.Equal(ATDaysOfWeek.Tuesday | ATDaysOfWeek.Saturday, days.DayAfter());
            // Increment wraps from Saturday to Sunday.
            Assert.Equal(ATDaysOfWeek.Sunday, ATDaysOfWeek.Saturday.Increment());
            ATDaysOfWeek.Monday.RemoveFrom(ref days);
            Assert.Equal(ATDaysOfWeek.Friday, days);
        }
    }
}
