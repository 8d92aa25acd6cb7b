using System;
using System.Text;

namespace CALBEREL.Atlas.Cryptography
{
    public static class ATCryptographyBaseServices
    {
        /// <summary>
        /// Encodes the bytes as Base64 text in ASCII bytes.
        /// </summary>
        public static bool ToBase64(byte[] a_in, out byte[] a_outAsciiBase64)
        {
            a_outAsciiBase64 = Encoding.ASCII.GetBytes(Convert.ToBase64String(a_in));
            return true;
        }

        /// <summary>
        /// Decodes Base64 text given as ASCII bytes.
        /// </summary>
        public static bool FromBase64(byte[] a_inAsciiBase64, out byte[] a_out)
        {
            a_out = Convert.FromBase64String(Encoding.ASCII.GetString(a_inAsciiBase64));
            return true;
        }
    }
}
