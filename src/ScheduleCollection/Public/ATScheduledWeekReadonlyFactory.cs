/*
 * Wraps a serialized week description in a read-only schedule object and rejects a null DTO with
 * ArgumentNullException before any construction.
 */
using System;
using CALBEREL.Atlas.ScheduleCollection;
using CALBEREL.Atlas.ScheduleCollection.Public;
using CALBEREL.Atlas.ScheduleCollection.Public.DTOs;

namespace CALBEREL.Atlas.ScheduleCollection.Public
{
    public static class ATScheduledWeekReadonlyFactory
    {
        public static IATScheduledWeekReadonly CreateReadonly(ATScheduledWeekReadonlyDto dto)
        {
            if (dto == null)
            {
                throw new ArgumentNullException(nameof(dto));
            }
            return new ATScheduledWeekReadonlyImpl(dto);
        }
    }
}
