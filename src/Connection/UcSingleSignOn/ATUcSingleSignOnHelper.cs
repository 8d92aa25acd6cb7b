/*
 * Builds the per-user pipe address for the single sign-on helper and locates its executable. It
 * looks first beside the application and then under an install path read from the local-machine
 * registry.
 */
using System;
using System.IO;
using System.Security.Principal;
using CALBEREL.Atlas.ExternalProcess.Shared;

namespace CALBEREL.Atlas.Connection.UcSingleSignOn
{
    public static class ATUcSingleSignOnHelper
    {
        public static string CreateUcSingleSignOnAddressName()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            string addressName = "C4BUCSingleSignOn" + $"{identity.Name.Replace("\\", "_").Replace("#", "_")}_{UserSid(identity)}";
            // The result of CreateAddress is not used; callers receive the name as built here.
            ATExternalProcessHelper.CreateAddress(addressName);
            return addressName; 
        }

        /// <summary>
        /// The user's SID; where the runtime gives none (Mono), the one the account has in the
        /// security libraries.
        /// </summary>
        private static string UserSid(WindowsIdentity a_identity)
        {
            try
            {
                return a_identity.User.ToString();
            }
            catch (NotImplementedException)
            {
                // When no SID is found this yields null, and the interpolation above then ends the
                // name with the underscore.
                return Runtime.InteropServices.ATSID.CreateFromName(a_identity.Name)?.ToString();
            }
        }

        public static string CredentialStoreKey => "CALBEREL UCSingleSignOn";

        public static string GetUcSingleSignOnPath()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "UcSingleSignOn.exe");
            if (File.Exists(path))
            {
                return path;
            }
            // With no registry value the install path is empty, and Path.Combine gives the bare
            // file name, which File.Exists checks against the current directory. An empty return
            // makes TryToStartSso throw.
            string installPath = ATRegistryHelper.ReadLocalMachine<string>("Software\\CALBEREL\\UCSingleSignOn\\", "InstallPath", string.Empty, ATClientConnectionDefines.RegistryView);
            path = Path.Combine(installPath, "UcSingleSignOn.exe");
            if (File.Exists(path))
            {
                return path;
            }
            return string.Empty;
        }
    }
}
