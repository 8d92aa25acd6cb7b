/*
 * Manages one directory service connection point for a server instance: creating it with keywords
 * and binding strings, updating its bindings, granting and revoking read rights, and removing it.
 * A single static ATServiceConnectionPointManager does the directory work, and this class adds the
 * instance name, a registry record and error handling. Create stores the new object's GUID in a
 * machine-wide registry value under a key named after the instance. Update, ChangeRight and Remove
 * find the object again only through that GUID, so they return without touching the directory
 * until Create has succeeded for the same instance name. The static helpers search by keyword or
 * fetch by GUID and need no instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.Log;
using Microsoft.Win32;
using System.Security.Principal;

namespace CALBEREL.Atlas.Connection.Discovery
{
    public class ATUcServiceConnectionPointManager
    {
        /// <summary>
        /// {0} is filled with m_adsNameInstance, so each instance name has its own registry key.
        /// </summary>
        private const string RegistryBaseKey = @"Software\CALBEREL\{0}\";
        private const string RegistryValue = @"GUIDBindingString";

        /// <summary>
        /// Stored as the first keyword on created points, and the only keyword that
        /// FindConnectionPoints searches for.
        /// </summary>
        private const string KeywordFind = "453C8285-655F-4005-8109-AD99337086BA";

        private const string KeywordProductName = "XPhone Connect Server";
        private const string KeywordCompanyName = "CALBEREL";

        private const string AdsNameBase = "XPhone Connect Server";

        /// <summary>
        /// Fixed in the constructor; used both as the name of the directory object and in the
        /// registry key path.
        /// </summary>
        private readonly string m_adsNameInstance;

        /// <summary>
        /// Shared by all instances of this class.
        /// </summary>
        private static readonly ATServiceConnectionPointManager s_connectionPointMgr;

        static ATUcServiceConnectionPointManager()
        {
            s_connectionPointMgr = new ATServiceConnectionPointManager();
        }

        /// <summary>
        /// An empty instance name gives the base name alone.
        /// </summary>
        public ATUcServiceConnectionPointManager() : this(string.Empty)
        {
        }

        /// <param name="a_xphoneServerInstanceName">Name der Server-Instanz im Format '{ComputerName}\{InstanceName}'. Wird beim Erstellen des ServiceConnectionPoints verwendet um die bestehende ADS-Verbindung zu überschreiben.</param>
        public ATUcServiceConnectionPointManager(string a_xphoneServerInstanceName)
        {
            m_adsNameInstance = CreateAdsNameInstance(a_xphoneServerInstanceName);
        }

        /// <summary>
        /// Erstellt einen neuen ConnectionPoint.
        /// </summary>
        public bool Create(bool a_throwException = false)
        {
            // Grants no rights and stores "-" as the only binding; errors are thrown when the caller
            // asks for it.
            return Create("-", null, a_throwException);
        }

        /// <summary>
        /// Erstellt einen neuen ConnectionPoint.
        /// </summary>
        /// <param name="a_bindingInformation">z.B. net.tcp://mycomputer:9009/XPhoneServerService</param>
        /// <param name="a_identity">Benutzer oder Gruppe, die berechtigt sein soll, Informationen am Connection-Point zu lesen.</param>
        /// <param name="a_throwException">Bei <code>true</code> werden Fehler beim Anlegen zusätzlich als Exception geworfen.</param>
        public bool Create(string a_bindingInformation, IdentityReference a_identity, bool a_throwException = false)
        {
            return Create(new string[] { a_bindingInformation }, a_identity, a_throwException);
        }

        /// <summary>
        /// Erstellt einen neuen ConnectionPoint.
        /// </summary>
        /// <param name="a_bindingInformation">z.B. net.tcp://mycomputer:9009/XPhoneServerService</param>
        /// <param name="a_identity">Benutzer oder Gruppe, die berechtigt sein soll, Informationen am Connection-Point zu lesen.</param>
        /// <param name="a_throwException">Bei <code>true</code> werden Fehler beim Anlegen zusätzlich als Exception geworfen.</param>
        public bool Create(string[] a_bindingInformation, IdentityReference a_identity, bool a_throwException = false)
        {
            var result = false;

            try
            {
                var computerName = GetComputerName();

                var serviceConnectionPoint = s_connectionPointMgr.CreateConnectionPoint(GetKeywords(), computerName, m_adsNameInstance, computerName, a_bindingInformation);
                // The GUID is recorded before rights are granted, so if granting throws, the point
                // and its registry record already exist although Create returns false or rethrows.
                SaveInRegistry(serviceConnectionPoint.ObjectGuid);

                if (a_identity != null)
                {
                    // Only an exception from the manager's AddRight changes the result here; its
                    // returned bool is not checked.
                    s_connectionPointMgr.AddRight(serviceConnectionPoint, a_identity);
                }

                result = true;
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.TRACE(ex);

                // Without a_throwException, errors are only traced and false is returned; with it,
                // the original exception is rethrown after tracing.
                if (a_throwException)
                {
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Updatet einen bestehenden ConnectionPoint.
        /// </summary>
        public bool Update(ATServerAddressData[] a_serverAddressDatas)
        {
            // Each address is reduced to its ServerAddressWithAccessType string; a null array
            // throws here, before any error handling.
            return Update(a_serverAddressDatas.Select(a_data => a_data.ServerAddressWithAccessType).ToArray());
        }

        /// <summary>
        /// Updatet einen bestehenden ConnectionPoint.
        /// </summary>
        private bool Update(string a_bindingInformation)
        {
            return Update(new string[] { a_bindingInformation });
        }

        /// <summary>
        /// Updatet einen bestehenden ConnectionPoint.
        /// </summary>
        private bool Update(string[] a_bindingInformation)
        {
            var result = false;

            try
            {
                Guid objectGuid;
                // No registry GUID, because Create never ran or Remove cleared it, gives false
                // without touching the directory.
                if (!TryGetObjectGuid(out objectGuid))
                {
                    AtlasCltLog.Connection.TRACE("Für diese Instanz {0} wurde keine ServiceConnectionPoint-ObjectGuid gefunden!");
                    return result;
                }

                var serviceConnectionPoint = GetConnectionPointByGuid(objectGuid);

                // Replaces the whole binding list, so bindings not passed in are dropped from the
                // point.
                serviceConnectionPoint.SvcBindings = a_bindingInformation;

                if (!s_connectionPointMgr.UpdateConnectionPoint(serviceConnectionPoint))
                {
                    AtlasCltLog.Connection.TRACE("Für diese Instanz {0} konnte der ServiceConnectionPoint nicht aktualisiert werden!");
                    return result;
                }

                result = true;
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.WARNING("Beim Update des ServiceConnectionPoint ist ein Fehler aufgetreten: {0}", ex);
            }

            return result;
        }

        public bool AddRight(IdentityReference a_identityToAdd, bool a_throwException = false)
        {
            return ChangeRight(a_identityToAdd, null, false);
        }

        public bool RemoveRight(IdentityReference a_identityToRemove, bool a_throwException = false)
        {
            return ChangeRight(null, a_identityToRemove, false);
        }

        /// <param name="a_throwException">Bei <code>true</code> werden Fehler zusätzlich als Exception geworfen.</param>
        public bool ChangeRight(IdentityReference a_identityToAdd, IdentityReference a_identityToRemove, bool a_throwException = false)
        {
            var result = false;

            try
            {
                Guid objectGuid;
                if (!TryGetObjectGuid(out objectGuid))
                {
                    AtlasCltLog.Connection.TRACE("Für diese Instanz wurde keine ServiceConnectionPoint-ObjectGuid gefunden");
                    return result;
                }

                var serviceConnectionPoint = GetConnectionPointByGuid(objectGuid);
                // The registry can still hold a GUID whose directory object no longer exists.
                if (serviceConnectionPoint == null)
                {
                    AtlasCltLog.Connection.TRACE("Für die Guid: {0} wurde keine ServiceConnectionPoint-ObjectGuid gefunden", objectGuid);
                    return result;
                }

                // Removal runs before adding, and both always run, so an identity passed in both
                // arguments ends up granted. A null identity on either side leaves that side as it
                // is.
                result = true;

                // A failed removal does not stop the add; either failure makes the overall result
                // false.
                if (!RemoveRight(serviceConnectionPoint, a_identityToRemove))
                {
                    result = false;
                }

                if (!AddRight(serviceConnectionPoint, a_identityToAdd))
                {
                    result = false;
                }
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.WARNING("Die Rechte konnten nicht angepasst werden: {0}", ex);

                if (a_throwException)
                {
                    throw;
                }
            }

            return result;
        }

        public bool Remove()
        {
            // Starts true, so an instance with no registry GUID counts as removed.
            var result = true;

            try
            {
                Guid objectGuid;
                if (TryGetObjectGuid(out objectGuid))
                {
                    var serviceConnectionPoint = GetConnectionPointByGuid(objectGuid);
                    // If the directory object is already gone, the registry record is still
                    // cleared below.
                    if (serviceConnectionPoint != null)
                    {
                        if (!s_connectionPointMgr.Remove(serviceConnectionPoint))
                        {
                            result = false;
                        }
                    }

                    // The GUID is cleared under HKLM, where Create wrote it.
                    if (!RemoveFromRegistry())
                    {
                        result = false;
                    }
                }
            }
            catch (Exception)
            {
                result = false;
                // Unlike Create and ChangeRight, Remove always rethrows.
                throw;
            }

            return result;
        }

        private string CreateAdsNameInstance(string a_xphoneServerInstanceName)
        {
            if (string.IsNullOrEmpty(a_xphoneServerInstanceName))
            {
                return AdsNameBase;
            }

            // Spaces and backslashes both become underscores, so "PC1\Inst A" gives the base name
            // followed by "_PC1_Inst_A".
            var instanceName = a_xphoneServerInstanceName.Replace(' ', '_').Replace('\\', '_');
            return string.Format("{0}_{1}", AdsNameBase, instanceName);
        }

        private bool TryGetObjectGuid(out Guid a_objectGuid)
        {
            var registryPath = GetRegistryPath();
            // Checking existence first separates a missing value from one holding an empty GUID.
            if (!ATRegistryHelper.ExistsInLocalMachine(registryPath, RegistryValue, ATClientConnectionDefines.RegistryView))
            {
                a_objectGuid = Guid.Empty;
                return false;
            }

            string serviceConnectionPointRegistryValue = ATRegistryHelper.ReadLocalMachine<string>(registryPath, RegistryValue, Guid.Empty.ToString(), ATClientConnectionDefines.RegistryView);
            // A stored value that is not a GUID gives false, with a_objectGuid set to Guid.Empty.
            return Guid.TryParse(serviceConnectionPointRegistryValue, out a_objectGuid);
        }

        private string GetRegistryPath()
        {
            return string.Format(RegistryBaseKey, m_adsNameInstance);
        }

        private string GetComputerName()
        {
            return Environment.MachineName;
        }

        private void SaveInRegistry(Guid a_objectGuid)
        {
            var registryPath = GetRegistryPath();
            // A failed write is only traced, so Create still returns true, but Update, ChangeRight
            // and Remove will not find the point afterwards.
            if (!ATRegistryHelper.WriteLocalMachine(registryPath, RegistryValue, a_objectGuid.ToString(), ATClientConnectionDefines.RegistryView))
            {
                AtlasCltLog.Connection.TRACE("Schreiben des ADSConnectionPoint in die Registry nicht möglich");
            }
        }

        private bool RemoveFromRegistry()
        {
            var registryPath = GetRegistryPath();
            return ATRegistryHelper.RemoveLocalMachineValue(registryPath, RegistryValue, ATClientConnectionDefines.RegistryView);
        }

        private bool AddRight(ATServiceConnectionPoint a_serviceConnectionPoint, IdentityReference a_identity)
        {
            var result = false;

            try
            {
                // A null identity means nothing to add, which is no failure.
                if (a_identity == null)
                {
                    return true;
                }

                result = s_connectionPointMgr.AddRight(a_serviceConnectionPoint, a_identity);
                if (!result)
                {
                    AtlasCltLog.Connection.WARNING("Die Rechte konnten zum ServiceConnectionPoint nicht hinzugefügt werden.");
                }
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.WARNING("Die Rechte konnten zum ServiceConnectionPoint nicht hinzugefügt werden: {0}", ex);
            }

            return result;
        }

        private bool RemoveRight(ATServiceConnectionPoint a_serviceConnectionPoint, IdentityReference a_identity)
        {
            var result = false;
            try
            {
                if (a_identity == null)
                {
                    return true;
                }

                // An identity that translates to the well-known LocalSystem SID is never removed
                // and counts as success; a Translate failure is caught below and returns false.
                if (a_identity.IsValidTargetType(typeof(SecurityIdentifier)))
                {
                    var sid = a_identity.Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;
                    if (sid != null && sid.IsWellKnown(WellKnownSidType.LocalSystemSid))
                    {
                        return true;
                    }
                }

                result = s_connectionPointMgr.RemoveRight(a_serviceConnectionPoint, a_identity);
                if (!result)
                {
                    AtlasCltLog.Connection.WARNING("Die Rechte konnten vom ServiceConnectionPoint nicht entfernt werden.");
                }
            }
            catch (Exception ex)
            {
                AtlasCltLog.Connection.WARNING("Die Rechte konnten vom ServiceConnectionPoint nicht entfernt werden: {0}", ex);
            }

            return result;
        }

        private string[] GetKeywords()
        {
            // The search keyword must stay among these, or FindConnectionPoints will not find
            // points created here.
            return new string[] { KeywordFind, KeywordProductName, KeywordCompanyName };
        }

        // static-Helper
        public static string GetRightInfo(ATServiceConnectionPoint a_serviceConnectionPoint)
        {
            return s_connectionPointMgr.GetRightsInfo(a_serviceConnectionPoint);
        }

        public static List<ATServiceConnectionPoint> FindConnectionPoints()
        {
            // Returns every point carrying the keyword, whatever instance created it.
            return s_connectionPointMgr.FindConnectionPoints(KeywordFind);
        }

        public static ATServiceConnectionPoint GetConnectionPointByGuid(Guid a_guid)
        {
            // ChangeRight and Remove check for a null result.
            return s_connectionPointMgr.GetConnectionPoint(a_guid);
        }
    }
}
