using CALBEREL.Atlas.Cryptography;
using CALBEREL.Atlas.Runtime.InteropServices;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace CALBEREL.Atlas.Remoting.SSPI
{
    /// <summary>
    /// This class encapsulates the SSPI security context for client and server
    /// </summary>
    public class ATSSPISecurityContext : IDisposable
    {
        #region fields
        /// <summary>
        /// The credentials of the client or server
        /// </summary>
        protected ATSSPICredentialsHandle m_credential;
        /// <summary>
        /// The SSPI context of client or server
        /// </summary>
        protected ATSecur32.CtxtHandle m_context;
        /// <summary>
        /// Expiry time of the security context
        /// </summary>
        protected ATSecur32.TimeStamp m_expiry;
        /// <summary>
        /// Security output buffer
        /// </summary>
        protected ATSSPISecurityBufferDescription m_outBuf;
        /// <summary>
        /// Security input buffer
        /// </summary>
        protected ATSSPISecurityBufferDescription m_inBuf;
        /// <summary>
        /// Flag indicating whether ressources have been disposed
        /// </summary>
        private bool m_disposed = false;
        #endregion

        #region construction
        /// <summary>
        /// Initialize instance of the ATSSPISecurityContext class
        /// </summary>
        public ATSSPISecurityContext(ATSSPICredentialsHandle a_credential)
        {
            // The context owns its SSPI context handle and the two token buffers, but not the
            // credential. Dispose never releases m_credential, so the caller keeps the credential
            // alive while this object is used and frees it afterwards.
            m_credential = a_credential;
            // Starts without a context. The first handshake call creates it, and Dispose deletes
            // the handle only once it is valid.
            m_context.Invalidate();
            //
            // Prepare the buffer for output and input:
            //
            ATSSPISecurityBuffer outTokenBuffer = new ATSSPISecurityBuffer(ATSecur32.SECBUFFER_TYPE.SECBUFFER_TOKEN, m_credential.Package.MaxToken);
            // Both token buffers are sized to the package's MaxToken so any handshake token fits.
            // They are created once and reused for every round of the handshake.
            m_outBuf = new ATSSPISecurityBufferDescription();
            m_outBuf.AddBuffer(outTokenBuffer);
            ATSSPISecurityBuffer inTokenBuffer = new ATSSPISecurityBuffer(ATSecur32.SECBUFFER_TYPE.SECBUFFER_TOKEN, m_credential.Package.MaxToken);
            // Receives the peer's token on each round.
            m_inBuf = new ATSSPISecurityBufferDescription();
            m_inBuf.AddBuffer(inTokenBuffer);
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~ATSSPISecurityContext()
        {
            //
            // Release client context 
            //
            Dispose(false);
        }
        #endregion

        #region properties
        /// <summary>
        /// Getting data from SSPI buffers
        /// in case of client: client token to send
        /// in case of server: server token to send
        /// </summary>
        public byte[] Data
        {
            // After each handshake call this holds the token that must be sent to the peer. The
            // next call overwrites it, so send or copy it first.
            get { return m_outBuf[0].Buffer; }
        }

        /// <summary>
        /// Getting data from SSPI buffers
        /// in case of client: client token to send
        /// in case of server: server token to send
        /// </summary>
        /// <param name="a_dest">Array to be filled with the data</param>
        /// <param name="a_desOffset">Position in data to copy to</param>
        public void CopyData(ref byte[] a_dest, int a_desOffset)
        {
            m_outBuf[0].Copy(ref a_dest, a_desOffset);
        }
        #endregion

        #region help methods to inspect the error code
        /// <summary>
        /// Test whether an error occured
        /// </summary>
        /// <param name="a_error">Error Code</param>
        /// <returns>True in cas of error</returns>
        public static bool Failed(uint a_error)
        {
            // Only SEC_E_OK and the three continue/complete codes count as success. Any other
            // code, including other informational ones, is reported as a failure.
            return !((a_error == ATSecur32.SEC_E_OK)
                || (a_error == ATSecur32.SEC_I_COMPLETE_AND_CONTINUE)
                || (a_error == ATSecur32.SEC_I_CONTINUE_NEEDED)
                || (a_error == ATSecur32.SEC_I_COMPLETE_NEEDED));
        }

        /// <summary>
        /// Test whether the authentication is finished
        /// </summary>
        /// <param name="a_error">Error Code</param>
        /// <returns>True if authentication is finished</returns>
        public static bool Authenticated(uint a_error)
        {
            // Only SEC_E_OK ends the handshake; the continue and complete codes mean more steps
            // remain.
            return (a_error == ATSecur32.SEC_E_OK);
        }

        /// <summary>
        /// Test whether the handshake has to be completed
        /// </summary>
        /// <param name="a_error">Error Code</param>
        /// <returns>True if completion is needed</returns>
        public static bool CompletionNeeded(uint a_error)
        {
            // SEC_I_COMPLETE_AND_CONTINUE is true both here and in ContinueNeeded. The caller
            // completes the token first, then still sends Data and waits for another round.
            return (a_error == ATSecur32.SEC_I_COMPLETE_AND_CONTINUE || a_error == ATSecur32.SEC_I_COMPLETE_NEEDED);
        }

        /// <summary>
        /// Test whether the handshake has to be continued
        /// </summary>
        /// <param name="a_error">Error Code</param>
        /// <returns>True if continuation is needed</returns>
        public static bool ContinueNeeded(uint a_error)
        {
            return (a_error == ATSecur32.SEC_I_CONTINUE_NEEDED || a_error == ATSecur32.SEC_I_COMPLETE_AND_CONTINUE);
        }
        #endregion

        #region Complete the authentication handshake (if SSPI tells that is needed - CompletionNeeded)
        /// <summary>
        /// Based on the provided data, completes the authentication between client and server
        /// </summary>
        /// <returns>Operation result</returns>
        public uint CompleteAuthToken()
        {
            // Must run on the output buffer of the handshake call that asked for completion,
            // before the next call replaces it.
            uint l_ret = ATSecur32.SEC_E_OK;
            try
            {
                //
                // Complete the handshake
                //
                l_ret = ATSecur32.CompleteAuthToken(ref m_context, m_outBuf.Pin());
                if (ATSecur32.IsError(l_ret)) { throw new ATSSPIException(l_ret); }
            }
            finally
            {
                // Unpinned in finally so a thrown error does not leave the buffer pinned.
                m_outBuf.Unpin();
            }
            return l_ret;
        }
        #endregion

        #region signature handling (base64)
        /// <summary>
        /// signs the message and returns to the caller a block with the Base64-encoded
        /// signature followed by the message. The recipient checks it with the
        /// VerifyMessage call.
        /// </summary>
        /// <param name="a_src">message to sign</param>
        /// <param name="a_dst">block that is sent to the recipient</param>
        public void SignMessageBlock(ref byte[] a_src, ref byte[] a_dst)
        {
            byte[] l_signature = null;

            SignMessage(ref a_src, out l_signature);

            // convert the signature to Base64 to make for easier handling
            // on the recipient's side
            byte[] l_base64Signature = null;
            ATCryptographyBaseServices.ToBase64(l_signature, out l_base64Signature);
            // build a string to send, starting with a size field, then the 
            // signature and lastly the message itself.
            MemoryStream l_stream = new MemoryStream(4 + l_base64Signature.Length + a_src.Length);
            BinaryWriter l_writer = new BinaryWriter(l_stream);
            l_writer.Write(l_base64Signature.Length);
            l_writer.Write(l_base64Signature);
            // The message has no length field of its own. It runs to the end of the block, and
            // VerifyMessageBlock reads it that way.
            l_writer.Write(a_src);
            a_dst = l_stream.ToArray();
        }

        /// <summary>
        /// signs the message and returns to the caller a stream with the Base64-encoded
        /// signature followed by the message. The recipient checks it with the
        /// VerifyMessage call.
        /// </summary>
        /// <param name="a_stream">message to sign</param>
        public Stream SignMessage(Stream a_stream)
        {
            // The stream must be seekable. It is rewound and read in full from the start, whatever
            // its current position.
            a_stream.Position = 0;
            // ReadBytes reads on until the whole length is in, however little each Read returns.
            Byte[] tmpSrc = new BinaryReader(a_stream).ReadBytes((int)a_stream.Length);

            byte[] l_signature = null;
            SignMessage(ref tmpSrc, out l_signature);

            // convert the signature to Base64 to make for easier handling
            // on the recipient's side
            byte[] l_base64Signature = null;
            ATCryptographyBaseServices.ToBase64(l_signature, out l_base64Signature);
            // build a string to send, starting with a size field, then the 
            // signature and lastly the message itself.
            a_stream.Position = 0;
            // The int casts limit the message to int.MaxValue bytes.
            MemoryStream l_stream = new MemoryStream(4 + l_base64Signature.Length + (int)a_stream.Length);
            BinaryWriter l_writer = new BinaryWriter(l_stream);
            l_writer.Write(l_base64Signature.Length);
            l_writer.Write(l_base64Signature);
            // Same layout as SignMessageBlock: length prefix, Base64 signature, raw message.
            l_writer.Write(new BinaryReader(a_stream).ReadBytes((int)a_stream.Length));
            // The returned stream's position is left after the last written byte, so readers
            // rewind it first.
            return l_stream;
        }

        /// <summary>
        /// Reads the layout written by SignMessageBlock. A bad signature surfaces as the exception
        /// thrown by VerifyMessage, so true is returned only when no exception occurred.
        /// </summary>
        public bool VerifyMessageBlock(ref byte[] a_src, ref byte[] a_dst)
        {
            MemoryStream l_stream = new MemoryStream(a_src);

            BinaryReader l_reader = new BinaryReader(l_stream);
            // The prefix is read as a little-endian Int32, matching BinaryWriter on the sending
            // side.
            int l_length = l_reader.ReadInt32();
            byte[] l_base64Signature = l_reader.ReadBytes(l_length);

            byte[] l_signature;
            ATCryptographyBaseServices.FromBase64(l_base64Signature, out l_signature);

            // read the remainder of the stream
            MemoryStream l_msgStream = new MemoryStream();
            byte[] l_buffer = new byte[1000];

            // Everything after the signature is the message, copied in 1000-byte chunks until Read
            // returns 0.
            int l_cnt = l_stream.Read(l_buffer, 0, 1000);

            while (l_cnt > 0)
            {
                l_msgStream.Write(l_buffer, 0, l_cnt);
                l_cnt = l_stream.Read(l_buffer, 0, 1000);

            }
            a_dst = l_msgStream.ToArray();
            VerifyMessage(ref a_dst, ref l_signature);
            return true;
        }

        /// <summary>
        /// Unlike SignMessage, this does not rewind, so the stream must be positioned at the length
        /// prefix. The message runs to the end of the stream.
        /// </summary>
        public Stream VerifyMessage(Stream a_stream)
        {
            // read out the signature to a string and convert it from Base64 format
            // to binary for the call to VerifyMessage
            BinaryReader l_reader = new BinaryReader(a_stream);
            int l_length = l_reader.ReadInt32();
            byte[] l_base64Signature = l_reader.ReadBytes(l_length);

            byte[] l_signature;
            ATCryptographyBaseServices.FromBase64(l_base64Signature, out l_signature);

            // read the remainder of the stream
            MemoryStream l_msgStream = new MemoryStream();
            byte[] l_buffer = new byte[1000];

            int l_cnt = a_stream.Read(l_buffer, 0, 1000);
            while (l_cnt > 0)
            {
                l_msgStream.Write(l_buffer, 0, l_cnt);
                l_cnt = a_stream.Read(l_buffer, 0, 1000);
            }

            byte[] l_data = l_msgStream.ToArray();

            this.VerifyMessage(ref l_data, ref l_signature);

            // Rewound so the caller reads the verified message from its first byte.
            l_msgStream.Position = 0;

            return l_msgStream;
        }
        #endregion

        #region encryption handling (base64)
        /// <summary>
        /// encrypts the message and returns to the caller a Base64-encoded string.  
        /// the message cannot be read by the recipient unless the recipient uses the 
        /// DecryptMessage call.
        /// </summary>
        /// <param name="a_src">message to encrypt</param>
        /// <param name="a_dst">safely encoded string that is sent to the recipient</param>
        public void EncryptMessageBlock(ref byte[] a_src, ref byte[] a_dst)
        {
            // The result is Base64 text of the encrypted block (token, data and padding), so it
            // can be carried as text. DecryptMessageBlock or DecryptMessage reverses it.
            byte[] l_encryptedMsg = null;

            EncryptMessage(ref a_src, out l_encryptedMsg);


            //base64 encode the encrypted message
            ToBase64Transform l_base64 = new ToBase64Transform();
            MemoryStream l_ms = new MemoryStream();
            CryptoStream l_encStream = new CryptoStream(l_ms, l_base64, CryptoStreamMode.Write);

            //write the encrypted message
            l_encStream.Write(l_encryptedMsg, 0, l_encryptedMsg.Length);
            // ToBase64Transform encodes 3 input bytes at a time, and FlushFinalBlock encodes the
            // last 1 or 2 bytes with '=' padding. For 20 encrypted bytes the output is 28
            // characters; without the flush only 24 would be written.
            l_encStream.FlushFinalBlock();

            //return the base64-encoded string
            a_dst = l_ms.ToArray();
        }

        /// <summary>
        /// encrypts the message and returns to the caller a Base64-encoded string.  
        /// the message cannot be read by the recipient unless the recipient uses the 
        /// DecryptMessage call.
        /// </summary>
        /// <param name="a_stream">message to encrypt</param>
        public Stream EncryptMessage(Stream a_stream)
        {
            // The stream must be seekable; it is read in full from position 0.
            a_stream.Position = 0;
            // ReadBytes reads on until the whole length is in, however little each Read returns.
            Byte[] tmpSrc = new BinaryReader(a_stream).ReadBytes((int)a_stream.Length);

            byte[] l_encryptedMsg = null;
            EncryptMessage(ref tmpSrc, out l_encryptedMsg);


            //base64 encode the encrypted message
            ToBase64Transform l_base64 = new ToBase64Transform();
            MemoryStream l_ms = new MemoryStream();
            CryptoStream l_encStream = new CryptoStream(l_ms, l_base64, CryptoStreamMode.Write);

            //write the encrypted message
            l_encStream.Write(l_encryptedMsg, 0, l_encryptedMsg.Length);
            // Same final-block flush as in EncryptMessageBlock.
            l_encStream.FlushFinalBlock();

            //return the base64-encoded string
            l_ms.Position = 0;
            return l_ms;
        }

        /// <summary>
        /// Expects the Base64 text produced by EncryptMessageBlock or EncryptMessage. A
        /// FromBase64Transform created this way skips whitespace, so line breaks in the text are
        /// tolerated.
        /// </summary>
        public void DecryptMessageBlock(ref byte[] a_src, ref byte[] a_dst)
        {
            //convert the encrypted message from base64 encoding
            FromBase64Transform l_base64 = new FromBase64Transform();
            MemoryStream l_ms = new MemoryStream();
            CryptoStream l_encStream = new CryptoStream(l_ms, l_base64, CryptoStreamMode.Write);
            l_encStream.Write(a_src, 0, a_src.Length);
            // Decodes any characters still held by the transform; without it the end of the
            // encrypted block can be missing.
            l_encStream.FlushFinalBlock();

            //DecryptMessage
            byte[] l_encryptedMsg = l_ms.ToArray();
            DecryptMessage(ref l_encryptedMsg, out a_dst);
        }

        /// <summary>
        /// Reads Base64 text from the current position to the end of the stream; the stream is not
        /// rewound.
        /// </summary>
        public Stream DecryptMessage(Stream a_stream)
        {
            //convert the encrypted message from base64 encoding
            FromBase64Transform l_base64 = new FromBase64Transform();
            MemoryStream l_ms = new MemoryStream();
            CryptoStream l_encStream = new CryptoStream(l_ms, l_base64, CryptoStreamMode.Write);
            byte[] l_buffer = new byte[1000];

            var l_cnt = a_stream.Read(l_buffer, 0, 1000);
            while (l_cnt > 0)
            {
                l_encStream.Write(l_buffer, 0, l_cnt);
                l_cnt = a_stream.Read(l_buffer, 0, 1000);
            }

            l_encStream.FlushFinalBlock();

            //DecryptMessage
            byte[] l_encryptedMsg = l_ms.ToArray();
            byte[] l_msg;
            DecryptMessage(ref l_encryptedMsg, out l_msg);
            MemoryStream l_result = new MemoryStream(l_msg);
            l_result.Position = 0;
            // no error
            return l_result;
        }
        #endregion

        #region low level service methods
        /// <summary>
        /// Signs the message for secure transport from the
        /// client to the server.  The signing bytes are returned
        /// to the caller and it is those bytes that should be
        /// sent to the server along with the message itself.
        /// Think of the process as follows:
        /// ClientEncryptService->SignMessage->VerifyMessage->ServerDecryptService
        /// 
        /// This method should be called by your client to sign
        /// a message to be sent to the server.
        /// </summary>
        /// <param name="a_inData">The data that should be signed</param>
        /// <param name="a_signature">The signature</param>
        public uint SignMessage(ref byte[] a_inData, out byte[] a_signature)
        {
            // a_signature stays null unless MakeSignature succeeds. Errors are thrown as
            // ATSSPIException rather than returned.
            a_signature = null;
            uint ret = ATSecur32.SEC_E_OK;

            ATSSPISecurityBuffer bufOut = null;
            ATSSPISecurityBuffer bufIn = null;
            ATSSPISecurityBufferDescription sbufDesc = null;
            try
            {
                //
                // Query the buffer sizes
                //
                ATSecur32.SecPkgContext_Sizes sizes = new ATSecur32.SecPkgContext_Sizes();
                ret = Sizes(ref sizes);
                if (ATSecur32.IsError(ret)) { throw new ATSSPIException(ret); }

                //
                // Fill the output buffer
                //
                bufOut = new ATSSPISecurityBuffer(ATSecur32.SECBUFFER_TYPE.SECBUFFER_TOKEN, sizes.cbMaxSignature);

                //
                // Fill the input buffer
                //
                bufIn = new ATSSPISecurityBuffer(ATSecur32.SECBUFFER_TYPE.SECBUFFER_DATA, (uint)a_inData.Length);
                bufIn.Buffer = a_inData;

                //
                // Create the buffer description
                //
                sbufDesc = new ATSSPISecurityBufferDescription();
                // Buffer order is data, then token. The signature is read back from index 1, so
                // the order and that index must change together.
                sbufDesc.AddBuffer(bufIn);
                sbufDesc.AddBuffer(bufOut);
           
                //
                // Create the signature
                //
                ret = ATSecur32.MakeSignature(ref m_context, 0, sbufDesc.Pin(), 0);
                if (ATSecur32.IsError(ret)) { throw new ATSSPIException(ret); }

                //
                // Copy the output
                //
                sbufDesc.Unpin();
                // Index 1 is the token buffer, which now holds the signature.
                sbufDesc[1].Copy(ref a_signature, 0);
            }
            finally
            {
                // Dispose buffers
                if (bufOut != null) { bufOut.Dispose(); }
                if (bufIn != null) { bufIn.Dispose(); }
                if (sbufDesc != null) { sbufDesc.Dispose(); }
            }
            // return result
            return ret;
        }

        /// <summary>
        /// Verifies that a message sent from the client was digitally
        /// signed by a client and not tampered with in any way.  This method
        /// should be called by your SERVER to verify a message sent from 
        /// a client.  Think of the process as follows:
        /// ClientEncryptService->SignMessage->VerifyMessage->ServerDecryptService
        /// </summary>
        /// <param name="a_signature">The signature returned by SignMessage</param>
        /// <param name="a_inData">The data that was signed by <i>SignMessage</i></param>
        public uint VerifyMessage(ref byte[] a_inData, ref byte[] a_signature)
        {
            // The signature and the message arrive separately. A failed check throws
            // ATSSPIException.
            uint ret = ATSecur32.SEC_E_OK;

            // Declare an input buffer using extra message data
            ATSSPISecurityBuffer bufSign = null;
            ATSSPISecurityBuffer bufIn = null;
            ATSSPISecurityBufferDescription sbufDesc = null;
            try
            {
                //
                // Fill the signature buffer
                //
                bufSign = new ATSSPISecurityBuffer(ATSecur32.SECBUFFER_TYPE.SECBUFFER_TOKEN, (uint)a_signature.Length);
                bufSign.Buffer = a_signature;

                //
                // Fill the input buffer
                //
                bufIn = new ATSSPISecurityBuffer(ATSecur32.SECBUFFER_TYPE.SECBUFFER_DATA, (uint)a_inData.Length);
                bufIn.Buffer = a_inData;

                //
                // Create the buffer description
                //
                sbufDesc = new ATSSPISecurityBufferDescription();
                // Same data-then-token order that SignMessage used.
                sbufDesc.AddBuffer(bufIn);
                sbufDesc.AddBuffer(bufSign);

                //
                // Verify the signature
                //
                uint qop = 0;
                ret = ATSecur32.VerifySignature(ref m_context, sbufDesc.Pin(), 0, ref qop);
                sbufDesc.Unpin();
                if (ATSecur32.IsError(ret)) { throw new ATSSPIException(ret); }
            }
            finally
            {
                // Dispose buffers
                if (bufSign != null) { bufSign.Dispose(); }
                if (bufIn != null) { bufIn.Dispose(); }
                if (sbufDesc != null) { sbufDesc.Dispose(); }
            }
            // return result
            return ret;
        }

        /// <summary>
        /// This method accepts data and a signature and verifies that the data
        /// received was from the designated client.  It then converts the message
        /// into plain message text that can be read.  The server should calls this method.
        /// </summary>
        /// <param name="a_inData">encrypted message and signature from client</param>
        /// <param name="a_outData">returns the plain message text</param>
        public uint DecryptMessage(ref byte[] a_inData, out byte[] a_outData)
        {
            // The whole encrypted block is passed as one STREAM buffer, and the package finds
            // token, data and padding inside it. The plaintext is reported through the DATA buffer
            // at index 1, which starts empty.
            uint ret = ATSecur32.SEC_E_OK;
            a_outData = null;

            // Declare an input buffer using extra message data
            ATSSPISecurityBuffer bufIn = null;
            ATSSPISecurityBuffer bufOut = null;
            ATSSPISecurityBufferDescription sbufDesc = null;
            try
            {
                //
                // Query the buffer sizes
                //
                ATSecur32.SecPkgContext_Sizes sizes = new ATSecur32.SecPkgContext_Sizes();
                ret = Sizes(ref sizes);
                if (ATSecur32.IsError(ret)) { throw new ATSSPIException(ret); }

                //
                // Fill the signature buffer
                //
                bufIn = new ATSSPISecurityBuffer(ATSecur32.SECBUFFER_TYPE.SECBUFFER_STREAM, (uint)a_inData.Length);
                // Input must be exactly the concatenation written by EncryptMessage.
                bufIn.Buffer = a_inData;

                //
                // Fill the out buffer
                //
                bufOut = new ATSSPISecurityBuffer(ATSecur32.SECBUFFER_TYPE.SECBUFFER_DATA, 0);

                //
                // Create the buffer description
                //
                sbufDesc = new ATSSPISecurityBufferDescription();

                //
                // SecBufferDesc with signature and data before encryption
                //
                // SECBUFFER_STREAM + SECBUFFER_DATA
                sbufDesc.AddBuffer(bufIn);
                sbufDesc.AddBuffer(bufOut);

                //
                // SecBufferDesc with signature and data after encryption
                //
                // SECBUFFER_STREAM + SECBUFFER_DATA
                uint qop = 0;
                ret = ATSecur32.DecryptMessage(ref m_context, sbufDesc.Pin(), 0, ref qop);
                if (ATSecur32.IsError(ret)) { throw new ATSSPIException(ret); }

                //
                // Copy the output
                //
                sbufDesc.Unpin();
                // a_outData stays null when decryption fails, since the error is thrown before
                // this copy.
                sbufDesc[1].Copy(ref a_outData, 0);
            }
            finally
            {
                if (bufIn != null) { bufIn.Dispose(); }
                if (bufOut != null) { bufOut.Dispose(); }
                if (sbufDesc != null) { sbufDesc.Dispose(); }
            }
            // return result
            return ret;
        }

        /// <summary>
        /// Encrypt a message from the client to the server.
        /// ClientEncryptService->SignMessage->VerifyMessage->ServerDecryptService
        /// </summary>
        /// <param name="a_inData">Data to encrypt</param>
        /// <param name="a_outData">Encrypted data</param>
        public uint EncryptMessage(ref byte[] a_inData, out byte[] a_outData)
        {
            // Output layout is the security trailer (up to cbSecurityTrailer bytes), then the
            // encrypted data, then padding (up to cbBlockSize bytes). DecryptMessage expects
            // exactly this concatenation.
            uint ret = ATSecur32.SEC_E_OK;
            a_outData = null;

            // Declare an input buffer using extra message data
            ATSSPISecurityBuffer bufSecurityToken = null;
            ATSSPISecurityBuffer bufData = null;
            ATSSPISecurityBuffer bufPadding = null;
            ATSSPISecurityBufferDescription sbufDesc = null;
            try
            {
                //
                // Query the buffer sizes
                //
                ATSecur32.SecPkgContext_Sizes sizes = new ATSecur32.SecPkgContext_Sizes();
                ret = Sizes(ref sizes);
                if (ATSecur32.IsError(ret)) { throw new ATSSPIException(ret); }

                //
                // Fill buffer    0  (SECBUFFER_TOKEN - signature)
                //
                bufSecurityToken = new ATSSPISecurityBuffer(ATSecur32.SECBUFFER_TYPE.SECBUFFER_TOKEN, sizes.cbSecurityTrailer);

                //
                // Fill buffer    1  (SECBUFFER_DATA - encrypt/decrypt)
                //
                bufData = new ATSSPISecurityBuffer(ATSecur32.SECBUFFER_TYPE.SECBUFFER_DATA, (uint)a_inData.Length);
                bufData.Buffer = a_inData;

                //
                // Fill buffer    2  (SECBUFFER_PADDING - padding)
                //
                bufPadding = new ATSSPISecurityBuffer(ATSecur32.SECBUFFER_TYPE.SECBUFFER_PADDING, sizes.cbBlockSize);

                //
                // Create the buffer description
                //
                sbufDesc = new ATSSPISecurityBufferDescription();
                // Order token, data, padding matches the indices 0, 1 and 2 used in the copy
                // below.
                sbufDesc.AddBuffer(bufSecurityToken);
                sbufDesc.AddBuffer(bufData);
                sbufDesc.AddBuffer(bufPadding);
                //
                // SecBufferDesc with empty signature buffer, data and padding
                //
                ret = ATSecur32.EncryptMessage(ref m_context, 0, sbufDesc.Pin(), 0);
                if (ATSecur32.IsError(ret)) { throw new ATSSPIException(ret); }

                //
                // Copy the output
                //
                sbufDesc.Unpin();
                // Offsets are running sums of the buffer lengths. With a 60-byte token, 100 data
                // bytes and 0 padding, data goes to offset 60 and padding to 160.
                sbufDesc[2].Copy(ref a_outData, (int)(sbufDesc[0].Length + sbufDesc[1].Length));
                sbufDesc[1].Copy(ref a_outData, (int)sbufDesc[0].Length);
                sbufDesc[0].Copy(ref a_outData, 0);
            }
            finally
            {
                // Dispose buffers
                if (bufSecurityToken != null) { bufSecurityToken.Dispose(); }
                if (bufData != null) { bufData.Dispose(); }
                if (bufPadding != null) { bufPadding.Dispose(); }
                if (sbufDesc != null) { sbufDesc.Dispose(); }
            }
            // return result
            return ret;
        }

        /// <summary>
        /// Query buffer sizes
        /// </summary>
        /// <param name="a_sizes">Buffer sizes</param>
        /// <returns>Operation result</returns>
        private uint Sizes(ref ATSecur32.SecPkgContext_Sizes a_sizes)
        {
            // QueryContextAttributes writes the sizes structure into this unmanaged block. It is
            // freed in finally even if the query or the marshalling throws.
            IntPtr l_ptSize = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ATSecur32.SecPkgContext_Sizes)));
            uint ret;
            try
            {
                ret = ATSecur32.QueryContextAttributes(ref m_context, ATSecur32.SECPKG_ATTR_SIZES, l_ptSize);
                // The structure is read even when the query failed; callers check the returned
                // code before using the sizes.
                a_sizes = (ATSecur32.SecPkgContext_Sizes)Marshal.PtrToStructure(l_ptSize, typeof(ATSecur32.SecPkgContext_Sizes));
            }
            finally
            {
                Marshal.FreeHGlobal(l_ptSize);
            }
            return ret;
        }
        #endregion

        #region Getting the operating properties
        /// <summary>
        /// Getting the name of the used SSPI package
        /// </summary>
        public string PackageName
        {
            get
            {
                // There are two allocations: this block, freed in finally, and the package info
                // that SSPI allocates, which goes back through FreeContextBuffer.
                IntPtr l_ptRes = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ATSecur32.SecPkgContext_PackageInfo)));
                try
                {
                    uint ret = ATSecur32.QueryContextAttributes(ref m_context, ATSecur32.SECPKG_ATTR_PACKAGE_INFO, l_ptRes);
                    if (ATSecur32.IsError(ret)) { throw new ATSSPIException(ret); }
                    ATSecur32.SecPkgContext_PackageInfo result = (ATSecur32.SecPkgContext_PackageInfo)Marshal.PtrToStructure(l_ptRes, typeof(ATSecur32.SecPkgContext_PackageInfo));
                    ATSecur32.SecPkgInfo l_packageInformation = (ATSecur32.SecPkgInfo)Marshal.PtrToStructure(result.PackageInfo, typeof(ATSecur32.SecPkgInfo));
                    // Freed only after the package info has been marshalled into
                    // l_packageInformation.
                    ATSecur32.FreeContextBuffer(result.PackageInfo);
                    return l_packageInformation.Name;
                }
                finally
                {
                    Marshal.FreeHGlobal(l_ptRes);
                }
            }
        }
        #endregion

        #region Destroying the context-------------------------------------------------------------
        /// <summary>
        /// This public method will destroy the context and free the resources. context object is not usable
        /// after this method call, need to create a new object
        /// </summary>
        public virtual void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// If the object is not disposed - dispose this object
        /// </summary>
        private void Dispose(bool a_indispose)
        {
            // A second Dispose, or the finalizer after Dispose, does nothing.
            if (m_disposed)
                return;

            // The SSPI context is deleted on both paths, including from the finalizer.
            if (m_context.Valid)
            {
                ATSecur32.DeleteSecurityContext(ref m_context);
                m_context.Invalidate();
            }

            // Managed buffer objects are disposed only on an explicit Dispose, since from the
            // finalizer they may already have been finalized.
            if (a_indispose)
            {
                if (m_outBuf != null)
                {
                    // Each description holds one buffer, which is disposed before the description
                    // itself.
                    m_outBuf[0].Dispose();
                    m_outBuf.Dispose();
                    m_outBuf = null;
                }

                if (m_inBuf != null)
                {
                    m_inBuf[0].Dispose();
                    m_inBuf.Dispose();
                    m_inBuf = null;
                }
            }
            m_disposed = true;
        }
        #endregion
    }
}
