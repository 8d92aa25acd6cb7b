/*
 * Exception type that passes an ATResourceString message, optionally with an inner exception, on
 * to ATException; the protected constructor lets serialized instances be rebuilt.
 */
using System;
using System.Runtime.Serialization;
using CALBEREL.Atlas.Exceptions;
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas.Remoting
{
	[Serializable]
	public class ATRemotingException : ATException
	{
		public ATRemotingException() : base()
		{
		}

		public ATRemotingException(ATResourceString a_res) : base(a_res)
		{
		}

		public ATRemotingException(ATResourceString a_message, Exception a_innerException) : 
			base(a_message, a_innerException)
		{
		}

		protected ATRemotingException(SerializationInfo a_info, StreamingContext a_context) : 
			base(a_info, a_context)
		{
		}
	}
}
