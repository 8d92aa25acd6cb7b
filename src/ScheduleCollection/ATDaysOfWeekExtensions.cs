/*
 * Helpers for the ATDaysOfWeek flag mask. They map a System.DayOfWeek to its single flag, test,
 * add and remove flags, and shift a whole mask one day back or forward with wrap between Sunday
 * and Monday. The shift helpers test each of the seven weekday bits separately, so a mask of
 * several days moves as a set, while Increment steps through single days one at a time.
 */
using System;
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.ScheduleCollection
{
    /// <summary>
    /// The class carries the Obsolete attribute, so every use of these helpers produces a compiler
    /// warning.
    /// </summary>
    [Obsolete]
    public static class ATDaysOfWeekExtensions
    {
        /// <summary>
        /// Maps each DayOfWeek value to the matching single flag. Any value outside
        /// Sunday..Saturday, such as an integer 7 cast to DayOfWeek, gives Unknown.
        /// </summary>
        internal static ATDaysOfWeek GetAtDayOfWeek(DayOfWeek day)
        {
            switch (day)
            {
                case DayOfWeek.Sunday:
                    return ATDaysOfWeek.Sunday;
                case DayOfWeek.Monday:
                    return ATDaysOfWeek.Monday;
                case DayOfWeek.Tuesday:
                    return ATDaysOfWeek.Tuesday;
                case DayOfWeek.Wednesday:
                    return ATDaysOfWeek.Wednesday;
                case DayOfWeek.Thursday:
                    return ATDaysOfWeek.Thursday;
                case DayOfWeek.Friday:
                    return ATDaysOfWeek.Friday;
                case DayOfWeek.Saturday:
                    return ATDaysOfWeek.Saturday;
                default:
                    return ATDaysOfWeek.Unknown;
            }
        }

        /// <summary>
        /// True only when every bit of a_flags is also set in a_days. For example, Monday|Tuesday
        /// tested for Monday gives true, while Monday tested for Monday|Tuesday gives false.
        /// </summary>
        public static bool IsSet(this ATDaysOfWeek a_days, ATDaysOfWeek a_flags)
        {
            return (a_days & a_flags) == a_flags;
        }

        /// <summary>
        /// Steps one flag forward in the order Monday..Sunday; Unknown starts the cycle at Monday
        /// and Sunday ends it with Unknown, so callers loop Unknown -&gt; Monday -&gt; ... -&gt;
        /// Sunday -&gt; Unknown.
        /// </summary>
        public static ATDaysOfWeek Increment(this ATDaysOfWeek a_days)
        {
            // Unknown and the two weekend days are handled first; only Monday through Friday reach
            // the shift below.
            if (a_days == ATDaysOfWeek.Unknown)
            {
                return ATDaysOfWeek.Monday;
            }
            if (a_days == ATDaysOfWeek.Sunday)
            {
                return ATDaysOfWeek.Unknown;
            }
            if (a_days == ATDaysOfWeek.Saturday)
            {
                return ATDaysOfWeek.Sunday;
            }

            // Relies on the weekday flags being consecutive single bits from Monday up to Saturday;
            // a combined mask here gives a shifted mask, not a next day.
            uint lo = (uint)a_days;
            lo <<= 1;
            return (ATDaysOfWeek)lo;
        }

        /// <summary>
        /// The mask to change is passed by ref because the receiver is an enum value, so changing
        /// the receiver would not reach the caller. The receiver holds the flags being added.
        /// </summary>
        public static void AddTo(this ATDaysOfWeek a_flags, ref ATDaysOfWeek a_days)
        {
            a_days |= a_flags;
        }

        /// <summary>
        /// Clears every bit of a_flags in a_days; bits that are not set in a_days stay as they
        /// were.
        /// </summary>
        public static void RemoveFrom(this ATDaysOfWeek a_flags, ref ATDaysOfWeek a_days)
        {
            a_days &= ~a_flags;
        }

        /// <summary>
        /// Despite its name, this tests membership: it is true when the mask contains the given
        /// day's flag, so Monday|Friday compared with Friday gives true. DayOfWeek values outside
        /// Sunday..Saturday fall through to false.
        /// </summary>
        public static bool IsEqual(this ATDaysOfWeek flags, DayOfWeek other)
        {
            switch (other)
            {
                case DayOfWeek.Sunday:
                    return (flags & ATDaysOfWeek.Sunday) != 0;
                case DayOfWeek.Monday:
                    return (flags & ATDaysOfWeek.Monday) != 0;
                case DayOfWeek.Tuesday:
                    return (flags & ATDaysOfWeek.Tuesday) != 0;
                case DayOfWeek.Wednesday:
                    return (flags & ATDaysOfWeek.Wednesday) != 0;
                case DayOfWeek.Thursday:
                    return (flags & ATDaysOfWeek.Thursday) != 0;
                case DayOfWeek.Friday:
                    return (flags & ATDaysOfWeek.Friday) != 0;
                case DayOfWeek.Saturday:
                    return (flags & ATDaysOfWeek.Saturday) != 0;
            }

            return false;
        }

        /// <summary>
        /// Moves every set day one day back, and Monday wraps to Sunday; for example,
        /// Monday|Wednesday gives Sunday|Tuesday. Only the seven weekday bits are examined, so any
        /// other bit in a_flags is not carried over.
        /// </summary>
        public static ATDaysOfWeek DayBevore(this ATDaysOfWeek a_flags)
        {
            ATDaysOfWeek newDays = ATDaysOfWeek.Unknown;
            if ((a_flags & ATDaysOfWeek.Monday) != 0)
            {
                newDays |= ATDaysOfWeek.Sunday;
            }
            if ((a_flags & ATDaysOfWeek.Tuesday) != 0)
            {
                newDays |= ATDaysOfWeek.Monday;
            }
            if ((a_flags & ATDaysOfWeek.Wednesday) != 0)
            {
                newDays |= ATDaysOfWeek.Tuesday;
            }
            if ((a_flags & ATDaysOfWeek.Thursday) != 0)
            {
                newDays |= ATDaysOfWeek.Wednesday;
            }
            if ((a_flags & ATDaysOfWeek.Friday) != 0)
            {
                newDays |= ATDaysOfWeek.Thursday;
            }
            if ((a_flags & ATDaysOfWeek.Saturday) != 0)
            {
                newDays |= ATDaysOfWeek.Friday;
            }
            if ((a_flags & ATDaysOfWeek.Sunday) != 0)
            {
                newDays |= ATDaysOfWeek.Saturday;
            }
            return newDays;
        }

        /// <summary>
        /// Mirror of DayBevore: every set day moves one day forward, and Saturday wraps to Sunday.
        /// For example, Friday|Sunday gives Saturday|Monday.
        /// </summary>
        public static ATDaysOfWeek DayAfter(this ATDaysOfWeek a_flags)
        {
            ATDaysOfWeek newDays = ATDaysOfWeek.Unknown;
            if ((a_flags & ATDaysOfWeek.Sunday) != 0)
            {
                newDays |= ATDaysOfWeek.Monday;
            }
            if ((a_flags & ATDaysOfWeek.Saturday) != 0)
            {
                newDays |= ATDaysOfWeek.Sunday;
            }
            if ((a_flags & ATDaysOfWeek.Friday) != 0)
            {
                newDays |= ATDaysOfWeek.Saturday;
            }
            if ((a_flags & ATDaysOfWeek.Thursday) != 0)
            {
                newDays |= ATDaysOfWeek.Friday;
            }
            if ((a_flags & ATDaysOfWeek.Wednesday) != 0)
            {
                newDays |= ATDaysOfWeek.Thursday;
            }
            if ((a_flags & ATDaysOfWeek.Tuesday) != 0)
            {
                newDays |= ATDaysOfWeek.Wednesday;
            }
            if ((a_flags & ATDaysOfWeek.Monday) != 0)
            {
                newDays |= ATDaysOfWeek.Tuesday;
            }
            return newDays;
        }
    }
}
