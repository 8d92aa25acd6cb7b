using CALBEREL.Atlas.Runtime.InteropServices;
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace CALBEREL.Atlas.Remoting.SSPI
{
    /// <summary>
    /// Class representing a server side security context
    /// </summary>
    public class ATSSPIServerSecurityContext : ATSSPISecurityContext, IDisposable
    {
        #region privates
        /// <summary>
        /// Flag whether the ressource has been freed
        /// </summary>
        private bool m_disposed;
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="a_serverCredential">Security context of the server</param>
        public ATSSPIServerSecurityContext(ATSSPICredentialsHandle a_serverCredential)
            : base(a_serverCredential)
        {

        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~ATSSPIServerSecurityContext()
        {
        }

        #region public methods
        /// <summary>
        /// Based on the requests and data, provided by the client, the server can check, whether a client is authorized to access the server
        /// </summary>
        /// <param name="a_contectReq">Request from client</param>
        /// <param name="a_data">Data from client</param>
        /// <returns>Operation result - Error code</returns>
        public uint AcceptSecurityContext(uint a_contectReq, byte[] a_data)
        {
            // Call once per token received from the client, starting with null data, until
            // Authenticated returns true. After each call, Data holds the token to send back.
            // Errors are thrown as ATSSPIException.
            uint l_ret = ATSecur32.SEC_E_OK;
            GCHandle l_contextHandle = new GCHandle();
            try
            {
                //
                // In input SecBuffer, set id send to us from client (null for first call)
                //
                IntPtr l_inBufId;
                // The first call has no client token, so no input buffer is passed.
                if (a_data != null)
                {
                    m_inBuf[0].Buffer = a_data;
                    l_inBufId = m_inBuf.Pin();
                }
                else
                {
                    l_inBufId = IntPtr.Zero;
                }

                //
                // Out SecBuffer will retreive the id to send to a client
                //
                m_outBuf[0].Length = m_outBuf[0].MaxLength;
                m_outBuf[0].Type = ATSecur32.SECBUFFER_TOKEN;

                //
                // Allocate the memory for security context handle
                //
                IntPtr l_newContextId = new IntPtr(0);
                // On the first call the context pointer stays null, so SSPI creates a new context
                // in m_context. Later calls pass the address of the existing handle, pinned so it
                // cannot move during the call.
                if (m_context.Valid)
                {
                    //
                    // Pin the context
                    //
                    l_contextHandle = GCHandle.Alloc(m_context, GCHandleType.Pinned);
                    l_newContextId = l_contextHandle.AddrOfPinnedObject();
                }

                //
                // Call API to accept the client
                //
                uint l_attr = 0;
                l_ret = ATSecur32.AcceptSecurityContext(
                    ref m_credential.m_hCredential,
                    l_newContextId,                // 0 in first call
                    l_inBufId,                     // incoming data from client
                    a_contectReq,                  // attributes in client request ( AcceptContextRequests.ASC_REQ_CONFIDENTIALITY | AcceptContextRequests.ASC_REQ_INTEGRITY )
                    ATSecur32.SECURITY_NETWORK_ATTR,
                    ref m_context,                 // return the context handle
                    m_outBuf.Pin(),                // accept generated output
                    ref l_attr,
                    ref m_expiry);

                if (ATSecur32.IsError(l_ret)) { throw new ATSSPIException(l_ret); }
            }
            finally
            {
                //
                // Free the allocated memory
                //
                if (l_contextHandle.IsAllocated) { l_contextHandle.Free(); }

                //
                // Unpin the buffers
                //
                m_inBuf.Unpin();
                m_outBuf.Unpin();
            }
            return l_ret;
        }

        /// <summary>
        /// Getting The client security token after AcceptSecurityContext has returned
        /// </summary>
        public IntPtr ClientSecurityToken
        {
            get
            {
                // Each read returns a new token handle from QuerySecurityContextToken. The getter
                // does not close it, so the caller releases it with CloseHandle, as GetUserSID
                // does.
                IntPtr l_pClientUserToken = IntPtr.Zero;
                try
                {
                    uint l_ret = 0;
                    l_ret = ATSecur32.QuerySecurityContextToken(ref m_context, ref l_pClientUserToken);
                    if (l_ret != 0) { throw new ATSSPIException(l_ret); }

                    return l_pClientUserToken;
                }
                catch
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns null when no token can be obtained for the context.
        /// </summary>
        public ATSID GetUserSID()
        {
            var l_pClientUserToken = IntPtr.Zero;
            var l_ptUserSID = IntPtr.Zero;
            try
            {
                if (ATSecur32.QuerySecurityContextToken(ref m_context, ref l_pClientUserToken) != 0)
                    return null;
                int l_dwLength = 0;
                // This first call with a zero-length buffer only reports the required size in
                // l_dwLength.
                ATAdvapi32.GetTokenInformation(l_pClientUserToken, ATAdvapi32.TOKEN_INFORMATION_CLASS.TokenUser, IntPtr.Zero, 0, ref l_dwLength);
                l_ptUserSID = Marshal.AllocHGlobal(l_dwLength);
                ATAdvapi32.GetTokenInformation(l_pClientUserToken, ATAdvapi32.TOKEN_INFORMATION_CLASS.TokenUser, l_ptUserSID, (uint)l_dwLength, ref l_dwLength);
                ATAdvapi32.TOKEN_USER l_tokUser = (ATAdvapi32.TOKEN_USER)Marshal.PtrToStructure(l_ptUserSID, typeof(ATAdvapi32.TOKEN_USER));
                // The SID pointer points into l_ptUserSID, so the ATSID is created before finally
                // frees that buffer.
                return ATSID.Create(l_tokUser.User.Sid);
            }
            finally
            {
                // The token handle is closed on every path, including the early null return.
                if (l_pClientUserToken != IntPtr.Zero)
                    ATKernel32.CloseHandle(l_pClientUserToken);
                if (l_ptUserSID != IntPtr.Zero)
                    Marshal.FreeHGlobal(l_ptUserSID);
            }
        }
        #endregion

        #region Disposing the object will free allocated memory
        /// <summary>
        /// This public method will destroy the context and free the resources. context object is not usable
        /// after this method call, need to create a new object
        /// </summary>
        public override void Dispose()
        {
            // Releases this class's state first, then the base class deletes the context and the
            // buffers.
            Dispose(true);
            base.Dispose();
        }

        /// <summary>
        /// This method will do the actual cleanup operation
        /// </summary>
        /// <param name="a_disposing"></param>
        private void Dispose(bool a_disposing)
        {
            if (m_disposed) 
                return;           

            m_disposed = true;
        }

        #endregion Disposing the object will free allocated memory
    }
}
