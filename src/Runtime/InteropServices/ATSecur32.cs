/*
 * Declares the server-side SSPI calls of secur32.dll with their status codes, handle structures
 * and attribute structures. A server acquires a credential handle, then calls
 * AcceptSecurityContext again while the status is a continue code, and calls CompleteAuthToken
 * when a complete code comes back. Afterwards it signs, encrypts or queries the context.
 * FreeContextBuffer, DeleteSecurityContext and FreeCredentialsHandle release what these calls hand
 * out. Every call returns a raw uint status, which IsError classifies.
 */
using System;
using System.Runtime.InteropServices;

namespace CALBEREL.Atlas.Runtime.InteropServices
{
    /// <summary>
    /// Entry points of the Windows security support provider interface (secur32.dll).
    /// </summary>
    public static class ATSecur32
    {
        private const string Secur32 = "secur32.dll";

        public const uint SEC_E_OK = 0;
        /// <summary>
        /// The three informational codes leave the top bit clear, so IsError treats them as success
        /// even though they are not SEC_E_OK.
        /// </summary>
        public const uint SEC_I_CONTINUE_NEEDED = 0x00090312;
        public const uint SEC_I_COMPLETE_NEEDED = 0x00090313;
        public const uint SEC_I_COMPLETE_AND_CONTINUE = 0x00090314;
        /// <summary>
        /// These are attribute numbers for QueryContextAttributes: 0 fills a SecPkgContext_Sizes
        /// and 10 fills a SecPkgContext_PackageInfo.
        /// </summary>
        public const uint SECPKG_ATTR_SIZES = 0;
        public const uint SECPKG_ATTR_PACKAGE_INFO = 10;
        /// <summary>
        /// Passed as a_targetDataRep to AcceptSecurityContext.
        /// </summary>
        public const uint SECURITY_NETWORK_ATTR = 0;
        /// <summary>
        /// Aliases the nested constant so that callers can write SECBUFFER_TOKEN without the class
        /// prefix. Both names hold 2.
        /// </summary>
        public const uint SECBUFFER_TOKEN = SECBUFFER_TYPE.SECBUFFER_TOKEN;

        public static class SECBUFFER_TYPE
        {
            public const uint SECBUFFER_DATA = 1;
            public const uint SECBUFFER_TOKEN = 2;
            public const uint SECBUFFER_PADDING = 9;
            public const uint SECBUFFER_STREAM = 10;
        }

