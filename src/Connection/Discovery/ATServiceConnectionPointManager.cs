using System;
using System.Collections.Generic;
using System.Configuration;
using System.DirectoryServices;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CALBEREL.Atlas.Connection.Discovery
{
    /// <summary>
    /// A service connection point: an entry in the directory that tells where a service is bound.
    /// </summary>
    public class ATServiceConnectionPoint
    {
        internal ATServiceConnectionPoint(Guid a_objectGuid, string a_path, string[] a_svcBindings)
        {
            ObjectGuid = a_objectGuid;
            Path = a_path;
            SvcBindings = a_svcBindings ?? new string[0];
        }

        public Guid ObjectGuid { get; }

        public string[] SvcBindings { get; set; }

        internal string Path { get; }
    }

    /// <summary>
    /// Creates, finds, changes and removes service connection points in the directory over LDAP.
    /// The directory is the one that appSettings "ATDirectoryPath" names (an LDAP path with its
    /// base, e.g. LDAP://127.0.0.1:389/dc=example,dc=com), with "ATDirectoryUser" and
    /// "ATDirectoryPassword" when given; without it, the default naming context of the domain.
    /// A point is created under the computer's entry where the directory has one, else under the
    /// base.
    /// </summary>
    public class ATServiceConnectionPointManager
    {
        private const string ObjectClass = "serviceConnectionPoint";
        private static readonly string[] s_loadedProperties = { "objectGUID", "entryUUID", "serviceBindingInformation" };

        public ATServiceConnectionPoint CreateConnectionPoint(string[] a_keywords, string a_computerName, string a_scpName, string a_dnsName, string[] a_bindings)
        {
            DirectoryEntry baseEntry = OpenBase();
            DirectoryEntry parent = FindOne(baseEntry, $"(&(objectClass=computer)(cn={Escape(a_computerName)}))")?.GetDirectoryEntry() ?? OpenBase();
            using (new Release(baseEntry, parent))
            {
                string rdn = "CN=" + a_scpName.Replace(",", "\\,");
                DirectoryEntry entry;
                try
                {
                    entry = parent.Children.Find(rdn, ObjectClass);
                }
                catch (DirectoryServicesCOMException)
                {
                    entry = null;
                }
                catch (InvalidOperationException)
                {
                    entry = null;
                }
                entry = entry ?? parent.Children.Add(rdn, ObjectClass);
                using (new Release(entry))
                {
                    Set(entry, "objectClass", ObjectClass);
                    Set(entry, "keywords", a_keywords);
                    Set(entry, "serviceDNSName", a_dnsName);
                    Set(entry, "serviceClassName", a_scpName);
                    Set(entry, "serviceBindingInformation", a_bindings);
                    entry.CommitChanges();
                    return ToConnectionPoint(FindOne(parent, $"(&(objectClass={ObjectClass})(cn={Escape(a_scpName)}))"));
                }
            }
        }

        public bool UpdateConnectionPoint(ATServiceConnectionPoint a_connectionPoint)
        {
            DirectoryEntry entry = Open(a_connectionPoint.Path);
            using (new Release(entry))
            {
                Set(entry, "serviceBindingInformation", a_connectionPoint.SvcBindings);
                entry.CommitChanges();
                return true;
            }
        }

        public bool Remove(ATServiceConnectionPoint a_connectionPoint)
        {
            DirectoryEntry entry = Open(a_connectionPoint.Path);
            using (new Release(entry))
            {
                DirectoryEntry parent = entry.Parent;
                using (new Release(parent))
                {
                    parent.Children.Remove(entry);
                    parent.CommitChanges();
                    return true;
                }
            }
        }

        public List<ATServiceConnectionPoint> FindConnectionPoints(string a_keyword)
        {
            DirectoryEntry baseEntry = OpenBase();
            var searcher = new DirectorySearcher(baseEntry, $"(&(objectClass={ObjectClass})(keywords={Escape(a_keyword)}))", s_loadedProperties, SearchScope.Subtree);
            using (new Release(baseEntry, searcher))
            using (SearchResultCollection results = searcher.FindAll())
            {
                return results.Cast<SearchResult>().Select(ToConnectionPoint).ToList();
            }
        }

        /// <summary>
        /// The point with the object GUID (entryUUID where the directory has no objectGUID), or
        /// null.
        /// </summary>
        public ATServiceConnectionPoint GetConnectionPoint(Guid a_objectGuid)
        {
            string octets = string.Concat(a_objectGuid.ToByteArray().Select(b => "\\" + b.ToString("x2")));
            DirectoryEntry baseEntry = OpenBase();
            using (new Release(baseEntry))
            {
                SearchResult result = FindOne(baseEntry, $"(&(objectClass={ObjectClass})(|(entryUUID={a_objectGuid})(objectGUID={octets})))");
                return result == null ? null : ToConnectionPoint(result);
            }
        }

        public bool AddRight(ATServiceConnectionPoint a_connectionPoint, IdentityReference a_identity)
        {
            return ChangeRight(a_connectionPoint, a_identity, true);
        }

        public bool RemoveRight(ATServiceConnectionPoint a_connectionPoint, IdentityReference a_identity)
        {
            return ChangeRight(a_connectionPoint, a_identity, false);
        }

        /// <summary>
        /// The access rules of the point as security descriptor text.
        /// </summary>
        public string GetRightsInfo(ATServiceConnectionPoint a_connectionPoint)
        {
            DirectoryEntry entry = Open(a_connectionPoint.Path);
            using (new Release(entry))
            {
                return entry.ObjectSecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Access);
            }
        }

        /// <summary>
        /// Gives or takes the right to read the point.
        /// </summary>
        private bool ChangeRight(ATServiceConnectionPoint a_connectionPoint, IdentityReference a_identity, bool a_add)
        {
            DirectoryEntry entry = Open(a_connectionPoint.Path);
            using (new Release(entry))
            {
                var rule = new ActiveDirectoryAccessRule(a_identity, ActiveDirectoryRights.GenericRead, AccessControlType.Allow);
                ActiveDirectorySecurity security = entry.ObjectSecurity;
                if (a_add)
                {
                    security.AddAccessRule(rule);
                }
                else if (!security.RemoveAccessRule(rule))
                {
                    return false;
                }
                entry.CommitChanges();
                return true;
            }
        }

        private static ATServiceConnectionPoint ToConnectionPoint(SearchResult a_result)
        {
            object guid = First(a_result, "objectGUID") ?? First(a_result, "entryUUID");
            Guid objectGuid = guid is byte[] bytes ? new Guid(bytes) : Guid.Parse(guid.ToString());
            string[] bindings = a_result.Properties["serviceBindingInformation"]?.Cast<object>().Select(b => b.ToString()).ToArray();
            return new ATServiceConnectionPoint(objectGuid, a_result.Path, bindings);
        }

        private static object First(SearchResult a_result, string a_property)
        {
            ResultPropertyValueCollection values = a_result.Properties[a_property];
            return values?.Count > 0 ? values[0] : null;
        }

        private static SearchResult FindOne(DirectoryEntry a_base, string a_filter)
        {
            var searcher = new DirectorySearcher(a_base, a_filter, s_loadedProperties, SearchScope.Subtree);
            using (new Release(searcher))
            {
                return searcher.FindOne();
            }
        }

        private static void Set(DirectoryEntry a_entry, string a_property, params string[] a_values)
        {
            PropertyValueCollection values = a_entry.Properties[a_property];
            values.Clear();
            foreach (string value in a_values.Where(v => v != null))
            {
                values.Add(value);
            }
        }

        private static DirectoryEntry OpenBase()
        {
            string path = ConfigurationManager.AppSettings["ATDirectoryPath"];
            if (string.IsNullOrEmpty(path))
            {
                DirectoryEntry rootDse = Open("LDAP://RootDSE");
                using (new Release(rootDse))
                {
                    path = "LDAP://" + rootDse.Properties["defaultNamingContext"].Value;
                }
            }
            return Open(path);
        }

        private static DirectoryEntry Open(string a_path)
        {
            string user = ConfigurationManager.AppSettings["ATDirectoryUser"];
            return string.IsNullOrEmpty(user)
                ? new DirectoryEntry(a_path)
                : new DirectoryEntry(a_path, user, ConfigurationManager.AppSettings["ATDirectoryPassword"], AuthenticationTypes.None);
        }

        /// <summary>
        /// Ends the use of directory objects. Mono's LDAP client ends the process when a connection
        /// is closed just as its reader thread starts the next read, so there the objects stay open,
        /// and held, until the process ends.
        /// </summary>
        private sealed class Release : IDisposable
        {
            private static readonly bool s_keepOpen = Type.GetType("Mono.Runtime") != null;
            private static readonly List<IDisposable> s_kept = new List<IDisposable>();
            private readonly IDisposable[] m_components;

            public Release(params IDisposable[] a_components)
            {
                m_components = a_components;
            }

            public void Dispose()
            {
                foreach (IDisposable component in m_components.Reverse())
                {
                    if (!s_keepOpen)
                    {
                        component?.Dispose();
                    }
                    else if (component != null)
                    {
                        lock (s_kept)
                        {
                            s_kept.Add(component);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Escapes a value for an LDAP filter (RFC 4515).
        /// </summary>
        private static string Escape(string a_value)
        {
            return a_value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }
    }
}
