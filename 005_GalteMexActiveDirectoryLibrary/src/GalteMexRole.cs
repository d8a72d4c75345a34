/*
 * Keeps an in-memory copy of one role's member list. Refresh loads the list at construction,
 * AddMember, RemoveMember and ClearMembers change it only locally, and SaveChanges replaces the
 * whole member attribute and then reloads. Each member is identified by its binary SID. Foreign
 * security principals with account SIDs get their name and container filled lazily by a
 * forest-wide objectSid lookup when Name, Container or Members is read. CanModify records whether
 * allowedAttributesEffective listed member at the last refresh.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using Novell.Directory.Ldap.Utilclass;
using System.Security.Principal;
using System.Linq;
using log4net;
using System.Xml.Serialization;

namespace GalteMex.ActiveDirectory.Library
{
    public class GalteMexRole
    {
        public class Member
        {
            [XmlIgnore]
            public SecurityIdentifier SID { get { return new SecurityIdentifier(this.binarySID, 0); } }

            [XmlIgnore]
            public bool IsFromDomain { get; internal set; }

            /// <summary>
            /// The raw SID bytes are the member's identity: SaveChanges writes them back as SID
            /// references, and the resolver matches them against objectSid.
            /// </summary>
            internal byte[] binarySID { get; set; }

            /// <summary>
            /// Filled with the matched entry's DN only by a successful forest lookup; otherwise it
            /// stays null.
            /// </summary>
            public string adn;

            private string _name;
            [XmlIgnore]
            public string Name
            {
                get
                {
                    // The first read for an unnamed domain member runs a directory search; once a
                    // found or not-found callback has filled _name, later reads do not search
                    // again.
                    ResolveDomainNames();
                    return _name;
                }
                internal set
                {
                    _name = value;
                }
            }

            private string _container;
            [XmlIgnore]
            public string Container
            {
                get
                {
                    ResolveDomainNames();
                    return _container;
                }
                internal set
                {
                    _container = value;
                }
            }

            public override string ToString()
            {
                // Reads Name and Container, so printing a domain member can trigger the forest
                // lookup.
                return String.Format("GalteMexRoleMember: name={0} sid={1} container={2} domainUser={3}",
                    Name, SID, Container, IsFromDomain);
            }

            private void ResolveDomainNames()
            {
                // Only domain members without a name are searched. Local entries from Refresh
                // already carry a name, and foreign principals translated locally have
                // IsFromDomain false.
                if (IsFromDomain && _name == null)
                {
                    ForestObjectResolver<Member> resolver = new ForestObjectResolver<Member>();
                    resolver.OnObjectFound += resolver_OnObjectFound;
                    resolver.OnObjectNotFound += resolver_OnObjectNotFound;
                    // Searches the forest on objectSid for this one member and requests only name;
                    // the DN used for Container comes from the result entry itself.
                    resolver.Resolve("objectSid", new string[] { "name" }, new Member[] { this }, obj => obj.binarySID);
                }
            }

            internal static void resolver_OnObjectNotFound(Member member)
            {
                // With no match, the SID text becomes the name, which also leaves _name non-null
                // so Name will not search again.
                member._name = member.SID.ToString();
                member._container = "ERROR: user not found";
            }

            internal static void resolver_OnObjectFound(Member member, SearchResultEntry entry)
            {
                member._name = entry.GetSingleStringAttribute("name");
                // The member's own RDN is stripped, so for CN=Ann,OU=Staff,DC=example,DC=com the
                // parent OU=Staff,DC=example,DC=com is converted to canonical form.
                String container = DirectoryUtils.DistinguishedToCanonical(DirectoryUtils.GetParentDN(entry.DistinguishedName));
                member._container = container;
                member.adn = entry.DistinguishedName;
            }
        }

        private static ILog log = LogManager.GetLogger(typeof(GalteMexRole));

        private readonly LdapConnection conn;
        private readonly string roleDN;
        /// <summary>
        /// Working copy of the members, replaced wholesale by every Refresh, so unsaved edits are
        /// lost when SaveChanges reloads.
        /// </summary>
        private List<Member> _members;
        public string name;

        public GalteMexRole(LdapConnection conn, string roleDN)
        {
            this.conn = conn;
            this.roleDN = roleDN;
            // Takes the first RDN and drops its first three characters; a first RDN shorter than
            // three characters makes Substring throw.
            this.name = roleDN.Split(',')[0].Substring(3); // for example, "CN=GalteMexAssignmentAdminsRole,DC=example,DC=com" => GalteMexAssignmentAdminsRole
            // Loading here makes construction itself contact the directory, and it fails if the
            // role entry or any member entry cannot be read.
            Refresh();
        }

        public IEnumerable<Member> Members
        {
            
            get
            {
                // The filter reads Name, which already resolves each unnamed domain member one by
                // one; any member still unnamed afterwards goes into one more resolver call
                // together with the others.
                List<Member> denormalizedMembers = new List<Member>(_members.Where(member => member.IsFromDomain && member.Name == null));
                if (denormalizedMembers.Count > 0)
                {
                    ForestObjectResolver<Member> resolver = new ForestObjectResolver<Member>();
                    resolver.OnObjectFound += Member.resolver_OnObjectFound;
                    resolver.OnObjectNotFound += Member.resolver_OnObjectNotFound;
                    resolver.Resolve("objectSid", new string[] { "name" }, denormalizedMembers, obj => obj.binarySID);
                }
                // Returns the internal list itself, so calling AddMember or RemoveMember while
                // enumerating it throws.
                return _members;
            }
        }

        public IEnumerable<SecurityIdentifier> MemberSids
        {
            // Builds SIDs straight from the stored bytes and, unlike Members, never triggers a
            // name lookup.
            get { return _members.Select(member => new SecurityIdentifier(member.binarySID, 0)); }
        }

        public bool CanModify { get; private set; }

        public SecurityIdentifier SID
        {
            // Fetches objectSID from the directory on every read, and Single requires exactly one
            // value.
            get { return new SecurityIdentifier(DirectoryUtils.GetAttributes(roleDN, conn, "objectSID").Attributes["objectSID"].AsBytes().Single(), 0); }
        }

        public Member AddMember(SecurityIdentifier sid)
        {
            // Duplicates are found by SID equality, and a null return tells the caller the SID was
            // already present and nothing changed.
            foreach (Member member in _members)
            {
                if (member.SID.Equals(sid))
                    return null; // already exists
            }
            byte[] binarySID = new byte[sid.BinaryLength];
            sid.GetBinaryForm(binarySID, 0);
            // A new member is marked as a domain member with no name, so its first Name read
            // resolves it; nothing reaches the directory until SaveChanges.
            Member newMember = new Member() { IsFromDomain = true, binarySID = binarySID };
            _members.Add(newMember);
            return newMember; //useful for caller to assign the name
        }
        public void RemoveMember(SecurityIdentifier sid)
        {
            // Removes every member with that SID, does nothing if the SID is absent, and takes
            // effect only at SaveChanges.
            _members.RemoveAll(m => m.SID.Equals(sid));
        }

        public void ClearMembers()
        {
            _members.Clear(); // will cause a removal of all members at next SaveChanges(), equivalent to empty role
        }

        public void SaveChanges()
        {
            var modifyRequest = new DirectoryAttributeModification();
            modifyRequest.Name = "member";
            modifyRequest.Operation = DirectoryAttributeOperation.Replace; // so that an empty list can be pushed as well

            foreach (Member m in _members)
            {
                // Each member is written as a <SID=hex> reference, so the server finds the object
                // by SID rather than by a DN the local copy may not hold.
                string dn = "<SID={0}>".F(m.binarySID.ToHexString());
                log.DebugFormat("SaveChanges: replacing with {0}", dn);
                modifyRequest.Add(dn);
            }

            // One Replace modification carries the full list, so members removed locally disappear
            // and an empty list clears the attribute.
            var modifyAdminDisplayNameRequest = new ModifyRequest(roleDN, modifyRequest);
            var response = (ModifyResponse)conn.SendRequest(modifyAdminDisplayNameRequest);

            // Reloading swaps the local list for what the server now stores and recomputes
            // CanModify.
            Refresh();
        }

        private void Refresh()
        {
            log.DebugFormat("refreshing role at {0}", roleDN);
            // One lookup reads the role, then the loop below makes one more lookup per member DN,
            // so the cost grows with the member count.
            SearchResultEntry entry = DirectoryUtils.GetAttributes(roleDN, conn, "allowedAttributesEffective", "member");

            string[] effectiveAttributes = entry.Attributes["allowedAttributesEffective"].AsStrings();
            // CanModify is true only if the exact string member appears among the attributes the
            // bound account may write.
            CanModify = Array.IndexOf(effectiveAttributes, "member") >= 0;
            log.DebugFormat("  CanModify={0}", CanModify.ToString());

            string[] currentMemberDNs = entry.Attributes["member"].AsStrings();
            _members = new List<Member>(currentMemberDNs.Length);
            foreach (string dn in currentMemberDNs)
            {
                SearchResultEntry subentry = DirectoryUtils.GetAttributes(dn, conn, "distinguishedName", "name", "objectClass", "objectSid");
                string[] objectClasses = subentry.Attributes["objectClass"].AsStrings();
                byte[] sid = subentry.GetSingleBinaryAttribute("objectSID");

                // Foreign security principals are matched case-insensitively on objectClass and
                // named by their SID; other members are named straight from their entry.
                if (objectClasses.Contains("foreignSecurityPrincipal", StringComparer.OrdinalIgnoreCase))
                {
                    log.DebugFormat("  got foreignSecurityPrincipal DN={0}", dn);
                    string name = null;
                    bool known = false;
                    try
                    {
                        SecurityIdentifier si = new SecurityIdentifier(sid, 0);
                        log.Debug("Got SID "+ si.Value);
                        // Account SIDs are left unnamed for a later forest lookup, while other
                        // SIDs are translated on the spot to an NTAccount name.
                        if (si.IsAccountSid())
                        {
                            log.Debug("Domain SID");
                            known = true; // name gets resolved later, when Name or Container is read
                        }                            
                        else
                        {
                            name = ((NTAccount)si.Translate(typeof(NTAccount))).Value;
                            log.Debug("NT Account: " + name);
                        }                            
                    }
                    catch (Exception e)
                    {
                        // A failure building or translating the SID is logged and swallowed; the
                        // member is still added with IsFromDomain false and a null name, so Name
                        // stays null.
                        log.Error("Failed processing sid", e);
                    }
                    log.DebugFormat("  got foreignSecurityPrincipal DN={0}", dn);
                    _members.Add(new Member() { IsFromDomain = known, binarySID = sid, Name = name });
                }
                else
                {
                    // Other members take their name from the entry and a fixed Container text, and
                    // IsFromDomain false keeps ResolveDomainNames from ever searching for them.
                    string cn = subentry.GetSingleStringAttribute("name");
                    var container = DirectoryUtils.GetParentDN(subentry.DistinguishedName);
                    log.DebugFormat("  got ADAM principal DN={0}", dn);
                    _members.Add(new Member()
                    {
                        IsFromDomain = false,
                        binarySID = sid,
                        Name = cn,
                        Container = "..not a domain object - unexpected"
                    });
                }
            }            
        }
    }
}
