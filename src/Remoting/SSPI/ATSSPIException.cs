using System;
using System.Runtime.Serialization;
using CALBEREL.Atlas.Exceptions;
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas.Remoting.SSPI
{
	[Serializable]
	public class ATSSPIException : ATRemotingException
	{
		/// <summary>
		/// Initializes a new ATSSPIException with a given error-code
		/// </summary>
		public ATSSPIException(uint a_errorCode)
			: base(GetMessage(a_errorCode))
		{
		}

		/// <summary>
		/// Initializes a new ATSSPIException with a given error-code and inner exception object.
		/// </summary>
		public ATSSPIException(uint a_errorCode, Exception a_innerException) 
			: base(GetMessage(a_errorCode), a_innerException)
		{
		}

		public uint ErrorCode
		{
			get
			{
				// The code is not stored separately. It is read back from the first parameter of
				// the message that GetMessage built from it.
				return System.Convert.ToUInt32(m_rs.Params[0].ToString());
			}
		}

		protected ATSSPIException( SerializationInfo a_info, StreamingContext a_context ) : 
			base( a_info, a_context ) 
		{
		}

		private static ATResourceString GetMessage(uint a_errorCode)
		{
			return ResX.Ids_Ex_SSPIErrorExceptionObj(a_errorCode);
		}
	}
}
