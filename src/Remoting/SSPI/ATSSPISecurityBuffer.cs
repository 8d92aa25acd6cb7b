using System;
using System.Runtime.InteropServices;
using CALBEREL.Atlas.Exceptions;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Runtime.InteropServices;

namespace CALBEREL.Atlas.Remoting.SSPI
{
	/// <summary>
	/// KISS - sspi security buffer
	/// </summary>
	public class ATSSPISecurityBuffer : IDisposable
	{
		/// <summary>
		/// These offsets mirror the native SecBuffer layout: size, type, then pointer. On 64-bit
		/// they are 0, 4 and 8, with 16 bytes per entry; on 32-bit, 12 bytes.
		/// </summary>
		private static int OFFSET_SIZE	= 0;
		private static int OFFSET_TYPE	= Marshal.SizeOf(typeof(uint));
		private static int OFFSET_PTR	= OFFSET_TYPE + Marshal.SizeOf(typeof(uint));
		public static int SIZE_SECBUF	= OFFSET_PTR  + Marshal.SizeOf(typeof(IntPtr));

		/// <summary>
		/// The Length setter allocates a_size bytes of unmanaged memory; zero leaves no buffer.
		/// </summary>
		public ATSSPISecurityBuffer(uint a_bufferType, uint a_size)
		{
			m_arrayBase = IntPtr.Zero;
			m_maxSize	= 0;
			m_type		= a_bufferType;
			m_buffer	= IntPtr.Zero;

			Length		= a_size;

		}

		private				uint		m_length;
		private				uint		m_maxSize;
		private				uint		m_type;
		private				IntPtr		m_arrayBase;
		private				int			m_arrayElementOffset;
		private				IntPtr		m_buffer;
		private				bool		m_disposed;

		~ATSSPISecurityBuffer()
		{
			Dispose(false);
		}
		
		/// <summary>
		/// Sets or returns the current buffer data.
		/// Note that the array length is limited
		/// to the 'Length' property, which may
		/// be less than the actual array length.
		/// </summary>
		public byte[] Buffer
		{
			// Only Length bytes are returned, which may be fewer than MaxLength.
			get
			{
				byte[] retVal = new byte[ Length ];

				if ( retVal.Length == 0 )
				{
					return( retVal );
				}

				IntPtr ptrDstBuffer = this.PtrBuffer;
				System.Runtime.InteropServices.Marshal.Copy( ptrDstBuffer, retVal, 0, retVal.Length );

				return( retVal );
			}
			set
			{
				// Setting Length first makes sure the unmanaged buffer is large enough before
				// copying.
				this.Length = (uint)value.Length;

				if ( value.Length == 0 )
				{
					return;
				}

				IntPtr ptrDstBuffer = this.PtrBuffer;
				System.Runtime.InteropServices.Marshal.Copy( value, 0, ptrDstBuffer, value.Length );
			}
		}
		
		/// <summary>
		/// Copies the current buffer into a given array starting at a given 
		/// position in the destination array.
		/// </summary>
		/// <param name="a_dest">Destination buffer to copy into</param>
		/// <param name="a_destOffset">position in the destination buffer where copying from buffer starts.</param>
		public void Copy(ref byte[] a_dest, int a_destOffset)
		{
			int size =(int)Length;
			
			if ( size == 0 ) 
			{
				return;
			}
			
			// a_dest grows to offset plus Length and keeps its existing bytes. For example, a
			// 10-byte array at offset 8 with Length 6 is replaced by a 14-byte array.
			int length = a_destOffset + size;
			IntPtr ptrSrc;
			
			if ( a_dest == null )
			{
				a_dest = new byte[length];
			}
			else if ( a_dest.Length < length)
			{
				byte[] t = new byte[length];
				a_dest.CopyTo(t,0);
				a_dest = t;
			}
			ptrSrc = this.PtrBuffer;
			for (int i = 0; i < size; i++)
			{
				a_dest[a_destOffset + i] = Marshal.ReadByte(ptrSrc,i);
			}
		}

		/// <summary>
		/// Index able to a security buffer.
		/// </summary>
		public byte this[int a_idx]
		{
			get 
			{
				if (a_idx < 0 || a_idx >= Length)
				{
					throw new System.IndexOutOfRangeException();
				}
				return Marshal.ReadByte(PtrBuffer, a_idx);
			}
			set
			{
				if (a_idx < 0 || a_idx >= Length)
				{
					throw new System.IndexOutOfRangeException();
				}
				Marshal.WriteByte(PtrBuffer, a_idx, value);
			}
		}
		
		/// <summary>
		/// Max size/length of buffer that has been allocated using 
		/// the Length property.
		/// Note: If you use Buffer = array this value may or may not match 
		/// the buffer length. This is important when
		/// passing these buffers back to the com+ interop/unmanaged 
		/// code where they might be written to.
		/// </summary>
		public uint MaxLength
		{
			get { return m_maxSize; }
			set
			{
				m_maxSize = value;
				if (m_maxSize != 0)
				{
					if (m_buffer != IntPtr.Zero)
					{
						// Setting MaxLength also sets Length to the same value; zero frees the
						// buffer through the Length setter.
						this.PtrBuffer = Marshal.ReAllocHGlobal(m_buffer, new IntPtr(m_maxSize));
					}
					else
					{
						this.PtrBuffer = Marshal.AllocHGlobal((int)m_maxSize);
					}
				}
				// and inherite
				Length = m_maxSize;
			}
		}
		
