/*
 * Declares P/Invoke signatures for the advapi32 token and SID functions and the kernel32 memory
 * and handle functions, together with the structures they fill. A caller reads a TOKEN_USER from a
 * token with GetTokenInformation and follows its Sid pointer into the SID helpers. Windows
 * documents LocalFree as the release for a SID from ConvertStringSidToSid and CloseHandle as the
 * release for token handles.
 */
using System;
using System.Runtime.InteropServices;

namespace CALBEREL.Atlas.Runtime.InteropServices
{
    /// <summary>
    /// Entry points of the Windows security account functions (advapi32.dll).
    /// </summary>
    public static class ATAdvapi32
    {
        private const string Advapi32 = "advapi32.dll";

        public enum TOKEN_INFORMATION_CLASS
        {
            /// <summary>
            /// The value 1 matches the Windows TOKEN_INFORMATION_CLASS value, so
            /// GetTokenInformation lays out a TOKEN_USER in the buffer.
            /// </summary>
            TokenUser = 1
        }

        public enum SID_NAME_USE
        {
            /// <summary>
            /// Starting at 1 gives the following members the values 2 to 9 by implicit numbering,
            /// so their order must not change.
            /// </summary>
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public uint Attributes;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct TOKEN_USER
        {
            public SID_AND_ATTRIBUTES User;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SID_IDENTIFIER_AUTHORITY
        {
            /// <summary>
            /// SizeConst = 6 makes the marshaller copy exactly six bytes inline, which is the
            /// six-byte identifier authority of the SID layout.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] Value;
        }

        /// <summary>
        /// The fixed head of a SID; the sub-authorities follow it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SID
        {
            public byte Revision;
            public byte SubAuthorityCount;
            public SID_IDENTIFIER_AUTHORITY IdentifierAuthority;
        }

        /// <summary>
        /// Windows fails this call when the buffer is too small and writes the needed size into
        /// a_returnLength. SetLastError keeps the reason readable through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport(Advapi32, SetLastError = true)]
        public static extern bool GetTokenInformation(IntPtr a_token, TOKEN_INFORMATION_CLASS a_class, IntPtr a_buffer, uint a_length, ref int a_returnLength);

        [DllImport(Advapi32)]
        public static extern bool IsValidSid(IntPtr a_sid);

        [DllImport(Advapi32)]
        public static extern uint GetLengthSid(IntPtr a_sid);

        /// <summary>
        /// Returns a pointer into the SID itself rather than a copy, so it is only usable while
        /// that SID memory lives.
        /// </summary>
        [DllImport(Advapi32)]
        public static extern IntPtr GetSidSubAuthority(IntPtr a_sid, uint a_index);

        [DllImport(Advapi32, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool ConvertStringSidToSid(string a_stringSid, ref IntPtr a_sid);

        /// <summary>
        /// Windows fails this call when a size is too small and writes the needed SID size and
        /// domain length, in characters, into the ref sizes.
        /// </summary>
        [DllImport(Advapi32, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool LookupAccountName(string a_systemName, string a_accountName, IntPtr a_sid, ref uint a_sidSize,
            string a_domainName, ref uint a_domainSize, ref SID_NAME_USE a_use);

        [DllImport(Advapi32, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool LookupAccountSid(string a_systemName, IntPtr a_sid, string a_name, ref uint a_nameSize,
            string a_domainName, ref uint a_domainSize, ref SID_NAME_USE a_use);
    }

    /// <summary>
    /// Entry points of kernel32.dll.
    /// </summary>
    public static class ATKernel32
    {
        /// <summary>
        /// Binds the RtlMoveMemory export under the name CopyMemory. It copies a_length bytes
        /// between two unmanaged pointers without any bounds check.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static extern void CopyMemory(IntPtr a_destination, IntPtr a_source, uint a_length);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr a_handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LocalFree(IntPtr a_memory);
    }
}
