// Stand-in for LumiSoft.Net's STUN message (LumiSoft.Net.STUN.Message), which no package registry
// serves. Written from the calls in src/StunTurn/ATStunClient.cs: an RFC 3489 binding message with
// the attributes that the classic NAT tests use.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace LumiSoft.Net.STUN.Message
{
    public enum STUN_MessageType
    {
        BindingRequest = 0x0001,
        BindingResponse = 0x0101,
        BindingErrorResponse = 0x0111
    }

    /// <summary>
    /// ERROR-CODE attribute: class * 100 + number, with its reason text.
    /// </summary>
    public class STUN_t_ErrorCode
    {
        public STUN_t_ErrorCode(int a_code, string a_reasonText)
        {
            Code = a_code;
            ReasonText = a_reasonText;
        }

        public int Code { get; }

        public string ReasonText { get; }
    }

    /// <summary>
    /// RFC 3489 message: a 20-byte header (type, length, 128-bit transaction id) and
    /// type-length-value attributes.
    /// </summary>
    public class STUN_Message
    {
        private const int MappedAddress_ = 0x0001, ResponseAddress_ = 0x0002, ChangeRequest_ = 0x0003, SourceAddress_ = 0x0004,
            ChangedAddress_ = 0x0005, UserName_ = 0x0006, ErrorCode_ = 0x0009, XorMappedAddress_ = 0x8020, ServerName_ = 0x8022;

        public STUN_MessageType Type { get; set; } = STUN_MessageType.BindingRequest;
        public byte[] TransactionID { get; set; } = NewTransactionId();
        public IPEndPoint MappedAddress { get; set; }
        public IPEndPoint ResponseAddress { get; set; }
        public IPEndPoint SourceAddress { get; set; }
        public IPEndPoint ChangedAddress { get; set; }
        public bool ChangeIP { get; set; }
        public bool ChangePort { get; set; }
        public string UserName { get; set; }
        public string ServerName { get; set; }
        public STUN_t_ErrorCode ErrorCode { get; set; }

        private static byte[] NewTransactionId()
        {
            var id = new byte[16];
            new Random().NextBytes(id);
            return id;
        }

        public byte[] ToByteData()
        {
            var body = new List<byte>();
            if (ChangeIP || ChangePort)
            {
                AddAttribute(body, ChangeRequest_, new byte[] { 0, 0, 0, (byte)((ChangeIP ? 4 : 0) | (ChangePort ? 2 : 0)) });
            }
            if (ResponseAddress != null)
            {
                AddAttribute(body, ResponseAddress_, Address(ResponseAddress));
            }
            if (UserName != null)
            {
                AddAttribute(body, UserName_, Padded(Encoding.ASCII.GetBytes(UserName)));
            }

            var message = new List<byte> { (byte)((int)Type >> 8), (byte)Type, (byte)(body.Count >> 8), (byte)body.Count };
            message.AddRange(TransactionID);
            message.AddRange(body);
            return message.ToArray();
        }

        /// <summary>
        /// Parses a message; unknown attributes are skipped.
        /// </summary>
        public void Parse(byte[] a_data, int a_count)
        {
            if (a_count < 20)
            {
                throw new ArgumentException("Invalid STUN message: shorter than its header.");
            }
            Type = (STUN_MessageType)((a_data[0] << 8) | a_data[1]);
            int end = Math.Min(a_count, 20 + ((a_data[2] << 8) | a_data[3]));
            TransactionID = new byte[16];
            Array.Copy(a_data, 4, TransactionID, 0, 16);

            for (int offset = 20; offset + 4 <= end;)
            {
                int type = (a_data[offset] << 8) | a_data[offset + 1];
                int length = (a_data[offset + 2] << 8) | a_data[offset + 3];
                int value = offset + 4;
                if (value + length > end)
                {
                    throw new ArgumentException("Invalid STUN message: attribute beyond its end.");
                }
                switch (type)
                {
                    case MappedAddress_: MappedAddress = ReadAddress(a_data, value, false); break;
                    case XorMappedAddress_: MappedAddress = MappedAddress ?? ReadAddress(a_data, value, true); break;
                    case ResponseAddress_: ResponseAddress = ReadAddress(a_data, value, false); break;
                    case SourceAddress_: SourceAddress = ReadAddress(a_data, value, false); break;
                    case ChangedAddress_: ChangedAddress = ReadAddress(a_data, value, false); break;
                    case ChangeRequest_:
                        ChangeIP = (a_data[value + 3] & 4) != 0;
                        ChangePort = (a_data[value + 3] & 2) != 0;
                        break;
                    case UserName_: UserName = Encoding.ASCII.GetString(a_data, value, length).TrimEnd('\0'); break;
                    case ServerName_: ServerName = Encoding.UTF8.GetString(a_data, value, length).TrimEnd('\0'); break;
                    case ErrorCode_:
                        ErrorCode = new STUN_t_ErrorCode((a_data[value + 2] & 7) * 100 + a_data[value + 3], Encoding.UTF8.GetString(a_data, value + 4, length - 4).TrimEnd('\0'));
                        break;
                }
                offset = value + ((length + 3) & ~3);
            }
        }

        private static void AddAttribute(List<byte> a_body, int a_type, byte[] a_value)
        {
            a_body.AddRange(new[] { (byte)(a_type >> 8), (byte)a_type, (byte)(a_value.Length >> 8), (byte)a_value.Length });
            a_body.AddRange(a_value);
        }

        private static byte[] Padded(byte[] a_value)
        {
            var padded = new byte[(a_value.Length + 3) & ~3];
            a_value.CopyTo(padded, 0);
            return padded;
        }

        private static byte[] Address(IPEndPoint a_endPoint)
        {
            var value = new List<byte> { 0, 1, (byte)(a_endPoint.Port >> 8), (byte)a_endPoint.Port };
            value.AddRange(a_endPoint.Address.GetAddressBytes());
            return value.ToArray();
        }

        /// <summary>
        /// IPv4 address attribute; the XOR form is masked with the magic cookie of RFC 5389.
        /// </summary>
        private static IPEndPoint ReadAddress(byte[] a_data, int a_offset, bool a_xor)
        {
            int port = (a_data[a_offset + 2] << 8) | a_data[a_offset + 3];
            var address = new byte[4];
            Array.Copy(a_data, a_offset + 4, address, 0, 4);
            if (a_xor)
            {
                byte[] cookie = { 0x21, 0x12, 0xA4, 0x42 };
                port ^= 0x2112;
                for (int i = 0; i < 4; i++)
                {
                    address[i] ^= cookie[i];
                }
            }
            return new IPEndPoint(new IPAddress(address), port);
        }
    }
}