		/// <summary>
		/// Length of security buffer
		/// </summary>
		public uint Length
		{
			get 
			{ 
				// While pinned, the native array entry holds the current values, since the
				// operating system may have rewritten them.
				if (!this.Pinned)
				{
					return m_length;
				}
				else
				{
					return (uint)Marshal.ReadInt32(m_arrayBase, m_arrayElementOffset + OFFSET_SIZE);
				}
			}
			set
			{
				if (value < 0)
				{
					throw new System.ArgumentOutOfRangeException();
				}
				// extend buffer if possible/needed
				if (value > m_maxSize)
				{
					m_maxSize = value;
					if (m_buffer != IntPtr.Zero)
					{
						this.PtrBuffer = Marshal.ReAllocHGlobal(m_buffer, new IntPtr(m_maxSize));
					}
					else
					{
						this.PtrBuffer = Marshal.AllocHGlobal((int)m_maxSize);
					}
				}
				else if (value == 0)
				{
					// Zero frees the memory and resets m_maxSize, so a later non-zero Length
					// allocates anew.
					IntPtr oldbuf = m_buffer;
					this.PtrBuffer = IntPtr.Zero;
					Marshal.FreeHGlobal(oldbuf);
					m_maxSize = 0;
				}
				else
				{
					// Reassigning the same pointer lets the setter bring the pinned entry back in
					// line with m_buffer.
					this.PtrBuffer = m_buffer;
				}

				m_length = value;
				if (this.Pinned)
				{
					Marshal.WriteInt32(m_arrayBase, m_arrayElementOffset + OFFSET_SIZE, (int)value);
				}
			}
		}

		/// <summary>
		/// Buffer type.
		/// </summary>
		public uint Type
		{
			get 
			{
				if (!this.Pinned)
				{
					return m_type;
				}
				else
				{
					return (uint)Marshal.ReadInt32(m_arrayBase, m_arrayElementOffset + OFFSET_TYPE);
				}
			}
			set
			{
				m_type = value;

				if (this.Pinned)
				{
					Marshal.WriteInt32(m_arrayBase, m_arrayElementOffset + OFFSET_TYPE, (int)m_type);
				}
			}
		}

		private IntPtr PtrBuffer
		{
			get 
			{
				if (m_arrayBase == IntPtr.Zero)
				{
					return m_buffer;
				}

				return Marshal.ReadIntPtr(m_arrayBase, m_arrayElementOffset + OFFSET_PTR );
			}
			set
			{
				if (this.Pinned)
				{
					IntPtr check = Marshal.ReadIntPtr(m_arrayBase, m_arrayElementOffset + OFFSET_PTR);
					if (check != value)
					{
						Marshal.WriteIntPtr(m_arrayBase, m_arrayElementOffset + OFFSET_PTR, value);
					}
				}
				m_buffer = value;
			}
		}

		private bool Pinned
		{
			get
			{
				return m_arrayBase != IntPtr.Zero;
			}
		}

		/// <summary>
		/// Writes this buffer's size, type and pointer into entry a_arrayIdx of a native SecBuffer
		/// array; from then on the properties use that entry. A second Pin is ignored. For example,
		/// index 2 on 64-bit starts at byte 32.
		/// </summary>
		internal void Pin(IntPtr a_arrayBase, int a_arrayIdx)
		{
			if (this.Pinned)
			{
				return;
			}

			m_arrayElementOffset = SIZE_SECBUF * a_arrayIdx;
			m_arrayBase = a_arrayBase;

			Marshal.WriteInt32(m_arrayBase, m_arrayElementOffset + OFFSET_SIZE, (int)m_length);
			Marshal.WriteInt32(m_arrayBase, m_arrayElementOffset + OFFSET_TYPE, (int)m_type);
			Marshal.WriteIntPtr(m_arrayBase, m_arrayElementOffset + OFFSET_PTR, m_buffer);
		}
		
		internal void Unpin()
		{
			if (!this.Pinned)
			{
				return;
			}

			// Reads back whatever the operating system wrote into the entry.
			m_length = (uint)Marshal.ReadInt32(m_arrayBase, m_arrayElementOffset + OFFSET_SIZE); 
			m_type = (uint)Marshal.ReadInt32(m_arrayBase, m_arrayElementOffset + OFFSET_TYPE); 

			IntPtr newbuf = Marshal.ReadIntPtr(m_arrayBase, m_arrayElementOffset + OFFSET_PTR);
			if (newbuf != m_buffer)
			{
				// If the entry points elsewhere, the data is copied into this object's own memory,
				// grown to at least m_length bytes.
				if (m_maxSize < m_length || m_buffer == IntPtr.Zero)
				{
					if (m_buffer != IntPtr.Zero)
					{
						m_buffer = Marshal.ReAllocHGlobal(m_buffer, new IntPtr(m_length));
					}
					else
					{
						m_buffer = Marshal.AllocHGlobal((int)m_length);
					}
					m_maxSize = m_length;
				}

				ATKernel32.CopyMemory(m_buffer, newbuf, m_length);
				// Only the bytes are copied; the memory newbuf points to is not freed here.
				Marshal.WriteIntPtr(m_arrayBase, m_arrayElementOffset + OFFSET_PTR, IntPtr.Zero);
			}

			m_arrayBase = IntPtr.Zero;
		}
		
		public void Dispose()
		{
			Dispose(true);
		}

		private void Dispose(bool a_dispose)
		{
			if (m_disposed)
			{
				return;
			}

			// Only the memory this object allocated is released.
			if( m_buffer != IntPtr.Zero )
			{
				Marshal.FreeHGlobal(m_buffer);
			}
			m_disposed = true;
		}
	}
}
