/*
 * Creates a week configuration implementation and passes the optional logger, which may be null,
 * to it unchanged.
 */
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.ScheduleCollection;
using CALBEREL.Atlas.ScheduleCollection.Public;

namespace CALBEREL.Atlas.ScheduleCollection.Public
{
    public class ATScheduledWeekConfigFactory
    {
        public static IATScheduledWeekConfig GetAnInstance(IATLog log = null)
        {
            return new ATScheduledWeekConfigImpl(log);
        }
    }
}
