/*
 * Converts between System.DayOfWeek and the ATScheduledDaysOfWeek flag set and steps from one day
 * to another. GetAtDayOfWeek and IsEqual map each DayOfWeek to its own flag. Increment shifts
 * bits, while GetDayBevore and GetDayAfter test the flags in fixed orders and return a single day.
 */
using System;

namespace CALBEREL.Atlas.ScheduleCollection.Public
{
    public static class ATScheduledDaysOfWeekExtensions
    {
        /// <summary>
        /// Any DayOfWeek outside Sunday to Saturday, such as a cast integer, maps to Unknown.
        /// </summary>
        internal static ATScheduledDaysOfWeek GetAtDayOfWeek(DayOfWeek day)
        {
            switch (day)
            {
                case DayOfWeek.Sunday:
                    {
                        return ATScheduledDaysOfWeek.Sunday;
                    }
                case DayOfWeek.Monday:
                    {
                        return ATScheduledDaysOfWeek.Monday;
                    }
                case DayOfWeek.Tuesday:
                    {
                        return ATScheduledDaysOfWeek.Tuesday;
                    }
                case DayOfWeek.Wednesday:
                    {
                        return ATScheduledDaysOfWeek.Wednesday;
                    }
                case DayOfWeek.Thursday:
                    {
                        return ATScheduledDaysOfWeek.Thursday;
                    }
                case DayOfWeek.Friday:
                    {
                        return ATScheduledDaysOfWeek.Friday;
                    }
                case DayOfWeek.Saturday:
                    {
                        return ATScheduledDaysOfWeek.Saturday;
                    }
                default:
                    {
                        return ATScheduledDaysOfWeek.Unknown;
                    }
            }
        }

        /// <summary>
        /// A membership test rather than equality: with flags Monday|Friday, both Monday and Friday
        /// give true. An out-of-range DayOfWeek gives false.
        /// </summary>
        public static bool IsEqual(this ATScheduledDaysOfWeek flags, DayOfWeek other)
        {
            switch (other)
            {
                case DayOfWeek.Sunday:
                    {
                        return (flags & ATScheduledDaysOfWeek.Sunday) != 0;
                    }
                case DayOfWeek.Monday:
                    {
                        return (flags & ATScheduledDaysOfWeek.Monday) != 0;
                    }
                case DayOfWeek.Tuesday:
                    {
                        return (flags & ATScheduledDaysOfWeek.Tuesday) != 0;
                    }
                case DayOfWeek.Wednesday:
                    {
                        return (flags & ATScheduledDaysOfWeek.Wednesday) != 0;
                    }
                case DayOfWeek.Thursday:
                    {
                        return (flags & ATScheduledDaysOfWeek.Thursday) != 0;
                    }
                case DayOfWeek.Friday:
                    {
                        return (flags & ATScheduledDaysOfWeek.Friday) != 0;
                    }
                case DayOfWeek.Saturday:
                    {
                        return (flags & ATScheduledDaysOfWeek.Saturday) != 0;
                    }
                default:
                    {
                        return false;
                    }
            }
        }

        /// <summary>
        /// None becomes Sunday and Saturday becomes Unknown. Every other value, combinations
        /// included, has all its bits shifted one place left, so a value of 2 becomes 4.
        /// </summary>
        public static ATScheduledDaysOfWeek Increment(this ATScheduledDaysOfWeek days)
        {
            if (days == ATScheduledDaysOfWeek.None)
            {
                return ATScheduledDaysOfWeek.Sunday;
            }
            if (days == ATScheduledDaysOfWeek.Saturday)
            {
                return ATScheduledDaysOfWeek.Unknown;
            }
            var day = (uint)days;
            day <<= 1;
            return (ATScheduledDaysOfWeek)day;
        }

        /// <summary>
        /// Tests Monday first and Sunday last, so for a combination the first match in that order
        /// decides: Monday|Friday gives Sunday. A value with no day flag gives Unknown.
        /// </summary>
        public static ATScheduledDaysOfWeek GetDayBevore(this ATScheduledDaysOfWeek day)
        {
            if ((day & ATScheduledDaysOfWeek.Monday) != 0)
            {
                return ATScheduledDaysOfWeek.Sunday;
            }
            if ((day & ATScheduledDaysOfWeek.Tuesday) != 0)
            {
                return ATScheduledDaysOfWeek.Monday;
            }
            if ((day & ATScheduledDaysOfWeek.Wednesday) != 0)
            {
                return ATScheduledDaysOfWeek.Tuesday;
            }
            if ((day & ATScheduledDaysOfWeek.Thursday) != 0)
            {
                return ATScheduledDaysOfWeek.Wednesday;
            }
            if ((day & ATScheduledDaysOfWeek.Friday) != 0)
            {
                return ATScheduledDaysOfWeek.Thursday;
            }
            if ((day & ATScheduledDaysOfWeek.Saturday) != 0)
            {
                return ATScheduledDaysOfWeek.Friday;
            }
            if ((day & ATScheduledDaysOfWeek.Sunday) != 0)
            {
                return ATScheduledDaysOfWeek.Saturday;
            }
            return ATScheduledDaysOfWeek.Unknown;
        }

        /// <summary>
        /// Tests Sunday, then Saturday down to Monday, so Monday|Friday gives Saturday because
        /// Friday is tested before Monday. A value with no day flag gives Unknown.
        /// </summary>
        public static ATScheduledDaysOfWeek GetDayAfter(this ATScheduledDaysOfWeek day)
        {
            if ((day & ATScheduledDaysOfWeek.Sunday) != 0)
            {
                return ATScheduledDaysOfWeek.Monday;
            }
            if ((day & ATScheduledDaysOfWeek.Saturday) != 0)
            {
                return ATScheduledDaysOfWeek.Sunday;
            }
            if ((day & ATScheduledDaysOfWeek.Friday) != 0)
            {
                return ATScheduledDaysOfWeek.Saturday;
            }
            if ((day & ATScheduledDaysOfWeek.Thursday) != 0)
            {
                return ATScheduledDaysOfWeek.Friday;
            }
            if ((day & ATScheduledDaysOfWeek.Wednesday) != 0)
            {
                return ATScheduledDaysOfWeek.Thursday;
            }
            if ((day & ATScheduledDaysOfWeek.Tuesday) != 0)
            {
                return ATScheduledDaysOfWeek.Wednesday;
            }
            if ((day & ATScheduledDaysOfWeek.Monday) != 0)
            {
                return ATScheduledDaysOfWeek.Tuesday;
            }
            return ATScheduledDaysOfWeek.Unknown;
        }

        /// <summary>
        /// The receiver is a value copy, so the OR reaches the caller only through the ref
        /// parameter. With a_days Monday and a_flags Friday, a_days becomes Monday|Friday.
        /// </summary>
        public static void AddTo(this ATScheduledDaysOfWeek a_flags, ref ATScheduledDaysOfWeek a_days)
        {
            a_days |= a_flags;
        }
    }
}
