/*
 * Builds an ATScheduledExclusionImpl from the given fields and hands it back typed as the
 * IATScheduledExclusion interface.
 */
using System;

namespace CALBEREL.Atlas.ScheduleCollection.Public
{
    public static class ATScheduledExclusionFactory
    {
        public static IATScheduledExclusion GetAnInstance(Guid id, string name, string description, bool annual, DateTime start, DateTime end)
        {
            return new ATScheduledExclusionImpl(id, name, description, annual, start, end);
        }
    }
}
