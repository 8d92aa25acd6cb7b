using System;
using System.Runtime.Serialization;

namespace CALBEREL.Atlas.User
{
    /// <summary>
    /// Id of a user, as it crosses the wire.
    /// </summary>
    [DataContract]
    public struct ATGuid
    {
        public ATGuid(Guid a_value)
        {
            Value = a_value;
        }

        [DataMember]
        public Guid Value { get; private set; }

        public static ATGuid EmptyGuid() => new ATGuid(Guid.Empty);

        public override string ToString() => Value.ToString();
    }
}
