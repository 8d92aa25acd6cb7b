/*
 * Data-contract shape of one weekly entry: a flag set of days and the start/end pairs that apply
 * to each of those days.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CALBEREL.Atlas.ScheduleCollection.Public
{
    [DataContract]
    public class ATScheduledDaysDto : IExtensibleDataObject
    {
        [DataMember]
        public ATScheduledDaysOfWeek Days { get; set; }
        [DataMember]
        public List<(DateTime Start, DateTime End)> Times { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }
}
