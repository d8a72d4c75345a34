using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security.Principal;
using log4net;
using System.DirectoryServices.Protocols;
using SecurityMasks = System.DirectoryServices.SecurityMasks;
using System.Linq;
using System.Security.Cryptography;

namespace GalteMex.ActiveDirectory.Library
{
    /// <summary>
    /// One-stop-shop for configuring a galtemex partition and a galtemex config set
    /// </summary>
    public class Setup
    {

        /// <summary>
        /// This value and the two constants below are passed to AllowWithInheritance in one place
        /// only. There they limit the WriteProperty grants that the partition ACL gives the
        /// authentication-services group.
        /// </summary>
        private const string galtemexLastUsedCounter_GUID = "ffeae6de-2639-de47-bbb3-23041b731b0e";
        private const string galtemexLastUsedCounter64_GUID = "5b4f89dc-2927-6044-a1ee-9dd606390f56";
        private const string galtemexDriftSteps_GUID = "ca946999-11ff-104f-a1c4-ceaead46ade7";
        /// <summary>
        /// Parent logger for the whole class. Each method asks LogManager for a logger named after
        /// this one plus a suffix, such as ".ResetAccessRules", so each setup step can be filtered
        /// in the log output.
        /// </summary>
        private static readonly ILog rootLogger = LogManager.GetLogger(typeof (Setup));

        /// <summary>
        /// Ensures a global, security-enabled group named cn exists directly under parent, and
        /// returns its SID and DN through the out parameters. An existing group is left as it is:
        /// its groupType and members are not checked, and only its objectSid is read. The DN is
        /// built from parent's distinguishedName, so parent must be bound and readable.
        /// </summary>
        public static void CreateGroup(ILog log, string adamPrefix, String cn, DirectoryEntry parent,
                                       out SecurityIdentifier sid, out string dn)
        {
            // Example: cn "Token Operators" under a parent whose distinguishedName is "CN=Roles,X"
            // gives "CN=Token Operators,CN=Roles,X". adamPrefix is added only for the existence
            // check and the bind; the dn handed back has no prefix.
            dn = String.Format("CN={0},{1}", cn, parent.Properties["distinguishedName"].Value);
            string groupPath = adamPrefix + dn;
            log.Info("CreateGroup @ " + groupPath);

            // The existence test goes by path, so any object with this DN counts as the group,
            // whatever its class.
            if (DirectoryEntry.Exists(groupPath))
            {
                using (var group = new DirectoryEntry(groupPath))
                {
                    // objectSid is read in binary form and parsed from offset 0. If the object had
                    // no such value, the cast would give null and the SecurityIdentifier
                    // constructor would throw.
                    sid = new SecurityIdentifier((byte[]) group.Properties["objectSid"].Value, 0);
                }

                log.Info(cn + " already exists with SID " + sid.ToString());
                return;
            }

            // Children.Add builds the entry locally with RDN "CN=" + cn. Nothing exists on the
            // server until CommitChanges runs below.
            using (DirectoryEntry group = parent.Children.Add("CN=" + cn, "group"))
            {
                // The two flags are combined and then cast to Int32, because groupType is stored
                // as a signed 32-bit integer attribute.
                group.Properties["groupType"].Value =
                    (Int32) (GroupTypeFlags.ADS_GROUP_TYPE_GLOBAL_GROUP | GroupTypeFlags.ADS_GROUP_TYPE_SECURITY_ENABLED);
                group.CommitChanges();
                // objectSid is assigned by the directory when the object is created, so it is read
                // only after CommitChanges has stored the group.
                sid = new SecurityIdentifier((byte[]) group.Properties["objectSid"].Value, 0);
            }
            log.Info(cn + " created with SID " + sid.ToString());
        }


        /// <summary>
        /// Replaces the first RDN of fullDN with newPiece and keeps the rest. Example: fullDN
        /// "CN=A,CN=Roles,X" with newPiece "CN=Administrators" splits into "CN=A" and "CN=Roles,X",
        /// and the result is "CN=Administrators,CN=Roles,X". ConfigureConfigurationPartition uses
        /// this to reach the Administrators group that sits beside another group.
        /// </summary>
        public static string transitTopDN(String fullDN, String newPiece)
        {
            // splits "OU=foo, DC=bar" into ["OU=foo", "DC=bar"]
            string[] dnComponents = fullDN.Split(new char[] {','}, 2);
            // A split limit of 2 cuts only at the first comma, so the second element keeps every
            // later comma of the original DN.
            if (dnComponents.Length > 1)
            {
                // i.e. first component has been removed; put in new piece before what's left
                return newPiece + "," + dnComponents[1];
            }
            else
            {
                // Input without a comma is a single RDN, so only newPiece is returned and nothing
                // of fullDN survives.
                return newPiece;
            }
        }

