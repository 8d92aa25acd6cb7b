/*
 * Carries the outcome of a STUN query. The base message holds the public endpoint, error text and
 * response time, and this type adds the detected net type and reports itself as STUN.
 */
using System.Net;

namespace CALBEREL.Atlas.StunTurn
{
    public sealed class ATStunResult : ATStunTurnMessage
    {
        public ATStunResult(string a_errorMessage = null) : this(ATStunNetType.Unknown, null, a_errorMessage, null)
        {
        }

        public ATStunResult(ATStunNetType a_netType, IPEndPoint a_publicEP, string a_errorMessage, System.TimeSpan? a_responseTime) :
            base(a_publicEP, a_errorMessage, a_responseTime)
        {
            NetType = a_netType;
            // ErrorsReturned is set only for NATDetectionWithErrorsReturned; any other net type
            // leaves the inherited value untouched.
            if(ATStunNetType.NATDetectionWithErrorsReturned == a_netType)
            {
                ErrorsReturned = true;
            }
        }


        public override bool IsStun
        {
            get { return true; }
        }


        public ATStunNetType NetType { get; }

    }
}
