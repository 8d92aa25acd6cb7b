/*
 * Saves, loads, deletes and checks passwords kept in a protected credential store under a
 * caller-given key. The saved username is the login username with a prefix for its mode,
 * "Windows:" or "UCServer:". When a password is loaded, it is applied only if the stored username
 * carries the prefix of the current login mode. Only WindowsWithUserCredentials and Atlas logins
 * use the store. Every store access builds a new protected store from the key and the shared
 * entropy.
 */
namespace CALBEREL.Atlas.Connection
{
    using System;
    using System.Security;


    internal static class ATCredentialStoreWrapper
    {
        /// <summary>
        /// windows prefix
        /// </summary>
        private const string WindowsPrefix = "Windows:";

        /// <summary>
        /// atlas prefix
        /// </summary>
        private const string AtlasPrefix = "UCServer:";

        #region entropy

        /// <summary>
        /// entropy placeholder (64 bytes), to be replaced by the deployment's value
        /// </summary>
        private static readonly byte[] s_defaultEntropy = new byte[64];

        #endregion
        #region methods

        #region load

        /// <summary>
        /// Returns true for the two store-backed modes even when the prefix check leaves the
        /// password unset. Returns false for other modes, such as WindowsIntegrated, and for any
        /// exception thrown while loading.
        /// </summary>
        internal static bool LoadPassword(string a_key, ATClientLoginData a_loginData)
        {
            try
            {
                AtlasCltLog.Connection.TRACE("Load Password if its stored and required....");
                switch (a_loginData.LoginMode)
                {
                    case ATClientLoginMode.WindowsWithUserCredentials:
                        LoadPasswordIfWindows(a_key, a_loginData);
                        return true;
                    case ATClientLoginMode.Atlas:
                        LoadPasswordIfAtlas(a_key, a_loginData);
                        return true;
                }
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.TRACE(ex);
                return false;
            }
            AtlasCltLog.Connection.TRACE("Load Password: not required");
            return false;
        }

        private static void LoadPasswordIfAtlas(string a_key, ATClientLoginData a_loginData)
        {
            LoadAndSetUsernameIfPrefixOk(a_key, a_loginData, AtlasPrefix);
        }

        private static void LoadPasswordIfWindows(string a_key, ATClientLoginData a_loginData)
        {
            LoadAndSetUsernameIfPrefixOk(a_key, a_loginData, WindowsPrefix);
        }

        #endregion
        #region store

        /// <summary>
        /// Always deletes the entry under the key first, so at most one password exists per key.
        /// LocalMachine persistence keeps it beyond the session. Session persistence is used
        /// otherwise. Modes without a password still return true, after the delete.
        /// </summary>
        public static bool StorePassword(string a_key, ATClientLoginData a_loginData, bool a_savePasswordPermanent)
        {
            try
            {
                DeletePassword(a_key);
                var credPersist = a_savePasswordPermanent ? CredentialStoreApi.CredPersist.LocalMachine : CredentialStoreApi.CredPersist.Session;

                // The save helpers log and swallow their own exceptions, so a failed save still
                // reaches return true. The catch below handles failures outside those helpers.
                switch (a_loginData.LoginMode)
                {
                    case ATClientLoginMode.WindowsWithUserCredentials:
                        SaveWindowsPassword(a_key, a_loginData, credPersist);
                        return true;
                    case ATClientLoginMode.Atlas:
                        SaveAtlasPassword(a_key, a_loginData, credPersist);
                        return true;
                }
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.TRACE(ex);
                return false;
            }
            return true;
        }

        private static void SaveAtlasPassword(string a_key, ATClientLoginData a_loginData, CredentialStoreApi.CredPersist a_credPersist)
        {
            try
            {
                AtlasCltLog.Connection.TRACE("Save Atlas Password **** for " + a_loginData.UcUsername);
                // Example: the Atlas user "user1" is stored as "UCServer:user1". A later
                // Windows-mode load sees no "Windows:" prefix and leaves the password untouched.
                GetCredentialStore(a_key).Save(string.Format("{0}{1}", AtlasPrefix, a_loginData.UcUsername), a_loginData.Password, a_credPersist);
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.TRACE(ex);
            }
        }

        private static void SaveWindowsPassword(string a_key, ATClientLoginData a_loginData, CredentialStoreApi.CredPersist a_credPersist)
        {
            try
            {
                AtlasCltLog.Connection.TRACE("Save Windows Password **** for " + a_loginData.UcUsername);
                GetCredentialStore(a_key).Save(string.Format("{0}{1}", WindowsPrefix, a_loginData.UcUsername), a_loginData.Password, a_credPersist);
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.TRACE(ex);
            }
        }

        #endregion
        #region helper

        /// <summary>
        /// Reads whatever entry is under the key. The password is assigned only when the stored
        /// username matches the prefix, so credentials saved in one mode are never applied to the
        /// other.
        /// </summary>
        private static void LoadAndSetUsernameIfPrefixOk(string a_key, ATClientLoginData a_loginData, string a_prefix)
        {
            string username;
            SecureString password;
            var cs = GetCredentialStore(a_key);
            cs.Load(out username, out password);
            if (IsUsername(username, a_prefix)) a_loginData.Password = password;
        }

        private static bool IsUsername(string a_username, string a_prefix)
        {
            // A null username makes this throw, and LoadPassword catches it and returns false.
            return a_username.StartsWith(a_prefix);
        }

        public static void DeletePassword(string a_key)
        {
            // The store is built outside the try, so an exception while constructing it reaches
            // the caller. Only failures of the delete itself are logged and swallowed.
            var cs = GetCredentialStore(a_key);
            try
            {
                cs.Delete();
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.TRACE(ex);
            }
        }

        private static CredentialStore.CredentialStoreProtected GetCredentialStore(string a_key)
        {
            return new CredentialStore.CredentialStoreProtected(a_key, s_defaultEntropy);
        }

        /// <summary>
        /// Checks only whether an entry exists under the key, not which mode or prefix it was saved
        /// with.
        /// </summary>
        public static bool ExistsPassword(string a_key)
        {
            return CredentialStoreApi.Exists(a_key);
        }
        #endregion

        #endregion
    }
}