        /// <summary>
        /// Adds group members, without removing existing members
        /// </summary>
        public static void AddGroupMembers(ILog log, string adamPrefix, String dn, params Object[] members)
        {
            // Every failure in this method is caught at the bottom and only logged. That includes
            // the ArgumentException for a bad member type and any bind or commit error. Callers
            // cannot tell whether the members were added.
            try
            {
                string groupPath = adamPrefix + dn;
                log.Info("InitialiseGroup @ " + groupPath);
                using (var group = new DirectoryEntry(groupPath))
                {
                    // New values are appended to the group's current member list, not swapped for
                    // it. The whole list goes to the server in the single CommitChanges after the
                    // loop.
                    PropertyValueCollection membersCollection = group.Properties["member"];
                    foreach (Object member in members)
                    {
                        String stringMember;
                        // A member may be a DN string or a SecurityIdentifier. A SID is written in
                        // the "<SID=hex>" form, using the hex string of its binary form, which the
                        // directory accepts as a member value without a DN.
                        if (member is string)
                            stringMember = (string) member;
                        else if (member is SecurityIdentifier)
                            stringMember = String.Format("<SID={0}>", ((SecurityIdentifier) member).ToHexString());
                        else
                            throw new ArgumentException("member is neither a string nor a SecurityIdentifier",
                                                        "members");

                        log.Info("  adding member " + stringMember);
                        membersCollection.Add(stringMember);
                    }
                    // An invalid member throws before this commit. So one bad element anywhere in
                    // the array means none of the members are written.
                    group.CommitChanges();
                }
            } catch (Exception ex)
            {
                // Only the exception message is logged, at Info level, without the stack trace.
                log.Info("Could not add group member; exception is: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears and repopulates group
        /// </summary>
        public static void InitialiseGroup(ILog log, string adamPrefix, String dn, params Object[] members)
        {
            // Sets the group's member list to exactly the given members. Called with no members,
            // as for the Basic Permissions groups, it leaves the group empty. Unlike
            // AddGroupMembers, exceptions are not caught here and reach the caller.
            string groupPath = adamPrefix + dn;
            log.Info("InitialiseGroup @ " + groupPath);
            using (var group = new DirectoryEntry(groupPath))
            {
                PropertyValueCollection membersCollection = group.Properties["member"];
                // Clear changes only the local property cache. The removal and the additions below
                // go to the server together in one CommitChanges, so an ArgumentException for a
                // bad member leaves the stored list unchanged.
                if (membersCollection.Count > 0)
                {
                    log.Info(" cleared existing members");
                    membersCollection.Clear();
                }
                foreach (Object member in members)
                {
                    String stringMember;
                    // Same conversion as in AddGroupMembers: strings are taken as DNs, SIDs become
                    // "<SID=hex>" values, and any other type throws.
                    if (member is string)
                        stringMember = (string) member;
                    else if (member is SecurityIdentifier)
                        stringMember = String.Format("<SID={0}>", ((SecurityIdentifier) member).ToHexString());
                    else
                        throw new ArgumentException("member is neither a string nor a SecurityIdentifier", "members");

                    log.Info("  adding member " + stringMember);
                    membersCollection.Add(stringMember);
                }
                group.CommitChanges();
            }
        }

        /// <summary>
        /// Creates a simple AD object
        /// </summary>
        public static String CreateSimpleObject(ILog log, string adamPrefix, String cn, DirectoryEntry parent,
                                                String objectClass)
        {
            // Ensures an object of objectClass named cn exists under parent, building its DN the
            // same way as CreateGroup. An existing object is not checked against objectClass. Both
            // branches return the full bind path, adamPrefix + DN, which callers pass straight to
            // new DirectoryEntry.
            String dn = String.Format("CN={0},{1}", cn, parent.Properties["distinguishedName"].Value);
            string objectPath = adamPrefix + dn;
            log.Info("CreateSimpleObject for " + objectPath);
            if (DirectoryEntry.Exists(objectPath))
                log.Info(cn + " already exists");
            else
            {
                // Only the RDN and the class are set before the commit. Callers add attributes or
                // ACLs afterwards through their own DirectoryEntry on the returned path.
                using (DirectoryEntry obj = parent.Children.Add("CN=" + cn, objectClass))
                {
                    obj.CommitChanges();
                }
                log.Info(cn + " created");
            }
            return adamPrefix + dn;
        }

        //This function resets the Access Rules for the given DirectoryEntry once, if it fails sets only the DACL
        public static void ResetAccessRules(DirectoryEntry entry)
        {
            // Removes every explicit access rule from entry's descriptor, keeps the inherited
            // ones, then commits and closes entry. The first attempt uses whatever security masks
            // the entry already has. If anything throws, the masks become Group and Dacl and the
            // same steps run again. An exception from that retry reaches the caller.
            ILog log = LogManager.GetLogger(rootLogger.Logger.Name + ".ResetAccessRules");
            log.Info("New SACL-aware reset access rules function is running.");
            try
            {
                log.Info("Resetting Access rules for " + entry.Name + " with all masks on.");

                ActiveDirectorySecurity entrySecurity = entry.ObjectSecurity;

                // GetAccessRules(true, false, ...) returns only explicit rules, with identities
                // given as SIDs. PurgeAccessRules then drops every explicit rule of that identity,
                // so an identity with several rules is purged once per rule, and the later purges
                // change nothing.
                foreach (AuthorizationRule authRule in entrySecurity.GetAccessRules(true, false, typeof (SecurityIdentifier)))
                {
                    entrySecurity.PurgeAccessRules(authRule.IdentityReference);
                }

                //Send access rules to the Entry.
                entry.CommitChanges();
                entry.Close();

                log.Info("Success with all masks!");
            }
            catch (Exception)
            {
                //if that fails, will try with only Group and Dacl
                entry.Options.SecurityMasks = SecurityMasks.Group | SecurityMasks.Dacl;
                // ObjectSecurity is read again after the mask change, so the descriptor is fetched
                // under the narrower mask. The commit then writes only Group and Dacl; Owner and
                // Sacl on the server are left as they were.
                log.Info("Resetting Access rules for " + entry.Name + " failed, retrying with Dacl and Group only.");
                ActiveDirectorySecurity entrySecurity = entry.ObjectSecurity;

                foreach (AuthorizationRule authRule in entrySecurity.GetAccessRules(true, false, typeof (SecurityIdentifier)))
                {
                    entrySecurity.PurgeAccessRules(authRule.IdentityReference);
                }

                //Send access rules to the Entry.
                entry.CommitChanges();
                entry.Close();
                log.Info("Success with dacl/group masks only!");
            }
        }

        /// <summary>
        /// Carries the two configuration-set group SIDs from ConfigureConfigurationPartition into
        /// ConfigureApplicationPartition, where they become members of the partition's provisioning
        /// and reporting groups. Both properties are set only by the constructor.
        /// </summary>
        public class ConfigurationPartitionSIDS
        {
            public SecurityIdentifier ProvisioningInteranetHostedModeSid { get; private set; }
            public SecurityIdentifier ReportingServicesSid { get; private set; }

            public ConfigurationPartitionSIDS(SecurityIdentifier ProvisioningInteranetHostedModeSid,
                                              SecurityIdentifier ReportingServicesSid)
            {
                this.ProvisioningInteranetHostedModeSid = ProvisioningInteranetHostedModeSid;
                this.ReportingServicesSid = ReportingServicesSid;
            }
        }


        public static void ConfigureApplicationPartition(LdapConnection conn, String galtemexPartitionDN,
                                                         ConfigurationPartitionSIDS configPartitionSids)
        {
            ILog log = LogManager.GetLogger(rootLogger.Logger.Name + ".ConfigureApplicationPartition");

            // lookup fully qualified directory name (in order to use non-clear text comms for subsequent steps)
            SearchResultEntry rootDSEResult = DirectoryUtils.GetAttributes(null, conn, new[] {"dsServiceName", "serverName"});
            // Setup stops with an exception here unless each attribute comes back with exactly one
            // value. Nothing has been written to the directory at that point.
            String dsServiceName = rootDSEResult.Attributes["dsServiceName"].AsStrings().Single();
            String serverName = rootDSEResult.Attributes["serverName"].AsStrings().Single();

            log.DebugFormat("dsServiceName={0} serverName={1}", dsServiceName, serverName);

            // serverName is the DN of the server object, which holds dNSHostName. dsServiceName is
            // the DN of the service settings object, which holds msDS-PortLDAP.
            SearchResultEntry serverNameResult = DirectoryUtils.GetAttributes(serverName, conn, new[]{"dNSHostName"});
            SearchResultEntry dsServiceNameResult = DirectoryUtils.GetAttributes(dsServiceName, conn, new[]{"msDS-PortLDAP"});

            String dNSHostName = serverNameResult.Attributes["dNSHostName"].AsStrings().Single();
            String serviceNameLDAPPort = dsServiceNameResult.Attributes["msDS-PortLDAP"].AsStrings().Single();

            // Example: host name H and a port value of 50000 give a prefix of the LDAP scheme,
            // "H:50000" and a trailing slash, so adamPrefix + DN forms a complete bind path.
            ConfigureApplicationPartition("LDAP://" + dNSHostName + ":" + serviceNameLDAPPort + "/", galtemexPartitionDN, configPartitionSids);
        }

        /// <summary>
        /// Builds the partition in a fixed order. First the role groups and their members, then the
        /// schema conversion, the Tokens2 tree with reset ACLs and well-known GUIDs, and the
        /// permission groups. Next come the SMS Token Data and Plugin Heartbeats containers, the
        /// partition ACL and audit rule, and the SMS Token Data ACL. Last are the PermissionsHelper
        /// rights. Later steps bind objects made earlier. CN=Roles must already exist in the
        /// partition, and so must a readers group for RemoveFullAccess.
        /// </summary>
        public static void ConfigureApplicationPartition(string adamPrefix, String galtemexPartitionDN, ConfigurationPartitionSIDS configPartitionSids)
        {
            ILog log = LogManager.GetLogger(rootLogger.Logger.Name + ".ConfigureApplicationPartition");

            log.Info("configuring Galtemex application partition " + galtemexPartitionDN);

            SecurityIdentifier tokenOperatorsSid, galtemexAuthenticationServicesSid,
                               galtemexReportingServicesSid, galtemexAuditCollectorsSid,
                               provisioningIntranetHostedSid;
            String tokenOperatorsDN, authenticationServicesDN, reportingServicesDN,
                   auditCollectorsDN, provisioningIntranetHostedDN;
            String smsTokenDataContainerDN;

            // The three retry loops in this method share this variable. Each loop starts from the
            // mask the previous one ended with, so a downgrade forced on the heartbeat container
            // also applies to the partition and SMS Token Data steps. The mask only shrinks:
            // Owner|Group|Dacl|Sacl, then Owner|Group|Dacl, then Group|Dacl, then Dacl.
            SecurityMasks securityMask = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;

            // set up roles
            using (var roles = new DirectoryEntry(adamPrefix + "CN=Roles," + galtemexPartitionDN))
            {
                // Groups that already exist keep their SIDs on a rerun. Token Operators gets no
                // members here, but the permission updates below refer to it by name.
                CreateGroup(log, adamPrefix, "Token Operators", roles, out tokenOperatorsSid, out tokenOperatorsDN);
                CreateGroup(log, adamPrefix, "GalteMex Authentication Services", roles, out galtemexAuthenticationServicesSid, out authenticationServicesDN);
                CreateGroup(log, adamPrefix, "GalteMex Reporting Services", roles, out galtemexReportingServicesSid, out reportingServicesDN);
    
                CreateGroup(log, adamPrefix, "GalteMex Audit Collectors", roles, out galtemexAuditCollectorsSid, out auditCollectorsDN);
                CreateGroup(log, adamPrefix, "GalteMex Intranet Hosted Mobile Tokens Provisioning Websites", roles,
                            out provisioningIntranetHostedSid, out provisioningIntranetHostedDN);
                // InitialiseGroup replaces membership on every run. Authentication services get
                // LocalSystem and NetworkService, and audit collectors get LocalSystem only.
                InitialiseGroup(log, adamPrefix, authenticationServicesDN, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                           new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null));
                InitialiseGroup(log, adamPrefix, auditCollectorsDN, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));

                // These two groups receive the SIDs of the same-named groups in the configuration
                // set, as returned by ConfigureConfigurationPartition. Each partition group
                // therefore contains its configuration-set counterpart.
                InitialiseGroup(log, adamPrefix, provisioningIntranetHostedDN, configPartitionSids.ProvisioningInteranetHostedModeSid);
                InitialiseGroup(log, adamPrefix, reportingServicesDN, configPartitionSids.ReportingServicesSid);
            }

            // provision containers for tokens and permissions
            using (var partition = new DirectoryEntry(adamPrefix + galtemexPartitionDN))
            {
                // This runs before any containers are created or renamed, so every existing
                // galtemexUserGUID value under the partition is converted first.
                UpdatePartitionSchema(partition);
          

   
                // Rename old Tokens Container to older clients break.
                var tokensContainerDN = "CN=Tokens," + galtemexPartitionDN;
              
                // Checked on every run. Once the container has been renamed, the old path no
                // longer exists and this branch is skipped.
                if (DirectoryEntry.Exists(adamPrefix + tokensContainerDN))
                {
                    log.Info(tokensContainerDN + " will be renamed to block old incompatible clients");
                    using (var tokensContainer = new DirectoryEntry(adamPrefix + tokensContainerDN))
                    {
                        // A rename keeps the container's contents. CreateSimpleObject below then
                        // finds Tokens2 already present and does not create an empty one.
                        tokensContainer.Rename("CN=Tokens2");
                        tokensContainer.CommitChanges();
                        log.Info("rename complete");
                    }
                }

                // On a fresh partition this creates Tokens2. After the rename above, it only logs
                // that Tokens2 exists.
                CreateSimpleObject(log, adamPrefix, "Tokens2", partition, "galtemexRootTokensContainer");
                // This DN is kept without adamPrefix because SDSP.UpdateWKGUIDS below takes a
                // plain DN, with host and port given separately.
                String softTokensContainerDN = "CN=Tokens2," + galtemexPartitionDN;

                using (var rootTokensContainer = new DirectoryEntry(adamPrefix + softTokensContainerDN))
                {
                    // Mobile Soft Tokens is created before the ACL reset, so the loop below
                    // reaches it as a direct child of Tokens2.
                    CreateSimpleObject(log, adamPrefix, "Mobile Soft Tokens", rootTokensContainer, "galtemexSoftTokensContainer");

                    // reset permissions on root token container and children containers
                    ResetAccessRules(rootTokensContainer);

                    // Each direct child also loses its explicit rules. Deeper descendants are not
                    // visited.
                    foreach (var child in rootTokensContainer.Children)
                    {
                        ResetAccessRules((DirectoryEntry)child);
                    }

                    // reset WKGUID as directory entry load will have removed it
                    Guid[] fixWkguids = new Guid[] { new Guid("{973685EF-FA65-4076-BE11-EBF1559DE8B2}"), Constants.GALTEMEX_WKGUID_TOKENS_CONTAINER };
                    // tokensContainerOID is the last array element,
                    // Constants.GALTEMEX_WKGUID_TOKENS_CONTAINER. It is passed together with the
                    // whole array and the Tokens2 DN.
                    Guid tokensContainerOID = fixWkguids[fixWkguids.Length - 1];

                    var port = new Uri(adamPrefix).Port;
                    SDSP.UpdateWKGUIDS("127.0.0.1", port, null, galtemexPartitionDN, tokensContainerOID, fixWkguids, softTokensContainerDN);

                }

                // set up permissions container

                using (var permissions = new DirectoryEntry(CreateSimpleObject(log, adamPrefix, "Permissions", partition, "container")))
                {
                    // need a group within permissions for InitializeBasicPermissionsInApplication to find
                    SecurityIdentifier groupSid;
                    String groupDN;
                    var basicPermissionsGroup = "Basic Permissions";
                    // The Basic Permissions group must exist before
                    // InitializeBasicPermissionsInApplication runs. InitialiseGroup with no
                    // members then leaves it empty at the start of each run.
                    CreateGroup(log, adamPrefix, basicPermissionsGroup, permissions, out groupSid, out groupDN);
                    InitialiseGroup(log, adamPrefix, groupDN);
                    PermissionsHelper.InitializeBasicPermissionsInApplication(log, adamPrefix, galtemexPartitionDN);


                    // Creates one group per permission name, with "/" replaced by "_", so a name
                    // "A/B" becomes group "A_B". The loop after this one casts each index to
                    // AvailablePermissions. That assumes the enum's values run from 0 upward in
                    // the same order as strAvailablePermissions.
                    foreach (string perm in PermissionsHelper.strAvailablePermissions)
                    {
                        if (perm.Contains('/'))
                            CreateGroup(log, adamPrefix, perm.Replace('/', '_'), permissions, out groupSid, out groupDN);
                        else
                            CreateGroup(log, adamPrefix, perm, permissions, out groupSid, out groupDN);
                    }

                    // administrators get all rights

                    for (int i = 0; i < PermissionsHelper.strAvailablePermissions.Length; i++)
                        PermissionsHelper.UpdatePermissions(log, adamPrefix, galtemexPartitionDN, "Administrators", (PermissionsHelper.AvailablePermissions) i, true);

                    // set the other out-of-the-box roles
                    PermissionsHelper.UpdatePermissions(log, adamPrefix, galtemexPartitionDN, "Token Operators", PermissionsHelper.AvailablePermissions.Basic_Permissions, true);
                    // Token Operators receive Basic_Permissions plus the seven token permissions
                    // in this block. In the configuration set they get a shorter list, without
                    // EnableDisable_Tokens and Generate_Soft_Tokens.
                    PermissionsHelper.UpdatePermissions(log, adamPrefix, galtemexPartitionDN, "Token Operators", PermissionsHelper.AvailablePermissions.View_Tokens, true);
                    PermissionsHelper.UpdatePermissions(log, adamPrefix, galtemexPartitionDN, "Token Operators", PermissionsHelper.AvailablePermissions.AssignUnassign_Tokens, true);
                    PermissionsHelper.UpdatePermissions(log, adamPrefix, galtemexPartitionDN, "Token Operators", PermissionsHelper.AvailablePermissions.Auto_assignment, true);
                    PermissionsHelper.UpdatePermissions(log, adamPrefix, galtemexPartitionDN, "Token Operators", PermissionsHelper.AvailablePermissions.EnableDisable_Tokens, true);
                    PermissionsHelper.UpdatePermissions(log, adamPrefix, galtemexPartitionDN, "Token Operators", PermissionsHelper.AvailablePermissions.Generate_Soft_Tokens, true);
                    PermissionsHelper.UpdatePermissions(log, adamPrefix, galtemexPartitionDN, "Token Operators", PermissionsHelper.AvailablePermissions.SetRemove_PIN, true);
                    PermissionsHelper.UpdatePermissions(log, adamPrefix, galtemexPartitionDN, "Token Operators", PermissionsHelper.AvailablePermissions.Temporary_Tokens, true);

                    // The provisioning websites group gets the same four permissions as in the
                    // configuration set: Basic_Permissions, View_Tokens, Generate_Soft_Tokens and
                    // SetRemove_PIN.
                    PermissionsHelper.UpdatePermissions(log, adamPrefix, galtemexPartitionDN, "GalteMex Intranet Hosted Mobile Tokens Provisioning Websites", PermissionsHelper.AvailablePermissions.Basic_Permissions, true);
                    PermissionsHelper.UpdatePermissions(log, adamPrefix, galtemexPartitionDN, "GalteMex Intranet Hosted Mobile Tokens Provisioning Websites", PermissionsHelper.AvailablePermissions.View_Tokens, true);
                    PermissionsHelper.UpdatePermissions(log, adamPrefix, galtemexPartitionDN, "GalteMex Intranet Hosted Mobile Tokens Provisioning Websites", PermissionsHelper.AvailablePermissions.Generate_Soft_Tokens, true);
                    PermissionsHelper.UpdatePermissions(log, adamPrefix, galtemexPartitionDN, "GalteMex Intranet Hosted Mobile Tokens Provisioning Websites", PermissionsHelper.AvailablePermissions.SetRemove_PIN, true);

                    // Commits any pending local changes on the Permissions container entry itself.
                    // The groups inside it were already committed by CreateGroup through their own
                    // entries.
                    permissions.CommitChanges();
                }

                // --- create smsTokenData container needed by all three VAServer services ---

                smsTokenDataContainerDN = CreateSimpleObject(log, adamPrefix, "SMS Token Data", partition, "galtemexRootTokensContainer");

                // --- create plugin heartbeats container needed by tokenserver, reporting service, audit collector ---

                String pluginHeartbeatContainerDN = CreateSimpleObject(log, adamPrefix, "Plugin Heartbeats", partition, "container");
                // Retry loop. On any exception the mask drops Sacl, then Owner, then Group, so at
                // most four attempts run before the last exception is rethrown with Dacl alone.
                // The mask never reaches None, so this loop ends only through break or throw.
                while (securityMask != SecurityMasks.None)
                {
                    log.Info("Security for heartbeatContainer ::");
                    try
                    {
                        log.Info("Trying with masks " + securityMask);
                        // A new DirectoryEntry on each attempt makes ObjectSecurity be read again
                        // under the current mask. Rules edited in a failed attempt are not carried
                        // into the next one.
                        using (var heartbeatContainer = new DirectoryEntry(pluginHeartbeatContainerDN))
                        {
                            heartbeatContainer.Options.SecurityMasks = securityMask;
                            ActiveDirectorySecurity security = heartbeatContainer.ObjectSecurity;

                            // RemoveAccess first clears every Allow rule of the group, so a rerun
                            // does not stack duplicates. The group then gets CreateChild and
                            // read/write of properties through AllowWithInheritance.
                            security.RemoveAccess(galtemexAuthenticationServicesSid, AccessControlType.Allow);
                            security.AllowWithInheritance(galtemexAuthenticationServicesSid, ActiveDirectoryRights.CreateChild);
                            security.AllowWithInheritance(galtemexAuthenticationServicesSid, ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty);
                            heartbeatContainer.CommitChanges();
                        }
                        log.Info("Great success!");
                        break;
                    }
                    catch (Exception e)
                    {
                        if ((securityMask & SecurityMasks.Sacl) != 0)
                        {
                            log.Info("Removing Sacl");
                            securityMask = (SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl);
                        }
                        else if ((securityMask & SecurityMasks.Owner) != 0)
                        {
                            log.Info("Removing Owner");
                            securityMask = (SecurityMasks.Group | SecurityMasks.Dacl);
                        }
                        else if ((securityMask & SecurityMasks.Group) != 0)
                        {
                            log.Info("Removing Group");
                            securityMask = SecurityMasks.Dacl;
                        }
                        else
                        {
                            // Reached only when even a Dacl-only attempt fails. The last exception
                            // then leaves the method and ends the whole setup.
                            throw e;
                        }
                    }
                }
            }

            // Same downgrade rules as the heartbeat loop, starting from whatever mask that loop
            // ended with. The partition is bound again on each attempt, so every grant below is
            // rebuilt on a freshly read descriptor.
            while (securityMask != SecurityMasks.None)
            {
                log.Info("Security for partition ::");
                try
                {
                    using (var partition = new DirectoryEntry(adamPrefix + galtemexPartitionDN))
                    {
                        log.Info("Trying with masks " + securityMask);
                        partition.Options.SecurityMasks = securityMask;
                        ActiveDirectorySecurity partitionSecurity = partition.ObjectSecurity;

                        // Drops all Allow rules of the partition's readers role group. If that
                        // group cannot be bound or has no SID, the exception lands in this loop's
                        // catch and is treated like a mask failure.
                        RemoveFullAccess(adamPrefix, galtemexPartitionDN, partitionSecurity, "readers");

                        // Resets one trustee. All of its Allow rules are removed, then it gets
                        // ListChildren plus ReadProperty limited to each listed object-type GUID.
                        // RemoveAccess wipes every Allow rule of the trustee, so any extra grant
                        // for the same trustee must come after the call.
                        AlterPermissionDelegate _c = delegate(SecurityIdentifier trustee)
                                                         {
                                                             partitionSecurity.RemoveAccess(trustee,
                                                                                            AccessControlType.Allow);
                                                             partitionSecurity.AllowWithInheritance(trustee,
                                                                                                    ActiveDirectoryRights.
                                                                                                        ListChildren);
                                                             partitionSecurity.AllowWithInheritance(trustee,
                                                                                                    ActiveDirectoryRights.
                                                                                                        ReadProperty,
                                                                                                    "12032779-9e81-435a-b2f3-121ab2467055"
                                                                                                    );
                                                             partitionSecurity.AllowWithInheritance(trustee,
                                                                                                    ActiveDirectoryRights.
                                                                                                        ReadProperty,
                                                                                                    "97138b55-9868-455f-b457-f630f909225b"
                                                                                                    );
                                                             partitionSecurity.AllowWithInheritance(trustee,
                                                                                                    ActiveDirectoryRights.
                                                                                                        ReadProperty,
                                                                                                    "bf9679e4-0de6-11d0-a285-00aa003049e2"
                                                                                                    );
                                                             partitionSecurity.AllowWithInheritance(trustee,
                                                                                                    ActiveDirectoryRights.
                                                                                                        ReadProperty,
                                                                                                    "bf967a0e-0de6-11d0-a285-00aa003049e2"
                                                                                                    );
                                                             partitionSecurity.AllowWithInheritance(trustee,
                                                                                                    ActiveDirectoryRights.
                                                                                                        ReadProperty,
                                                                                                    "bf9679e7-0de6-11d0-a285-00aa003049e2"
                                                                                                    );
                                                             partitionSecurity.AllowWithInheritance(trustee,
                                                                                                    ActiveDirectoryRights.
                                                                                                        ReadProperty,
                                                                                                    "bf9679e5-0de6-11d0-a285-00aa003049e2"
                                                                                                    );
                                                             partitionSecurity.AllowWithInheritance(trustee,
                                                                                                    ActiveDirectoryRights.
                                                                                                        ReadProperty,
                                                                                                    "26d97369-6070-11d1-a9c6-0000f80367c1"
                                                                                                    );
                                                             partitionSecurity.AllowWithInheritance(trustee,
                                                                                                    ActiveDirectoryRights.
                                                                                                        ReadProperty,
                                                                                                    "26d4321f-ee9c-c34e-804a-05931791a3bc"
                                                                                                    );
                                                             partitionSecurity.AllowWithInheritance(trustee,
                                                                                                    ActiveDirectoryRights.
                                                                                                        ReadProperty,
                                                                                                    "82cbce3f-8a1d-764c-a8ef-9281797c15ba"
                                                                                                    );
                                                             partitionSecurity.AllowWithInheritance(trustee,
                                                                                                    ActiveDirectoryRights.
                                                                                                        ReadProperty,
                                                                                                    "6bb75df3-194e-a940-8481-4d303b029529"
                                                                                                    );
                                                             partitionSecurity.AllowWithInheritance(trustee,
                                                                                                    ActiveDirectoryRights.
                                                                                                        ReadProperty,
                                                                                                    "1ea64e5d-ac0f-11d2-90df-00c04fd91ab1"
                                                                                                    );
                                                         };

                        // Applied to the reporting and provisioning groups. Only the reporting
                        // group gets the extra ReadProperty grant that follows, which is why that
                        // grant comes after this call and not before it.
                        _c(galtemexReportingServicesSid);
                        partitionSecurity.AllowWithInheritance(galtemexReportingServicesSid, ActiveDirectoryRights.ReadProperty,
                                                               "bf967a77-0de6-11d0-a285-00aa003049e2"
                            );
                        _c(provisioningIntranetHostedSid);


                        // The authentication-services group is reset the same way. It then gets
                        // unrestricted ReadProperty and ListChildren, and WriteProperty only on
                        // the listed GUIDs, including the three constants at the top of the class.
                        // Several grants also pass a second GUID.
                        partitionSecurity.RemoveAccess(galtemexAuthenticationServicesSid, AccessControlType.Allow);
                        partitionSecurity.AllowWithInheritance(galtemexAuthenticationServicesSid,
                                                               ActiveDirectoryRights.ReadProperty);
                        partitionSecurity.AllowWithInheritance(galtemexAuthenticationServicesSid,
                                                               ActiveDirectoryRights.ListChildren);
                        partitionSecurity.AllowWithInheritance(galtemexAuthenticationServicesSid,
                                                               ActiveDirectoryRights.WriteProperty,
                                                               galtemexLastUsedCounter_GUID);
                        partitionSecurity.AllowWithInheritance(galtemexAuthenticationServicesSid,
                                                               ActiveDirectoryRights.WriteProperty,
                                                               galtemexLastUsedCounter64_GUID);
                        partitionSecurity.AllowWithInheritance(galtemexAuthenticationServicesSid,
                                                               ActiveDirectoryRights.WriteProperty,
                                                               galtemexDriftSteps_GUID);

                        partitionSecurity.AllowWithInheritance(galtemexAuthenticationServicesSid,
                                                               ActiveDirectoryRights.WriteProperty,
                                                               "2c5eec62-32c3-f447-8818-ae2e49f958e3"
                            );
                        partitionSecurity.AllowWithInheritance(galtemexAuthenticationServicesSid,
                                                               ActiveDirectoryRights.WriteProperty,
                                                               "afeef501-e8c1-b047-a2c5-53b655e01d43",
                                                               "9b4a3e75-a0e9-1d46-88f4-c3e5d6515722"
                            );
                        partitionSecurity.AllowWithInheritance(galtemexAuthenticationServicesSid,
                                                               ActiveDirectoryRights.WriteProperty,
                                                               "bc457a93-a4fd-144a-a8ec-14e258514dd7",
                                                               "19199728-ae90-2d4b-92d5-dc85f01a7552"
                            );
                        partitionSecurity.AllowWithInheritance(galtemexAuthenticationServicesSid,
                                                               ActiveDirectoryRights.WriteProperty,
                                                               "3f646bce-5f1e-0441-a599-566eb6f48172",
                                                               "19199728-ae90-2d4b-92d5-dc85f01a7552"
                            );
                        partitionSecurity.AllowWithInheritance(galtemexAuthenticationServicesSid,
                                                               ActiveDirectoryRights.WriteProperty,
                                                               "ee1abb36-8ca3-e740-96b6-04f636b4773b",
                                                               "19199728-ae90-2d4b-92d5-dc85f01a7552"
                            );
                        partitionSecurity.AllowWithInheritance(galtemexAuthenticationServicesSid,
                                                               ActiveDirectoryRights.WriteProperty,
                                                               "1adf37c6-b47a-6643-aff4-fdd407b44a4d"
                            );
                        partitionSecurity.AllowWithInheritance(galtemexAuthenticationServicesSid,
                                                               ActiveDirectoryRights.WriteProperty,
                                                               "d987f8be-9e16-314b-8431-a7088875a44b"
                            );
                        partitionSecurity.AllowWithInheritance(galtemexAuthenticationServicesSid,
                                                               ActiveDirectoryRights.WriteProperty,
                                                               "5979bfa3-9255-064c-b3e4-5cf69fe592a3"
                            );
                        partitionSecurity.AllowWithInheritance(galtemexAuthenticationServicesSid,
                                                               ActiveDirectoryRights.WriteProperty,
                                                               "998338e2-85fb-d04f-a684-44f902f988f1"
                            );
                        partitionSecurity.AllowWithInheritance(galtemexAuthenticationServicesSid,
                                                               ActiveDirectoryRights.WriteProperty,
                                                               "88d24edd-bd8a-1c48-a1b3-f8b567a7c4b3"
                            );
                        partitionSecurity.AllowWithInheritance(galtemexAuthenticationServicesSid,
                                                               ActiveDirectoryRights.WriteProperty,
                                                               "bf9679e5-0de6-11d0-a285-00aa003049e2", "19ca1f19-c9d5-b443-ae17-a3243e5b3013"
                            );

                        // Adds read, list and read-control grants for audit collectors to this
                        // descriptor, without a prior RemoveAccess. It also writes the Deleted
                        // Objects container's DACL at once through SDSP, so that write happens on
                        // every attempt, even when the commit below later fails.
                        GiveAuditHelperAccess(galtemexAuditCollectorsSid, partitionSecurity,
                                              galtemexPartitionDN, adamPrefix, log);

                        // A SACL rule can be written only while Sacl is part of the current mask.
                        // After a downgrade the audit rule is skipped, and the only trace is the
                        // earlier "Removing Sacl" log line.
                        if ((securityMask & SecurityMasks.Sacl) != 0)
                        {
                            log.Info("Writing audit rules...");
                            // Audits both success and failure of the listed write-type rights for
                            // everyone (WorldSid), inherited by all descendants of the partition.
                            var auditRule = new ActiveDirectoryAuditRule(
                                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                ActiveDirectoryRights.Delete |
                                ActiveDirectoryRights.WriteDacl |
                                ActiveDirectoryRights.WriteOwner |
                                ActiveDirectoryRights.AccessSystemSecurity |
                                ActiveDirectoryRights.CreateChild |
                                ActiveDirectoryRights.DeleteChild |
                                ActiveDirectoryRights.Self |
                                ActiveDirectoryRights.WriteProperty |
                                ActiveDirectoryRights.DeleteTree |
                                ActiveDirectoryRights.ExtendedRight,
                                AuditFlags.Success | AuditFlags.Failure,
                                ActiveDirectorySecurityInheritance.All
                                );
                            bool modified;
                            // RemoveSpecific followed by Add stops repeated runs from stacking
                            // copies of this rule. Both modified results are ignored.
                            partitionSecurity.ModifyAuditRule(AccessControlModification.RemoveSpecific, auditRule, out modified);
                            partitionSecurity.ModifyAuditRule(AccessControlModification.Add, auditRule, out modified);
                            log.Info("Audit rules done.");
                        }

                        // Writes only the descriptor parts chosen by the current mask. A failure
                        // here drives the downgrade in the catch below.
                        partition.CommitChanges();
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception e)
                {
                    if ((securityMask & SecurityMasks.Sacl) != 0)
                    {
                        // This loop's downgrade messages carry only the part being dropped, except
                        // the Sacl message, which also logs the exception message and stack trace.
                        log.Info(String.Format("Removing Sacl due to {0} ST {1}", e.Message, e.StackTrace));
                        securityMask = (SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl);
                    }
                    else if ((securityMask & SecurityMasks.Owner) != 0)
                    {
                        log.Info("Removing Owner");
                        securityMask = (SecurityMasks.Group | SecurityMasks.Dacl);
                    }
                    else if ((securityMask & SecurityMasks.Group) != 0)
                    {
                        log.Info("Removing Group");
                        securityMask = SecurityMasks.Dacl;
                    }
                    else
                    {
                        throw e;
                    }
                }
            }

            // NOW PERMISSIONS SET FOR PARTITION

            // --- update the smstokendata container ---
            using (var smstd = new DirectoryEntry(smsTokenDataContainerDN))
            {
                // Unlike the other loops, the rules are edited once on one bound entry before the
                // loop. Each attempt only changes the mask and commits again. The
                // authentication-services group is reset to CreateChild alone.
                ActiveDirectorySecurity security = smstd.ObjectSecurity;

                security.RemoveAccess(galtemexAuthenticationServicesSid, AccessControlType.Allow);
                security.AllowWithInheritance(galtemexAuthenticationServicesSid, ActiveDirectoryRights.CreateChild);

                while (securityMask != SecurityMasks.None)
                {
                    log.Info("Security for smsTokenData ::");
                    try
                    {
                        log.Info("Trying with masks " + securityMask);
                        smstd.Options.SecurityMasks = securityMask;
                        smstd.CommitChanges();

                        log.Info("Great success!");
                        break;
                    }
                    catch (Exception e)
                    {
                        if ((securityMask & SecurityMasks.Sacl) != 0)
                        {
                            log.Info("Removing Sacl");
                            securityMask = (SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl);
                        }
                        else if ((securityMask & SecurityMasks.Owner) != 0)
                        {
                            log.Info("Removing Owner");
                            securityMask = (SecurityMasks.Group | SecurityMasks.Dacl);
                        }
                        else if ((securityMask & SecurityMasks.Group) != 0)
                        {
                            log.Info("Removing Group");
                            securityMask = SecurityMasks.Dacl;
                        }
                        else
                        {
                            throw e;
                        }
                    }
                }
            }

            // These calls run only after the partition and SMS Token Data ACLs have committed. An
            // exception in any earlier step ends the method before they run.
            PermissionsHelper.InitializeFullPermissionsInApplication(log, adamPrefix, galtemexPartitionDN);
            PermissionsHelper.InitializeAssignUnassignTokenPermissionsInApplication(log, adamPrefix, galtemexPartitionDN);
            PermissionsHelper.InitializeAutoAssignTokensPermissionsInApplication(log, adamPrefix, galtemexPartitionDN);
            PermissionsHelper.InitializeDeleteTokensPermissionsInApplication(log, adamPrefix, galtemexPartitionDN);
            PermissionsHelper.InitializeEnableDisableTokenPermissionsInApplication(log, adamPrefix, galtemexPartitionDN);
            PermissionsHelper.InitializeGenerateSoftTokenPermissionsInApplication(log, adamPrefix, galtemexPartitionDN);
            PermissionsHelper.InitializeImportPermissionsInApplication(log, adamPrefix, galtemexPartitionDN);
            PermissionsHelper.InitializeModifyContainerPermissionsInApplication(log, adamPrefix, galtemexPartitionDN);
            PermissionsHelper.InitializeModifyGroupsPermissionsInApplication(log, adamPrefix, galtemexPartitionDN);
            PermissionsHelper.InitializeSetRemovePINPermissionsInApplication(log, adamPrefix, galtemexPartitionDN);
            PermissionsHelper.InitializeViewTokenPermissionsInApplication(log, adamPrefix, galtemexPartitionDN);
        }



        /// <summary>
        /// configures galtemex partition in a configuration set
        /// </summary>
        public static ConfigurationPartitionSIDS ConfigureConfigurationPartition(String adamPrefix)
        {
            // Works in the configuration set. It creates role groups under CN=Roles of the
            // configuration naming context. Under CN=Services it creates a GalteMex container
            // holding Keys, DomainsToPartitions, ApiClients, License and Permissions. It ends with
            // crossRef replication delays and the configuration root ACL, and returns the
            // provisioning and reporting group SIDs.
            ILog log = LogManager.GetLogger(rootLogger.Logger.Name + ".ConfigureConfigurationPartition");

            String configRootDN;
            using (var rootDSE = new DirectoryEntry(adamPrefix + "rootDSE"))
            {
                // configurationNamingContext is read from rootDSE, so adamPrefix must reach a
                // running instance. The value is a plain DN without the prefix.
                configRootDN = rootDSE.Properties["configurationNamingContext"].Value.ToString();
            }

            log.Info("configuring " + adamPrefix + configRootDN);
            SecurityIdentifier tokenOperatorsSid, galtemexAuthenticationServicesSid,
                               galtemexAuditCollectorsSid, provisioningIntranetHostedSid, galtemexReportingServicesSid;

            // create roles container
            using (var roles = new DirectoryEntry(adamPrefix + "CN=Roles," + configRootDN))
            {
               
                String tokenOperatorsDN;
                String authenticationServicesDN;
                String reportingServicesDN;
                String auditCollectorsDN;
                String provisioningIntranetHostedDN;
                CreateGroup(log, adamPrefix, "Token Operators", roles, out tokenOperatorsSid, out tokenOperatorsDN);
                CreateGroup(log, adamPrefix, "GalteMex Authentication Services", roles, out galtemexAuthenticationServicesSid,
                            out authenticationServicesDN);
                CreateGroup(log, adamPrefix, "GalteMex Reporting Services", roles, out galtemexReportingServicesSid, out reportingServicesDN);
                CreateGroup(log, adamPrefix, "GalteMex Audit Collectors", roles, out galtemexAuditCollectorsSid,
                            out auditCollectorsDN);
                CreateGroup(log, adamPrefix, "GalteMex Intranet Hosted Mobile Tokens Provisioning Websites", roles,
                            out provisioningIntranetHostedSid, out provisioningIntranetHostedDN);
                InitialiseGroup(log, adamPrefix, authenticationServicesDN, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                                 new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null));

                // Unlike in the partition, the provisioning group here holds the NetworkService
                // and LocalSystem SIDs directly. The reporting group gets no members in this
                // method.
                InitialiseGroup(log, adamPrefix, provisioningIntranetHostedDN, new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null),
                                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
                InitialiseGroup(log, adamPrefix, auditCollectorsDN, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));

                // transitTopDN swaps the provisioning group's own RDN for "CN=Administrators", so
                // the provisioning group is added to the Administrators group in the same Roles
                // container. Any failure there is only logged.
                AddGroupMembers(log, adamPrefix, transitTopDN(provisioningIntranetHostedDN, "CN=Administrators"), provisioningIntranetHostedSid);
            }

            // create services container

            var securityMask = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;
            // securityMask is shared by every retry loop that follows, across all soft-token keys
            // and containers, so one downgrade lowers the mask for everything after it.
            using (var services = new DirectoryEntry(adamPrefix + "CN=Services," + configRootDN))
            {
                using (
                    var galtemexContainer =
                        new DirectoryEntry(CreateSimpleObject(log, adamPrefix, "GalteMex", services, "container")))
                {
                    using (
                        var keys = new DirectoryEntry(CreateSimpleObject(log, adamPrefix, "Keys", galtemexContainer,
                                                                         "container")))
                    {
                        // Creates the Installation Keypair object if it is absent, then fills it.
                        // CreateInstallationKeypair leaves an object that already holds a public
                        // key untouched.
                        CreateInstallationKeypair(log, CreateSimpleObject(log, adamPrefix, "Installation Keypair", keys, "galtemexKey"));
                        // The SMS key object is only created here. This method sets no attributes
                        // or ACL on it.
                        CreateSimpleObject(log, adamPrefix, "SMS", keys, "galtemexKey");

                        // Eight key paths are gathered, the hosted KEK plus seven named in
                        // Constants, and each gets the same ACL below.
                        var softTokenKeys = new List<string>();
                        softTokenKeys.Add(CreateSimpleObject(log, adamPrefix, "Hosted Soft Tokens KEK", keys, "galtemexKey"));
						softTokenKeys.Add(CreateSimpleObject(log, adamPrefix, Constants.SoftTokenKek, keys, "galtemexKey"));
						softTokenKeys.Add(CreateSimpleObject(log, adamPrefix, Constants.SoftTokenKsk, keys, "galtemexKey"));
						softTokenKeys.Add(CreateSimpleObject(log, adamPrefix, Constants.SoftTokenCik, keys, "galtemexKey"));
						softTokenKeys.Add(CreateSimpleObject(log, adamPrefix, Constants.SoftTokenEnc, keys, "galtemexKey"));
						softTokenKeys.Add(CreateSimpleObject(log, adamPrefix, Constants.SoftTokenSig, keys, "galtemexKey"));
						softTokenKeys.Add(CreateSimpleObject(log, adamPrefix, Constants.SoftTokenSvk, keys, "galtemexKey"));
						softTokenKeys.Add(CreateSimpleObject(log, adamPrefix, Constants.SoftTokenDek, keys, "galtemexKey"));

                        // break leaves only the inner while, so the foreach moves on to the next
                        // key. A key that fails even at Dacl rethrows and stops the keys that come
                        // after it.
                        foreach (string softTokenKey in softTokenKeys)
                        {
                            while (securityMask != SecurityMasks.None)
                            {
                                log.Info("Adjusting permissions for " + softTokenKey);
                                try
                                {
                                    using (var key = new DirectoryEntry(softTokenKey))
                                    {
                                        log.Info("Trying with masks " + securityMask);
                                        key.Options.SecurityMasks = securityMask;
                                        ActiveDirectorySecurity security = key.ObjectSecurity;
                                        security.RemoveAccess(provisioningIntranetHostedSid, AccessControlType.Allow);
                                        // The provisioning group may list and read the key,
                                        // granted through AllowNoInheritance, after RemoveAccess
                                        // has dropped its earlier Allow rules on this key.
                                        security.AllowNoInheritance(provisioningIntranetHostedSid,
                                                                    ActiveDirectoryRights.ListChildren | ActiveDirectoryRights.ReadProperty);
                                        key.CommitChanges();
                                    }
                                    log.Info("Finished adjusting permissions for " + softTokenKey);
                                    break;
                                }
                                catch (Exception e)
                                {
                                    if ((securityMask & SecurityMasks.Sacl) != 0)
                                    {
                                        log.Info("Removing Sacl");
                                        securityMask = (SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl);
                                    }
                                    else if ((securityMask & SecurityMasks.Owner) != 0)
                                    {
                                        log.Info("Removing Owner");
                                        securityMask = (SecurityMasks.Group | SecurityMasks.Dacl);
                                    }
                                    else if ((securityMask & SecurityMasks.Group) != 0)
                                    {
                                        log.Info("Removing Group");
                                        securityMask = SecurityMasks.Dacl;
                                    }
                                    else
                                    {
                                        throw e;
                                    }
                                }
                            }
                        }
                    }

                    // update domains-to-partitions container

                    var domainsToPartitionsDN = CreateSimpleObject(log, adamPrefix, "DomainsToPartitions", galtemexContainer,
                                                                   "container");
                    // Same downgrade loop as for the keys, continuing from the mask the key loop
                    // left behind.
                    while (securityMask != SecurityMasks.None)
                    {
                        log.Info("Security for domainsToPartitions ::");
                        try
                        {
                            log.Info("Trying with masks " + securityMask);
                            using (var domainsToPartitions = new DirectoryEntry(domainsToPartitionsDN))
                            {
                                domainsToPartitions.Options.SecurityMasks = securityMask;
                                ActiveDirectorySecurity security = domainsToPartitions.ObjectSecurity;
                                // Authenticated Users - List Contents, Read all properties
                                var authenticatedUsersSid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid,
                                                                                   null);
                                // Clearing the Allow rules first makes a rerun replace the earlier
                                // grant rather than add to it.
                                security.RemoveAccess(authenticatedUsersSid, AccessControlType.Allow);
                                security.AllowWithInheritance(authenticatedUsersSid,
                                                              ActiveDirectoryRights.ListChildren |
                                                              ActiveDirectoryRights.ReadProperty);
                                domainsToPartitions.CommitChanges();
                            }
                            log.Info("Great success!");
                            break;
                        }
                        catch (Exception e)
                        {
                            if ((securityMask & SecurityMasks.Sacl) != 0)
                            {
                                log.Info("Removing Sacl");
                                securityMask = (SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl);
                            }
                            else if ((securityMask & SecurityMasks.Owner) != 0)
                            {
                                log.Info("Removing Owner");
                                securityMask = (SecurityMasks.Group | SecurityMasks.Dacl);
                            }
                            else if ((securityMask & SecurityMasks.Group) != 0)
                            {
                                log.Info("Removing Group");
                                securityMask = SecurityMasks.Dacl;
                            }
                            else
                            {
                                throw e;
                            }
                        }
                    }

                    // create apiClients container

                    using (
                        new DirectoryEntry(CreateSimpleObject(log, adamPrefix, "ApiClients", galtemexContainer, "container")))
                    {
                    }


                    // create license object container authentication personnel readable,
                    // but with privileged access required to reseed

                    var licenceDN = CreateSimpleObject(log, adamPrefix, "License", galtemexContainer, "galtemexLicense");
                    // License object. The provisioning and reporting groups are each reset through
                    // _f, then allowed ReadProperty only on the two object-type GUIDs named there.
                    while (securityMask != SecurityMasks.None)
                    {
                        log.Info("Security for license ::");
                        try
                        {
                            log.Info("Trying with masks " + securityMask);
                            using (var license = new DirectoryEntry(licenceDN))
                            {
                                license.Options.SecurityMasks = securityMask;
                                ActiveDirectorySecurity security = license.ObjectSecurity;

                                // authentication services can write license
                                security.RemoveAccess(galtemexAuthenticationServicesSid, AccessControlType.Allow);
                                security.AllowWithInheritance(galtemexAuthenticationServicesSid,
                                                              ActiveDirectoryRights.WriteProperty);

                                AlterPermissionDelegate _f =
                                    delegate(SecurityIdentifier trustee)
                                    {
                                        security.RemoveAccess(trustee, AccessControlType.Allow);
                                        security.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty,
                                                                      "e9653c43-9c22-8d43-a0a8-ac5b05495405"
                                            );
                                        security.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty,
                                                                      "bf967a6f-0de6-11d0-a285-00aa003049e2"
                                            );
                                    };
                                _f(provisioningIntranetHostedSid);
                                _f(galtemexReportingServicesSid);
                                license.CommitChanges();
                            }
                            log.Info("Great success!");
                            break;
                        }
                        catch (Exception e)
                        {
                            if ((securityMask & SecurityMasks.Sacl) != 0)
                            {
                                log.Info("Removing Sacl");
                                securityMask = (SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl);
                            }
                            else if ((securityMask & SecurityMasks.Owner) != 0)
                            {
                                log.Info("Removing Owner");
                                securityMask = (SecurityMasks.Group | SecurityMasks.Dacl);
                            }
                            else if ((securityMask & SecurityMasks.Group) != 0)
                            {
                                log.Info("Removing Group");
                                securityMask = SecurityMasks.Dacl;
                            }
                            else
                            {
                                throw e;
                            }
                        }
                    }

