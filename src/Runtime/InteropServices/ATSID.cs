/*
 * Holds a security identifier as managed bytes and converts between it and native pointers, the
 * string form and account names through ATAdvapi32. The Create variants and CreateFromName report
 * invalid input or a failed lookup by returning null, and the private constructor means instances
 * come only from them. Name resolves the account with a two-pass lookup, first querying sizes and
 * then filling buffers, and falls back to ToString. ToString pins the bytes, reads the SID header
 * and builds the S-revision-authority-subauthority text.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Shell;

namespace CALBEREL.Atlas.Runtime.InteropServices
{
	public class ATSID
	{
		private byte[] m_sid;
	
		/// <summary>
		/// Copies GetLengthSid bytes out of native memory, so the result no longer depends on the
		/// pointer.
		/// </summary>
		public static ATSID Create(IntPtr a_sid)
		{
			if (!ATAdvapi32.IsValidSid(a_sid))
			{
				return null;
			}
			int length = (int)ATAdvapi32.GetLengthSid(a_sid);
			ATSID sid = new ATSID();
			sid.m_sid = new byte[length];
			for (int i=0; i < length; i++)
			{
				sid.m_sid[i] = Marshal.ReadByte(a_sid, i);
			}
			return sid;
		}

		/// <summary>
		/// The array is pinned only for the IsValidSid check. It is then kept by reference, not
		/// copied, so later changes to the caller's array change this SID.
		/// </summary>
		public static ATSID Create(byte[] a_sid)
		{
			GCHandle hMem = new GCHandle();
			try
			{
				hMem = GCHandle.Alloc(a_sid, GCHandleType.Pinned);
				IntPtr memptr = hMem.AddrOfPinnedObject();
				if (!ATAdvapi32.IsValidSid(memptr))
				{
					return null;
				}
				ATSID sid = new ATSID();
				sid.m_sid = a_sid;
				return sid;
			}
			catch
			{
				return null;
			}
			finally
			{
				if (hMem.IsAllocated)
				{
					hMem.Free();
				}
			}
		}

		/// <summary>
		/// ConvertStringSidToSid allocates native memory, which finally releases with LocalFree
		/// even when copying throws.
		/// </summary>
		public static ATSID Create(string a_sid)
		{
			IntPtr sid = IntPtr.Zero;

			try
			{
				if (!ATAdvapi32.ConvertStringSidToSid(a_sid, ref sid))
				{
					return null;
				}
				ATSID asid = new ATSID();
				uint length = ATAdvapi32.GetLengthSid(sid);
				asid.m_sid = new byte[length];
				System.Runtime.InteropServices.Marshal.Copy(sid, asid.m_sid, 0, asid.m_sid.Length);
				return asid;
			}
			catch
			{
				return null;
			}
			finally
			{
				if (sid != IntPtr.Zero)
				{
					ATKernel32.LocalFree(sid);
				}
			}
		}

		public static ATSID CreateFromName(string a_name)
		{
			GCHandle hMem = new GCHandle();
			uint sidSize;
			uint domainSize;
			ATAdvapi32.SID_NAME_USE sidUse;
			try
			{
				domainSize = 0;
				sidSize = 0;
				sidUse = ATAdvapi32.SID_NAME_USE.SidTypeInvalid;
				// The first call passes no buffers only to learn the SID and domain sizes; a zero
				// SID size ends with null.
				ATAdvapi32.LookupAccountName(null, a_name, IntPtr.Zero, ref sidSize, null, ref domainSize, ref sidUse);
				if (sidSize == 0)
				{
					return null;
				}
				ATSID sid = new ATSID();
				sid.m_sid = new byte[sidSize];
				hMem = GCHandle.Alloc(sid.m_sid, GCHandleType.Pinned);
				string domain = null;
				if (domainSize > 0)
				{
					// The reported domain size counts the terminating null, so the string is one
					// shorter, e.g. a size of 8 gives 7 spaces.
					domain = new string(' ', (int)domainSize - 1);
				}
				if (!ATAdvapi32.LookupAccountName(null, a_name, hMem.AddrOfPinnedObject(), ref sidSize, domain, ref domainSize, ref sidUse))
				{
					return null;
				}
				return sid;
			}
			catch
			{
				return null;
			}
			finally
			{
				if (hMem.IsAllocated)
				{
					hMem.Free();
				}
			}
		}

		public int Length
		{
			get
			{
				return m_sid.Length;
			}
		}

		public string Name
		{
			get
			{
				GCHandle hMem = new GCHandle();
				try
				{
					hMem = GCHandle.Alloc(m_sid, GCHandleType.Pinned);
					uint nameSize = 0;
					uint domainSize = 0;
					ATAdvapi32.SID_NAME_USE sidUse = ATAdvapi32.SID_NAME_USE.SidTypeInvalid;
					// The first call with null buffers reports the name and domain sizes,
					// including terminators, for the second call.
					ATAdvapi32.LookupAccountSid(null, hMem.AddrOfPinnedObject(), null, ref nameSize, null, ref domainSize, ref sidUse);
					if (nameSize == 0)
					{
						// nicer to display the sid instead of nothing
						return ToString();
					}
					// count the null-char at the end.
					string name = new string(' ', (int)nameSize-1);
					string domain = null;
					if (domainSize > 0)
					{
						domain = new string(' ', (int)domainSize-1);
					}
					if (!ATAdvapi32.LookupAccountSid(null, hMem.AddrOfPinnedObject(), name, ref nameSize, domain, ref domainSize, ref sidUse))
					{
						// nicer to display the sid instead of nothing
						return ToString();
					}
					if (domainSize == 0)
					{	// no domain only user
						return name;
					}
					// Index 1 is the domain, so this yields domain\name.
					return string.Format("{1}\\{0}", name, domain);
				}
				finally
				{
					if (hMem.IsAllocated)
					{
						hMem.Free();
					}
				}
			}
		}
		public override string ToString()
		{
			GCHandle hMem = new GCHandle();
			try
			{
				hMem = GCHandle.Alloc(m_sid, GCHandleType.Pinned);
				IntPtr memptr = hMem.AddrOfPinnedObject();
				ATAdvapi32.SID sid = (ATAdvapi32.SID)Marshal.PtrToStructure(memptr, typeof(ATAdvapi32.SID));
				StringBuilder sidstr = new StringBuilder(28);
				sidstr.Append("S"); // standard sid-convention

				// revision
				sidstr.AppendFormat("-{0}-", sid.Revision);

				// authority
				if (sid.IdentifierAuthority.Value[0] != 0 || sid.IdentifierAuthority.Value[1] != 0)
				{
					// The top two authority bytes are set, so the value does not fit in 32 bits
					// and all six bytes are printed as 0x and 12 hex digits.
					sidstr.AppendFormat("0x{0:x2}{1:x2}{2:x2}{3:x2}{4:x2}{5:x2}",
						sid.IdentifierAuthority.Value[0],
						sid.IdentifierAuthority.Value[1],
						sid.IdentifierAuthority.Value[2],
						sid.IdentifierAuthority.Value[3],
						sid.IdentifierAuthority.Value[4],
						sid.IdentifierAuthority.Value[5]);
				}
				else
				{
					// When the top two bytes are zero, bytes 2 to 5 form a big-endian number, e.g.
					// bytes 0,0,0,0,0,5 print as 5.
					sidstr.AppendFormat("{0}", sid.IdentifierAuthority.Value[5] +
						((uint)sid.IdentifierAuthority.Value[4] << 8) +
						((uint)sid.IdentifierAuthority.Value[3] << 16) +
						((uint)sid.IdentifierAuthority.Value[2] << 24));
				}

				// subauthorities (see. sdk platform for det. info
				for (uint i=0; i<sid.SubAuthorityCount; i++)
				{
					// Each subauthority is read through the pointer GetSidSubAuthority returns and
					// printed unsigned.
					IntPtr ptrSub = ATAdvapi32.GetSidSubAuthority(memptr, i);
					sidstr.AppendFormat("-{0}", (uint)Marshal.ReadInt32(ptrSub));
				}

				return sidstr.ToString();
			}
			catch
			{
				// A failure while reading the bytes gives this placeholder instead of an
				// exception, so Name's fallback does not throw.
				return "<invalid sid>";
			}
			finally
			{
				if (hMem.IsAllocated)
				{
					hMem.Free();
				}
			}
		}

		private ATSID()
		{
		}
	}
}
