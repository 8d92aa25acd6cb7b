/*
 * Keeps one user name and password per key in a file encrypted with ProtectedData for the current
 * user. CredentialStoreApi turns the key and persistence into a path: the SHA-256 of the key is
 * the file name, under a session folder or under application data. CredentialStoreProtected writes
 * to that path on Save. Load and Delete find the file by trying the session folder before the
 * application data one. The helpers convert between SecureString and string around the encryption
 * step.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using CALBEREL.Atlas.Connection;

namespace CALBEREL.Atlas.CredentialStore
{
    /// <summary>
    /// A user name and password stored under a key for the current user. The entry is a file,
    /// encrypted with ProtectedData for the current user and the given entropy: under the user's
    /// application data for LocalMachine persistence, under the user's runtime folder (which ends
    /// with the logon session) for Session persistence.
    /// </summary>
    public class CredentialStoreProtected
    {
        /// <summary>
        /// Only the hash of the key reaches the file system, as the file name.
        /// </summary>
        private readonly string m_key;
        /// <summary>
        /// The same entropy goes to Protect and Unprotect, so an entry written with other entropy
        /// cannot be read back.
        /// </summary>
        private readonly byte[] m_entropy;

        public CredentialStoreProtected(string a_key, byte[] a_entropy)
        {
            m_key = a_key;
            m_entropy = a_entropy;
        }

        public void Save(string a_userName, SecureString a_password, CredentialStoreApi.CredPersist a_persist)
        {
            // The stored bytes are the UTF-8 of the user name, one NUL, then the password. Load
            // splits at the first NUL, so the password may hold NULs but the user name may not.
            byte[] plain = Encoding.UTF8.GetBytes(a_userName + "\0" + a_password.ToUnsecureString());
            string file = CredentialStoreApi.GetFile(m_key, a_persist);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, ProtectedData.Protect(plain, m_entropy, DataProtectionScope.CurrentUser));
            // Zeroes the plain bytes once they are encrypted and written.
            Array.Clear(plain, 0, plain.Length);
        }

        /// <summary>
        /// Gives null and an empty password when nothing is stored under the key.
        /// </summary>
        public void Load(out string a_userName, out SecureString a_password)
        {
            a_userName = null;
            a_password = new SecureString();
            // The session file is tried before the application data one, so a session entry wins
            // when both exist.
            string file = CredentialStoreApi.FindFile(m_key);
            if (file == null)
            {
                return;
            }
            string plain = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), m_entropy, DataProtectionScope.CurrentUser));
            int separator = plain.IndexOf('\0');
            a_userName = plain.Substring(0, separator);
            a_password = plain.Substring(separator + 1).CreateSecureStringFromString();
        }

        public void Delete()
        {
            string file;
            // FindFile returns the session file first, then the application data one, so the loop
            // removes both entries and stops when neither exists.
            while ((file = CredentialStoreApi.FindFile(m_key)) != null)
            {
                File.Delete(file);
            }
        }
    }

    public static class CredentialStoreHelper
    {
        public static SecureString CreateSecureStringFromString(this string a_text)
        {
            var secure = new SecureString();
            // A null text gives an empty SecureString.
            foreach (char c in a_text ?? string.Empty)
            {
                secure.AppendChar(c);
            }
            return secure;
        }

        public static string ToUnsecureString(this SecureString a_secure)
        {
            // Copies the secret into an unmanaged Unicode buffer; the finally zeroes and frees
            // that buffer even when reading it back throws.
            IntPtr text = Marshal.SecureStringToGlobalAllocUnicode(a_secure);
            try
            {
                return Marshal.PtrToStringUni(text);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(text);
            }
        }
    }
}

namespace CALBEREL.Atlas.Connection
{
    /// <summary>
    /// Where the credential store keeps its entries.
    /// </summary>
    public static class CredentialStoreApi
    {
        public enum CredPersist
        {
            Session,
            LocalMachine
        }

        public static bool Exists(string a_key) => FindFile(a_key) != null;

        internal static string GetFile(string a_key, CredPersist a_persist)
        {
            // Session persistence uses XDG_RUNTIME_DIR when it is set, else a per-user folder in
            // the temp path.
            string folder = a_persist == CredPersist.Session
                ? Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") ?? Path.Combine(Path.GetTempPath(), "CALBEREL-" + Environment.UserName)
                : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            byte[] hash;
            using (var sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(a_key));
            }
            // The 32 hash bytes become 64 upper-case hex digits once the dashes from BitConverter
            // are removed, so any key maps to a file name of fixed length.
            return Path.Combine(folder, "CALBEREL", "CredentialStore", BitConverter.ToString(hash).Replace("-", string.Empty));
        }

        internal static string FindFile(string a_key)
        {
            foreach (CredPersist persist in new[] { CredPersist.Session, CredPersist.LocalMachine })
            {
                string file = GetFile(a_key, persist);
                if (File.Exists(file))
                {
                    return file;
                }
            }
            return null;
        }
    }
}
