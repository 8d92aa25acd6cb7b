/*
 * Runs a STUN query against a host and port on a thread-pool task and turns the library's outcome
 * into an ATStunTurnMessage. The three QueryAsync overloads differ in where the UDP endpoint comes
 * from: a socket the method creates and closes itself, a socket supplied by the caller, or a local
 * endpoint handed to the library. In each overload, a callback captures the response to test 1,
 * and ChangeStunResultIfErrorsReturned may rebuild the result from it. The outcome is then traced,
 * and Convert maps the net type, public endpoint and elapsed time into an ATStunResult. Exceptions
 * come back as messages carrying the exception text instead of as faulted tasks.
 */
using CALBEREL.Atlas.Log;
using LumiSoft.Net.STUN.Client;
using LumiSoft.Net.STUN.Message;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.StunTurn
{
    internal static class ATStunClient
    {
        /// <summary>
        /// Creates its own IPv4 UDP socket bound to any local address and port 0, so the operating
        /// system picks the port. This call owns the socket and closes it once the query ends.
        /// </summary>
        public static Task<ATStunTurnMessage> QueryAsync(string host, int port, IATLog a_logger = null)
        {
            IATLog logger = ATLogVerifier.Verify(a_logger);
            // Declared outside the try so the outer catch can close a socket that was created but
            // then failed to bind.
            Socket socket = null;
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.Bind(new IPEndPoint(IPAddress.Any, 0));
                // The library query blocks, so it runs inside Task.Run. The closure captures the
                // socket, which is why the close happens in the inner finally and not after this
                // return.
                return Task.Run(new Func<ATStunTurnMessage>(() =>
                {
                    try
                    {
                        STUN_Message responseTest1 = null;
                        Stopwatch sw = Stopwatch.StartNew();
                        // The callback stores whatever arrives for test 1, even null, in
                        // responseTest1 for the repair step below. It returns false only when test
                        // 12 gets no response, and true in every other case.
                        STUN_Result lumiStunResult = STUN_Client.Query(host, port, socket, (int testId, STUN_Message responseMessage) =>
                        {
                            if (1 == testId)
                            {
                                responseTest1 = responseMessage;
                            }
                            if (null != responseMessage)
                                return true;

                            if (12 == testId && null == responseMessage)
                                return false;

                            return true;
                        });

                        // Must run after Query returns, because it reads the test 1 response that
                        // the callback captured.
                        lumiStunResult = ChangeStunResultIfErrorsReturned(lumiStunResult, responseTest1);
                        logger.TRACE(() =>
                        {
                            return toString(host, port) +Environment.NewLine +
                                   $"ResponseTest1({toString(responseTest1)})" + Environment.NewLine +
                                   $"StunResult({toString(lumiStunResult)})";
                        });

                        // The stopwatch started before Query, so this time spans every test the
                        // library ran plus the repair and trace steps, not a single round trip.
                        return Convert(lumiStunResult, sw.Elapsed);
                    }
                    catch(Exception exQueryAsync)
                    {
                        logger.WARNING(exQueryAsync);
                        return new ATStunTurnMessage(exQueryAsync.Message);
                    }
                    finally
                    {
                        // The socket is this overload's own, so it is closed with the query.
                        socket.Close();
                    }
                }));
            }
            catch (Exception exOuter)
            {
                // Reached when socket construction or Bind fails before any task starts. The
                // socket, if it was created, is closed here, and the caller receives an already
                // finished task carrying the error instead of an exception.
                socket?.Close();
                logger.WARNING(exOuter);
                return  Task.FromResult<ATStunTurnMessage>(new ATStunResult(exOuter.Message));
            }
        }


        /// <summary>
        /// Uses the caller's socket as it is and does not close it, so the caller keeps ownership
        /// and may reuse the socket after the task finishes.
        /// </summary>
        public static Task<ATStunTurnMessage> QueryAsync(string host, int port, Socket socket, IATLog a_logger = null)
        {
            IATLog logger = ATLogVerifier.Verify(a_logger);
            return Task.Run(new Func<ATStunTurnMessage>(() =>
            {
                try
                {
                    STUN_Message responseTest1 = null;
                    Stopwatch sw = Stopwatch.StartNew();
                    STUN_Result lumiStunResult = STUN_Client.Query(host, port, socket, (int testId, STUN_Message responseMessage) =>
                    {
                        if (1 == testId)
                        {
                            responseTest1 = responseMessage;
                        }
                        if (null != responseMessage)
                            return true;

                        if (12 == testId && null == responseMessage)
                            return false;

                        return true;
                    });

                    lumiStunResult = ChangeStunResultIfErrorsReturned(lumiStunResult, responseTest1);
                    logger.TRACE(() =>
                    {
                        return toString(host, port) + Environment.NewLine +
                               $"ResponseTest1({toString(responseTest1)})" + Environment.NewLine +
                               $"StunResult({toString(lumiStunResult)})";
                    });

                    return Convert(lumiStunResult, sw.Elapsed);
                }
                catch (Exception exQueryAsync)
                {
                    logger.WARNING(exQueryAsync);
                    return new ATStunResult(exQueryAsync.Message);
                }
            }));
        }


        /// <summary>
        /// Passes localEP to the library instead of a socket; this method creates and closes no
        /// socket itself.
        /// </summary>
        public static Task<ATStunTurnMessage> QueryAsync(string host, int port, IPEndPoint localEP, IATLog a_logger = null)
        {
            IATLog logger = ATLogVerifier.Verify(a_logger);
            return Task.Run(new Func<ATStunTurnMessage>(() =>
            {
                try
                {
                    STUN_Message responseTest1 = null;
                    Stopwatch sw = Stopwatch.StartNew();
                    STUN_Result lumiStunResult = STUN_Client.Query(host, port, localEP, (int testId, STUN_Message responseMessage) =>
                    {
                        if (1 == testId)
                        {
                            responseTest1 = responseMessage;
                        }
                        if (null != responseMessage)
                            return true;

                        if (12 == testId && null == responseMessage)
                            return false;

                        return true;
                    });

                    lumiStunResult = ChangeStunResultIfErrorsReturned(lumiStunResult, responseTest1);
                    logger.TRACE(() =>
                    {
                        return toString(host, port) + Environment.NewLine +
                               $"ResponseTest1({toString(responseTest1)})" + Environment.NewLine +
                               $"StunResult({toString(lumiStunResult)})";
                    });

                    return Convert(lumiStunResult, sw.Elapsed);
                }
                catch (Exception exQueryAsync)
                {
                    logger.WARNING(exQueryAsync);
                    return new ATStunTurnMessage(exQueryAsync.Message);
                }
            }));
        }

        //check STUN_Result for ErrorMessage.
        private static STUN_Result ChangeStunResultIfErrorsReturned(STUN_Result a_result, STUN_Message a_test1Response)
        {
            // Rebuilds the result only when test 1 answered, a result exists and its net type is
            // NATDetectionWithErrorsReturned. The new result keeps that net type but takes its
            // public endpoint from test 1's MappedAddress. In every other case the input comes
            // back unchanged, null included.
            if (null == a_test1Response)
            {
                return a_result;
            }

            if (null == a_result)
            {
                return a_result;
            }

            if (STUN_NetType.NATDetectionWithErrorsReturned == a_result.NetType)
            {
                STUN_Result errorResult = new STUN_Result(STUN_NetType.NATDetectionWithErrorsReturned, a_test1Response.MappedAddress);
                return errorResult;
            }

            return a_result;
        }


        private static ATStunTurnMessage Convert(STUN_Result a_lumiStunResult, TimeSpan? a_responseTime)
        {
            // A null result becomes an Unknown net type with the text "Unknown error". Otherwise
            // the missing endpoint is checked first: UdpBlocked with no public endpoint reports
            // "Unable to resolve public endpoint.", while UdpBlocked with an endpoint reports the
            // blocked message. Any other net type that has an endpoint carries a null error.
            if (null == a_lumiStunResult)
            {
                return new ATStunResult("Unknown error");
            }

            string error = null;
            STUN_NetType lumiNetType = a_lumiStunResult.NetType;
            ATStunNetType netType = Convert(lumiNetType);

            IPEndPoint publicEP = a_lumiStunResult.PublicEndPoint;
            if (null == publicEP)
            {
                error = "Unable to resolve public endpoint.";
            }
            else if (ATStunNetType.UdpBlocked == netType)
            {
                error = "Udp is blocked on stun server.";
            }
            else
            {
                //all good.
            }

            return new ATStunResult(netType, publicEP, error, a_responseTime);
        }


        private static ATStunNetType Convert(STUN_NetType a_lumiNetType)
        {
            // Maps each listed library net type to the ATStunNetType of the same name; any value
            // not listed falls to Unknown.
            switch (a_lumiNetType)
            {
                case STUN_NetType.FullCone: return ATStunNetType.FullCone;
                case STUN_NetType.OpenInternet: return ATStunNetType.OpenInternet;
                case STUN_NetType.PortRestrictedCone: return ATStunNetType.PortRestrictedCone;
                case STUN_NetType.RestrictedCone: return ATStunNetType.RestrictedCone;
                case STUN_NetType.Symmetric: return ATStunNetType.Symmetric;
                case STUN_NetType.SymmetricUdpFirewall: return ATStunNetType.SymmetricUdpFirewall;
                case STUN_NetType.UdpBlocked: return ATStunNetType.UdpBlocked;
                case STUN_NetType.NATDetectionWithErrorsReturned:return ATStunNetType.NATDetectionWithErrorsReturned;
                default: return ATStunNetType.Unknown;
            }
        }


        private static string toString(string a_host, int a_port, IPEndPoint a_ep = null)
        {
            // Builds the trace header as tagged lines; for example, host h and port 3478 give
            // <StunQuery>, Host(h), Port(3478), </StunQuery>. A LocalEP line appears only when an
            // endpoint is passed.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<StunQuery>");
            addLine(sb, "Host", a_host);
            addLine(sb, "Port", a_port.ToString());
            if (null != a_ep)
                addLine(sb, "LocalEP", a_ep);

            sb.AppendLine("</StunQuery>");
            return sb.ToString();
        }

        private static string toString(STUN_Result a_result)
        {
            // A null result produces a fixed marker string, so the trace shows which part was
            // missing instead of throwing.
            if (null == a_result)
                return "STUN_Result == null";

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<STUN_Result>");
            addLine(sb, "NetType", a_result.NetType.ToString());
            addLine(sb, "PublicEndPoint", a_result.PublicEndPoint);
            sb.AppendLine("</STUN_Result>");
            return sb.ToString();
        }

        private static string toString(STUN_Message a_message)
        {
            if (null == a_message)
                return "STUN_Message == null";

            // Every field goes through addLine, so null string fields print as empty parentheses
            // and null endpoints print as null.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<STUN_Message>");
            addLine(sb, "UserName", a_message.UserName);
            addLine(sb, "ServerName", a_message.ServerName);
            addLine(sb, "Type", a_message.Type.ToString());
            addLine(sb, "ErrorCode", toString(a_message.ErrorCode));
            addLine(sb, "SourceAddress", a_message.SourceAddress);
            addLine(sb, "ResponseAddress", a_message.ResponseAddress);
            addLine(sb, "ChangedAddress", a_message.ChangedAddress);
            addLine(sb, "MappedAddress", a_message.MappedAddress);
            sb.AppendLine("</STUN_Message>");
            return sb.ToString();
        }

        private static string toString(STUN_t_ErrorCode a_errorCode)
        {
            // A missing error code yields an empty string, which addLine renders as ErrorCode().
            if (null == a_errorCode)
                return "";

            string reasonText = (null == a_errorCode.ReasonText) ? "null" : a_errorCode.ReasonText;

            return $"Code({a_errorCode.Code}) Reason({reasonText})";
        }

        private static bool addLine(StringBuilder sb, string a_key, IPEndPoint a_ep)
        {
            // Starts as the text null so that a missing endpoint stays visible in the trace. If
            // ToString throws, the value falls back to empty instead of aborting the log.
            string value = "null";
            try
            {
                if(null != a_ep)
                {
                    value = a_ep.ToString();
                }
            }
            catch
            {
                value = "";
            }

            return addLine(sb, a_key, value);
        }

        private static bool addLine(StringBuilder sb, string a_key, string a_value)
        {
            // Returns false and appends nothing when there is no builder or the key is null or
            // empty; the callers here ignore the return value.
            if (null == sb)
                return false;

            if (string.IsNullOrEmpty(a_key))
                return false;

            // Strips asterisks, spaces and NUL characters from both ends, so that " abc*" becomes
            // abc; a null value prints as empty parentheses.
            char[] trims = new char[] { '*', ' ', '\0' };
            string value = (null == a_value) ? "" : a_value.Trim(trims);
            sb.AppendLine($"{a_key}({value})");
            return true;
        }
    }
}
