/*
 * Serializable exception type with no message or data of its own. The SerializationInfo
 * constructor lets it be rebuilt after serialization, and GetObjectData only defers to
 * ATException.
 */
using System;
using System.Runtime.Serialization;

namespace CALBEREL.Atlas.Connection.UcSingleSignOn
{
    [Serializable]
    public class ATUcSingleSignOnNoConnection : ATException
    {
        public ATUcSingleSignOnNoConnection()
        {
        }

        public ATUcSingleSignOnNoConnection(SerializationInfo a_info, StreamingContext a_context)
            : base(a_info, a_context)
        {
        }

        public override void GetObjectData(SerializationInfo a_info, StreamingContext a_context)
        {
            base.GetObjectData(a_info, a_context);
        }
    }
}
