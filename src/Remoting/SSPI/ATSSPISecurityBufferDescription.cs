/*
 * Builds a native buffer-description block for unmanaged calls from a list of ATSSPISecurityBuffer
 * objects. The block is a header of version, count and array pointer, followed inline by one entry
 * per buffer. Buffers are added first. Pin then allocates the block, writes the header and has
 * each buffer write itself into its slot. Unpin has every buffer read its slot back before the
 * block is freed.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using CALBEREL.Atlas.Runtime.InteropServices;
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas.Remoting.SSPI
{
	/// <summary>
	/// Security buffer description.
	/// </summary>
	public class ATSSPISecurityBufferDescription : IDisposable
	{
		/// <summary>
		/// Header offsets: version and count are 32-bit, then a native pointer, then the entry
		/// array. On 64-bit this gives 0, 4, 8 and 16; on 32-bit it gives 0, 4, 8 and 12.
		/// </summary>
		private static int OFFSET_VERSION	= 0;
		private static int OFFSET_COUNT		= OFFSET_VERSION + Marshal.SizeOf(typeof(uint));
		private static int OFFSET_PTR		= OFFSET_COUNT	 + Marshal.SizeOf(typeof(uint));
		private static int OFFSET_ARRAY		= OFFSET_PTR	 + Marshal.SizeOf(typeof(IntPtr));
		public ATSSPISecurityBufferDescription()
		{
			m_buffers = new ArrayList();
			m_secBufDesc = IntPtr.Zero;
		}

		private	ArrayList	m_buffers;
		private IntPtr		m_secBufDesc;
		private bool		m_disposed;

		~ATSSPISecurityBufferDescription()
		{
			Dispose(false);
		}
		public void AddBuffer(ATSSPISecurityBuffer a_buffer)
		{
			// The block's size and count are fixed when Pin runs, so buffers may only be added
			// while unpinned.
			if (m_secBufDesc != IntPtr.Zero)
			{
				throw new InvalidOperationException(ResX.Ids_Ex_noPinForObject);
			}
			m_buffers.Add(a_buffer);
		}
		/// <summary>
		/// Indexer for encapsulated security buffers.
		/// </summary>
		public ATSSPISecurityBuffer this[int a_idx]
		{
			get
			{
				return m_buffers[a_idx] as ATSSPISecurityBuffer;
			}
		}
        /// <summary>
        /// Pin buffer definition for External (unmanaged) calls.
        /// </summary>
        /// <returns>Pinned address of struct.</returns>
        public IntPtr Pin()
        {
            // Pinning twice returns the existing block. Its size is the header plus SIZE_SECBUF
            // per buffer, so three buffers on 64-bit need 16 + 3 × 16 = 64 bytes.
            if (m_secBufDesc == IntPtr.Zero)
            {
                int sizeSecBufDesc	= 
                    Marshal.SizeOf(typeof(uint))				//<version>
                    + Marshal.SizeOf(typeof(uint))				//<cbBuffers>
                    + Marshal.SizeOf(typeof(IntPtr))			//<pvBuffers>
                    + ATSSPISecurityBuffer.SIZE_SECBUF*m_buffers.Count;	

                m_secBufDesc	=Marshal.AllocHGlobal(sizeSecBufDesc);
			
                // no version marshalling
                Marshal.WriteInt32(m_secBufDesc, OFFSET_VERSION,0);
                Marshal.WriteInt32(m_secBufDesc, OFFSET_COUNT,m_buffers.Count);
                // The array lives in the same allocation right after the header, so one
                // FreeHGlobal releases both.
                IntPtr varray	=new IntPtr(m_secBufDesc.ToInt64()+OFFSET_ARRAY); 
                Marshal.WriteIntPtr(m_secBufDesc, OFFSET_PTR, varray);
                for (int i = 0; i < m_buffers.Count; i++)
                {
                    ATSSPISecurityBuffer buf = m_buffers[i] as ATSSPISecurityBuffer;
                    buf.Pin(varray, i);
                }
            }
            return m_secBufDesc;
        }
		
		/// <summary>
		/// Unpins the security buffer array. Needed to read back security buffer arrays
		/// after receiving it into a buffer.
		/// </summary>
		public void Unpin()
		{
			// Each buffer must copy its slot back before the block is freed below; calling this
			// while unpinned does nothing.
			if (m_secBufDesc != IntPtr.Zero)
			{
				for (int i=0; i < m_buffers.Count; i++)
				{
					ATSSPISecurityBuffer buf = m_buffers[i] as ATSSPISecurityBuffer;
					buf.Unpin();
				}
				Marshal.FreeHGlobal(m_secBufDesc);
				m_secBufDesc = IntPtr.Zero;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}

		private void Dispose(bool a_indispose)
		{
			if (m_disposed)
			{
				return;
			}
			if (! a_indispose)
			{
				m_buffers = null;
			}
			if (m_secBufDesc != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(m_secBufDesc);
				m_secBufDesc = IntPtr.Zero;
			}
			m_disposed = true;
		}

	}
}
