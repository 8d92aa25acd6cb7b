/*
 * Data-contract for a read-only week holding day entries, exclusions and a time zone. The zone is
 * serialized only as its ID string, through the private data member, never as a TimeZoneInfo
 * object.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CALBEREL.Atlas.ScheduleCollection.Public.DTOs
{
    [DataContract]
    public class ATScheduledWeekReadonlyDto : IExtensibleDataObject
    {
        [DataMember]
        public List<ATScheduledDaysDto> Days { get; set; }
        [DataMember]
        public List<ATScheduledExclusionDto> Exclusions { get; set; }

        public TimeZoneInfo TimeZoneInfo
        {
            get
            {
                // Falls back to UTC when no ID is stored or when the lookup throws, for example
                // for an ID this machine does not know.
                var returnValue = TimeZoneInfo.Utc;
                try
                {
                    if (!string.IsNullOrWhiteSpace(this._timeZoneInfoID))
                    {
                        returnValue = TimeZoneInfo.FindSystemTimeZoneById(this._timeZoneInfoID);
                    }
                }
                catch
                {
                }
                return returnValue;
            }
            set
            {
                // A null value stores an empty ID, which the getter reads back as UTC.
                if (value == null)
                {
                    this._timeZoneInfoID = string.Empty;
                    return;
                }
                this._timeZoneInfoID = value.Id;
            }
        }

        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        private string _timeZoneInfoID = string.Empty;
    }
}
