/*
 * Public entry points for STUN queries; each one checks the server address or port, then hands off
 * to ATStunClient.
 */
using CALBEREL.Atlas.Log;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.StunTurn
{
    public static class ATStunServices
    {
        public static Task<ATStunTurnMessage> QueryAsync(ATUri a_stunServer, IATLog a_logger = null)
        {
            // Secure STUN is checked first and refused with an error result, so such a URI never
            // reaches the plain-STUN branch. Anything that is neither secure nor plain STUN is
            // reported as invalid or missing.
            if (ATUri.IsUriValidAndNotEmpty(a_stunServer, ATUri.UriKind.Stun_Secure, true))
            {
                return Task.FromResult<ATStunTurnMessage>(new ATStunResult("Secure StunServer not supported"));
            }

            if (ATUri.IsUriValidAndNotEmpty(a_stunServer, ATUri.UriKind.Stun, true))
            {
                return QueryAsync(a_stunServer.Host, a_stunServer.Port, a_logger);
            }

            return Task.FromResult<ATStunTurnMessage>(new ATStunResult("Invalid/Missing StunServer"));
        }

        public static Task<ATStunTurnMessage> QueryAsync(string a_stunServerHost, int a_stunServerPort = 3478, IATLog a_logger = null)
        {
            // Port 0 is treated as unset and replaced by 3478, the standard STUN port, matching
            // the parameter default.
            if(0 == a_stunServerPort)
                a_stunServerPort = 3478;

            return ATStunClient.QueryAsync(a_stunServerHost, a_stunServerPort, a_logger);
        }

        public static Task<ATStunTurnMessage> QueryAsync(string a_stunServerHost, int a_stunServerPort, Socket a_socket, IATLog a_logger = null)
        {
            // The caller's socket passes straight through, and ATStunClient does not close it, so
            // closing it is left to the caller.
            return ATStunClient.QueryAsync(a_stunServerHost, a_stunServerPort, a_socket, a_logger);
        }
    }
}
