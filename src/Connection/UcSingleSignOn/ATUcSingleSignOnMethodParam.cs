/*
 * Serializable request that names a method for the single sign-on service to run;
 * ATUcSingleSignOnService looks up its handler by MethodId, and
 * ATUcSingleSignOnMethodResult.Create builds a matching reply from it.
 */
using System.Runtime.Serialization;

namespace CALBEREL.Atlas.Connection.UcSingleSignOn
{
    [DataContract]
    public class ATUcSingleSignOnMethodParam
    {
        public static class MethodIds
        {
            /// <summary>
            /// nameof makes the value the same as the constant's own name, so renaming the constant
            /// also changes the id that is sent.
            /// </summary>
            public const string FlushLog = nameof(FlushLog);
        }

        [DataMember]
        public string MethodId { get; set; }

        #region Overrides

        public override string ToString()
        {
            // A null MethodId prints as "<null>", so ToString never throws.
            var methodIdString = MethodId ?? "<null>";
            return "MethodId:" + methodIdString;
        }

        #endregion

        public ATUcSingleSignOnMethodParam() { }

        public ATUcSingleSignOnMethodParam(string a_methodId)
        {
            MethodId = a_methodId;
        }

        public ATUcSingleSignOnMethodParam Clone()
        {
            // Copies MethodId, the only data member, into a new instance.
            return new ATUcSingleSignOnMethodParam { MethodId = MethodId };
        }
    }
}