        /// <summary>
        /// A status is an error when its severity bit is set; the informational codes are not.
        /// </summary>
        public static bool IsError(uint a_status)
        {
            // Only bit 31 decides. For example, 0x00090312 masks to 0 and is no error, while any
            // status of 0x80000000 or above is an error.
            return (a_status & 0x80000000) != 0;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CredHandle
        {
            public IntPtr dwLower;
            public IntPtr dwUpper;

            /// <summary>
            /// Both words are set to -1 to mark the handle as not acquired. Valid is true as soon
            /// as either word differs, so a default zeroed struct also counts as valid until
            /// Invalidate is called.
            /// </summary>
            public void Invalidate()
            {
                dwLower = dwUpper = new IntPtr(-1);
            }

            public bool Valid => dwLower != new IntPtr(-1) || dwUpper != new IntPtr(-1);
        }

        /// <summary>
        /// Uses the same -1 sentinel scheme as CredHandle. It is passed by ref so that
        /// AcceptSecurityContext can write the new context into it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CtxtHandle
        {
            public IntPtr dwLower;
            public IntPtr dwUpper;

            public void Invalidate()
            {
                dwLower = dwUpper = new IntPtr(-1);
            }

            public bool Valid => dwLower != new IntPtr(-1) || dwUpper != new IntPtr(-1);
        }

        /// <summary>
        /// Holds the two 32-bit halves of a 64-bit expiry. Combine them as ((long)HighPart &lt;&lt;
        /// 32) | LowPart.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TimeStamp
        {
            public uint LowPart;
            public int HighPart;
        }

        /// <summary>
        /// CharSet.Unicode with LPWStr fields lets Marshal.PtrToStructure read the wide-string Name
        /// and Comment pointers from the block that QuerySecurityPackageInfo returns. That block
        /// then goes back to FreeContextBuffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SecPkgInfo
        {
            public uint fCapabilities;
            public ushort wVersion;
            public ushort wRPCID;
            public uint cbMaxToken;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Comment;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SecPkgContext_Sizes
        {
            /// <summary>
            /// QueryContextAttributes fills this with SECPKG_ATTR_SIZES. cbMaxToken bounds the
            /// output token buffer, and cbMaxSignature and cbSecurityTrailer size the extra buffers
            /// for MakeSignature and EncryptMessage.
            /// </summary>
            public uint cbMaxToken;
            public uint cbMaxSignature;
            public uint cbBlockSize;
            public uint cbSecurityTrailer;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SecPkgContext_PackageInfo
        {
            /// <summary>
            /// Points to a SecPkgInfo allocated by the package. Read it with PtrToStructure and
            /// release it with FreeContextBuffer.
            /// </summary>
            public IntPtr PackageInfo;
        }

        [DllImport(Secur32, CharSet = CharSet.Unicode)]
        public static extern uint AcquireCredentialsHandle(string a_principal, string a_package, uint a_credentialUse, IntPtr a_logonId,
            IntPtr a_authData, IntPtr a_getKeyFn, IntPtr a_getKeyArgument, ref CredHandle a_credential, ref TimeStamp a_expiry);

        [DllImport(Secur32)]
        public static extern uint FreeCredentialsHandle(ref CredHandle a_credential);

        [DllImport(Secur32, CharSet = CharSet.Unicode)]
        public static extern uint QuerySecurityPackageInfo(string a_packageName, ref IntPtr a_packageInfo);

        [DllImport(Secur32)]
        public static extern uint FreeContextBuffer(IntPtr a_buffer);

        /// <summary>
        /// a_context is an IntPtr so that IntPtr.Zero can be passed on the first call and a pointer
        /// to the existing CtxtHandle on later calls. a_input and a_output point to buffer
        /// descriptors that the caller builds in unmanaged memory.
        /// </summary>
        [DllImport(Secur32)]
        public static extern uint AcceptSecurityContext(ref CredHandle a_credential, IntPtr a_context, IntPtr a_input, uint a_contextReq,
            uint a_targetDataRep, ref CtxtHandle a_newContext, IntPtr a_output, ref uint a_contextAttr, ref TimeStamp a_expiry);

        [DllImport(Secur32)]
        public static extern uint CompleteAuthToken(ref CtxtHandle a_context, IntPtr a_token);

        [DllImport(Secur32)]
        public static extern uint MakeSignature(ref CtxtHandle a_context, uint a_qop, IntPtr a_message, uint a_sequence);

        [DllImport(Secur32)]
        public static extern uint VerifySignature(ref CtxtHandle a_context, IntPtr a_message, uint a_sequence, ref uint a_qop);

        [DllImport(Secur32)]
        public static extern uint EncryptMessage(ref CtxtHandle a_context, uint a_qop, IntPtr a_message, uint a_sequence);

        [DllImport(Secur32)]
        public static extern uint DecryptMessage(ref CtxtHandle a_context, IntPtr a_message, uint a_sequence, ref uint a_qop);

        [DllImport(Secur32, CharSet = CharSet.Unicode)]
        public static extern uint QueryContextAttributes(ref CtxtHandle a_context, uint a_attribute, IntPtr a_buffer);

        [DllImport(Secur32)]
        public static extern uint DeleteSecurityContext(ref CtxtHandle a_context);

        /// <summary>
        /// The token obtained here is a kernel handle that the caller closes with
        /// ATKernel32.CloseHandle. It is the kind of handle that GetTokenInformation reads.
        /// </summary>
        [DllImport(Secur32)]
        public static extern uint QuerySecurityContextToken(ref CtxtHandle a_context, ref IntPtr a_token);
    }
}
