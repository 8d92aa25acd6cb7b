// Stand-in for LumiSoft.Net's STUN client (LumiSoft.Net.STUN.Client), which no package registry
// serves. Written from the calls in src/StunTurn/ATStunClient.cs: the classic RFC 3489 tests over
// UDP with retransmits, and the NAT decision tree of RFC 3489 section 10.1.
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using LumiSoft.Net.STUN.Message;

namespace LumiSoft.Net.STUN.Client
{
    public enum STUN_NetType
    {
        UdpBlocked,
        OpenInternet,
        SymmetricUdpFirewall,
        FullCone,
        RestrictedCone,
        PortRestrictedCone,
        Symmetric,
        NATDetectionWithErrorsReturned
    }

    public class STUN_Result
    {
        public STUN_Result(STUN_NetType a_netType, IPEndPoint a_publicEndPoint)
        {
            NetType = a_netType;
            PublicEndPoint = a_publicEndPoint;
        }

        public STUN_NetType NetType { get; }

        public IPEndPoint PublicEndPoint { get; }
    }

    /// <summary>
    /// Runs the tests one after the other: 1 = test I (binding request), 2 = test II (change IP and
    /// port), 12 = test I sent to the server's CHANGED-ADDRESS, 3 = test III (change port). After
    /// each test a_onTest gets its id and the reply (null for none); false stops the query, which
    /// then gives null.
    /// </summary>
    public static class STUN_Client
    {
        private static readonly int[] RetransmitWaitsInMs = { 100, 200, 400, 800, 1600 };

        public static STUN_Result Query(string a_host, int a_port, IPEndPoint a_localEP, Func<int, STUN_Message, bool> a_onTest)
        {
            using (var socket = new Socket(a_localEP.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Bind(a_localEP);
                return Query(a_host, a_port, socket, a_onTest);
            }
        }

        public static STUN_Result Query(string a_host, int a_port, Socket a_socket, Func<int, STUN_Message, bool> a_onTest)
        {
            var server = new IPEndPoint(Dns.GetHostAddresses(a_host).First(a => a.AddressFamily == AddressFamily.InterNetwork), a_port);

            STUN_Message test1 = Transaction(a_socket, server, new STUN_Message());
            if (!a_onTest(1, test1))
            {
                return null;
            }
            if (test1 == null)
            {
                return new STUN_Result(STUN_NetType.UdpBlocked, null);
            }
            if (test1.ErrorCode != null || test1.MappedAddress == null)
            {
                return new STUN_Result(STUN_NetType.NATDetectionWithErrorsReturned, null);
            }
            IPEndPoint mapped = test1.MappedAddress;

            STUN_Message test2 = Transaction(a_socket, server, new STUN_Message { ChangeIP = true, ChangePort = true });
            if (!a_onTest(2, test2))
            {
                return null;
            }
            if (test2?.ErrorCode != null)
            {
                return new STUN_Result(STUN_NetType.NATDetectionWithErrorsReturned, mapped);
            }

            if (IsLocalEndPoint(mapped, a_socket))
            {
                return new STUN_Result(test2 != null ? STUN_NetType.OpenInternet : STUN_NetType.SymmetricUdpFirewall, mapped);
            }
            if (test2 != null)
            {
                return new STUN_Result(STUN_NetType.FullCone, mapped);
            }

            STUN_Message test12 = test1.ChangedAddress == null ? null : Transaction(a_socket, test1.ChangedAddress, new STUN_Message());
            if (!a_onTest(12, test12) || test12 == null)
            {
                return null;
            }
            if (test12.ErrorCode != null)
            {
                return new STUN_Result(STUN_NetType.NATDetectionWithErrorsReturned, mapped);
            }
            if (!mapped.Equals(test12.MappedAddress))
            {
                return new STUN_Result(STUN_NetType.Symmetric, mapped);
            }

            STUN_Message test3 = Transaction(a_socket, server, new STUN_Message { ChangePort = true });
            if (!a_onTest(3, test3))
            {
                return null;
            }
            if (test3?.ErrorCode != null)
            {
                return new STUN_Result(STUN_NetType.NATDetectionWithErrorsReturned, mapped);
            }
            return new STUN_Result(test3 != null ? STUN_NetType.RestrictedCone : STUN_NetType.PortRestrictedCone, mapped);
        }

        /// <summary>
        /// No NAT: the mapped address is one of this machine's addresses and the mapped port is the
        /// socket's own.
        /// </summary>
        private static bool IsLocalEndPoint(IPEndPoint a_mapped, Socket a_socket)
        {
            if (a_mapped.Port != ((IPEndPoint)a_socket.LocalEndPoint).Port)
            {
                return false;
            }
            return IPAddress.IsLoopback(a_mapped.Address) || NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Any(u => u.Address.Equals(a_mapped.Address));
        }

        /// <summary>
        /// Sends the request and waits for the reply with its transaction id, sending again after
        /// each wait; null when no reply came.
        /// </summary>
        private static STUN_Message Transaction(Socket a_socket, IPEndPoint a_server, STUN_Message a_request)
        {
            byte[] request = a_request.ToByteData();
            var buffer = new byte[2048];
            foreach (int wait in RetransmitWaitsInMs)
            {
                a_socket.SendTo(request, a_server);
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(wait);
                TimeSpan left;
                while ((left = deadline - DateTime.UtcNow) > TimeSpan.Zero && a_socket.Poll((int)left.TotalMilliseconds * 1000, SelectMode.SelectRead))
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int count;
                    try
                    {
                        count = a_socket.ReceiveFrom(buffer, ref from);
                    }
                    catch (SocketException)
                    {
                        // An ICMP port unreachable from an earlier send shows up as a reset; the
                        // wait goes on.
                        continue;
                    }
                    var reply = new STUN_Message();
                    try
                    {
                        reply.Parse(buffer, count);
                    }
                    catch (ArgumentException)
                    {
                        continue;
                    }
                    if (reply.TransactionID.SequenceEqual(a_request.TransactionID) && reply.Type != STUN_MessageType.BindingRequest)
                    {
                        return reply;
                    }
                }
            }
            return null;
        }
    }
}
