using System;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Runtime.InteropServices;

namespace CALBEREL.Atlas.Remoting.SSPI
{
	/// <summary>
	/// Credentials handle, represents from ATSSPIPackage.QueryPackage our the registry.
	/// </summary>
	public class ATSSPICredentialsHandle : IDisposable
	{
		public ATSSPICredentialsHandle()
		{
			// Starts invalid, so Dispose skips freeing a handle that was never acquired.
			m_hCredential.Invalidate();
		}

		/// <summary>
		/// Creates a credentials handle for the given principal, package and credentialuse.
		/// </summary>
		/// <param name="a_principal">Name of principal to create default credentials for.</param>
		/// <param name="a_package">Name of the package to create a credential handle for.</param>
		/// <param name="a_credentialUse">Intended use for credentail. Can be Inbound, Outbound or BothATSecur32.SECPKG_CRED_INBOUND,ATSecur32.SECPKG_CRED_OUTBOUND,ATSecur32.SECPKG_CRED_BOTH.</param>
		public uint AcquireCredentialsHandle(string a_principal,ATSSPIPackage a_package, CredentialUse a_credentialUse)
		{
			// Recorded before the call, so Package is set even when acquisition throws.
			m_package = a_package;
			uint retcode = ATSecur32.AcquireCredentialsHandle(a_principal,
				a_package.Name,
				(uint)a_credentialUse,
				IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
				ref m_hCredential, ref m_expiry);
			// Only error codes throw; other non-zero status codes are returned to the caller.
			if (ATSecur32.IsError(retcode))
			{
				throw new ATSSPIException(retcode);
			}
			return retcode;
		}

		/// <summary>
		/// Returned the credentials handle directly.
		/// </summary>
		public ATSecur32.CredHandle Handle
		{
			get { return m_hCredential;	}
		}
		
		public ATSSPIPackage Package
		{
			get { return m_package;	}
		}

		~ATSSPICredentialsHandle()
		{
			// Finalizer path: only the unmanaged handle is released.
			Dispose(false);
		}

		/// <summary>
		/// Free the credential handle. This method is implementation of the dispose-pattern.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Private dispose method.
		/// </summary>
		/// <param name="a_indispose">True if being call within the dispose method.</param>
		private void Dispose(bool a_indispose)
		{
			if (m_disposed)
			{
				return;
			}
			if (m_hCredential.Valid)
			{
				// The return code is ignored. The handle is invalidated so it is never freed
				// twice.
				ATSecur32.FreeCredentialsHandle(ref m_hCredential);
				// there is no error check because this function is called with the garbage collector
				// during this call exceptions (new exceptions) are ignored!
				m_hCredential.Invalidate();
			}
			m_disposed = true;
		}

		/// <summary>
		/// The values are passed unchanged as the credential-use argument of
		/// AcquireCredentialsHandle.
		/// </summary>
		public enum CredentialUse : uint
		{
			Inbound		= 1,
			Outbound	= 2,
			Both		= 3,
			Default		= 4,
			Reserved	= 0xF0000000
		}

		private ATSSPIPackage m_package;
		public	ATSecur32.CredHandle	m_hCredential;
		private ATSecur32.TimeStamp		m_expiry;
		private bool m_disposed;
	}
}
