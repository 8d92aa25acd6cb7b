/*
 * Data-contract record for one exclusion with identity, display text, start and end times and an
 * annual flag. Through IExtensibleDataObject, unknown members read during deserialization survive
 * a round trip.
 */
using System;
using System.Runtime.Serialization;

namespace CALBEREL.Atlas.ScheduleCollection.Public.DTOs
{
    [DataContract]
    public class ATScheduledExclusionDto : IExtensibleDataObject
    {
        [DataMember]
        public Guid ID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public DateTime Start { get; set; }

        [DataMember]
        public DateTime End { get; set; }

        [DataMember]
        public bool Annual { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }
}
