using System;
using System.Runtime.Serialization;

namespace CALBEREL.Atlas.Connection.UcSingleSignOn
{
#if !server
	[Serializable]
#endif
	public class ATUcSingleSignOnWrongIdException : ATException
	{
		public ATUcSingleSignOnWrongIdException()
		{ }

#if !server
		public ATUcSingleSignOnWrongIdException(SerializationInfo a_info, StreamingContext a_context)
		  : base(a_info, a_context)
		{ }

		public override void GetObjectData(SerializationInfo a_info, StreamingContext a_context)
		{
			base.GetObjectData(a_info, a_context);
		}
#endif
	}
}
