/*
 * Tests the server-side SSPI wrapper against a GSSAPI client using gss-ntlmssp, with the current
 * user and a test password written by the class fixture. Authenticate drives the handshake to
 * completion for both sides, and the later tests then sign, verify, encrypt and decrypt across
 * that pair. Each operation is checked in three forms: raw bytes with a separate signature or
 * sealed buffer, a single block, and a stream. The remaining tests cover package lookup,
 * credential handles, pinned buffer descriptors, SID parsing and naming, and exception
 * serialization.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using CALBEREL.Atlas.License;
using CALBEREL.Atlas.Remoting;
using CALBEREL.Atlas.Remoting.SSPI;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Runtime.InteropServices;
using Xunit;

namespace CALBEREL.Atlas.Tests
{
    /// <summary>
    /// Writes the NTLM user file that gss-ntlmssp reads on both sides: this machine's current user
    /// with a test password.
    /// </summary>
    public sealed class NtlmUserFixture
    {
        public const string Domain = "TESTDOM";
        public const string Password = "Secret-42";
        public static readonly string User = Environment.UserName;

        public NtlmUserFixture()
        {
            // One line in the form domain:user:password. The environment variable is set for the
            // whole process, so the client and the server in this process read the same file.
            string file = Path.Combine(Path.GetTempPath(), "atlas-ntlm-users");
            File.WriteAllText(file, $"{Domain}:{User}:{Password}\n");
            Environment.SetEnvironmentVariable("NTLM_USER_FILE", file);
        }
    }

    public class SspiTests : IClassFixture<NtlmUserFixture>
    {
        /// <summary>
        /// SSPI status for a message that no longer matches its signature; the failed verify below
        /// must report exactly this code.
        /// </summary>
        private const uint SEC_E_MESSAGE_ALTERED = 0x8009030F;

        private static ATSSPIServerSecurityContext Authenticate(ATSSPIPackage.PackageTypes a_package, GssClient a_client)
        {
            var credential = new ATSSPICredentialsHandle();
            credential.AcquireCredentialsHandle(null, ATSSPIPackage.QueryPackage(a_package), ATSSPICredentialsHandle.CredentialUse.Inbound);
            var server = new ATSSPIServerSecurityContext(credential);
            byte[] token = a_client.Step(null);
            uint status;
            // The client's first token goes to the server. While the server reports that it needs
            // more, its Data is the reply passed back to the client, whose answer is fed in again.
            while (ATSSPISecurityContext.ContinueNeeded(status = server.AcceptSecurityContext(0, token)))
            {
                token = a_client.Step(server.Data);
            }
            Assert.True(ATSSPISecurityContext.Authenticated(status));
            // A final server token is handed to the client so that its side completes too;
            // otherwise the client could not sign or seal later.
            if (server.Data.Length > 0)
            {
                a_client.Step(server.Data);
            }
            return server;
        }

        /// <summary>A stream that returns at most 5 bytes a Read.</summary>
        private sealed class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] a_buffer) : base(a_buffer) { }
            /// <summary>
            /// Capping each Read at 5 bytes makes the stream-based methods loop over short reads: a
            /// 12-byte message takes three reads of 5, 5 and 2 bytes.
            /// </summary>
            public override int Read(byte[] a_buffer, int a_offset, int a_count) => base.Read(a_buffer, a_offset, Math.Min(a_count, 5));
        }

        private static GssClient NtlmClient() => new GssClient($"{NtlmUserFixture.Domain}\\{NtlmUserFixture.User}", NtlmUserFixture.Password, GssClient.Ntlmssp);

        private static string Run(string a_file, string a_args)
        {
            // All of stdout is read before WaitForExit, so a child filling the pipe cannot block
            // both processes; the output is trimmed of its trailing newline.
            var process = Process.Start(new ProcessStartInfo(a_file, a_args) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return output;
        }

        [Fact]
        public void Packages_AndCredentials()
        {
            var ntlm = ATSSPIPackage.QueryPackage(ATSSPIPackage.PackageTypes.NTLM);
            Assert.Equal("NTLM", ntlm.Name);
            Assert.Equal(ATSSPIPackage.PackageTypes.NTLM, ntlm.Type);
            Assert.True(ntlm.MaxToken > 0);
            Assert.Equal(ATSSPIPackage.PackageTypes.Negotiate, ATSSPIPackage.QueryPackage("Negotiate").Type);
            // An unknown name and the Unknown type both give null rather than throwing.
            Assert.Null(ATSSPIPackage.QueryPackage("NoSuchPackage"));
            Assert.Null(ATSSPIPackage.QueryPackage(ATSSPIPackage.PackageTypes.Unknown));
            Assert.Equal(ATSSPIPackage.PackageTypes.Kerberos, ATSSPIPackage.String2PackageType(ATSSPIPackage.PackageType2String(ATSSPIPackage.PackageTypes.Kerberos)));
            // Name lookup is case-sensitive: "ntlm" does not match and gives Unknown.
            Assert.Equal(ATSSPIPackage.PackageTypes.Unknown, ATSSPIPackage.String2PackageType("ntlm"));

            var credential = new ATSSPICredentialsHandle();
            Assert.Equal(ATSecur32.SEC_E_OK, credential.AcquireCredentialsHandle(null, ntlm, ATSSPICredentialsHandle.CredentialUse.Inbound));
            Assert.True(credential.Handle.Valid);
            Assert.Same(ntlm, credential.Package);
            credential.Dispose();
            // Disposing the credential invalidates its handle.
            Assert.False(credential.Handle.Valid);
        }

        [Fact]
        public void Handshake_AuthenticatesTheClient_AndNamesItsUser()
        {
            using (var client = NtlmClient())
            using (var server = Authenticate(ATSSPIPackage.PackageTypes.NTLM, client))
            {
                Assert.Equal("NTLM", server.PackageName);
                Assert.Equal(ATSecur32.SEC_E_OK, server.CompleteAuthToken());

                IntPtr token = server.ClientSecurityToken;
                Assert.NotEqual(IntPtr.Zero, token);
                // The caller owns the returned token handle and closes it itself.
                Assert.True(ATKernel32.CloseHandle(token));

                ATSID sid = server.GetUserSID();
                // The client's SID is S-1-22-1- followed by the numeric user id that `id -u`
                // prints, and its name is "Unix User\" plus the account.
                Assert.Equal("S-1-22-1-" + Run("id", "-u"), sid.ToString());
                Assert.Equal("Unix User\\" + NtlmUserFixture.User, sid.Name);
            }

            using (var client = new GssClient($"{NtlmUserFixture.Domain}\\{NtlmUserFixture.User}", NtlmUserFixture.Password, GssClient.Spnego))
            using (var server = Authenticate(ATSSPIPackage.PackageTypes.Negotiate, client))
            {
                Assert.NotNull(server.GetUserSID());
            }
        }

        [Fact]
        public void Handshake_RefusesBadTokensAndWrongPasswords()
        {
            var credential = new ATSSPICredentialsHandle();
            credential.AcquireCredentialsHandle(null, ATSSPIPackage.QueryPackage(ATSSPIPackage.PackageTypes.NTLM), ATSSPICredentialsHandle.CredentialUse.Inbound);

            var server = new ATSSPIServerSecurityContext(credential);
            // Before the handshake there is no package to name.
            Assert.Throws<ATSSPIException>(() => server.PackageName);
            // A buffer that is not a token at all throws instead of returning a status.
            Assert.Throws<ATSSPIException>(() => server.AcceptSecurityContext(0, Encoding.ASCII.GetBytes("not a token")));

            using (var client = new GssClient($"{NtlmUserFixture.Domain}\\{NtlmUserFixture.User}", "wrong", GssClient.Ntlmssp))
            {
                server = new ATSSPIServerSecurityContext(credential);
                // With a wrong password the first leg still asks to continue; the failure comes
                // only when the client's answer reaches the server.
                Assert.True(ATSSPISecurityContext.ContinueNeeded(server.AcceptSecurityContext(0, client.Step(null))));
                byte[] answer = client.Step(server.Data);
                Assert.Throws<ATSSPIException>(() => server.AcceptSecurityContext(0, answer));
            }
        }

        [Fact]
        public void Signatures_InAllThreeForms()
        {
            using (var client = NtlmClient())
            using (var server = Authenticate(ATSSPIPackage.PackageTypes.NTLM, client))
            {
                byte[] message = Encoding.UTF8.GetBytes("transfer 100");
                byte[] signature = client.Sign(message);
                Assert.Equal(ATSecur32.SEC_E_OK, server.VerifyMessage(ref message, ref signature));

                Assert.Equal(ATSecur32.SEC_E_OK, server.SignMessage(ref message, out byte[] serverSignature));
                Assert.True(client.Verify(message, serverSignature));

                byte[] block = null;
                server.SignMessageBlock(ref message, ref block);
                // A signed block holds an Int32 length, then that many bytes of ASCII base64
                // signature, then the message bytes, the same layout Block builds.
                var reader = new BinaryReader(new MemoryStream(block));
                byte[] blockSignature = Convert.FromBase64String(Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadInt32())));
                Assert.True(client.Verify(reader.ReadBytes(message.Length), blockSignature));

                byte[] clientBlock = Block(client.Sign(message), message);
                byte[] verified = null;
                Assert.True(server.VerifyMessageBlock(ref clientBlock, ref verified));
                Assert.Equal(message, verified);

                var stream = server.VerifyMessage(new MemoryStream(Block(client.Sign(message), message)));
                Assert.Equal(message, ((MemoryStream)stream).ToArray());

                // The stream overload reads the message through the 5-byte reads and returns the
                // same block layout in a MemoryStream.
                var signed = (MemoryStream)server.SignMessage(new TrickleStream(message));
                reader = new BinaryReader(new MemoryStream(signed.ToArray()));
                blockSignature = Convert.FromBase64String(Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadInt32())));
                Assert.True(client.Verify(reader.ReadBytes(message.Length), blockSignature));

                byte[] tampered = Encoding.UTF8.GetBytes("transfer 900");
                signature = client.Sign(message);
                // The changed text with the original's signature must throw, carrying the
                // altered-message code.
                var altered = Assert.Throws<ATSSPIException>(() => server.VerifyMessage(ref tampered, ref signature));
                Assert.Equal(SEC_E_MESSAGE_ALTERED, altered.ErrorCode);
            }
        }

        [Fact]
        public void Buffers_KeepTheirPinnedEntryInStepWithTheirMemory()
        {
            using (var buffer = new ATSSPISecurityBuffer(2, 4))
            using (var description = new ATSSPISecurityBufferDescription())
            {
                // Once added, the buffer's entry in the descriptor must track its current memory
                // while pinned.
                description.AddBuffer(buffer);
                // The descriptor's array pointer and the entry's buffer pointer both follow two
                // 32-bit fields.
                IntPtr entry = Marshal.ReadIntPtr(description.Pin(), 8);

                // A zero length empties the entry's pointer, and assigning a new array while
                // pinned sets it again.
                buffer.Length = 0;
                Assert.Equal(IntPtr.Zero, Marshal.ReadIntPtr(entry, 8));
                buffer.Buffer = new byte[] { 1, 2, 3 };
                Assert.NotEqual(IntPtr.Zero, Marshal.ReadIntPtr(entry, 8));

                description.Unpin();
                // After unpinning, the bytes are still readable through the buffer.
                Assert.Equal(new byte[] { 1, 2, 3 }, buffer.Buffer);

                // A description disposed while pinned has nothing left to unpin or free.
                description.Pin();
                description.Dispose();
                // Unpinning after Dispose must not fail.
                description.Unpin();
            }
        }

        /// <summary>
        /// Builds the client-side signed block: an Int32 length, written little-endian by
        /// BinaryWriter, then the ASCII base64 signature, then the raw message. A 16-byte signature
        /// becomes 24 base64 characters, so the block starts with 24.
        /// </summary>
        private static byte[] Block(byte[] a_signature, byte[] a_message)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            byte[] base64 = Encoding.ASCII.GetBytes(Convert.ToBase64String(a_signature));
            writer.Write(base64.Length);
            writer.Write(base64);
            writer.Write(a_message);
            return stream.ToArray();
        }

        [Fact]
        public void Encryption_InAllThreeForms()
        {
            using (var client = NtlmClient())
            using (var server = Authenticate(ATSSPIPackage.PackageTypes.NTLM, client))
            {
                byte[] message = Encoding.UTF8.GetBytes("secret payload");

                byte[] sealedByClient = client.Seal(message);
                Assert.Equal(ATSecur32.SEC_E_OK, server.DecryptMessage(ref sealedByClient, out byte[] plain));
                Assert.Equal(message, plain);

                Assert.Equal(ATSecur32.SEC_E_OK, server.EncryptMessage(ref message, out byte[] sealedByServer));
                Assert.NotEqual(message, sealedByServer);
                Assert.Equal(message, client.Unseal(sealedByServer));

                byte[] block = null;
                server.EncryptMessageBlock(ref message, ref block);
                // Unlike the signed block, the encrypted block is only the ASCII base64 of the
                // sealed data, with no length prefix.
                Assert.Equal(message, client.Unseal(Convert.FromBase64String(Encoding.ASCII.GetString(block))));

                byte[] clientBlock = Encoding.ASCII.GetBytes(Convert.ToBase64String(client.Seal(message)));
                byte[] decrypted = null;
                server.DecryptMessageBlock(ref clientBlock, ref decrypted);
                Assert.Equal(message, decrypted);

                // The stream overloads use the same base64 text form as the block methods.
                var encrypted = server.EncryptMessage(new TrickleStream(message));
                Assert.Equal(message, client.Unseal(Convert.FromBase64String(new StreamReader(encrypted).ReadToEnd())));

                var stream = server.DecryptMessage(new MemoryStream(Encoding.ASCII.GetBytes(Convert.ToBase64String(client.Seal(message)))));
                Assert.Equal(message, ((MemoryStream)stream).ToArray());
            }
        }

        [Fact]
        public void Sids_FromTextBytesPointerAndName()
        {
            ATSID system = ATSID.Create("S-1-5-18");
            Assert.Equal("S-1-5-18", system.ToString());
            // A SID with one subauthority takes 8 bytes of header plus 4 bytes, so 12.
            Assert.Equal(12, system.Length);
            Assert.Equal("NT AUTHORITY\\SYSTEM", system.Name);

            byte[] bytes = { 1, 2, 0, 0, 0, 0, 0, 5, 32, 0, 0, 0, 32, 2, 0, 0 };
            Assert.Equal("S-1-5-32-544", ATSID.Create(bytes).ToString());
            // The array is pinned so that its address stays valid while the pointer overload reads
            // it.
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Assert.Equal("BUILTIN\\Administrators", ATSID.Create(handle.AddrOfPinnedObject()).Name);
            }
            finally
            {
                handle.Free();
            }

            Assert.Equal("S-1-22-1-0", ATSID.CreateFromName("root").ToString());
            Assert.Equal("Unix User\\root", ATSID.Create("S-1-22-1-0").Name);
            // A user id with no account behind it is named by its SID text.
            Assert.Equal("S-1-22-1-4294967", ATSID.Create("S-1-22-1-4294967").Name);

            // An authority too large for decimal is kept in its hex text form.
            Assert.Equal("S-1-0x123456789abc-7", ATSID.Create("S-1-0x123456789abc-7").ToString());
            // Malformed text, bytes or unknown names give null rather than throwing.
            Assert.Null(ATSID.Create("S-1-x-5"));
            Assert.Null(ATSID.Create(new byte[] { 2, 0, 0, 0, 0, 0, 0, 5 }));
            Assert.Null(ATSID.CreateFromName("no-such-account-here"));
        }

        [Fact]
        public void Errors_KeepTheirCodeAndText()
        {
            var sspi = new ATSSPIException(SEC_E_MESSAGE_ALTERED);
            Assert.Equal(SEC_E_MESSAGE_ALTERED, sspi.ErrorCode);
            Assert.Contains(SEC_E_MESSAGE_ALTERED.ToString(), sspi.Message);

            // Sends the exception through BinaryFormatter and back, so each check shows which
            // fields survive serialization.
            T RoundTrip<T>(T a_exception)
            {
                var stream = new MemoryStream();
                new BinaryFormatter().Serialize(stream, a_exception);
                stream.Position = 0;
                return (T)new BinaryFormatter().Deserialize(stream);
            }
            Assert.Equal(SEC_E_MESSAGE_ALTERED, RoundTrip(sspi).ErrorCode);
            Assert.Equal("no disk", RoundTrip(new ATHardwareIdException("no disk")).Message);

            // The resource string's placeholder is filled with "tcp", and both the formatted
            // message and the inner exception's type must survive the round trip.
            var remoting = new ATRemotingException(new ATResourceString("Channel {0} closed", "tcp"), new InvalidOperationException());
            var copy = RoundTrip(remoting);
            Assert.Equal("Channel tcp closed", copy.Message);
            Assert.IsType<InvalidOperationException>(copy.InnerException);
        }
    }
}
