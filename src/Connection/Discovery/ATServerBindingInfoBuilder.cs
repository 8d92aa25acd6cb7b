/*
 * Turns server addresses into prefixed binding strings and back, so one string array can carry
 * both an internal and an external address. The builders join a prefix constant with the address.
 * Both decoders pass each string through TryGetValue, testing the external prefix before the
 * internal one. Example: "srv01" built as internal gives "Internal:srv01", and decoding that gives
 * "srv01" with the internal kind.
 */
using System.Collections.Generic;

namespace CALBEREL.Atlas.Connection.Discovery
{
    /// <summary>
    /// Diese Klasse erstellt eine Struktur für das SCP-SvcBindings Array,
    /// sodass man zwischen einer externen und einer internen URL unterscheidet.
    /// Dazu wird der Server-Adresse ein 'Internal:' oder ein 'External:' vorangestellt.
    /// </summary>
    public class ATServerBindingInfoBuilder
    {
        /// <summary>
        /// Matching uses string.StartsWith with the current culture, so it is case-sensitive and
        /// "internal:srv01" is not recognised.
        /// </summary>
        public const string BindingInfoInternalPrefix = "Internal:";
        public const string BindingInfoExternalPrefix = "External:";

        /// <summary>
        /// Always returns two entries, internal first. A null address adds just the bare prefix,
        /// which the decoders treat as carrying no address.
        /// </summary>
        public static string[] CreateBindingInformation(string a_internalAddress, string a_externalAddress)
        {
            List<string> bindings = new List<string>
            {
                BindingInfoInternalPrefix + a_internalAddress,
                BindingInfoExternalPrefix + a_externalAddress
            };
            return bindings.ToArray();
        }

        /// <summary>
        /// Any access type other than Internal or External, such as Unknown, returns the address
        /// without a prefix.
        /// </summary>
        public static string CreateBindingInformation(string a_address, ATServerDiscoveryAccessType a_accessType)
        {
            switch (a_accessType)
            {
                case ATServerDiscoveryAccessType.Internal:
                    return CreateBindingInformationInternal(a_address);

                case ATServerDiscoveryAccessType.External:
                    return CreateBindingInformationExternal(a_address);

                default:
                    return a_address;
            }
        }

        public static string CreateBindingInformationInternal(string a_internalAddress)
        {
            return BindingInfoInternalPrefix + a_internalAddress;
        }

        public static string CreateBindingInformationExternal(string a_externalAddress)
        {
            return BindingInfoExternalPrefix + a_externalAddress;
        }

        /// <summary>
        /// Both outputs start as empty strings and stay so when no matching entry exists. Entries
        /// with neither prefix are skipped, and a later entry of the same kind overwrites an
        /// earlier one. A null array or null entry throws.
        /// </summary>
        public static void CreateAddressFromBindingInformation(string[] a_bindingInformations, out string a_internalAddress, out string a_externalAddress)
        {
            a_internalAddress = string.Empty;
            a_externalAddress = string.Empty;

            foreach (var bindingInformation in a_bindingInformations)
            {
                string val;
                if (TryGetValue(BindingInfoExternalPrefix, bindingInformation, out val))
                {
                    a_externalAddress = val;
                    continue;
                }
                if (TryGetValue(BindingInfoInternalPrefix, bindingInformation, out val))
                {
                    a_internalAddress = val;
                    continue;
                }
            }
        }

        /// <summary>
        /// A string with neither prefix, or only a bare prefix, comes back whole with Unknown. For
        /// example, "External:" alone yields the address "External:".
        /// </summary>
        public static void CreateAddressFromBindingInformation(string a_bindingInformation, out string a_address, out ATServerDiscoveryAccessType a_accessType)
        {
            string val;

            if (TryGetValue(BindingInfoExternalPrefix, a_bindingInformation, out val))
            {
                a_address = val;
                a_accessType = ATServerDiscoveryAccessType.External;
                return;
            }
            if (TryGetValue(BindingInfoInternalPrefix, a_bindingInformation, out val))
            {
                a_address = val;
                a_accessType = ATServerDiscoveryAccessType.Internal;
                return;
            }

            a_address = a_bindingInformation;
            a_accessType = ATServerDiscoveryAccessType.Unknown;
        }

        private static bool TryGetValue(string a_prefix, string a_bindingInfo, out string a_value)
        {
            a_value = string.Empty;
            // The length test rejects a bare prefix: "Internal:" has nine characters, equal to the
            // prefix length, so no value is returned.
            if (a_bindingInfo.StartsWith(a_prefix) && a_bindingInfo.Length > a_prefix.Length)
            {
                a_value = a_bindingInfo.Substring(a_prefix.Length);
                return true;
            }
            return false;
        }
    }
}
