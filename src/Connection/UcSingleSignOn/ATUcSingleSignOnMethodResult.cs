/*
 * Serializable reply to one ATUcSingleSignOnMethodParam: the method id echoed back, a success flag
 * and, when a handler threw, the exception message.
 */
using System.Runtime.Serialization;

namespace CALBEREL.Atlas.Connection.UcSingleSignOn
{
    [DataContract]
    public class ATUcSingleSignOnMethodResult
    {
        [DataMember]
        public string MethodId { get; set; }

        [DataMember]
        public bool Result { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        #region Overrides

        public override string ToString()
        {
            var methodIdString = MethodId ?? "<null>";
            // ErrorMessage is left out of the text, so a failed call and an unhandled one look the
            // same here.
            return "MethodId: " + methodIdString + "  Result: " + Result.ToString();
        }

        #endregion

        /// <summary>
        /// Returns a success reply for a_param: MethodId copied, Result true, ErrorMessage left
        /// null.
        /// </summary>
        public static ATUcSingleSignOnMethodResult Create(ATUcSingleSignOnMethodParam a_param)
        {
            var result = new ATUcSingleSignOnMethodResult
            {
                MethodId = a_param.MethodId,
                Result = true
            };

            return result;
        }
    }
}
