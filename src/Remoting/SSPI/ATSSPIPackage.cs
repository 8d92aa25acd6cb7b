using System;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Runtime.InteropServices;

namespace CALBEREL.Atlas.Remoting.SSPI
{
	/// <summary>
	/// SSPIPackage encapsulates information about a single SSPI Packge.
	/// Use it to create credential handles or find out about SSPI packages capabilities.
	/// </summary>
	public class ATSSPIPackage
	{
		/// <summary>
		/// Known package names.
		/// </summary>
		public enum PackageTypes
		{
			Kerberos,
			NTLM,
			Negotiate,
			Unknown
		};
		
		/// <summary>
		/// Tries to opens an SSPI package registered the system wide 
		/// SSPI package registry and returns an instance of an SSPIPackage object containing
		/// the packages information(attributes, capabilities, token size, etc).
		/// </summary>
		/// <param name="a_package">type of the package</param>
		/// <returns>
		/// An SSPIPackage of matching an SSPI package of the given type or null if
		/// no provider for the given package type is available.
		/// <seealso cref="PackageTypes"/>
		/// </returns>
		public static ATSSPIPackage QueryPackage(PackageTypes a_package)
		{
			// Unknown maps to an empty name.
			return QueryPackage(PackageType2String(a_package));
		}


		/// <summary>
		/// Tries to opens an SSPI package registered the system wide 
		/// SSPI package registry and returns an instance of an SSPIPackage object containing
		/// the packages information(attributes, capabilities, token size, etc).
		/// </summary>
		/// <param name="a_package">typename of the package to open</param>
		/// <returns>
		/// An SSPIPackage of matching an SSPI package of the given type or null if
		/// no provider for the given package type is available.
		/// <seealso cref="PackageTypes"/>
		/// </returns>
		public static ATSSPIPackage QueryPackage(string a_package)
		{
			IntPtr info = new IntPtr(0);
			uint retcode = ATSecur32.QuerySecurityPackageInfo(a_package, ref info);
			// Any non-zero status, including an unknown package name, returns null rather than
			// throwing.
			if (retcode != 0)
			{
				return null;
			}
			// cast and copy out the information
			ATSecur32.SecPkgInfo pkgInfo = (ATSecur32.SecPkgInfo)System.Runtime.InteropServices.Marshal.PtrToStructure(info, typeof(ATSecur32.SecPkgInfo));
			// The structure has already been marshalled out of the block, so the free result is
			// not needed.
			retcode = ATSecur32.FreeContextBuffer(info);	// no check for errors
			return 
				new ATSSPIPackage(
				String2PackageType(pkgInfo.Name),
				pkgInfo);
		}
		
		/// <summary>
		/// Converts the given package type into the SSPI package name.
		/// </summary>
		public static string PackageType2String(PackageTypes a_package)
		{
			switch (a_package)
			{
				case PackageTypes.Kerberos:
					return "Kerberos";
				case PackageTypes.NTLM:
					return "NTLM";
				case PackageTypes.Negotiate:
					return "Negotiate";
				default:
					return "";
			}
		}

		/// <summary>
		/// Converts the given package string name into the SSPI package type.
		/// Returns PackageType.Unknown if the given package name isn't a known one.
		/// </summary>
		public static ATSSPIPackage.PackageTypes String2PackageType(string a_name)
		{
			// Comparison is case-sensitive, so "ntlm" yields Unknown.
			if (string.Compare(a_name, "Kerberos") == 0)
			{
				return  PackageTypes.Kerberos;
			}
			if (string.Compare(a_name, "NTLM") == 0)
			{
				return  PackageTypes.NTLM;
			}
			if (string.Compare(a_name, "Negotiate") == 0)
			{
				return  PackageTypes.Negotiate;
			}
			return  PackageTypes.Unknown;
		}

		/// <summary>
		/// Return the package type.
		/// </summary>
		public PackageTypes Type
		{
			get { return m_type; }
		}

		/// <summary>
		/// Capabilities of the package.
		/// </summary>
		public uint	Capabilities
		{
			get { return m_info.fCapabilities;}
		}
		/// <summary>
		/// Returns the SSPI package version.
		/// </summary>
		public ushort Version
		{
			get { return m_info.wVersion;}
		}

		/// <summary>
		/// Per SSPI spec optional id of RPC library to use if the package requires RPC.
		/// </summary>
		public ushort RPCID
		{
			get { return m_info.wRPCID;}
		}

		/// <summary>
		/// Size of the security token bufffers.
		/// </summary>
		public uint MaxToken
		{
			// Size to allocate for token buffers handed to the package.
			get { return m_info.cbMaxToken;}
		}

		/// <summary>
		/// Name of the package.
		/// I.e. Kerberos,NTLM,Negotiate etc.
		/// </summary>
		public string Name
		{
			get { return m_info.Name; }
		}

		/// <summary>
		/// Package commentary string.
		/// </summary>
		public string Comment
		{
			get { return m_info.Comment;}
		}

		/// <summary>
		/// Private constructor forcing creation of SSPIPackage objects
		/// over the static QueryPackage() method.
		/// </summary>
		private ATSSPIPackage(PackageTypes a_type, ATSecur32.SecPkgInfo a_info)
		{
			m_info = a_info;
			m_type = a_type;
		}

		private ATSecur32.SecPkgInfo m_info;
		private PackageTypes m_type;
	}
}
