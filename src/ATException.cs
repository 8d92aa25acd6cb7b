using System;
using System.Runtime.Serialization;
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas
{
    /// <summary>
    /// Base of the library's exceptions. A message given as resource string keeps its parameters
    /// in m_rs, so derived exceptions can read them back, also after serialization.
    /// </summary>
    [Serializable]
    public class ATException : Exception
    {
        protected ATResourceString m_rs;

        public ATException()
        {
        }

        public ATException(string a_message)
            : base(a_message)
        {
        }

        public ATException(string a_message, Exception a_innerException)
            : base(a_message, a_innerException)
        {
        }

        public ATException(Exception a_innerException)
            : base(a_innerException?.Message, a_innerException)
        {
        }

        public ATException(ATResourceString a_message)
            : this(a_message, null)
        {
        }

        public ATException(ATResourceString a_message, Exception a_innerException)
            : base(a_message?.Value, a_innerException)
        {
            m_rs = a_message;
        }

        /// <summary>
        /// The error code; settable, so a code can be handed on to another exception.
        /// </summary>
        public new int HResult
        {
            get => base.HResult;
            set => base.HResult = value;
        }

        protected ATException(SerializationInfo a_info, StreamingContext a_context)
            : base(a_info, a_context)
        {
            m_rs = (ATResourceString)a_info.GetValue(nameof(m_rs), typeof(ATResourceString));
        }

        public override void GetObjectData(SerializationInfo a_info, StreamingContext a_context)
        {
            base.GetObjectData(a_info, a_context);
            a_info.AddValue(nameof(m_rs), m_rs, typeof(ATResourceString));
        }
    }
}
