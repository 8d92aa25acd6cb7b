using System;
using System.Net;

namespace CALBEREL.Atlas.StunTurn
{
    /// <summary>
    /// NAT types that a STUN query can report.
    /// </summary>
    public enum ATStunNetType
    {
        Unknown,
        OpenInternet,
        FullCone,
        RestrictedCone,
        PortRestrictedCone,
        Symmetric,
        SymmetricUdpFirewall,
        UdpBlocked,
        NATDetectionWithErrorsReturned
    }

    /// <summary>
    /// Result of a STUN or TURN request: the public endpoint, or the error that stopped it.
    /// </summary>
    public class ATStunTurnMessage
    {
        internal ATStunTurnMessage(string a_errorMessage)
            : this(null, a_errorMessage, null)
        {
        }

        protected ATStunTurnMessage(IPEndPoint a_publicEP, string a_errorMessage, TimeSpan? a_responseTime)
        {
            PublicEndPoint = a_publicEP;
            ErrorMessage = a_errorMessage;
            ResponseTime = a_responseTime;
        }

        public virtual bool IsStun => false;

        public IPEndPoint PublicEndPoint { get; }

        /// <summary>
        /// Null when the request succeeded.
        /// </summary>
        public string ErrorMessage { get; }

        public TimeSpan? ResponseTime { get; }

        public bool ErrorsReturned { get; protected set; }
    }
}
