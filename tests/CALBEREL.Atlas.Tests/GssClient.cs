/*
 * Client half of a GSSAPI security context for tests, reached through P/Invoke into the system
 * GSSAPI library with the mechanism chosen by the Ntlmssp or Spnego array. The constructor
 * acquires credentials from a user name and password and imports a fixed target name. Step is
 * called repeatedly, each server token fed back in, until the handshake ends; only then do Sign,
 * Verify, Seal and Unseal work on the context. Every native output buffer is copied into a managed
 * array and released by Take, and Dispose deletes the context.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CALBEREL.Atlas.Tests
{
    /// <summary>
    /// Test helper: the client side of an NTLM or SPNEGO handshake and its message protection,
    /// made with GSSAPI directly (the library has no client side).
    /// </summary>
    internal sealed class GssClient : IDisposable
    {
        private const string Gss = "libgssapi_krb5.so.2";

        /// <summary>
        /// Mirrors the GSSAPI buffer descriptor: a size_t length and a data pointer, so IntPtr
        /// gives both the platform's width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Buffer
        {
            public IntPtr Length;
            public IntPtr Value;
        }

        /// <summary>
        /// Mirrors the GSSAPI OID descriptor, whose length is a 32-bit unsigned count of element
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Oid
        {
            public uint Length;
            public IntPtr Elements;
        }

        /// <summary>
        /// Mirrors the GSSAPI OID set, whose count is a size_t, so it is an IntPtr here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct OidSet
        {
            public IntPtr Count;
            public IntPtr Elements;
        }

        [DllImport(Gss)] private static extern uint gss_import_name(out uint a_minor, ref Buffer a_name, IntPtr a_type, out IntPtr a_output);
        [DllImport(Gss)] private static extern uint gss_acquire_cred_with_password(out uint a_minor, IntPtr a_name, ref Buffer a_password, uint a_time, IntPtr a_mechs, int a_usage, out IntPtr a_cred, IntPtr a_actualMechs, IntPtr a_timeRec);
        [DllImport(Gss)] private static extern uint gss_init_sec_context(out uint a_minor, IntPtr a_cred, ref IntPtr a_context, IntPtr a_target, IntPtr a_mech, uint a_flags, uint a_time, IntPtr a_bindings, ref Buffer a_input, IntPtr a_actualMech, out Buffer a_output, out uint a_retFlags, IntPtr a_timeRec);
        [DllImport(Gss)] private static extern uint gss_get_mic(out uint a_minor, IntPtr a_context, uint a_qop, ref Buffer a_message, out Buffer a_token);
        [DllImport(Gss)] private static extern uint gss_verify_mic(out uint a_minor, IntPtr a_context, ref Buffer a_message, ref Buffer a_token, out uint a_qop);
        [DllImport(Gss)] private static extern uint gss_wrap(out uint a_minor, IntPtr a_context, int a_conf, uint a_qop, ref Buffer a_input, out int a_confState, out Buffer a_output);
        [DllImport(Gss)] private static extern uint gss_unwrap(out uint a_minor, IntPtr a_context, ref Buffer a_input, out Buffer a_output, out int a_confState, out uint a_qop);
        [DllImport(Gss)] private static extern uint gss_release_buffer(out uint a_minor, ref Buffer a_buffer);
        [DllImport(Gss)] private static extern uint gss_delete_sec_context(out uint a_minor, ref IntPtr a_context, IntPtr a_token);

        public static readonly byte[] Ntlmssp = { 0x2b, 0x06, 0x01, 0x04, 0x01, 0x82, 0x37, 0x02, 0x02, 0x0a };
        public static readonly byte[] Spnego = { 0x2b, 0x06, 0x01, 0x05, 0x05, 0x02 };
        private static readonly byte[] UserName = { 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x12, 0x01, 0x02, 0x01, 0x01 };
        private static readonly byte[] HostService = { 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x12, 0x01, 0x02, 0x01, 0x04 };

        private readonly IntPtr m_mech;
        private readonly IntPtr m_cred;
        private readonly IntPtr m_target;
        /// <summary>
        /// Starts at zero, which gss_init_sec_context takes as no context yet; the first call fills
        /// it in, and later calls update it through the ref argument.
        /// </summary>
        private IntPtr m_context;

        public GssClient(string a_user, string a_password, byte[] a_mech)
        {
            m_mech = AllocOid(a_mech);
            // A one-element set holding only the chosen mechanism, so the credentials are acquired
            // for that mechanism alone.
            var mechs = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(OidSet)));
            Marshal.StructureToPtr(new OidSet { Count = new IntPtr(1), Elements = m_mech }, mechs, false);
            var password = ToBuffer(Encoding.UTF8.GetBytes(a_password));
            Check(gss_acquire_cred_with_password(out _, ImportName(a_user, UserName), ref password, 0, mechs, 1, out m_cred, IntPtr.Zero, IntPtr.Zero));
            // The target is always the host-service name on localhost, which the server side must
            // accept.
            m_target = ImportName("host@localhost", HostService);
        }

        /// <summary>
        /// The next token for the server; a_serverToken is null on the first step.
        /// </summary>
        public byte[] Step(byte[] a_serverToken)
        {
            // A null token becomes an empty input buffer, as the first step needs.
            var input = ToBuffer(a_serverToken ?? new byte[0]);
            uint major = gss_init_sec_context(out _, m_cred, ref m_context, m_target, m_mech, 2 | 4 | 8 | 16 | 32, 0, IntPtr.Zero, ref input, IntPtr.Zero, out Buffer output, out _, IntPtr.Zero);
            // Check lets the continue-needed status through, so steps in mid-handshake still
            // return their token for the server.
            Check(major);
            return Take(output);
        }

        public byte[] Sign(byte[] a_message)
        {
            var message = ToBuffer(a_message);
            Check(gss_get_mic(out _, m_context, 0, ref message, out Buffer token));
            return Take(token);
        }

        public bool Verify(byte[] a_message, byte[] a_signature)
        {
            var message = ToBuffer(a_message);
            var token = ToBuffer(a_signature);
            // Unlike the other calls this one does not throw: any nonzero major status, failure or
            // supplementary, gives false.
            return gss_verify_mic(out _, m_context, ref message, ref token, out _) == 0;
        }

        public byte[] Seal(byte[] a_message)
        {
            var message = ToBuffer(a_message);
            // The nonzero conf argument asks for the message to be encrypted as well as protected.
            Check(gss_wrap(out _, m_context, 1, 0, ref message, out _, out Buffer output));
            return Take(output);
        }

        public byte[] Unseal(byte[] a_sealed)
        {
            var input = ToBuffer(a_sealed);
            Check(gss_unwrap(out _, m_context, ref input, out Buffer output, out _, out _));
            return Take(output);
        }

        public void Dispose()
        {
            // Only a context that Step has created is deleted; disposing before the first step
            // does nothing.
            if (m_context != IntPtr.Zero)
            {
                gss_delete_sec_context(out _, ref m_context, IntPtr.Zero);
            }
        }

        private static void Check(uint a_major)
        {
            // Routine errors sit in bits 16..23, calling errors in 24..31; 1 is CONTINUE_NEEDED.
            if ((a_major & 0xFFFF0000) != 0)
            {
                throw new InvalidOperationException($"GSSAPI call failed: 0x{a_major:X8}");
            }
        }

        private static IntPtr ImportName(string a_name, byte[] a_type)
        {
            var name = ToBuffer(Encoding.UTF8.GetBytes(a_name));
            Check(gss_import_name(out _, ref name, AllocOid(a_type), out IntPtr output));
            return output;
        }

        private static IntPtr AllocOid(byte[] a_oid)
        {
            var elements = Marshal.AllocHGlobal(a_oid.Length);
            Marshal.Copy(a_oid, 0, elements, a_oid.Length);
            var oid = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Oid)));
            Marshal.StructureToPtr(new Oid { Length = (uint)a_oid.Length, Elements = elements }, oid, false);
            return oid;
        }

        private static Buffer ToBuffer(byte[] a_bytes)
        {
            // Allocates at least one byte, so an empty message still gets a valid pointer, while
            // Length stays 0.
            var value = Marshal.AllocHGlobal(Math.Max(1, a_bytes.Length));
            Marshal.Copy(a_bytes, 0, value, a_bytes.Length);
            return new Buffer { Length = new IntPtr(a_bytes.Length), Value = value };
        }

        private static byte[] Take(Buffer a_buffer)
        {
            // A zero-length output skips the copy, but the buffer is still released below.
            var bytes = new byte[a_buffer.Length.ToInt64()];
            if (bytes.Length > 0)
            {
                Marshal.Copy(a_buffer.Value, bytes, 0, bytes.Length);
            }
            // Frees the library-owned buffer after the copy, so callers only ever hold managed
            // bytes.
            gss_release_buffer(out _, ref a_buffer);
            return bytes;
        }
    }
}
