/*
 * Reads, writes and removes values under the current user's and the machine's registry hives, in a
 * registry view the caller chooses. Every operation opens the base key and subkey anew and catches
 * all exceptions. Reads then return the caller's default, while writes and removals return false,
 * and each failure is traced. Enums and booleans are written as text, and reading converts them
 * back, along with numeric values, to the type asked for.
 */
using System;
using Microsoft.Win32;

namespace CALBEREL.Atlas.Connection
{
    public static class ATClientConnectionDefines
    {
        /// <summary>
        /// The 32-bit registry view.
        /// </summary>
        public const RegistryView RegistryView = Microsoft.Win32.RegistryView.Registry32;

        public static class RegistryUcSsoConfig
        {
            /// <summary>
            /// The values of the sign-on settings under the user's key.
            /// </summary>
            public static readonly string[] AllConnectionValues =
            {
                "WasConnectedBeforeOnThisMachine", "ShouldSavePassword", "AutoServerDiscovery", "AutoAuthentication", "UcUsername",
                "WindowsUsername", "WindowsDomain", "LastLoginType", "Language", "ServerUri", "SaveTimestamp"
            };
        }
    }

    /// <summary>
    /// Reads and writes registry values of the current user and of the machine. Values come back
    /// as the type asked for, also where the registry keeps them as text (booleans and enums).
    /// </summary>
    public static class ATRegistryHelper
    {
        public static T ReadCurrentUser<T>(string a_subKey, string a_name, T a_default, RegistryView a_view)
        {
            return Read(RegistryHive.CurrentUser, a_subKey, a_name, a_default, a_view);
        }

        public static T ReadLocalMachine<T>(string a_subKey, string a_name, T a_default, RegistryView a_view)
        {
            return Read(RegistryHive.LocalMachine, a_subKey, a_name, a_default, a_view);
        }

        /// <summary>
        /// The user's value; without one the machine's, else a_default.
        /// </summary>
        public static string ReadFirstCurrentUserThenLocalMachine(string a_subKey, string a_name, string a_default, RegistryView a_view)
        {
            // Only a missing user value falls back to the machine; an empty string stored for the
            // user is returned as it is.
            return ReadCurrentUser<string>(a_subKey, a_name, null, a_view) ?? ReadLocalMachine(a_subKey, a_name, a_default, a_view);
        }

        public static bool ExistsInLocalMachine(string a_subKey, string a_name, RegistryView a_view)
        {
            // Reading as object accepts any stored value kind, so only a missing key or value
            // gives false.
            return ReadLocalMachine<object>(a_subKey, a_name, null, a_view) != null;
        }

        public static bool WriteCurrentUser<T>(string a_subKey, string a_name, T a_value, RegistryView a_view, RegistryValueKind a_kind = RegistryValueKind.Unknown)
        {
            return Write(RegistryHive.CurrentUser, a_subKey, a_name, a_value, a_view, a_kind);
        }

        public static bool WriteLocalMachine<T>(string a_subKey, string a_name, T a_value, RegistryView a_view, RegistryValueKind a_kind = RegistryValueKind.Unknown)
        {
            return Write(RegistryHive.LocalMachine, a_subKey, a_name, a_value, a_view, a_kind);
        }

        /// <summary>
        /// False when the value could not be removed; a value that is not there counts as removed.
        /// </summary>
        public static bool RemoveCurrentUserValue(string a_subKey, string a_name, RegistryView a_view)
        {
            return RemoveValue(RegistryHive.CurrentUser, a_subKey, a_name, a_view);
        }

        public static bool RemoveLocalMachineValue(string a_subKey, string a_name, RegistryView a_view)
        {
            return RemoveValue(RegistryHive.LocalMachine, a_subKey, a_name, a_view);
        }

        private static bool RemoveValue(RegistryHive a_hive, string a_subKey, string a_name, RegistryView a_view)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(a_hive, a_view))
                using (RegistryKey key = baseKey.OpenSubKey(a_subKey, true))
                {
                    // A missing subkey is skipped through ?., and DeleteValue with false does not
                    // throw for a missing value, so both cases return true.
                    key?.DeleteValue(a_name, false);
                }
                return true;
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.TRACE(ex);
                return false;
            }
        }

        private static T Read<T>(RegistryHive a_hive, string a_subKey, string a_name, T a_default, RegistryView a_view)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(a_hive, a_view))
                using (RegistryKey key = baseKey.OpenSubKey(a_subKey))
                {
                    object value = key?.GetValue(a_name);
                    if (value == null)
                    {
                        return a_default;
                    }
                    // A stored value whose type already matches is returned as is, for example a
                    // string for string or a DWORD for int.
                    if (value is T typed)
                    {
                        return typed;
                    }
                    Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                    if (type.IsEnum)
                    {
                        // Text is parsed without case, so "atlas" gives ATClientLoginMode.Atlas; a
                        // stored number such as DWORD 2 maps to the enum value 2.
                        return (T)(value is string text ? Enum.Parse(type, text, true) : Enum.ToObject(type, value));
                    }
                    // Boolean text such as "True" or "false" is parsed here, while numeric text
                    // goes on to ChangeType.
                    if (type == typeof(bool) && value is string flag && !int.TryParse(flag, out _))
                    {
                        return (T)(object)bool.Parse(flag);
                    }
                    // Conversion uses the invariant culture, so a DWORD 1 read as bool gives true;
                    // any conversion error ends in the catch and returns the default.
                    return (T)Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.TRACE(ex);
                return a_default;
            }
        }

        private static bool Write<T>(RegistryHive a_hive, string a_subKey, string a_name, T a_value, RegistryView a_view, RegistryValueKind a_kind)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(a_hive, a_view))
                using (RegistryKey key = baseKey.CreateSubKey(a_subKey))
                {
                    // Enums and booleans are stored as their names, which Read parses back; a null
                    // value is stored as an empty string.
                    object value = a_value is Enum || a_value is bool ? a_value.ToString() : (object)a_value ?? string.Empty;
                    if (a_kind == RegistryValueKind.Unknown)
                    {
                        // With Unknown the registry picks the kind from the value's type.
                        key.SetValue(a_name, value);
                    }
                    else
                    {
                        key.SetValue(a_name, value, a_kind);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.TRACE(ex);
                return false;
            }
        }
    }
}
