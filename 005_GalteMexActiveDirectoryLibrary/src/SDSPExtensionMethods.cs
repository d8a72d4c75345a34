/*
 * Extension methods over System.DirectoryServices.Protocols connections and attributes, plus ADSI
 * DirectoryEntry and access-rule helpers. Attribute reads go through DirectoryUtils.GetAttributes
 * and come back as byte or string arrays. GetMyGroups lists the caller's tokenGroups SIDs. The
 * admin checks and the role-membership checks build on it, the role checks by reading the member
 * attribute of role objects in the configuration naming context. The Allow and Deny helpers add
 * ActiveDirectoryAccessRule entries with or without inheritance. The *WithLogging methods send
 * requests through an LdapConnectionWithLogging when the connection is one and fall back to the
 * plain calls otherwise.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Security.Principal;
using System.Text;
using System.DirectoryServices;
using System.Collections;
using System.Security.AccessControl;

namespace GalteMex.ActiveDirectory.Library
{
    public static class SDSPExtensionMethods
    {
        /// <summary>
        /// A missing attribute gives an empty array, so callers can loop without a null check; the
        /// as-cast yields null if GetValues returns some other array type.
        /// </summary>
        public static byte[][] AsBytes(this DirectoryAttribute attr)
        {
            if (attr == null) return new byte[][] { };

            return attr.GetValues(typeof(byte[])) as byte[][];
        }

        /// <summary>
        /// Same null handling as AsBytes, with each value read as a string.
        /// </summary>
        public static string[] AsStrings(this DirectoryAttribute attr)
        {
            if (attr == null) return new string[] { };

            return attr.GetValues(typeof(string)) as string[];
        }

        public static void Add(this DirectoryAttributeModification mod, DateTime time)
        {
            mod.Add(time.ToDirectoryString());
        }

        /// <summary>
        /// Converts to UTC first, with Unspecified kind treated as local, then writes fourteen
        /// digits followed by ".0Z", the generalized-time form directory attributes take.
        /// </summary>
        public static string ToDirectoryString(this DateTime time)
        {
            return time.ToUniversalTime().ToString("yyyyMMddHHmmss.0'Z'");
        }

        /// <summary>
        /// Reads one attribute of the entry at dn; the indexer uses the same name that was
        /// requested.
        /// </summary>
        public static DirectoryAttribute GetAttribute(this LdapConnection conn, string dn, string name)
        {
            return DirectoryUtils.GetAttributes(dn, conn, new[] { name }).Attributes[name];
        }

        public static SearchResultEntry GetEntry(this LdapConnection conn, string dn, params string[] attributes)
        {
            return DirectoryUtils.GetAttributes(dn, conn, attributes);
        }

        /// <summary>
        /// A null DN reads from rootDSE, where tokenGroups lists the bound user's group SIDs in
        /// binary form. This is an iterator, so each foreach over the result sends the query again.
        /// </summary>
        public static IEnumerable<SecurityIdentifier> GetMyGroups(this LdapConnection conn)
        {
            foreach (var item in DirectoryUtils.GetAttributes(null, conn, new[] { "tokenGroups" }).Attributes["tokenGroups"].AsBytes())
            {
                yield return new SecurityIdentifier(item, 0);
            }
        }

        public static string WhoAmI(this LdapConnection conn)
        {
            // Sends an extended request with this OID and no request value, then decodes the
            // server's reply as UTF-8 text.
            var extReq = new ExtendedRequest("1.3.6.1.4.1.4203.1.11.3");

            var extResp = (ExtendedResponse)conn.SendRequest(extReq);

            return Encoding.UTF8.GetString(extResp.ResponseValue); // returns something like "u:DOMAIN\user"
        }

        public static bool AmDomainAdmin(this LdapConnection conn)
        {
            // Passes 512, so AmAdmin looks for a token group SID that ends in "-512".
            return conn.AmAdmin(512); // see https://msdn.microsoft.com/en-us/library/cc223306.aspx
        }

        public static bool AmEnterpriseAdmin(this LdapConnection conn)
        {
            return conn.AmAdmin(519); // see https://msdn.microsoft.com/en-us/library/cc223306.aspx
        }

        /// <summary>
        /// Matches on the last SID component as text: for 512, "S-1-5-21-1-2-3-512" matches, but
        /// "S-1-5-21-1-2-3-1512" does not, because the dash is part of the tail. Stops at the first
        /// match.
        /// </summary>
        public static bool AmAdmin(this LdapConnection conn, Int32 soughtSidSuffix)
        {
            var soughtRIDTail = "-" + soughtSidSuffix.ToString();

            var isAdmin = false;

            foreach (var item in conn.GetMyGroups())
            {
                if (item.ToString().EndsWith(soughtRIDTail))
                {
                    isAdmin = true; break;
                }
            }

            return isAdmin;
        }

        /// <summary>
        /// Checks each configured role in turn; the check runs through configSet.Connection rather
        /// than through conn.
        /// </summary>
        public static List<string> GetAllRolesForCurrentUser(this LdapConnection conn, GalteMexConfigurationSet configSet)
        {


            List<string> roles = new List<string>();

            foreach (var role in configSet.GetAllRoles())
            {
                if (configSet.Connection.CheckCurrentUserMembership( configSet, role.name )) roles.Add(role.name);
            }

            return roles;

        }

        /// <summary>
        /// Connects with ADSI to rootDSE at configSet.HostAndPort and reads
        /// configurationNamingContext. It then opens the role object at
        /// CN=&lt;roleName&gt;,CN=Roles,&lt;that context&gt; and compares its member values with
        /// the caller's token group SIDs. A member counts when its text contains the SID string.
        /// </summary>
        public static bool CheckCurrentUserMembership(this LdapConnection conn, GalteMexConfigurationSet configSet, string roleName)
        {
            configSet.Partitions.GetEnumerator();
            string prefix = "LDAP://" + configSet.HostAndPort + "/";
            string settingsPath = null;
            using (DirectoryEntry deRootDSE = new DirectoryEntry(prefix + "rootDSE"))
            {
                // Disposing the rootDSE entry here is safe because only the naming context string
                // is kept.
                settingsPath = deRootDSE.Properties["configurationNamingContext"].Value.ToString();
            }
            bool isInGroup = false;
            if (!settingsPath.IsNullOrEmpty())
            {
                // E.g. role "Admins" with context "CN=Configuration,DC=corp" gives
                // "CN=Admins,CN=Roles,CN=Configuration,DC=corp".
                string settingsPath2 = string.Format("CN={0},CN=Roles,{1}", roleName, settingsPath);
                using (DirectoryEntry de = new DirectoryEntry(prefix + settingsPath2))
                {
                    // A member attribute with no values is null here, so the result stays false.
                    if (de.Properties["member"].Value != null)
                    {
                        // ADSI returns an object[] when there are several values and a bare value
                        // when there is one, hence the two branches.
                        if (de.Properties["member"].Value.GetType().IsArray)
                        {
                            foreach (var s in (object[])de.Properties["member"].Value)
                            {
                                // GetMyGroups is re-enumerated for each member value, so every
                                // value costs another tokenGroups query.
                                foreach (var item in conn.GetMyGroups())
                                {
                                    // item.Value is the SID's "S-1-..." string, so this matches
                                    // member values that embed that text, such as SID-form DNs.
                                    if (((string)s).Contains(item.Value))
                                    {
                                        isInGroup = true;
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            Object obj = de.Properties["member"].Value;
                            foreach (var item in conn.GetMyGroups())
                            {
                                if (((string)obj).Contains(item.Value))
                                {
                                    isInGroup = true;
                                    break;
                                }
                            }
                        }
                    }
                }

            }

            return isInGroup;
        }

        /// <summary>
        /// Allow rule with ActiveDirectorySecurityInheritance.All, so it applies to the object and
        /// to every object below it.
        /// </summary>
        public static void AllowWithInheritance(this ActiveDirectorySecurity sec, IdentityReference identity, ActiveDirectoryRights rights)
        {
            sec.AddAccessRule(new ActiveDirectoryAccessRule(identity, rights, AccessControlType.Allow, ActiveDirectorySecurityInheritance.All));
        }

        /// <summary>
        /// Limits the rule to the given objectType GUID, for example a property or an extended
        /// right.
        /// </summary>
        public static void AllowWithInheritance(this ActiveDirectorySecurity sec, IdentityReference identity, ActiveDirectoryRights rights, Guid objectType)
        {
            sec.AddAccessRule(new ActiveDirectoryAccessRule(identity, rights, AccessControlType.Allow, objectType, ActiveDirectorySecurityInheritance.All));
        }

        /// <summary>
        /// inheritedObjectType limits which kinds of child objects inherit the rule.
        /// </summary>
        public static void AllowWithInheritance(this ActiveDirectorySecurity sec, IdentityReference identity, ActiveDirectoryRights rights, Guid objectType, Guid inheritedObjectType)
        {
            sec.AddAccessRule(new ActiveDirectoryAccessRule(identity, rights, AccessControlType.Allow, objectType, ActiveDirectorySecurityInheritance.All, inheritedObjectType));
        }

        /// <summary>
        /// The string overloads parse GUID text with new Guid, which throws FormatException on
        /// malformed input.
        /// </summary>
        public static void AllowWithInheritance(this ActiveDirectorySecurity sec, IdentityReference identity, ActiveDirectoryRights rights, string objectType)
        {
            sec.AllowWithInheritance(identity, rights, new Guid(objectType));
        }

        public static void AllowWithInheritance(this ActiveDirectorySecurity sec, IdentityReference identity, ActiveDirectoryRights rights, string objectType, string inheritedObjectType)
        {
            sec.AllowWithInheritance(identity, rights, new Guid(objectType), new Guid(inheritedObjectType));
        }

        /// <summary>
        /// Deny rule with inheritance to all descendants; both GUIDs narrow what it covers.
        /// </summary>
        public static void DenyWithInheritance(this ActiveDirectorySecurity sec, IdentityReference identity, ActiveDirectoryRights rights, Guid objectType, Guid inheritedObjectType)
        {
            sec.AddAccessRule(new ActiveDirectoryAccessRule(identity, rights, AccessControlType.Deny, objectType, ActiveDirectorySecurityInheritance.All, inheritedObjectType));
        }

        public static void DenyWithInheritance(this ActiveDirectorySecurity sec, IdentityReference identity, ActiveDirectoryRights rights, string objectType, string inheritedObjectType)
        {
            sec.DenyWithInheritance(identity, rights, new Guid(objectType), new Guid(inheritedObjectType));
        }

        /// <summary>
        /// Inheritance None: the rule applies to this object only and is not passed down to
        /// children.
        /// </summary>
        public static void AllowNoInheritance(this ActiveDirectorySecurity sec, IdentityReference identity, ActiveDirectoryRights rights)
        {
            sec.AddAccessRule(new ActiveDirectoryAccessRule(identity, rights, AccessControlType.Allow, ActiveDirectorySecurityInheritance.None));
        }

        public static void AllowNoInheritance(this ActiveDirectorySecurity sec, IdentityReference identity, ActiveDirectoryRights rights, Guid objectType)
        {
            sec.AddAccessRule(new ActiveDirectoryAccessRule(identity, rights, AccessControlType.Allow, objectType, ActiveDirectorySecurityInheritance.None));
        }

        public static void AllowNoInheritance(this ActiveDirectorySecurity sec, IdentityReference identity, ActiveDirectoryRights rights, Guid objectType, Guid inheritedObjectType)
        {
            sec.AddAccessRule(new ActiveDirectoryAccessRule(identity, rights, AccessControlType.Allow, objectType, ActiveDirectorySecurityInheritance.None, inheritedObjectType));
        }

        public static void AllowNoInheritance(this ActiveDirectorySecurity sec, IdentityReference identity, ActiveDirectoryRights rights, string objectType)
        {
            sec.AllowNoInheritance(identity, rights, new Guid(objectType));
        }

        public static void AllowNoInheritance(this ActiveDirectorySecurity sec, IdentityReference identity, ActiveDirectoryRights rights, string objectType, string inheritedObjectType)
        {
            sec.AllowNoInheritance(identity, rights, new Guid(objectType), new Guid(inheritedObjectType));
        }

        /// <summary>
        /// Sends through the logging subclass when conn is one; otherwise it makes the plain
        /// BeginSendRequest call with the same arguments.
        /// </summary>
        public static IAsyncResult BeginSendRequestWithLogging(this LdapConnection conn, DirectoryRequest request, PartialResultProcessing partialMode, AsyncCallback callback, object state)
        {
            LdapConnectionWithLogging connWithLogging = conn as LdapConnectionWithLogging;
            if (connWithLogging == null)
            {
                return conn.BeginSendRequest(request, partialMode, callback, state);
            }
            else
            {
                return connWithLogging.BeginSendRequestWithLogging(request, partialMode, callback, state);
            }
        }

        /// <summary>
        /// Send a request to the LDAP server with Logging. Doesn't wait for the response to return.
        /// </summary>
        public static IAsyncResult BeginSendRequestWithLogging(this LdapConnection conn, DirectoryRequest request, TimeSpan requestTimeout, PartialResultProcessing partialMode, AsyncCallback callback, object state)
        {
            // Same routing as the overload above, with the request timeout passed through.
            LdapConnectionWithLogging connWithLogging = conn as LdapConnectionWithLogging;
            if (connWithLogging == null)
            {
                return conn.BeginSendRequest(request, requestTimeout, partialMode, callback, state);
            }
            else
            {
                return connWithLogging.BeginSendRequestWithLogging(request, requestTimeout, partialMode, callback, state);
            }
        }

        /// <summary>
        /// Retrieves the asynchronous result of the <see cref="LdapConnection"/> object and extract the result of the <see cref="DirectoryResponse"/> with Logging.
        /// </summary>
        public static DirectoryResponse EndSendRequestWithLogging(this LdapConnection conn, IAsyncResult asyncResult)
        {
            // Finishes the request through the logging subclass when conn is one, otherwise
            // through EndSendRequest.
            LdapConnectionWithLogging connWithLogging = conn as LdapConnectionWithLogging;
            if (connWithLogging == null)
            {
                return conn.EndSendRequest(asyncResult);
            }
            else
            {
                return connWithLogging.EndSendRequestWithLogging(asyncResult);
            }
        }
    }
}