                    // Mirrors the partition's Permissions setup, with two differences.
                    // UpdatePermissions gets null where the partition code passes the partition
                    // DN. InitializeBasicPermissionsInConfiguration also receives the Basic
                    // Permissions group name.
                    using (var permissions = new DirectoryEntry(CreateSimpleObject(log, adamPrefix, "Permissions", galtemexContainer, "container")))
                    {
                        // need a group within permissions for InitializeBasicPermissionsInConfiguration to find
                        SecurityIdentifier groupSid;
                        String groupDN;
                        var basicPermissionsGroup = "Basic Permissions";
                        CreateGroup(log, adamPrefix, basicPermissionsGroup, permissions, out groupSid, out groupDN);
                        // Empties Basic Permissions before the configuration helper runs, the same
                        // as in the partition.
                        InitialiseGroup(log, adamPrefix, groupDN);
                        PermissionsHelper.InitializeBasicPermissionsInConfiguration(log, adamPrefix, configRootDN, basicPermissionsGroup);

                        // Same naming rule as in the partition: "/" becomes "_". The following
                        // loop relies on the same index-to-enum order.
                        foreach (string perm in PermissionsHelper.strAvailablePermissions)
                        {
                            if (perm.Contains('/'))
                                CreateGroup(log, adamPrefix, perm.Replace('/', '_'), permissions, out groupSid, out groupDN);
                            else
                                CreateGroup(log, adamPrefix, perm, permissions, out groupSid, out groupDN);
                        }

                        // administrators get all rights

                        for (int i = 0; i < PermissionsHelper.strAvailablePermissions.Length; i++)
                            PermissionsHelper.UpdatePermissions(log, adamPrefix, null, "Administrators", (PermissionsHelper.AvailablePermissions) i, true);

                        // set the other out-of-the-box roles manually here (again, same as below, this is complex, but explicit)
                        // Token operators
                        PermissionsHelper.UpdatePermissions(log, adamPrefix, null, "Token Operators", PermissionsHelper.AvailablePermissions.Basic_Permissions, true);
                        PermissionsHelper.UpdatePermissions(log, adamPrefix, null, "Token Operators", PermissionsHelper.AvailablePermissions.View_Tokens, true);
                        PermissionsHelper.UpdatePermissions(log, adamPrefix, null, "Token Operators", PermissionsHelper.AvailablePermissions.SetRemove_PIN, true);
                        PermissionsHelper.UpdatePermissions(log, adamPrefix, null, "Token Operators", PermissionsHelper.AvailablePermissions.AssignUnassign_Tokens, true);
                        PermissionsHelper.UpdatePermissions(log, adamPrefix, null, "Token Operators", PermissionsHelper.AvailablePermissions.Auto_assignment, true);
                        PermissionsHelper.UpdatePermissions(log, adamPrefix, null, "Token Operators", PermissionsHelper.AvailablePermissions.Temporary_Tokens, true);

                        // provisioning websites
                        PermissionsHelper.UpdatePermissions(log, adamPrefix, null, "GalteMex Intranet Hosted Mobile Tokens Provisioning Websites", PermissionsHelper.AvailablePermissions.Basic_Permissions, true);
                        PermissionsHelper.UpdatePermissions(log, adamPrefix, null, "GalteMex Intranet Hosted Mobile Tokens Provisioning Websites", PermissionsHelper.AvailablePermissions.View_Tokens, true);
                        PermissionsHelper.UpdatePermissions(log, adamPrefix, null, "GalteMex Intranet Hosted Mobile Tokens Provisioning Websites", PermissionsHelper.AvailablePermissions.Generate_Soft_Tokens, true);
                        PermissionsHelper.UpdatePermissions(log, adamPrefix, null, "GalteMex Intranet Hosted Mobile Tokens Provisioning Websites", PermissionsHelper.AvailablePermissions.SetRemove_PIN, true);

                        // Although the management backend doesn't use all of the permissions below, let's set them for backwards compatibility

                        PermissionsHelper.InitializeFullPermissionsInConfiguration(log, adamPrefix, configRootDN);
                        PermissionsHelper.InitializeModifyGroupsPermissionsInConfiguration(log, adamPrefix, configRootDN);
                        PermissionsHelper.InitializeAssignTempTokensPermissionsInConfiguration(log, adamPrefix, configRootDN);
                        PermissionsHelper.InitializeImportPermissionsInConfiguration(log, adamPrefix, configRootDN);
                        PermissionsHelper.InitializeGenerateSoftTokenPermissionsInConfiguration(log, adamPrefix, configRootDN);

                        permissions.CommitChanges();

                    }
                }
            }

            // Final retry loop, on the configuration root. The crossRef search is inside the try,
            // so each retry sets the replication delays again.
            while (securityMask != SecurityMasks.None)
            {
                log.Info("Security for configRoot ::");
                try
                {
                    log.Info("Trying with masks " + securityMask);
                    using (var configRoot = new DirectoryEntry(adamPrefix + configRootDN))
                    {
                        // update the propagation delays on galtemex partitions
                        using (var search = new DirectorySearcher())
                        {
                            search.SearchRoot = configRoot;
                            // crossRef objects describe naming contexts, and each one's ncName is
                            // the DN of the context it refers to.
                            search.Filter = "(objectClass=crossRef)";
                            search.PropertiesToLoad.Add("distinguishedName");
                            search.PropertiesToLoad.Add("ncName");

                            foreach (SearchResult result in search.FindAll())
                            {
                                string ncName = result.Properties["ncName"][0].ToString();
                                // The test is a case-insensitive IndexOf of "galtemex partition"
                                // within ncName.
                                if (ncName.IndexOf("galtemex partition", StringComparison.OrdinalIgnoreCase) > 0 ||
                                    ncName.IndexOf("galtemex partition", StringComparison.OrdinalIgnoreCase) > 0)
                                {
                                    using (DirectoryEntry crPart = result.GetDirectoryEntry())
                                    {
                                        log.Info("Setting propagation delays on entry " + crPart.Path);
                                        // Both replication notification delays are set to 1, which
                                        // the log line below reports as one second.
                                        crPart.Properties["msDS-Replication-Notify-First-DSA-Delay"].Value = 1;
                                        crPart.Properties["msDS-Replication-Notify-Subsequent-DSA-Delay"].Value = 1;
                                        // A failed commit of the delays is logged and ignored, so
                                        // it neither causes a mask downgrade nor stops setup.
                                        try
                                        {
                                            crPart.CommitChanges();
                                            log.Info(
                                                "intrasite partition replication delays successfully set to 1 second for " 
                                                + ncName);
                                        }
                                        catch (Exception ex)
                                        {
                                            log.Info("intrasite partition replication delays not successfully set - error is " + ex.Message);
                                            // ignored
                                        }
                                    }
                                }
                            }
                        }

                        // The mask is set before ObjectSecurity is read, so the descriptor is
                        // fetched with the parts this attempt may write. It is assigned again just
                        // before the commit.
                        configRoot.Options.SecurityMasks = securityMask;
                        ActiveDirectorySecurity partitionSecurity = configRoot.ObjectSecurity;

                        // _ff resets one trustee, then grants ListChildren plus ReadProperty
                        // limited to the seven listed GUIDs.
                        AlterPermissionDelegate _ff =
                            delegate(SecurityIdentifier trustee)
                                {
                                    partitionSecurity.RemoveAccess(trustee, AccessControlType.Allow);
                                    partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ListChildren);
                                    partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty,
                                                                           "bf9679e4-0de6-11d0-a285-00aa003049e2"
                                        );
                                    partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty,
                                                                           "bf967a0e-0de6-11d0-a285-00aa003049e2"
                                        );
                                    partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty,
                                                                           "bf9679e7-0de6-11d0-a285-00aa003049e2"
                                        );
                                    partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty,
                                                                           "bf9679e5-0de6-11d0-a285-00aa003049e2"
                                        );
                                    partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty,
                                                                           "26d97369-6070-11d1-a9c6-0000f80367c1"
                                        );
                                    partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty,
                                                                           "bf9679d6-0de6-11d0-a285-00aa003049e2"
                                        );
                                    partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty,
                                                                           "e0fa1e62-9b45-11d0-afdd-00c04fd930c9"
                                        );
                                };

                        // these provisioning websites needs to be able to get from membership groups,
                        // for building authZ context
                        _ff(provisioningIntranetHostedSid);
                        _ff(galtemexReportingServicesSid);
                        // Adds the audit-collector grants to the root descriptor. It also updates
                        // the Deleted Objects container under the configuration naming context
                        // right away through SDSP.
                        GiveAuditHelperAccess(galtemexAuditCollectorsSid, partitionSecurity,
                                              configRootDN, adamPrefix, log);

                        // The authentication-services group gets one rule covering ListChildren
                        // and ReadProperty. The rule is built directly with
                        // ActiveDirectoryAccessRule and ActiveDirectorySecurityInheritance.All,
                        // after its Allow rules are cleared.
                        partitionSecurity.RemoveAccess(galtemexAuthenticationServicesSid, AccessControlType.Allow);
                        partitionSecurity.AddAccessRule(new ActiveDirectoryAccessRule(galtemexAuthenticationServicesSid,
                                                                                      ActiveDirectoryRights.ListChildren |
                                                                                      ActiveDirectoryRights.ReadProperty,
                                                                                      AccessControlType.Allow,
                                                                                      ActiveDirectorySecurityInheritance.
                                                                                          All));
                        configRoot.Options.SecurityMasks = securityMask;
                        configRoot.CommitChanges();
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception e)
                {
                    if ((securityMask & SecurityMasks.Sacl) != 0)
                    {
                        log.Info("Removing Sacl");
                        securityMask = (SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl);
                    }
                    else if ((securityMask & SecurityMasks.Owner) != 0)
                    {
                        log.Info("Removing Owner");
                        securityMask = (SecurityMasks.Group | SecurityMasks.Dacl);
                    }
                    else if ((securityMask & SecurityMasks.Group) != 0)
                    {
                        log.Info("Removing Group");
                        securityMask = SecurityMasks.Dacl;
                    }
                    else
                    {
                        throw e;
                    }
                }
            }
            // Both SIDs were set by CreateGroup, whether those groups were new or already present.
            return new ConfigurationPartitionSIDS(provisioningIntranetHostedSid, galtemexReportingServicesSid);
        }

        /// <summary>
        /// Gives the installation its identity once: an RSA key pair with a self-signed
        /// certificate (CN=Installation Keypair). galtemexPublicKey holds the certificate (DER),
        /// whose SHA1 hash licences are bound to; galtemexBlob holds the private key as a CSP
        /// blob. A keypair already present is kept, so a rerun does not orphan issued licences.
        /// </summary>
        private static void CreateInstallationKeypair(ILog log, string keypairPath)
        {
            // keypairPath is the full path returned by CreateSimpleObject for the Installation
            // Keypair object.
            using (var keypair = new DirectoryEntry(keypairPath))
            {
                // Any value in galtemexPublicKey counts as present; galtemexBlob is not checked.
                if (keypair.Properties["galtemexPublicKey"].Count > 0)
                {
                    log.Info("installation keypair already present");
                    return;
                }

                // Generates a 2048-bit RSA key. The certificate runs from one day before now to
                // 100 years ahead and is signed with SHA256.
                using (var rsa = new RSACryptoServiceProvider(2048))
                {
                    // The 16 bytes of a new random GUID become the certificate serial number.
                    byte[] serial = Guid.NewGuid().ToByteArray();
                    serial[0] &= 0x7F; // keeps the serial number positive
                    var builder = new Mono.Security.X509.X509CertificateBuilder(3)
                    {
                        SerialNumber = serial,
                        IssuerName = "CN=Installation Keypair",
                        SubjectName = "CN=Installation Keypair",
                        NotBefore = DateTime.UtcNow.AddDays(-1),
                        NotAfter = DateTime.UtcNow.AddYears(100),
                        SubjectPublicKey = rsa,
                        Hash = "SHA256"
                    };
                    // The true argument makes the exported CSP blob include the private key
                    // parameters.
                    byte[] privateKey = rsa.ExportCspBlob(true);
                    // Sign returns the certificate in DER form, signed with the same key, so the
                    // certificate is self-signed. Both attributes are written in the one
                    // CommitChanges.
                    keypair.Properties["galtemexPublicKey"].Value = builder.Sign(rsa);
                    keypair.Properties["galtemexBlob"].Value = privateKey;
                    keypair.CommitChanges();
                    // The local copy of the private blob is zeroed once stored. PersistKeyInCsp =
                    // false makes disposal remove the key from the CSP key container.
                    Array.Clear(privateKey, 0, privateKey.Length);
                    rsa.PersistKeyInCsp = false;
                }
                log.Info("installation keypair created");
            }
        }

        /// <summary>
        /// Converts each binary galtemexUserGUID under the partition to galtemexUserID in "D"
        /// format, for example "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx", and clears the old
        /// attribute. Converted objects no longer match the filter, so a rerun skips them.
        /// </summary>
        private static void UpdatePartitionSchema(DirectoryEntry partition)
        {
            // The search covers the whole subtree under the partition and loads only
            // galtemexUserGUID.
            ILog log = LogManager.GetLogger(rootLogger.Logger.Name + ".UpdatePartitionSchema");
            var search = new DirectorySearcher();
            search.SearchRoot = partition;
            search.Filter = "(galtemexUserGUID=*)";
            search.PropertiesToLoad.Add("galtemexUserGUID");
            search.SearchScope = System.DirectoryServices.SearchScope.Subtree;
            foreach (SearchResult r in search.FindAll())
            {
                using (DirectoryEntry result = r.GetDirectoryEntry())
                {
                    log.Info("converting galtemexUserGUID to galtemexUserID for " + result.Path);
                    // The bytes come from the search result. new Guid(byte[]) throws unless there
                    // are exactly 16 of them, and that exception ends the conversion at this
                    // object.
                    var bytes = (byte[]) r.Properties["galtemexUserGUID"][0];
                    var guid = new Guid(bytes);
                    // Clearing the old attribute and setting galtemexUserID are sent in the same
                    // CommitChanges.
                    result.Properties["galtemexUserGUID"].Clear();
                    result.Properties["galtemexUserID"].Value = guid.ToString("D");
                    result.CommitChanges();
                }
            }
        }

        public static void GiveAuditHelperAccess(SecurityIdentifier auditHelperSid, 
            ActiveDirectorySecurity partitionSecurity, 
            string partitionDN,
            string adamPrefix,
            ILog log)
        {
            // No RemoveAccess comes before these grants, unlike for the other trustees, so they
            // are added to whatever rules the group already has.
            partitionSecurity.AllowWithInheritance(auditHelperSid, ActiveDirectoryRights.ReadProperty);
            partitionSecurity.AllowWithInheritance(auditHelperSid, ActiveDirectoryRights.ListChildren);
            partitionSecurity.AllowWithInheritance(auditHelperSid, ActiveDirectoryRights.ReadControl);

            // deleted objects storage is protected;
            // grant the audit helper read access so that deleted object attributes can be read.

            int port = new Uri(adamPrefix).Port;

            // UpdateDACL passes the container's descriptor to the lambda as sd, and the lambda
            // edits its DACL in place.
            SDSP.UpdateDACL("127.0.0.1", port, null,
                "CN=Deleted Objects," + partitionDN,
                sd =>
                {
                    log.Debug("updating Deleted Objects security descriptor, before: " + sd.GetSddlForm(AccessControlSections.Access));
                    // Purging the SID first means each run ends with one ACE for the audit helper.
                    // That ACE joins ListChildren, ReadProperty, ListObject and ReadControl into
                    // one access mask, with no inheritance or propagation.
                    sd.PurgeAccessControl(auditHelperSid);
                    sd.DiscretionaryAcl.AddAccess(
                        AccessControlType.Allow,
                        auditHelperSid,
                        (int)(ActiveDirectoryRights.ListChildren | ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.ListObject | ActiveDirectoryRights.ReadControl),
                        InheritanceFlags.None,
                        PropagationFlags.None
                        );
                    log.Debug("updating Deleted Objects security descriptor, after: " + sd.GetSddlForm(AccessControlSections.Access));
                    return true; // always update
                }
                );
        }

        /// <summary>
        /// Binds "CN={role},CN=Roles," plus the partition DN and reads its objectSID. It then
        /// removes all Allow rules for that SID from partitionSecurity; the change stays local
        /// until the caller commits. Example: role "readers" binds "CN=readers,CN=Roles," followed
        /// by the partition DN.
        /// </summary>
        private static void RemoveFullAccess(String adamPrefix, String galtemexPartitionDN,
                                             ActiveDirectorySecurity partitionSecurity, String role)
        {
            SecurityIdentifier readersSid;
            using (var readers = new DirectoryEntry(adamPrefix + String.Format("CN={0},CN=Roles,", role) + galtemexPartitionDN))
            {
                readersSid = new SecurityIdentifier((byte[]) readers.Properties["objectSID"].Value, 0);
            }
            partitionSecurity.RemoveAccess(readersSid, AccessControlType.Allow);
        }
    }
}
