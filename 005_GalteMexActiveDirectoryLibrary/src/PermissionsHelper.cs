/*
 * Manages roles and permissions kept in an AD LDS (ADAM) directory. Roles are group objects under
 * a Roles container, and each named permission is an entry under a Permissions container whose
 * 'member' attribute lists role DNs. AddRole and RemoveRole create and delete roles,
 * UpdatePermissions adds or removes a role DN in a permission entry's members, and
 * GetPermissionsByRole reads those lists back. The Initialize* methods grant each permission
 * entry's SID rights on configuration- and application-partition containers, and the Revoke*
 * methods strip them. Every ACL write runs in a retry loop whose security masks ModifySecurityMask
 * narrows after each failure, and the loops in one method share that mask.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using System.Security.AccessControl;

using log4net;

namespace GalteMex.ActiveDirectory.Library
{
    /// <summary>
    /// Only static members. The shared state is the two public arrays and the logger. Methods open
    /// and dispose their own DirectoryEntry objects, except AddRole and RemoveRole, which work on a
    /// parent entry the caller passes in, and ResetAccessRules, which works on the entry it is
    /// given.
    /// </summary>
    public class PermissionsHelper
    {
        /// <summary>
        /// Every value before Basic_Permissions is used as an index into strAvailablePermissions,
        /// so the order here must match that array: Full_Control is 0, Import is 1 and
        /// Temporary_Tokens is 11. Basic_Permissions is 12 and has no array entry.
        /// UpdatePermissions maps it to the literal name 'Basic Permissions'. The other methods
        /// that index the array with a mask would go out of range if given it.
        /// </summary>
        public enum AvailablePermissions {
            Full_Control,
            Import,
            Modify_Containers,
            Delete_Tokens,
            AssignUnassign_Tokens,
            Generate_Soft_Tokens,
            EnableDisable_Tokens,
            SetRemove_PIN,
            Auto_assignment,
            View_Tokens,
            Modify_RolesPermissions,    // specifically to modify the CN=Roles,CN=Tokens2,... container
            Temporary_Tokens,
            Basic_Permissions
        }
        
        /// <summary>
        /// Public, static and not readonly, so any caller can change these role names at run time.
        /// </summary>
        public static string[] rolesToIgnore = { "Instances", "Readers", "Users", "GalteMex Audit Collectors", "GalteMex Authentication Services", "GalteMex Reporting Services" };
        /// <summary>
        /// Holds the display names, and also the CN of each permission entry once '/' is replaced
        /// by '_': 'Set/Remove PIN' is looked up as CN=Set_Remove PIN. It has 12 names, one fewer
        /// than the enum, so the array overload of GetPermissionsByRole returns 12 flags and has no
        /// slot for Basic_Permissions.
        /// </summary>
        public static string[] strAvailablePermissions = {"Full Control", "Import", "Modify Containers", "Delete Tokens", "Assign/Unassign Tokens", "Generate Soft Tokens", "Enable/Disable Tokens", "Set/Remove PIN", "Auto-assignment", "View Tokens", "Modify Roles/Permissions", "Temporary Tokens" };

        /// <summary>
        /// Several methods build a child logger by appending '.' and a method name to this logger's
        /// name, so a log4net configuration for this class also covers them.
        /// </summary>
        private static readonly ILog rootLogger = LogManager.GetLogger(typeof(PermissionsHelper));

        /// <summary>
        /// Title-cases a phrase. It lowercases the whole input, splits it on single spaces,
        /// uppercases the first letter of each non-empty word and joins the words with one space.
        /// Example: 'hELLO  wORLD' becomes 'hello  world', which splits into 'hello', '' and
        /// 'world'. The empty piece is skipped, giving 'Hello World ', and Trim returns 'Hello
        /// World'. Runs of spaces therefore collapse to one. ToLower and ToUpper use the current
        /// culture.
        /// </summary>
        public static string TurnFirstToUpperLetter(string input)
        {
            //Split into words
            string[] words = input.ToLower().Split(' '); //convert whole text to lower case first, then split by space
            // The string starts as null. C# concatenation treats null as empty, so the first
            // append yields just the first word and its trailing space.
            string converted = null;

            //Foreach word in the words list
            foreach (string s in words)
            {
                // Split produces empty pieces for leading, trailing or repeated spaces.
                // Substring(0, 1) below would throw on such a piece, so it is skipped here.
                if (s.Length == 0)
                    continue;

                // The rest of the word comes from Remove(0, 1), which keeps the lowercased
                // remainder. 'mIXED' is therefore returned as 'Mixed', not 'MIXED'.
                string firstlet = s.Substring(0, 1); //get the first letter from the word

                //Upper-case the first letter, keep the rest of the word and append a space
                converted = converted + firstlet.ToUpper() + s.Remove(0, 1) + " ";
            }

            //Return the converted string
            return converted.Trim();
        }
        /// <summary>
        /// Narrows the parts of the security descriptor to request, one step per call. A mask
        /// containing Sacl becomes Owner|Group|Dacl, then Group|Dacl, then Dacl alone. A mask with
        /// none of Sacl, Owner or Group has nowhere to go, so e is rethrown and the mask is left as
        /// it is. From the full mask this allows three retries, four attempts in all. Because the
        /// mask never becomes None, the callers' while conditions never end a loop; only a break
        /// does.
        /// </summary>
        private static void ModifySecurityMask(ILog log, ref SecurityMasks workingMasks, Exception e)
        {
            // Each branch assigns a whole new mask rather than clearing one bit. For example,
            // Owner|Dacl without Group matches the Owner branch and becomes Group|Dacl, which adds
            // Group.
            if ((workingMasks & SecurityMasks.Sacl) != 0)
            {
                log.Info("Removing Sacl");
                workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl;
            } else if ((workingMasks & SecurityMasks.Owner) != 0)
            {
                log.Info("Removing Owner");
                workingMasks = SecurityMasks.Group | SecurityMasks.Dacl;
            } else if ((workingMasks & SecurityMasks.Group) != 0)
            {
                log.Info("Removing Group");
                workingMasks = SecurityMasks.Dacl;
            } else
                throw e;
        }

        /**
         * Use this method to add Roles to GalteMex AD LDS (ADAM) permission system. Parameters are
         * as follows:
         *      - string adamPrefix: AD LDS (ADAM) adress with wich the connection has been established.
         *      - string cn: New role's name.(CN=<I>cn<I>,...)
         *      - DirectoryEntry parent: Parent container to add new role(CN=RoleNames,<i>parent<i>)
         *      - out String dn: returns new role's distinguished name.
         **/
        public static void AddRole(string adamPrefix, string cn, DirectoryEntry parent, out string dn)
        {
            //Configure the Logger
            ILog log = LogManager.GetLogger(rootLogger.Logger.Name + ".AddRole");
            log.Info("Adding a new role at " + cn + ".");

            //Create the relative (to the parent, rootDSE) distingsuished name of the role
            dn = string.Format("CN={0},{1}", cn, parent.Properties["distinguishedName"].Value.ToString());

            //Check if the role already exists
            log.Info("CreateRole @ " + adamPrefix + dn);
            // adamPrefix is joined directly to the DN with no separator, so it must already end
            // with the path separator. Every method in the class follows that convention. dn is
            // assigned before this check, so the caller receives it whether or not the role gets
            // created.
            if (DirectoryEntry.Exists(adamPrefix + dn))
            {
                // GetRoleSid binds a second entry only to read objectSid for this log line. If
                // that entry has no objectSid, the method throws here instead of returning.
                log.Info(cn + " already exists with SID " + GetRoleSid(adamPrefix + dn).ToString());
                // An existing role is left untouched. Its groupType and members are not checked or
                // changed, and the call returns without error, so calling AddRole twice with the
                // same cn is harmless.
                return;
            }

            // Create an entry for the new role with its DN (in relation to its parent container)
            using (DirectoryEntry role = parent.Children.Add("CN=" + cn, "group"))
            {
                //Adding a Security Principal
                role.Properties["groupType"].Value = -2147483646;

                //Save role
                role.CommitChanges();

                //Get group SID
                SecurityIdentifier groupSid = new SecurityIdentifier((byte[])role.Properties["objectSid"].Value, 0);
                // The groupType written above goes out in the first CommitChanges, which creates
                // the object. objectSid is read only after that commit because the directory
                // assigns the SID when it creates the object. The role entry itself is disposed at
                // the end of the using block, but the parent stays open for the caller.
                log.Info(cn + " created with SID " + groupSid.ToString());
            }
        }
        /// <summary>
        /// Deletes the role CN=cn under parent and reports the outcome. Returns true only when the
        /// role existed and committing the removal raised neither TargetInvocationException nor
        /// COMException. sid receives the role's SID whenever the role existed, even if the
        /// deletion then failed, and null when it did not exist. Any other exception type passes
        /// through to the caller.
        /// </summary>
        public static bool RemoveRole(string adamPrefix, string cn, DirectoryEntry parent, out SecurityIdentifier sid)
        {
            //Configure the Logger
            ILog log = LogManager.GetLogger(rootLogger.Logger.Name + ".AddRole");
            log.Info("Removing an existing role from " + cn + ".");
            // Starts true. Each of the three failure paths below clears it, and nothing sets it
            // back.
            bool success = true;

            //Create the relative (to the parent, rootDSE) distingsuished name of the role
            string dn = string.Format("CN={0},{1}", cn, parent.Properties["distinguishedName"].Value.ToString());

            //Check if the role already exists
            if (DirectoryEntry.Exists(adamPrefix + dn))
            {
                // Open the entry of the existing role
                using (DirectoryEntry role = new DirectoryEntry(adamPrefix + dn))
                {
                
                    //Get its SecurityIdentifier
                    sid = new SecurityIdentifier((byte[])role.Properties["objectSid"].Value, 0);

                    //Remove the entry
                    parent.Children.Remove(role);
                    // The SID was captured before Children.Remove so it can still be logged and
                    // returned once the object is gone. The two catches turn the expected
                    // directory failures into a false result with a logged message instead of an
                    // exception.
                    try
                    {
                    	//Save role
                        role.CommitChanges();
                    }
                    catch (System.Reflection.TargetInvocationException e)
                    {
                        // TargetInvocationException usually wraps the directory error that
                        // matters. Its inner exception is used when present, and the wrapper
                        // itself otherwise.
                        Exception ie = e.InnerException == null ? e : e.InnerException;
                        // A blank message is replaced with fixed text so the log line never ends
                        // in an empty description.
                        string msg = string.IsNullOrEmpty(ie.Message) ? "No error description for TargetInvocationException" : ie.Message;
                        log.Error("RemoveRole failed: " + msg);
                        success = false;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        string msg = string.IsNullOrEmpty(e.Message) ? "No error description for COMExcepption" : e.Message;
                        log.Error("RemoveRole failed: " + msg);
                        success = false;
                    }

                    // Reached after success and after both caught failures, so this message alone
                    // does not prove the role is gone. The return value does.
                    log.Info(string.Format("Role at {0} with SID {1} is removed.", cn, sid.ToString()));
                }
            }
            else
            {
                // sid is an out parameter and must be assigned on every path. Here null tells the
                // caller that no role was found, and false is returned with it.
                sid = null;
                log.Info(string.Format("Role at {0} doesn't exist.", cn));
                success = false;
            }

            return success;
        }
        /// <summary>
        /// Removes every explicit access rule from entry, for every identity, then saves. The rules
        /// are collected first: explicit only, inherited excluded, identities as SIDs.
        /// PurgeAccessRules then drops all rules of each collected identity from the in-memory
        /// descriptor. Inherited rules stay. The entry's SecurityMasks are not set here, so the
        /// entry's existing settings apply. The method commits and then closes the entry it was
        /// given.
        /// </summary>
        public static void ResetAccessRules(DirectoryEntry entry)
        {
            ActiveDirectorySecurity roleSecurity = entry.ObjectSecurity;
            // The returned collection is a snapshot, so purging while iterating over it does not
            // disturb the loop. An identity with three rules appears three times and is purged
            // again each time, which is harmless.
            AuthorizationRuleCollection ruleCollection = roleSecurity.GetAccessRules(true, false, typeof(SecurityIdentifier));
            foreach (AuthorizationRule rule in ruleCollection)
            {
                // Purging by identity removes both Allow and Deny rules of that identity,
                // including inherited ones that the snapshot excluded. Both would stay in place if
                // only the enumerated rules were removed one by one.
                roleSecurity.PurgeAccessRules(rule.IdentityReference);
            }
            // The descriptor is written only here. If the process stops before this call, the
            // entry's ACL is unchanged.
            entry.CommitChanges();
            entry.Close();
        }
        /**
         * Retreives the configuration partition's Distinguished Name. This is the reason why we need 
         * adamPrefix that connects LDAP towards ADAM service. Parameter path: AD LDS (ADAM) address with 
         * priv credentials.
         **/
        private static string GetConfigDN(string path)
        {
            // Binds to the rootDSE path it is given (callers append 'rootDSE' to adamPrefix) and
            // returns the configuration partition DN that the directory reports. Every
            // configuration-side DN in this class is built by appending to that value.
            using (DirectoryEntry rootDSE = new DirectoryEntry(path))
            {
                return rootDSE.Properties["configurationNamingContext"].Value.ToString();
            }
        }
        /**
         * Retreives the GalteMex application partition's Distinguished Name from the given
         * configuration set (the last partition listed).
         **/
        private static string GetPartitionDN(GalteMexConfigurationSet configSet)
        {
            // Stays null when the set has no partitions. Otherwise each pass overwrites it, so
            // with three partitions the third one's DN is returned.
            string partitionDN = null;

            // Walks the enumerator by hand and keeps only the current DN on each pass. Ordering is
            // whatever Partitions yields, so 'last' means last in that enumeration.
            IEnumerator<GalteMexPartition> mitPartitionEnumerator = configSet.Partitions.GetEnumerator();
            while (mitPartitionEnumerator.MoveNext())
                partitionDN = mitPartitionEnumerator.Current.DN;

            return partitionDN;
        }
        /**
         * Gets SID for the given role. Parameter path in the form of adamPrefix + (DN) role path.
         **/
        public static SecurityIdentifier GetRoleSid(string path)
        {
            // Reads the binary objectSid of any entry that has one, not only roles. The Initialize
            // methods call it on permission entries to get the SID they grant rights to. Binding
            // and reading both happen here, so a failure surfaces as an exception to the caller.
            using (DirectoryEntry directory = new DirectoryEntry(path))
            {
                // Offset 0 tells SecurityIdentifier that the SID starts at the first byte of the
                // array.
                return new SecurityIdentifier((byte[])directory.Properties["objectSid"].Value, 0);
            }
        }
        /**
         * The purpose of this method is to check each permission for a given role.
         * @param adamPrefix - AD LDS (ADAM) adress with wich the connection has been established.
         * @param selectedRole - Name of the selected role
         **/
        public static bool[] GetPermissionsByRole(ILog log, string adamPrefix, string selectedRole)
        {
            // Reports, for one configuration-partition role, which of the 12 named permissions
            // list it as a member. There is no Full Control fallback here, unlike the
            // single-permission overload, so each flag reflects direct membership only.
            log.Info(string.Format("Getting all permissions that are assigned to {0} GalteMex role.", selectedRole));
            // One flag per display name, index-aligned with strAvailablePermissions and therefore
            // with the enum. hasPermissions[(int)AvailablePermissions.Import] is the Import flag.
            // Flags default to false.
            bool[] hasPermissions = new bool[strAvailablePermissions.Length];

            // The configuration partition is looked up once and used both for the role DN and for
            // every permission DN in the loop.
            string configurationPartitionPath = GetConfigDN(adamPrefix + "rootDSE");
            log.Info("Configuration partition distinguished name is " + configurationPartitionPath);

            string permissionPath = null;
            // Only roles under the configuration partition's Roles container are matched. A role
            // of the same name in an application partition has a different DN and is not found.
            string roleDN = string.Format("CN={0},CN=Roles,{1}", selectedRole, configurationPartitionPath);
            for (int i = 0; i < PermissionsHelper.strAvailablePermissions.Length; i++)
            {
                string perm = PermissionsHelper.strAvailablePermissions[i];

                // '/' cannot stay in the CN, so 'Enable/Disable Tokens' is looked up as
                // CN=Enable_Disable Tokens. Names without '/' are used as they are.
                if (perm.Contains("/"))
                    permissionPath = string.Format("CN={0},CN=Permissions,CN=GalteMex,CN=Services,{1}", perm.Replace('/', '_'), configurationPartitionPath);
                else
                    permissionPath = string.Format("CN={0},CN=Permissions,CN=GalteMex,CN=Services,{1}", perm, configurationPartitionPath);
                log.Info(string.Format("Finding {0} role in {1} permission's 'member' property list.", selectedRole, permissionPath));
                // Binds once per permission, 12 binds in all. A missing permission entry throws
                // from the property access below, and nothing here catches it.
                using (DirectoryEntry target = new DirectoryEntry(adamPrefix + permissionPath))
                {
                    // 'member' reads as null when the attribute has no values. It is handled in
                    // three shapes: null, a single string, or an object[] of DNs.
                    if (target.Properties["member"].Value != null)
                    {
                        // With several members the value is an object[], and each element is cast
                        // to string by the foreach.
                        if (target.Properties["member"].Value.GetType().IsArray)
                        {
                            foreach (string roleString in target.Properties["member"].Value as object[])
                            {
                                // Matching is an ordinal, case-sensitive substring test against
                                // the full role DN, not an equality check. The loop stops at the
                                // first hit.
                                if (roleString.Contains(roleDN))
                                {
                                    hasPermissions[i] = true;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // A single member arrives as one string rather than a one-element
                            // array, so it is tested directly.
                            if (((string) target.Properties["member"].Value).Contains(roleDN))
                                hasPermissions[i] = true;
                        }
                    }

                    log.Info(string.Format("Role {0} {1} {2} permission assigned.", roleDN, hasPermissions[i] ? "has" : "doesn't have", permissionPath));
                }
            }
            return hasPermissions;
        }
        /// <summary>
        /// Checks one permission for a role. Membership in Full Control counts as having every
        /// permission. The requested entry's member list is searched first, and the Full Control
        /// entry only if the role was not found there. permissionMask must not be
        /// Basic_Permissions, which has no name in strAvailablePermissions. Passing Full_Control
        /// searches the same entry twice when the first search fails.
        /// </summary>
        public static bool GetPermissionsByRole(ILog log, string adamPrefix, string selectedRole, AvailablePermissions permissionMask)
        {
            log.Info(string.Format("Getting all permissions that are assigned to {0} GalteMex role.", selectedRole));
            bool hasPermissions = false;

            string configurationPartitionPath = GetConfigDN(adamPrefix + "rootDSE");
            log.Info("Configuration partition distinguished name is " + configurationPartitionPath);

            string permissionPath = null;
            // The Full Control DN is built in advance but opened only in the fallback below.
            string controllerPermPath = string.Format("CN={0},CN=Permissions,CN=GalteMex,CN=Services,{1}", strAvailablePermissions[(int) AvailablePermissions.Full_Control], configurationPartitionPath);
            string roleDN = string.Format("CN={0},CN=Roles,{1}", selectedRole, configurationPartitionPath);

            //Load the permission name that identifies the target container
            string perm = PermissionsHelper.strAvailablePermissions[(int)permissionMask];
            // The same '/'-to-'_' rule as the array overload: 'Assign/Unassign Tokens' becomes
            // CN=Assign_Unassign Tokens.
            if (perm.Contains("/"))
                permissionPath = string.Format("CN={0},CN=Permissions,CN=GalteMex,CN=Services,{1}", perm.Replace('/', '_'), configurationPartitionPath);
            else
                permissionPath = string.Format("CN={0},CN=Permissions,CN=GalteMex,CN=Services,{1}", perm, configurationPartitionPath);
            log.Info(string.Format("Finding {0} role in {1} permission's 'member' property list.", selectedRole, permissionPath));
            using (DirectoryEntry target = new DirectoryEntry(adamPrefix + permissionPath))
            {
                if (target.Properties["member"].Value != null)
                {
                    // The member value shapes (null, string, object[]) are the same as in the
                    // array overload.
                    if (target.Properties["member"].Value.GetType().IsArray)
                    {
                        foreach (string roleString in target.Properties["member"].Value as object[])
                        {
                            if (roleString.Contains(roleDN))
                            {
                                hasPermissions = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        if (((string)target.Properties["member"].Value).Contains(roleDN))
                            hasPermissions = true;
                    }
                }

                log.Info(string.Format("Role {0} {1} {2} permission assigned.", roleDN, hasPermissions ? "has" : "doesn't have", permissionPath));
            }
            // The fallback runs only when the direct check failed, so at most two entries are
            // bound per call.
            if (!hasPermissions)
            {
                using (DirectoryEntry target = new DirectoryEntry(adamPrefix + controllerPermPath))
                {
                    if (target.Properties["member"].Value != null)
                    {
                        if (target.Properties["member"].Value.GetType().IsArray)
                        {
                            foreach (string roleString in target.Properties["member"].Value as object[])
                            {
                                if (roleString.Contains(roleDN))
                                {
                                    hasPermissions = true;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            if (((string)target.Properties["member"].Value).Contains(roleDN))
                                hasPermissions = true;
                        }
                    }

                    log.Info(string.Format("Role {0} {1} {2} permission assigned.", roleDN, hasPermissions ? "has" : "doesn't have", controllerPermPath));
                }
            }

            // The result means direct membership in the requested permission or membership in Full
            // Control. The log lines show which of the two matched.
            return hasPermissions;
        }
        /// <summary>
        /// Removes every Allow rule of roleSid from a fixed list of configuration-partition
        /// objects. Deny rules and other identities are not touched. All objects share one try, so
        /// a failure on, say, the fifth object makes the next pass start over at the first with a
        /// narrower mask and repeat removals already committed. When even Dacl fails, the error is
        /// logged and the method returns normally.
        /// </summary>
        public static void RevokeAllPermissionsFromConfiguration(string adamPrefix, SecurityIdentifier roleSid)
        {
            ILog log = LogManager.GetLogger(rootLogger.Logger.Name + ".RevokeAllPermissionsFromConfiguration");
            log.Info("Revoking all permissions from GalteMex configuration partition.");
            string configDN;
            // The widest mask is tried first. ModifySecurityMask narrows it after each failed
            // pass.
            SecurityMasks workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;

            using (DirectoryEntry rootDSE = new DirectoryEntry(adamPrefix + "rootDSE"))
            {
                // This is the same value GetConfigDN returns, read inline here.
                configDN = rootDSE.Properties["configurationNamingContext"].Value.ToString();
            }

            List<string> configurationObjects = new List<string>();
            // The empty prefix makes the first target the configuration partition root itself.
            // Every other entry is a relative prefix ending in a comma, completed below by
            // appending configDN.
            configurationObjects.Add(string.Empty);
            configurationObjects.Add("CN=License,CN=GalteMex,CN=Services,");
            configurationObjects.Add("CN=Roles,");
            configurationObjects.Add("CN=ForeignSecurityPrincipals,");
            configurationObjects.Add("CN=Hosted Soft Tokens KEK,CN=Keys,CN=GalteMex,CN=Services,");
            // The Constants values are used in the same way, so each must be a relative prefix
            // ending in ',' that contains no partition part.
            configurationObjects.Add(Constants.SoftTokenKekDn);
            configurationObjects.Add(Constants.SoftTokenKskDn);
            configurationObjects.Add(Constants.SoftTokenCikDn);
            configurationObjects.Add(Constants.SoftTokenEncDn);
            configurationObjects.Add(Constants.SoftTokenSigDn);
            configurationObjects.Add(Constants.SoftTokenSvkDn);
            configurationObjects.Add(Constants.SoftTokenDekDn);

            // Set only after every object in the list has committed, which ends the while loop.
            bool removed = false;
            // The None test never stops this loop, because ModifySecurityMask never produces None.
            // The loop ends through removed or through the break in the inner catch.
            while (!removed && workingMasks != SecurityMasks.None)
            {
                log.Info("Removing permissions for configurationPartition ::");
                try
                {
                    foreach (var configDn in configurationObjects)
                    {
                        // configDn is the per-object prefix and configDN the partition DN. The two
                        // names differ only in case.
                        string adamDN = configDn + configDN;
                        using (DirectoryEntry target = new DirectoryEntry(adamPrefix + adamDN))
                        {
                            // The mask must be set before ObjectSecurity is read, because it
                            // decides which parts of the descriptor are fetched and later written
                            // by CommitChanges. Requesting parts the bound account may not handle
                            // is what the retry narrows away.
                            target.Options.SecurityMasks = workingMasks;
                            // RemoveAccess with Allow drops every Allow rule whose identity is
                            // roleSid from the in-memory ACL. An object with no such rule commits
                            // unchanged.
                            target.ObjectSecurity.RemoveAccess(roleSid, AccessControlType.Allow);
                            target.CommitChanges();
                        }
                    }
                    log.Info("Finished removing permissions");
                    removed = true;
                }
                catch (Exception excP)
                {
                    // This inner try decides whether to retry. Narrowing succeeds and the loop
                    // continues, or there is nothing left to drop and the rethrow is caught below
                    // and ends the loop.
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, excP);
                    }
                    catch (Exception excE)
                    {
                        log.Info("Permission removing error: " + excE.Message);
                        break;
                    }
                    // Restarts the whole object list, from the partition root, with the narrower
                    // mask.
                    continue;
                }
            }
        }
        /// <summary>
        /// Clears access in the application partition. Tokens2 and each of its direct children lose
        /// every explicit rule of every identity. The Roles container, the partition root, SMS
        /// Token Data, Plugin Heartbeats and Mobile Soft Tokens lose only roleSid's Allow rules.
        /// All steps share one try, so a failure restarts from the Tokens2 reset with a narrower
        /// mask. Errors are logged, never thrown.
        /// </summary>
        public static void RevokeAllPermissionsFromApplication(string adamPrefix, string galtemexPartitionDN, SecurityIdentifier roleSid)
        {
            ILog log = LogManager.GetLogger(rootLogger.Logger.Name + ".RevokeAllPermissionsFromApplication");
            log.Info("Revoking all permissions from GalteMex application partition " + galtemexPartitionDN + ".");
            // All targets are relative to galtemexPartitionDN. Only Mobile Soft Tokens is nested
            // one level deeper, under Tokens2.
            string tokensDN = "CN=Tokens2," + galtemexPartitionDN;
            string rolesDN = "CN=Roles," + galtemexPartitionDN;
            // The CN is written with a leading space.
            // InitializeGenerateSoftTokenPermissionsInApplication spells it the same way, and both
            // must agree to reach the same object.
            string mobileSoftTokenDN = "CN= Mobile Soft Tokens," + tokensDN;
            string smsTokenDataDN = "CN=SMS Token Data," + galtemexPartitionDN;
            string pluginHeartbeatsDN = "CN=Plugin Heartbeats," + galtemexPartitionDN;
            // Starts at the widest mask. It governs only the five RemoveAccess targets, not the
            // Tokens2 reset.
            SecurityMasks workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;
            bool removed = false;
            // As in the configuration variant, only removed or a break ends this loop, since the
            // mask never reaches None.
            while (removed == false && workingMasks != SecurityMasks.None)
            {
                log.Info("Security for ApplicationPartition ::");
                try
                {
                    // Removing all ACs on the tokens
                    using (DirectoryEntry target = new DirectoryEntry(adamPrefix + tokensDN))
                    {
                        // ResetAccessRules ignores workingMasks and uses the entry's default
                        // security settings. It purges explicit rules for all identities, not only
                        // roleSid, so any grant made on Tokens2 by another method is gone after
                        // this.
                        ResetAccessRules(target);

                        // Only direct children are reset, not deeper descendants. Each child entry
                        // is committed and closed inside ResetAccessRules.
                        IEnumerator children = target.Children.GetEnumerator();
                        while (children.MoveNext())
                            ResetAccessRules((DirectoryEntry)children.Current);

                        //Save role
                        target.CommitChanges();
                    }

                    // Removing all ACs on the roles
                    using (DirectoryEntry target = new DirectoryEntry(adamPrefix + rolesDN))
                    {
                        // Mask set before the descriptor is read, so the retry narrowing applies
                        // to this read and the commit that follows.
                        target.Options.SecurityMasks = workingMasks;
                        // Removes only roleSid's Allow rules. Other identities' rules on Roles
                        // stay, unlike the full reset on Tokens2.
                        target.ObjectSecurity.RemoveAccess(roleSid, AccessControlType.Allow);
                        target.CommitChanges();
                    }

                    // Removing all ACs on the partition
                    using (DirectoryEntry target = new DirectoryEntry(adamPrefix + galtemexPartitionDN))
                    {
                        target.Options.SecurityMasks = workingMasks;
                        target.ObjectSecurity.RemoveAccess(roleSid, AccessControlType.Allow);
                        target.CommitChanges();
                    }

                    // Removing all ACs on the SMS Token Data container
                    using (DirectoryEntry target = new DirectoryEntry(adamPrefix + smsTokenDataDN))
                    {
                        target.Options.SecurityMasks = workingMasks;
                        target.ObjectSecurity.RemoveAccess(roleSid, AccessControlType.Allow);
                        target.CommitChanges();
                    }

                    // Removing all ACs on the Plugin Heartbeats container
                    using (DirectoryEntry target = new DirectoryEntry(adamPrefix + pluginHeartbeatsDN))
                    {
                        target.Options.SecurityMasks = workingMasks;
                        target.ObjectSecurity.RemoveAccess(roleSid, AccessControlType.Allow);
                        target.CommitChanges();
                    }

                    // Removing all ACs on the Mobile Soft Tokens container
                    using (DirectoryEntry target = new DirectoryEntry(adamPrefix + mobileSoftTokenDN))
                    {
                        target.Options.SecurityMasks = workingMasks;
                        target.ObjectSecurity.RemoveAccess(roleSid, AccessControlType.Allow);
                        target.CommitChanges();
                    }
                    log.Info("Great success!");
                    removed = true;
                }
                catch (Exception excLR)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, excLR);
                    }
                    catch (Exception excE)
                    {
                        log.Info("Error | lr:" + excE.Message);
                        break;
                    }
                    continue;
                }
            }
        }

        // Reads the permissions from a partition or container. DN is relative to the ADAM prefix
        // i.e. DN = CN=Tokens2,....
        private static List<PermissionHolder> ReadAccessPermissions(string adamPrefix, string DN)
        {
            // Lists the access rules on adamPrefix + DN as PermissionHolder values. Each holds the
            // identity, the allow or deny type, the rights and the object-type GUID. On failure
            // the mask is narrowed and the read retried. When no narrowing is left, the error is
            // logged and the list is returned as it stands, so callers never see an exception from
            // this method.
            ILog log = LogManager.GetLogger(rootLogger.Logger.Name + ".ReadAccessPermissions");
            log.Info("Reading permissions from " + DN + " partition/container.");

            // Result holder
            List<PermissionHolder> permissions = new List<PermissionHolder>();

            // ... and the permission
            IdentityReference reference;
            AccessControlType type;
            ActiveDirectoryRights permission;
            Guid objecType;

            // var infers SecurityMasks here. The mask is narrowed in place by ModifySecurityMask
            // on each failure.
            var workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;
            // Runs until a read succeeds or narrowing is exhausted. Both exits are breaks.
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for configurationPartition ::");

                try
                {
                    // A fresh entry is bound on each attempt so the new mask applies to a fresh
                    // descriptor read.
                    using (DirectoryEntry target = new DirectoryEntry(adamPrefix + DN))
                    {
                        // Only the parts named in the mask are fetched. Rules are read from the
                        // DACL, so every mask on the narrowing path, which always keeps Dacl,
                        // still returns them.
                        target.Options.SecurityMasks = workingMasks;
                        // Don't forget to set the right parameters!
                        foreach (ActiveDirectoryAccessRule adar in target.ObjectSecurity.GetAccessRules(true, true,
                            typeof(NTAccount)))
                        {
                            // The parameters are explicit and inherited rules, with identities
                            // resolved to NTAccount names rather than SIDs. The holder therefore
                            // carries account names.
                            reference = adar.IdentityReference;
                            type = adar.AccessControlType;
                            objecType = adar.ObjectType;
                            permission = adar.ActiveDirectoryRights;
                            PermissionHolder holder = default(PermissionHolder);
                            holder.identity = reference;
                            holder.type = type;
                            holder.permissions = permission;
                            holder.objectGUID = objecType;
                            permissions.Add(holder);
                        }
                    }

                    log.Info("Great success!");
                    // A successful read leaves immediately, so the list holds the rules from
                    // exactly this attempt on top of any added before a failure.
                    break;
                }
                catch (Exception exception)
                {
                    try
                    {
                        // A rethrow from here, once only Dacl is left, is caught just below and
                        // ends the loop with a log line.
                        ModifySecurityMask(log, ref workingMasks, exception);
                    }
                    catch (Exception E)
                    {
                        log.Info("Error | lr:" + E.Message);
                        break;
                    }
                    continue;
                }
            }

            // An empty list can mean the object has no rules, or that every attempt failed before
            // adding any. Only the log tells the two apart.
            return permissions;
        }

 

        /// <summary>
        /// This one sets all basic permissions in the permission item passed. Basic permissions
        /// are to be read by the clients. This method has to be run as a service or user with 
        /// sufficient permissions.
        /// </summary>
        /// <param name="log">Log to log info</param>
        /// <param name="adamPrefix">ADAM service's connection prefix</param>
        /// <param name="adamConfigDN">The configuration partition's DN</param>
        /// <param name="permName">Name of the permission group getting the permissions</param>
        public static void InitializeBasicPermissionsInConfiguration(ILog log, string adamPrefix, string adamConfigDN, string permName)
        {
            // permName is the CN of the group that receives the rights, under the configuration
            // partition's Permissions container. The configuration DN comes from the caller, not
            // from rootDSE.
            string basicPermissionPath = string.Format("CN={0},CN=Permissions,CN=GalteMex,CN=Services,{1}", permName, adamConfigDN);
            // This mask is shared by the whole retry loop below.
            SecurityMasks workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;
            log.Info(string.Format("Granting necessory permissions to {0}.", basicPermissionPath));
           log.Info("Configuration partition distinguished name is " + adamConfigDN);

            // The SID is resolved outside the retry loop, so a missing or unreadable permission
            // entry ends the method with an exception before any ACL is changed.
            SecurityIdentifier basicSid = GetRoleSid(adamPrefix + basicPermissionPath);
            log.Info(string.Format("SID of {0} is {1}", basicPermissionPath, basicSid.Value));

            // All five targets are updated in one try: the configuration root, License, Roles,
            // ForeignSecurityPrincipals and Permissions. A failure on any of them restarts from
            // the root with a narrower mask, so grants already committed are added again.
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for configurationContainer ::");
                try // to set the right permissions
                {
                    // configPermAdamDN is reused for each target in turn so the log lines name the
                    // container being changed.
                    var configPermAdamDN = adamConfigDN;
                    log.Info(string.Format("{0} group will be getting permission on {1}.", basicPermissionPath, configPermAdamDN));
                    using (DirectoryEntry configurationEntry = new DirectoryEntry(adamPrefix + configPermAdamDN))
                    {
                        // The mask must be set before ObjectSecurity is read, so that the
                        // descriptor fetched and the one committed cover the same parts.
                        configurationEntry.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity partitionSecurity = configurationEntry.ObjectSecurity;

                        // The delegate captures partitionSecurity and is called once right below.
                        // It only edits the in-memory descriptor, which CommitChanges writes.
                        // ListChildren is granted without a GUID, and each ReadProperty grant
                        // carries one GUID string.
                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ListChildren);
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "bf9679e4-0de6-11d0-a285-00aa003049e2");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "bf967a0e-0de6-11d0-a285-00aa003049e2");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "bf9679e7-0de6-11d0-a285-00aa003049e2");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "bf9679e5-0de6-11d0-a285-00aa003049e2");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "26d97369-6070-11d1-a9c6-0000f80367c1");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "bf9679d6-0de6-11d0-a285-00aa003049e2");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "e0fa1e62-9b45-11d0-afdd-00c04fd930c9");
                        });
                        // First let's fill in the permissions
                        alterPermission(basicSid);

                        //Save role
                        configurationEntry.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", configPermAdamDN, basicPermissionPath));
                    }

                    // Second target, the License container under CN=GalteMex,CN=Services. Two
                    // ReadProperty grants, each with its own GUID.
                    configPermAdamDN = "CN=License,CN=GalteMex,CN=Services," + adamConfigDN;
                    log.Info(string.Format("{0} group will be getting permission on {1}.", basicPermissionPath, configPermAdamDN));
                    using (DirectoryEntry licenseEntry = new DirectoryEntry(adamPrefix + configPermAdamDN))
                    {
                        licenseEntry.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity licenseSecurity = licenseEntry.ObjectSecurity;

                        // Each target gets its own security object and delegate, so a rule added
                        // for one container cannot land on another.
                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            licenseSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "e9653c43-9c22-8d43-a0a8-ac5b05495405");
                            licenseSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "bf967a6f-0de6-11d0-a285-00aa003049e2");
                        });

                        // First let's fill in the permissions
                        alterPermission(basicSid);

                        //Save permission
                        licenseEntry.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", configPermAdamDN, basicPermissionPath));
                    }

                    //Getting LDAP path to the 'Roles' container for the partition
                    configPermAdamDN = "CN=Roles," + adamConfigDN;
                    log.Info(string.Format("{0} group will be getting permission on {1}.", basicPermissionPath, configPermAdamDN));
                    using (DirectoryEntry rolesEntry = new DirectoryEntry(adamPrefix + configPermAdamDN))
                    {
                        rolesEntry.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity configSecurity = rolesEntry.ObjectSecurity;

                        // The Roles container gets ReadProperty with no GUID argument, unlike the
                        // GUID-specific grants on the root and License.
                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            configSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty);
                        });

                        // First let's fill in the permissions
                        alterPermission(basicSid);

                        //Save permission
                        rolesEntry.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", configPermAdamDN, basicPermissionPath));
                    }

                    configPermAdamDN = "CN=ForeignSecurityPrincipals," + adamConfigDN;
                    log.Info(string.Format("{0} group will be getting permission on {1}.", basicPermissionPath, configPermAdamDN));
                    using (DirectoryEntry secPrincipalsEntry = new DirectoryEntry(adamPrefix + configPermAdamDN))
                    {
                        secPrincipalsEntry.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity secPrincipalsSecurity = secPrincipalsEntry.ObjectSecurity;

                        // ForeignSecurityPrincipals gets the same single ReadProperty grant as
                        // Roles.
                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            secPrincipalsSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty);
                        });

                        alterPermission(basicSid);

                        //Save permissions
                        secPrincipalsEntry.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", configPermAdamDN, basicPermissionPath));
                    }

                    // Getting LDAP path to the 'Permissions' container for the partition
                    configPermAdamDN = "CN=Permissions,CN=GalteMex,CN=Services," + adamConfigDN;
                    log.Info(string.Format("{0} group will be getting permission on {1}.", basicPermissionPath, configPermAdamDN));
                    using (DirectoryEntry permsEntry = new DirectoryEntry(adamPrefix + configPermAdamDN))
                    {
                        permsEntry.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity permissionsSecurity = permsEntry.ObjectSecurity;

                        // The Permissions container also gets ReadControl, so the group can read
                        // the descriptors there as well as the properties.
                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            permissionsSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty);
                            permissionsSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadControl);
                        });

                        // At least we can still read the permission container ;-)
                        alterPermission(basicSid);

                        //Save permission
                        permsEntry.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", configPermAdamDN, basicPermissionPath));
                    }
                    // Logged only when all five commits succeed. The break skips any retry.
                    log.Info("Great success!");
                    break;
                }
                catch (Exception excLR)
                {
                    try
                    {
                        // When the mask is already down to Dacl, the rethrow lands in the catch
                        // just below, which logs and stops. Containers not reached on that pass
                        // keep their old ACLs.
                        ModifySecurityMask(log, ref workingMasks, excLR);
                    }
                    catch (Exception excE)
                    {
                        log.Info("Error | lr:" + excE.Message);
                        break;
                    }
                    continue;
                }
            }
        }
        /// <summary>
        /// This one sets all basic permissions in the permission item passed. Basic permissions
        /// are to be read by the clients. This method has to be run as a service or user with 
        /// sufficient permissions.
        /// </summary>
        /// <param name="log">Log to log info</param>
        /// <param name="adamPrefix">ADAM service's connection prefix</param>
        /// <param name="galtemexPartitionDN">The application partition's DN</param>
        public static void InitializeBasicPermissionsInApplication(ILog log, string adamPrefix, string galtemexPartitionDN)
        {
            log.Info("Application partition distinguished name is " + galtemexPartitionDN);

            // Unlike the configuration variant, the basic group sits directly under the
            // application partition's Permissions container and its CN is fixed as 'Basic
            // Permissions'.
            string basicPermissionPath = string.Format("CN=Basic Permissions,CN=Permissions,{0}", galtemexPartitionDN);
            SecurityMasks workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;
            // Resolved before any loop, so failing to read this SID throws out of the method
            // before anything is reset or granted.
            SecurityIdentifier basicSid = GetRoleSid(adamPrefix + basicPermissionPath);           

            log.Info(string.Format("SID of '{0}' is {1}", basicPermissionPath, basicSid.Value));
            log.Info(string.Format("{0} group will be getting permission on {1}.", basicPermissionPath, galtemexPartitionDN));
            // Three retry loops follow, for the partition root, Tokens2 and Roles. workingMasks
            // carries over, so a mask narrowed in one loop starts narrowed in the next. A loop
            // that gave up at Dacl leaves Dacl for the next one, which still runs.
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for applicationPartition ::");
                try // to set the right permissions
                {
                    // The partition root is bound first, but its descriptor is read only after the
                    // Tokens2 reset below, so the reset's commits are complete before the root's
                    // security is fetched.
                    using (DirectoryEntry entry = new DirectoryEntry(adamPrefix + galtemexPartitionDN))
                    {
                        //Getting LDAP path to the 'Tokens' container for the partition
                        string tokensDN = "CN=Tokens2," + galtemexPartitionDN;

                        // Removing all ACEs from the tokens container and its children
                        using (DirectoryEntry tokenEntry = new DirectoryEntry(adamPrefix + tokensDN))
                        {
                            // Every explicit rule on Tokens2 and its direct children is purged,
                            // for all identities. Grants made there earlier, such as by the
                            // token-related Initialize methods, are lost, so those must run after
                            // this method. The reset also repeats on each retry.
                            PermissionsHelper.ResetAccessRules(tokenEntry);

                            // The children are walked with a plain enumerator. ResetAccessRules
                            // commits and closes each one, which releases them even though no
                            // using block wraps them.
                            IEnumerator tokens = tokenEntry.Children.GetEnumerator();
                            while (tokens.MoveNext())
                            {
                                DirectoryEntry token = (DirectoryEntry)tokens.Current;
                                PermissionsHelper.ResetAccessRules(token);
                            }
                        }
                        // The mask applies to the root's descriptor only. The Tokens2 resets above
                        // used their entries' default settings.
                        entry.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity partitionSecurity = entry.ObjectSecurity;

                        // Removing basicSid's Allow rules first makes a repeated run end with
                        // exactly this set of grants instead of stacking duplicates. CreateChild
                        // is the only grant without a GUID.
                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            // Removing all earlier permissions
                            partitionSecurity.RemoveAccess(trustee, AccessControlType.Allow);

                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "12032779-9e81-435a-b2f3-121ab2467055");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "bf967a0e-0de6-11d0-a285-00aa003049e2");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "bf9679e7-0de6-11d0-a285-00aa003049e2");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "bf9679e8-0de6-11d0-a285-00aa003049e2");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "bf9679e5-0de6-11d0-a285-00aa003049e2");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "26d97369-6070-11d1-a9c6-0000f80367c1");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "26d4321f-ee9c-c34e-804a-05931791a3bc");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "6bb75df3-194e-a940-8481-4d303b029529");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "1ea64e5d-ac0f-11d2-90df-00c04fd91ab1");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.CreateChild);
                        });

                        // First let's fill in the permissions
                        alterPermission(basicSid);

                        //Save permission
                        entry.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", galtemexPartitionDN, basicPermissionPath));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception excLR)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, excLR);
                    }
                    catch (Exception excE)
                    {
                        log.Info("Error | lr:" + excE.Message);
                        break;
                    }
                    continue;
                }
            }

            //Getting LDAP path to the 'Tokens' container for the partition
            string tokensContainerDN = "CN=Tokens2," + galtemexPartitionDN;
            log.Info(string.Format("{0} group will be getting permission on {1}.", basicPermissionPath, tokensContainerDN));
            // Runs after the reset in the first loop, so these grants survive it. If the first
            // loop gave up, this one still runs, using the Dacl mask.
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for tokenContainer ::");
                try
                {
                    // Tokens2 is bound again here. The entry reset earlier was closed by
                    // ResetAccessRules.
                    using (DirectoryEntry tokenContainer = new DirectoryEntry(adamPrefix + tokensContainerDN))
                    {
                        tokenContainer.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity tokensContainerSecurity = tokenContainer.ObjectSecurity;

                        // ReadControl with no GUID, plus two ReadProperty grants, each tied to one
                        // GUID.
                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            tokensContainerSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadControl);
                            tokensContainerSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "b15c0bc9-1953-0f47-aece-5d46b0b83a98");
                            tokensContainerSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "19199728-ae90-2d4b-92d5-dc85f01a7552");
                        });

                        // First let's fill in the permissions
                        alterPermission(basicSid);

                        //Save permission
                        tokenContainer.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", tokensContainerDN, basicPermissionPath));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception excLR)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, excLR);
                    }
                    catch (Exception excE)
                    {
                        log.Info("Error | lr:" + excE.Message);
                        break;
                    }
                    continue;
                }
            }

            //Getting LDAP path to the 'Roles' container for the partition
            string roleClassDN = "CN=Roles," + galtemexPartitionDN;
            log.Info(string.Format("{0} group will be getting permission on {1}.", basicPermissionPath, roleClassDN));
            // The last of the three loops. It inherits whatever mask the Tokens2 loop ended with.
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for RolesInPartition ::");
                try
                {
                    using (DirectoryEntry rolesEntry = new DirectoryEntry(adamPrefix + roleClassDN))
                    {
                        rolesEntry.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity rolesContainerSecurity = rolesEntry.ObjectSecurity;

                        // A single GUID-specific ReadProperty grant on the application Roles
                        // container.
                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            rolesContainerSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "bf9679e8-0de6-11d0-a285-00aa003049e2");
                        });

                        // First let's fill in the permissions
                        alterPermission(basicSid);

                        //Save permission
                        rolesEntry.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", roleClassDN, basicPermissionPath));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception excLR)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, excLR);
                    }
                    catch (Exception excE)
                    {
                        log.Info("Error | lr:" + excE.Message);
                        break;
                    }
                    continue;
                }
            }
        }

        /// <summary>
        /// This one sets all permissions in the permission item passed. This method has to be 
        /// run as a service or user with sufficient permissions.
        /// </summary>
        /// <param name="log">Log to log info</param>
        /// <param name="adamPrefix">ADAM service's connection prefix</param>
        /// <param name="adamConfigDN">The configuration partition's DN</param>
        public static bool InitializeFullPermissionsInConfiguration(ILog log, string adamPrefix, string adamConfigDN)
        {
            log.Info("Configuration partition distinguished name is " + adamConfigDN);

            // The Full Control entry under the configuration Permissions container. Its SID gets
            // GenericAll on the configuration partition root.
            string fullAccessPath = string.Format("CN={0},CN=Permissions,CN=GalteMex,CN=Services,{1}", strAvailablePermissions[(int) AvailablePermissions.Full_Control], adamConfigDN);
            SecurityMasks workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;
            // Resolved before the loop, so if it throws, no revoke or grant happens.
            SecurityIdentifier fullAccessSid = GetRoleSid(adamPrefix + fullAccessPath);

            log.Info(string.Format("SID of {0} is {1}", fullAccessPath, fullAccessSid.Value));

            log.Info(string.Format("{0} group will be getting permission on {1}.", fullAccessPath, adamConfigDN));
            // One target per pass, the partition root. The revoke inside the delegate runs again
            // on every retry.
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for configurationPartition ::");

                try
                {
                    using (DirectoryEntry entry = new DirectoryEntry(adamPrefix + adamConfigDN))
                    {
                        entry.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity partitionSecurity = entry.ObjectSecurity;

                        // The delegate first calls RevokeAllPermissionsFromConfiguration, which
                        // binds and commits its own entries, the partition root among them. It
                        // then adds GenericAll to the descriptor this entry read before that call.
                        // CommitChanges below writes that descriptor.
                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            RevokeAllPermissionsFromConfiguration(adamPrefix, trustee);

                            // GenericAll is granted on the partition root through the same
                            // AllowWithInheritance call used for the other grants in this class.
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.GenericAll);
                        });

                        // First let's revoke previous permissions, then set the new in order to avoid propagation breakage among the objects.
                        alterPermission(fullAccessSid);

                        //Save permission
                        entry.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", adamConfigDN, fullAccessPath));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception exception)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, exception);
                    }
                    catch (Exception E)
                    {
                        log.Info("Error | lr:" + E.Message);
                        break;
                    }
                    continue;
                }
            }
            // Returns true on every path. Failures show only in the log.
            return true;
        }
        public static bool InitializeModifyGroupsPermissionsInConfiguration(ILog log, string adamPrefix, string adamConfigDN)
        {
            log.Info("Configuration partition distinguished name is " + adamConfigDN);

            // 'Modify Roles/Permissions' becomes 'Modify Roles_Permissions' on the next line, the
            // CN of the controller entry.
            string controllerPermissionPath = strAvailablePermissions[(int) AvailablePermissions.Modify_RolesPermissions];
            controllerPermissionPath = controllerPermissionPath.Replace('/', '_');
            SecurityMasks workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;
            string controllerPermissionPathDN = string.Format("CN={0},CN=Permissions,CN=GalteMex,CN=Services,{1}",
                                                              controllerPermissionPath, adamConfigDN);
            // The SID of the Modify Roles/Permissions entry. It receives every grant in both loops
            // below.
            SecurityIdentifier controllerSid = GetRoleSid(adamPrefix + controllerPermissionPathDN);


            log.Info(string.Format("SID of {0} is {1}", controllerPermissionPathDN, controllerSid.Value));
            // Granting permissions to modify the Roles container (Replicated workspace)
            string rolesContainerPathDN = "CN=Roles," + adamConfigDN;
            log.Info(string.Format("{0} group will be getting permission on {1}.", controllerPermissionPathDN,
                                   rolesContainerPathDN));
            // Two loops follow. The configuration Roles container gets a broad set of rights, and
            // the Permissions container gets WriteProperty only. The mask carries from the first
            // loop into the second.
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for RolesInConfiguration ::");
                try
                {
                    using (DirectoryEntry target = new DirectoryEntry(adamPrefix + rolesContainerPathDN))
                    {
                        target.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity configurationSecurity = target.ObjectSecurity;

                        // These write, ACL, owner, create, list, read-control, extended and delete
                        // rights let the group manage role objects under Roles.
                        AlterPermissionDelegate alterPermissions = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            configurationSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty);
                            configurationSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteDacl);
                            configurationSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteOwner);
                            configurationSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.CreateChild);
                            configurationSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ListObject);
                            configurationSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadControl);
                            configurationSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ExtendedRight);
                            // The only grant here with a GUID and AllowNoInheritance. All the
                            // others are GUID-less AllowWithInheritance calls.
                            configurationSecurity.AllowNoInheritance(trustee, ActiveDirectoryRights.ReadProperty, "bf9679e4-0de6-11d0-a285-00aa003049e2");
                            configurationSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.Delete);
                        });

                        // First let's fill in the permissions
                        alterPermissions(controllerSid);

                        //Save permission
                        target.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", rolesContainerPathDN,
                                               controllerPermissionPathDN));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception exception)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, exception);
                    }
                    catch (Exception E)
                    {
                        log.Info("Error | lr:" + E.Message);
                        break;
                    }
                    continue;
                }
            }

            // Granting permissions to modify the Permission container (Replicated workspace)
            string permissionContainerPathDN = "CN=Permissions,CN=GalteMex,CN=Services," + adamConfigDN;
            log.Info(string.Format("{0} group will be getting permission on {1}.", controllerPermissionPathDN,
                                   permissionContainerPathDN));
            // Still runs if the Roles loop gave up, starting from the mask that loop left.
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for PermissionsInConfiguration ::");
                try
                {
                    using (DirectoryEntry target = new DirectoryEntry(adamPrefix + permissionContainerPathDN))
                    {
                        target.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity configurationSecurity = target.ObjectSecurity;

                        // WriteProperty alone on the Permissions container, enough for
                        // UpdatePermissions to change 'member' lists when run under this group.
                        AlterPermissionDelegate alterPermissions = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            configurationSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty);
                        });

                        // First let's fill in the permissions
                        alterPermissions(controllerSid);

                        //Save permission
                        target.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", permissionContainerPathDN,
                                               controllerPermissionPathDN));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception exception)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, exception);
                    }
                    catch (Exception E)
                    {
                        log.Info("Error | lr:" + E.Message);
                        break;
                    }
                    continue;
                }
            }
            // Returns true on every path, like the other configuration initializers.
            return true;
        }
        public static bool InitializeAssignTempTokensPermissionsInConfiguration(ILog log, string adamPrefix, string adamConfigDN)
        {
            log.Info("Configuration partition distinguished name is " + adamConfigDN);

            // 'Temporary Tokens' contains no '/', so it is used as the CN without replacement.
            string controllerPermissionPath = strAvailablePermissions[(int)AvailablePermissions.Temporary_Tokens];
            SecurityMasks workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;
            string controllerPermissionPathDN = string.Format("CN={0},CN=Permissions,CN=GalteMex,CN=Services,{1}",
                                                              controllerPermissionPath, adamConfigDN);
            SecurityIdentifier controllerSid = GetRoleSid(adamPrefix + controllerPermissionPathDN);


            log.Info(string.Format("SID of {0} is {1}", controllerPermissionPathDN, controllerSid.Value));
            // Granting permissions on the temporary tokens configuration container
            string tempTokensContainerPathDN = "CN=TemporaryTokens,CN=GalteMex,CN=Services," + adamConfigDN;
            log.Info(string.Format("{0} group will be getting permission on {1}.", controllerPermissionPathDN,
                                   tempTokensContainerPathDN));
            // A single target, CN=TemporaryTokens under CN=GalteMex,CN=Services. That CN has no
            // space, unlike the application-side CN=Temporary Tokens.
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for PermissionsInConfiguration ::");
                try
                {
                    using (DirectoryEntry target = new DirectoryEntry(adamPrefix + tempTokensContainerPathDN))
                    {
                        target.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity configurationSecurity = target.ObjectSecurity;

                        AlterPermissionDelegate alterPermissions = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            // Read and write are combined into one rights value for a single GUID,
                            // so one rule covers both. Compare
                            // InitializeSetRemovePINPermissionsInApplication, which adds them as
                            // two rules.
                            configurationSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty, "afeef501-e8c1-b047-a2c5-53b655e01d43");
                        });

                        // First let's fill in the permissions
                        alterPermissions(controllerSid);

                        //Save permission
                        target.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", tempTokensContainerPathDN,
                                               controllerPermissionPathDN));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception exception)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, exception);
                    }
                    catch (Exception E)
                    {
                        log.Info("Error | lr:" + E.Message);
                        break;
                    }
                    continue;
                }
            }
            return true;
        }
        public static bool InitializeImportPermissionsInConfiguration(ILog log, string adamPrefix, string adamConfigDN)
        {
            log.Info("Configuration partition distinguished name is " + adamConfigDN);

            // The Import entry under the configuration Permissions container. Its SID gets every
            // grant in this method.
            string importPermissionPath = string.Format("CN={0},CN=Permissions,CN=GalteMex,CN=Services,{1}", strAvailablePermissions[(int) AvailablePermissions.Import], adamConfigDN);
            SecurityMasks workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;
            SecurityIdentifier importSid = GetRoleSid(adamPrefix + importPermissionPath);

            log.Info(string.Format("SID of {0} is {1}", importPermissionPath, importSid.Value));
            // Granting permissions to modify the License container
            string licenseContainer = "CN=License,CN=GalteMex,CN=Services," + adamConfigDN;
            log.Info(string.Format("{0} group will be getting permission on {1}.", importPermissionPath, licenseContainer));
            // The first of several loops: License, Installation Keypair, the hosted KEK, then each
            // soft-token object. workingMasks is shared across all of them.
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for licenseDN ::");
                try
                {
                    using (DirectoryEntry target = new DirectoryEntry(adamPrefix + licenseContainer))
                    {
                        target.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity licenseSecurity = target.ObjectSecurity;

                        // Two WriteProperty grants, each tied to one GUID. Both use
                        // AllowNoInheritance.
                        AlterPermissionDelegate alterPermissions = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            licenseSecurity.AllowNoInheritance(trustee, ActiveDirectoryRights.WriteProperty, "747b6c25-00c2-584d-a6b0-4d1a68910383");
                            licenseSecurity.AllowNoInheritance(trustee, ActiveDirectoryRights.WriteProperty, "e9653c43-9c22-8d43-a0a8-ac5b05495405");
                        });

                        // First let's fill in the permissions
                        alterPermissions(importSid);

                        //Save permission
                        target.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", licenseContainer, importPermissionPath));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception exception)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, exception);
                    }
                    catch (Exception E)
                    {
                        log.Info("Error | lr:" + E.Message);
                        break;
                    }
                    continue;
                }
            }

            //Installation keypair
            var installKeypairDn = "CN=Installation Keypair,CN=Keys,CN=GalteMex,CN=Services," + adamConfigDN;
            log.Info(string.Format("{0} group will be getting permission on {1}.", importPermissionPath, installKeypairDn));
            // Still runs after the License loop gives up, using the Dacl mask that loop left.
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for installationKeypair ::");
                try
                {
                    using (DirectoryEntry target = new DirectoryEntry(adamPrefix + installKeypairDn))
                    {
                        target.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity installKeypairSecurity = target.ObjectSecurity;

                        // The single grant here is ReadProperty, not WriteProperty as on License.
                        AlterPermissionDelegate alterPermissions = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            installKeypairSecurity.AllowNoInheritance(trustee, ActiveDirectoryRights.ReadProperty, "62b4956a-4c9f-714d-b9a6-672086996785");
                        });

                        // First let's fill in the permissions
                        alterPermissions(importSid);

                        //Save permission
                        target.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", installKeypairDn, importPermissionPath));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception exception)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, exception);
                    }
                    catch (Exception E)
                    {
                        log.Info("Error | lr:" + E.Message);
                        break;
                    }
                    continue;
                }
            }

            // Setting soft token configuration permissions
            // Key encryption key
            var kekDn = "CN=Hosted Soft Tokens KEK,CN=Keys,CN=GalteMex,CN=Services," + adamConfigDN;
            log.Info(string.Format("{0} group will be getting permission on {1}.", importPermissionPath, kekDn));
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for KEK ::");
                try
                {
                    using (DirectoryEntry target = new DirectoryEntry(adamPrefix + kekDn))
                    {
                        target.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity KEKSecurity = target.ObjectSecurity;

                        // Two GUID-specific WriteProperty grants on the hosted KEK entry, both
                        // with AllowNoInheritance.
                        AlterPermissionDelegate alterPermissions = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            // Allow the possibility to modify the KEK's encrypted value
                            KEKSecurity.AllowNoInheritance(trustee, ActiveDirectoryRights.WriteProperty, "afeef501-e8c1-b047-a2c5-53b655e01d43");
                            // Due to the scalability restrictions of AD LDS (ADAM) it's necessary to use more
                            // LDAP attribute for a single configuration object; thus this one is added too
                            KEKSecurity.AllowNoInheritance(trustee, ActiveDirectoryRights.WriteProperty, "f0d11992-df08-854a-b6b6-a4259c115f46");
                        });

                        // First let's fill in the permissions
                        alterPermissions(importSid);

                        //Save permission
                        target.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", kekDn, importPermissionPath));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception exception)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, exception);
                    }
                    catch (Exception E)
                    {
                        log.Info("Error | lr:" + E.Message);
                        break;
                    }
                    continue;
                }
            }
            // Each soft-token object gets its own retry loop, but the mask is shared, so a
            // narrowing found on one object stays for the rest, and an object that gave up leaves
            // Dacl for the next.
            foreach (string softTokEntry in new List<string>{Constants.SoftTokenKekDn, Constants.SoftTokenKskDn, Constants.SoftTokenCikDn, Constants.SoftTokenEncDn, Constants.SoftTokenSigDn, Constants.SoftTokenSvkDn, Constants.SoftTokenDekDn})
            {
                // Each Constants value is a relative prefix completed by the configuration DN, as
                // in RevokeAllPermissionsFromConfiguration.
                string dn = softTokEntry + adamConfigDN;
                log.Info(string.Format("{0} group will be getting permission on {1}.", importPermissionPath, dn));
                // Without a continue, the loop still repeats after a successful narrowing, because
                // the catch is the last statement in the body.
                while (workingMasks != SecurityMasks.None)
                {
                    log.Info("Setting permissions for " + dn);
                    try
                    {
                        using (DirectoryEntry target = new DirectoryEntry(adamPrefix + dn))
                        {
                            target.Options.SecurityMasks = workingMasks;
                            ActiveDirectorySecurity ads = target.ObjectSecurity;

                            AlterPermissionDelegate alterPermissions = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                            {
                                // Assuming the seven constants are distinct: KEK gets the first
                                // two GUIDs, KSK only the first, CIK, ENC and SIG the first and
                                // third, and SVK and DEK only the third.
                                if (softTokEntry != Constants.SoftTokenSvkDn && softTokEntry != Constants.SoftTokenDekDn)
                                    ads.AllowNoInheritance(trustee, ActiveDirectoryRights.WriteProperty, "afeef501-e8c1-b047-a2c5-53b655e01d43");
                                if (softTokEntry == Constants.SoftTokenKekDn)
                                    ads.AllowNoInheritance(trustee, ActiveDirectoryRights.WriteProperty, "f0d11992-df08-854a-b6b6-a4259c115f46");
                                if (softTokEntry != Constants.SoftTokenKekDn && softTokEntry != Constants.SoftTokenKskDn)
                                    ads.AllowNoInheritance(trustee, ActiveDirectoryRights.WriteProperty, "62b4956a-4c9f-714d-b9a6-672086996785");
                            });

                            // First let's fill in the permissions
                            alterPermissions(importSid);

                            //Save permission
                            target.CommitChanges();
                            log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", dn, importPermissionPath));
                        }
                        log.Info("Finished setting permissions for " + dn);
                        break;
                    }
                    catch (Exception exception)
                    {
                        try
                        {
                            // A rethrow when no narrowing is left is caught below. Only this
                            // object is given up; the foreach moves on to the next one.
                            ModifySecurityMask(log, ref workingMasks, exception);
                        }
                        catch (Exception E)
                        {
                            log.Info(string.Format("Permission setting error for {1}: {0}", E.Message, dn));
                            break;
                        }                        
                    }
                }
            }

            // Returns true regardless of how many objects failed.
            return true;
        }
        public static bool InitializeGenerateSoftTokenPermissionsInConfiguration(ILog log, string adamPrefix, string adamConfigDN)
        {
            log.Info("Configuration partition distinguished name is " + adamConfigDN);

            // Despite the variable names, this DN and the SID below belong to the Generate Soft
            // Tokens permission entry, not to Import.
            string importPermissionPath = string.Format("CN={0},CN=Permissions,CN=GalteMex,CN=Services,{1}", strAvailablePermissions[(int)AvailablePermissions.Generate_Soft_Tokens], adamConfigDN);
            SecurityMasks workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;
            // Resolved once before the foreach. A failure here stops the method before any object
            // is changed.
            SecurityIdentifier importSid = GetRoleSid(adamPrefix + importPermissionPath);

            log.Info(string.Format("SID of {0} is {1}", importPermissionPath, importSid.Value));
            // Setting soft token configuration permissions
            foreach (var softTokEntry in new List<string>{ "CN=Hosted Soft Tokens KEK,CN=Keys,CN=GalteMex,CN=Services,", Constants.SoftTokenKekDn, Constants.SoftTokenKskDn, Constants.SoftTokenCikDn, Constants.SoftTokenEncDn, Constants.SoftTokenSigDn, Constants.SoftTokenSvkDn, Constants.SoftTokenDekDn})
            {
                var dn = softTokEntry + adamConfigDN;
                log.Info(string.Format("{0} group will be getting permission on {1}.", importPermissionPath, dn));
                // The same shared-mask pattern as the import variant. Every object gets its own
                // loop, and the narrowing carries forward.
                while (workingMasks != SecurityMasks.None)
                {
                    log.Info("Changing permissions for " + dn);
                    try
                    {
                        using (DirectoryEntry target = new DirectoryEntry(adamPrefix + dn))
                        {
                            target.Options.SecurityMasks = workingMasks;
                            ActiveDirectorySecurity ads = target.ObjectSecurity;

                            // All grants are read rights. This method lets the group read what the
                            // Import method lets its group write on the same objects.
                            AlterPermissionDelegate alterPermissions = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                            {
                                // All entries may be read
                                ads.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "bf967a6f-0de6-11d0-a285-00aa003049e2");
                                // Except SVK and DEK
                                if (softTokEntry != Constants.SoftTokenSvkDn && softTokEntry != Constants.SoftTokenDekDn)
                                    ads.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "afeef501-e8c1-b047-a2c5-53b655e01d43");
                                // Item description
                                if (softTokEntry == Constants.SoftTokenKekDn || softTokEntry == "CN=Hosted Soft Tokens KEK,CN=Keys,CN=GalteMex,CN=Services,")
                                    ads.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "f0d11992-df08-854a-b6b6-a4259c115f46");
                                // Assuming the constants are distinct: every entry gets the first
                                // ReadProperty GUID and ReadControl. All but SVK and DEK get the
                                // second. The hosted KEK and the KEK constant get the third. All
                                // but the KEK constant and KSK, so including the hosted KEK, get
                                // the fourth.
                                if (softTokEntry != Constants.SoftTokenKekDn && softTokEntry != Constants.SoftTokenKskDn)
                                    ads.AllowNoInheritance(trustee, ActiveDirectoryRights.ReadProperty, "62b4956a-4c9f-714d-b9a6-672086996785");
                                // ReadControl has no GUID and uses AllowNoInheritance, so it
                                // applies to each listed object as a whole.
                                ads.AllowNoInheritance(trustee, ActiveDirectoryRights.ReadControl);
                            });

                            // First let's fill in the permissions
                            alterPermissions(importSid);

                            //Save permission
                            target.CommitChanges();
                            log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", dn, importPermissionPath));
                        }
                        log.Info("Finished setting permissions for " + dn);
                        break;
                    }
                    catch (Exception exception)
                    {
                        try
                        {
                            ModifySecurityMask(log, ref workingMasks, exception);
                        }
                        catch (Exception E)
                        {
                            log.Info(string.Format("Permission setting error for {1}: {0}", E.Message, dn));
                            break;
                        }                        
                    }
                }
            }

            // Returns true on every path.
            return true;
        }

        /// <summary>
        /// This one sets all permissions in the permission item passed. This method has to be 
        /// run as a service or user with sufficient permissions.
        /// </summary>
        /// <param name="log">Log to log info</param>
        /// <param name="adamPrefix">ADAM service's connection prefix</param>
        /// <param name="galtemexPartitionDN">The application partition's DN</param>
        public static void InitializeFullPermissionsInApplication(ILog log, string adamPrefix, string galtemexPartitionDN)
        {
            log.Info("Application partition distinguished name is " + galtemexPartitionDN);

            // The Full Control entry sits directly under the application partition's Permissions
            // container, with no CN=GalteMex,CN=Services part.
            string controllerPermissionPath = string.Format("CN={0},CN=Permissions,{1}", strAvailablePermissions[(int) AvailablePermissions.Full_Control], galtemexPartitionDN);
            SecurityMasks workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;
            // Resolved outside the outer try, so a failure here is not swallowed by that try's
            // catch.
            SecurityIdentifier controllerSid = GetRoleSid(adamPrefix + controllerPermissionPath);

            log.Info(string.Format("SID of {0} is {1}", controllerPermissionPath, controllerSid.Value));
            log.Info(string.Format("{0} group will be getting permission on {1}.", controllerPermissionPath, galtemexPartitionDN));
            // The outer try logs and ignores any exception that escapes the retry loop. Callers
            // never see one from this point on.
            try
            {
                while (workingMasks != SecurityMasks.None)
                {
                    log.Info("Security for applicationPartition ::");
                    try
                    {
                        using (DirectoryEntry entry = new DirectoryEntry(adamPrefix + galtemexPartitionDN))
                        {
                            entry.Options.SecurityMasks = workingMasks;
                            ActiveDirectorySecurity partitionSecurity = entry.ObjectSecurity;

                            // RevokeAllPermissionsFromApplication purges every explicit rule on
                            // Tokens2 and its children, for all identities. Calling this after the
                            // token-related Initialize methods would undo their grants there.
                            AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                            {
                                // First - revoke all AC's
                                RevokeAllPermissionsFromApplication(adamPrefix, galtemexPartitionDN, trustee);

                                // THEN - grant full control for our container
                                partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.GenericAll);
                            });

                            // First let's revoke previous permissions, then set the new in order to avoid propagation breakage among the objects.
                            alterPermission(controllerSid);

                            //Save permission
                            entry.CommitChanges();
                            log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", galtemexPartitionDN, controllerPermissionPath));
                        }
                        log.Info("Great success!");
                        break;
                    }
                    catch (Exception exception)
                    {
                        try
                        {
                            ModifySecurityMask(log, ref workingMasks, exception);
                        }
                        catch (Exception E)
                        {
                            log.Info("Error | lr:" + E.Message);
                            break;
                        }                        
                    }
                }
            }
            catch (Exception e)
            {
 	            // Just skipping
                log.Info("Exception " + e.Message + " for " + controllerPermissionPath + "; ignoring.");
            }
        }
        public static void InitializeAssignUnassignTokenPermissionsInApplication(ILog log, string adamPrefix, string galtemexPartitionDN)
        {
            log.Info("Application partition distinguished name is " + galtemexPartitionDN);

            // 'Assign/Unassign Tokens' becomes 'Assign_Unassign Tokens' on the next line.
            string controllerPermissionPath = strAvailablePermissions[(int) AvailablePermissions.AssignUnassign_Tokens];
            SecurityMasks workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;
            controllerPermissionPath = controllerPermissionPath.Replace('/', '_');
            string assignUnassignPermissionPathDN = string.Format("CN={0},CN=Permissions,{1}",
                                                                  controllerPermissionPath, galtemexPartitionDN);
            SecurityIdentifier assignUnassignSid = GetRoleSid(adamPrefix + assignUnassignPermissionPathDN);

            log.Info(string.Format("SID of {0} is {1}", assignUnassignPermissionPathDN, assignUnassignSid.Value));
            log.Info(string.Format("{0} group will be getting permission on {1}.", assignUnassignPermissionPathDN,
                                   galtemexPartitionDN));
            // One target, the partition root. The mask narrows on each failure.
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for applicationPartition ::");
                try {
                    using (
                        DirectoryEntry entry = new DirectoryEntry(adamPrefix + galtemexPartitionDN))
                    {
                        entry.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity partitionSecurity = entry.ObjectSecurity;

                        // Three GUID-specific WriteProperty grants on the partition root. The same
                        // three GUIDs appear in other methods' grants on Tokens2 and on the
                        // temporary-token and mobile-soft-token containers.
                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "bc457a93-a4fd-144a-a8ec-14e258514dd7");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "3f646bce-5f1e-0441-a599-566eb6f48172");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "ee1abb36-8ca3-e740-96b6-04f636b4773b");
                        });

                        // First let's fill in the permissions
                        alterPermission(assignUnassignSid);

                        //Save permission
                        entry.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", galtemexPartitionDN,
                                               assignUnassignPermissionPathDN));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception exception)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, exception);
                    }
                    catch (Exception E)
                    {
                        log.Info("Error | lr:" + E.Message);
                        break;
                    }                    
                }
            }
        }
        public static void InitializeEnableDisableTokenPermissionsInApplication(ILog log, string adamPrefix, string galtemexPartitionDN)
        {
            log.Info("Application partition distinguished name is " + galtemexPartitionDN);

            // 'Enable/Disable Tokens' becomes 'Enable_Disable Tokens' on the next line.
            string controllerPermissionPath = strAvailablePermissions[(int) AvailablePermissions.EnableDisable_Tokens];
            SecurityMasks workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;
            controllerPermissionPath = controllerPermissionPath.Replace('/', '_');
            string enableDisablePermissionPathDN = string.Format("CN={0},CN=Permissions,{1}",
                                                                 controllerPermissionPath, galtemexPartitionDN);
            SecurityIdentifier enableDisableSid = GetRoleSid(adamPrefix + enableDisablePermissionPathDN);

            log.Info(string.Format("SID of {0} is {1}", enableDisablePermissionPathDN, enableDisableSid.Value));
            log.Info(string.Format("{0} group will be getting permission on {1}.", enableDisablePermissionPathDN,
                                   galtemexPartitionDN));
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for applicationPartition ::");
                try
                {
                    using (
                        DirectoryEntry entry = new DirectoryEntry(adamPrefix + galtemexPartitionDN))
                    {
                        entry.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity partitionSecurity = entry.ObjectSecurity;

                        // A single GUID-specific WriteProperty grant on the partition root.
                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "c34e9667-2b31-e44b-87e4-05e126fd88ef");
                        });

                        // First let's fill in the permissions
                        alterPermission(enableDisableSid);

                        //Save permission
                        entry.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", galtemexPartitionDN,
                                               enableDisablePermissionPathDN));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception exception)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, exception);
                    }
                    catch (Exception E)
                    {
                        log.Info("Error | lr:" + E.Message);
                        break;
                    }                    
                }
            }
        }
        public static void InitializeSetRemovePINPermissionsInApplication(ILog log, string adamPrefix, string galtemexPartitionDN)
        {
            log.Info("Application partition distinguished name is " + galtemexPartitionDN);

            // 'Set/Remove PIN' becomes 'Set_Remove PIN' on the next line.
            string controllerPermissionPath = strAvailablePermissions[(int) AvailablePermissions.SetRemove_PIN];
            SecurityMasks workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;
            controllerPermissionPath = controllerPermissionPath.Replace('/', '_');
            string setRemovePermissionPathDN = string.Format("CN={0},CN=Permissions,{1}", controllerPermissionPath,
                                                             galtemexPartitionDN);
            SecurityIdentifier setRemoveSid = GetRoleSid(adamPrefix + setRemovePermissionPathDN);

            log.Info(string.Format("SID of {0} is {1}", setRemovePermissionPathDN, setRemoveSid.Value));
            log.Info(string.Format("{0} group will be getting permission on {1}.", setRemovePermissionPathDN,
                                   galtemexPartitionDN));
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for applicationPartition ::");
                try
                {
                    using (
                        DirectoryEntry entry = new DirectoryEntry(adamPrefix + galtemexPartitionDN))
                    {
                        entry.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity partitionSecurity = entry.ObjectSecurity;

                        // Read and write on the same GUID are added as two separate rules rather
                        // than one combined rights value.
                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "82cbce3f-8a1d-764c-a8ef-9281797c15ba");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "82cbce3f-8a1d-764c-a8ef-9281797c15ba");
                        });

                        // First let's fill in the permissions
                        alterPermission(setRemoveSid);

                        //Save permission
                        entry.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", galtemexPartitionDN,
                                               setRemovePermissionPathDN));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception exception)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, exception);
                    }
                    catch (Exception E)
                    {
                        log.Info("Error | lr:" + E.Message);
                        break;
                    }                    
                }
            }
        }
        public static void InitializeViewTokenPermissionsInApplication(ILog log, string adamPrefix, string galtemexPartitionDN)
        {
            log.Info("Application partition distinguished name is " + galtemexPartitionDN);

            // 'View Tokens' has no '/', so the name is formatted straight into the DN.
            string controllerPermissionPath = string.Format("CN={0},CN=Permissions,{1}", strAvailablePermissions[(int) AvailablePermissions.View_Tokens], galtemexPartitionDN);
            SecurityMasks workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;
            SecurityIdentifier controllerSid = GetRoleSid(adamPrefix + controllerPermissionPath);

            log.Info(string.Format("SID of {0} is {1}", controllerPermissionPath, controllerSid.Value));
            log.Info(string.Format("{0} group will be getting permission on {1}.", controllerPermissionPath, galtemexPartitionDN));
            // The first of two loops: ListChildren on the partition root, then reads and two
            // writes on Tokens2.
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for applicationPartition ::");
                try
                {
                    using (DirectoryEntry entry = new DirectoryEntry(adamPrefix + galtemexPartitionDN))
                    {
                        entry.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity partitionSecurity = entry.ObjectSecurity;

                        // ListChildren on the root, with no GUID.
                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ListChildren);
                        });

                        // First let's fill in the permissions
                        alterPermission(controllerSid);

                        //Save permission
                        entry.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", controllerPermissionPath, galtemexPartitionDN));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception exception)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, exception);
                    }
                    catch (Exception E)
                    {
                        log.Info("Error | lr:" + E.Message);
                        break;
                    }                    
                }
            }

            //Getting LDAP path to the 'Tokens' container for the partition
            string tokensContainerDN = string.Format("CN=Tokens2,{0}", galtemexPartitionDN);
            log.Info(string.Format("{0} group will be getting permission on {1}.", controllerPermissionPath, tokensContainerDN));
            // The second loop targets Tokens2 and inherits the mask left by the first.
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for tokenContainer ::");
                try
                {
                    using (DirectoryEntry entry = new DirectoryEntry(adamPrefix + tokensContainerDN))
                    {
                        entry.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity partitionSecurity = entry.ObjectSecurity;

                        // Five GUID-specific ReadProperty grants and two GUID-specific
                        // WriteProperty grants.
                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "bc457a93-a4fd-144a-a8ec-14e258514dd7");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "3f646bce-5f1e-0441-a599-566eb6f48172");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "82cbce3f-8a1d-764c-a8ef-9281797c15ba");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "c34e9667-2b31-e44b-87e4-05e126fd88ef");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "6aa729f5-9722-4647-8780-486d30e6fb95");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "0f8d66c1-63d3-4042-9df7-b8b55ca58321");
                            partitionSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "6cb2de29-328d-4447-8d85-fba1b587c610");
                        });

                        // First let's fill in the permissions
                        alterPermission(controllerSid);

                        //Save permission
                        entry.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", tokensContainerDN, controllerPermissionPath));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception exception)
                {
                    // There is no inner try here, unlike the other loops. When the mask is already
                    // Dacl, the rethrow from ModifySecurityMask leaves this method as an exception
                    // instead of being logged.
                    ModifySecurityMask(log, ref workingMasks, exception);
                    continue;
                }
            }
        }
        public static void InitializeModifyGroupsPermissionsInApplication(ILog log, string adamPrefix, string galtemexPartitionDN)
        {
            log.Info("Application partition distinguished name is " + galtemexPartitionDN);

            // 'Modify Roles/Permissions' becomes 'Modify Roles_Permissions' on the next line, the
            // same entry name as in the configuration variant but under the application partition.
            string controllerPermissionPath = strAvailablePermissions[(int) AvailablePermissions.Modify_RolesPermissions];
            SecurityMasks workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;
            controllerPermissionPath = controllerPermissionPath.Replace('/', '_');
            string controllerPermissionPathDN = string.Format("CN={0},CN=Permissions,{1}",
                                                              controllerPermissionPath, galtemexPartitionDN);
            SecurityIdentifier controllerSid = GetRoleSid(adamPrefix + controllerPermissionPathDN);

            log.Info(string.Format("SID of {0} is {1}", controllerPermissionPathDN, controllerSid.Value));
            // Getting LDAP path to the 'Roles' container for the partition
            string rolesContainerDN = "CN=Roles," + galtemexPartitionDN;
            log.Info(string.Format("{0} group will be getting permission on {1}.", controllerPermissionPathDN,
                                   rolesContainerDN));
            // Roles container first, then the Permissions container, with the mask carried between
            // the two loops.
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for RolesContainerInApplication ::");
                try
                {
                    using (DirectoryEntry target = new DirectoryEntry(adamPrefix + rolesContainerDN))
                    {
                        target.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity applicationRoleSecurity = target.ObjectSecurity;

                        // The same rights set as in the configuration variant, applied to the
                        // application partition's Roles container.
                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            applicationRoleSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty);
                            applicationRoleSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteDacl);
                            applicationRoleSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteOwner);
                            applicationRoleSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.CreateChild);
                            applicationRoleSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ListObject);
                            applicationRoleSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadControl);
                            applicationRoleSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ExtendedRight);
                            // The only GUID-specific grant in this set, added with
                            // AllowNoInheritance.
                            applicationRoleSecurity.AllowNoInheritance(trustee, ActiveDirectoryRights.ReadProperty, "bf9679e4-0de6-11d0-a285-00aa003049e2");
                            applicationRoleSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.Delete);
                        });

                        // First let's fill in the permissions
                        alterPermission(controllerSid);

                        //Save permission
                        target.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", rolesContainerDN, controllerPermissionPathDN));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception exception)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, exception);
                    }
                    catch (Exception E)
                    {
                        log.Info("Error | lr:" + E.Message);
                        break;
                    }                    
                }
            }

            // Getting LDAP path to the 'Permissions' container for the partition
            string permissionContainerDN = "CN=Permissions," + galtemexPartitionDN;
            log.Info(string.Format("{0} group will be getting permission on {1}.", controllerPermissionPathDN, permissionContainerDN));
            // Still runs after the Roles loop gives up, using the mask that loop left.
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for PermissionContainerInApplication ::");
                try
                {
                    using (DirectoryEntry target = new DirectoryEntry(adamPrefix + permissionContainerDN))
                    {
                        target.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity applicationRoleSecurity = target.ObjectSecurity;

                        // WriteProperty alone on the application Permissions container.
                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            applicationRoleSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty);
                        });

                        // First let's fill in the permissions
                        alterPermission(controllerSid);

                        //Save permission
                        target.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", permissionContainerDN, controllerPermissionPathDN));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception exception)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, exception);
                    }
                    catch (Exception E)
                    {
                        log.Info("Error | lr:" + E.Message);
                        break;
                    }                    
                }
            }
        }
        public static void InitializeAssignTempTokensPermissionsInApplication(ILog log, string adamPrefix, string galtemexPartitionDN)
        {
            log.Info("Application partition distinguished name is " + galtemexPartitionDN);

            string controllerPermissionPath = strAvailablePermissions[(int)AvailablePermissions.Temporary_Tokens];
            SecurityMasks workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;
            string controllerPermissionPathDN = string.Format("CN={0},CN=Permissions,{1}",
                                                              controllerPermissionPath, galtemexPartitionDN);
            // The SID of the Temporary Tokens entry in the application partition. It is resolved
            // before the loop.
            SecurityIdentifier controllerSid = GetRoleSid(adamPrefix + controllerPermissionPathDN);

            log.Info(string.Format("SID of {0} is {1}", controllerPermissionPathDN, controllerSid.Value));
            // Getting LDAP path to the 'Temporary Tokens' container for the partition
            string tempTokenContainerDN = "CN=Temporary Tokens,CN=Tokens2," + galtemexPartitionDN;
            log.Info(string.Format("{0} group will be getting permission on {1}.", controllerPermissionPathDN, tempTokenContainerDN));
            // One target, CN=Temporary Tokens under Tokens2.
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for RolesContainerInApplication ::");
                try
                {
                    using (DirectoryEntry target = new DirectoryEntry(adamPrefix + tempTokenContainerDN))
                    {
                        target.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity tempTokenSecurity = target.ObjectSecurity;

                        // Eight GUIDs, each granted ReadProperty and WriteProperty as two separate
                        // rules, 16 rules in all.
                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            tempTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "bf9679e5-0de6-11d0-a285-00aa003049e2");
                            tempTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "bf9679e5-0de6-11d0-a285-00aa003049e2");
                            tempTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "88d24edd-bd8a-1c48-a1b3-f8b567a7c4b3");
                            tempTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "88d24edd-bd8a-1c48-a1b3-f8b567a7c4b3");
                            tempTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "5979bfa3-9255-064c-b3e4-5cf69fe592a3");
                            tempTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "5979bfa3-9255-064c-b3e4-5cf69fe592a3");
                            tempTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "998338e2-85fb-d04f-a684-44f902f988f1");
                            tempTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "998338e2-85fb-d04f-a684-44f902f988f1");
                            tempTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "ca946999-11ff-104f-a1c4-ceaead46ade7");
                            tempTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "ca946999-11ff-104f-a1c4-ceaead46ade7");
                            tempTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "afeef501-e8c1-b047-a2c5-53b655e01d43");
                            tempTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "afeef501-e8c1-b047-a2c5-53b655e01d43");
                            tempTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "bc457a93-a4fd-144a-a8ec-14e258514dd7");
                            tempTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "bc457a93-a4fd-144a-a8ec-14e258514dd7");
                            tempTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "ee1abb36-8ca3-e740-96b6-04f636b4773b");
                            tempTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "ee1abb36-8ca3-e740-96b6-04f636b4773b");
                        });

                        // First let's fill in the permissions
                        alterPermission(controllerSid);

                        //Save permission
                        target.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", tempTokenContainerDN, controllerPermissionPathDN));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception exception)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, exception);
                    }
                    catch (Exception E)
                    {
                        log.Info("Error | lr:" + E.Message);
                        break;
                    }
                }
            }
        }
        public static void InitializeImportPermissionsInApplication(ILog log, string adamPrefix, string galtemexPartitionDN)
        {
            log.Info("Application partition distinguished name is " + galtemexPartitionDN);

            // The Import entry in the application partition. Its SID gets CreateChild on Tokens2
            // and DeleteChild on Sample tokens.
            string importPermissionPath = string.Format("CN={0},CN=Permissions,{1}", strAvailablePermissions[(int) AvailablePermissions.Import], galtemexPartitionDN);
            SecurityMasks workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;
            SecurityIdentifier importSid = GetRoleSid(adamPrefix + importPermissionPath);

            log.Info(string.Format("SID of {0} is {1}", importPermissionPath, importSid.Value));
            // Getting LDAP path to the 'Tokens' container for the partition
            string tokensContainerDN = "CN=Tokens2," + galtemexPartitionDN;
            log.Info(string.Format("{0} group will be getting permission on {1}.", importPermissionPath, tokensContainerDN));
            // Tokens2 must already exist. A failure here narrows the mask, and the Sample tokens
            // loop inherits that mask.
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for tokenContainer ::");
                try
                {
                    using (DirectoryEntry tokenContainer = new DirectoryEntry(adamPrefix + tokensContainerDN))
                    {
                        tokenContainer.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity tokenContainerSecurity = tokenContainer.ObjectSecurity;

                        // CreateChild with no GUID, which is not limited to one object type.
                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            tokenContainerSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.CreateChild);
                        });

                        // First let's fill in the permissions
                        alterPermission(importSid);

                        //Save permission
                        tokenContainer.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", tokensContainerDN, importPermissionPath));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception exception)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, exception);
                    }
                    catch (Exception E)
                    {
                        log.Info("Error | lr:" + E.Message);
                        break;
                    }
                    continue;
                }
            }

            // The Sample tokens container under Tokens2 is handled separately, with DeleteChild
            // only.
            string sampleDn = "CN=Sample tokens,CN=Tokens2," + galtemexPartitionDN;
            log.Info(string.Format("{0} group will be getting permission on {1}.", importPermissionPath, sampleDn));
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for tokenContainer ::");
                try
                {
                    using (DirectoryEntry sampleTokenContainer = new DirectoryEntry(adamPrefix + sampleDn))
                    {
                        sampleTokenContainer.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity sampleTokenContainerSecurity = sampleTokenContainer.ObjectSecurity;

                        // DeleteChild here, while the Tokens2 grant above was CreateChild.
                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            sampleTokenContainerSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.DeleteChild);
                        });

                        // First let's fill in the permissions
                        alterPermission(importSid);

                        //Save permission
                        sampleTokenContainer.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", sampleDn, importPermissionPath));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception exception)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, exception);
                    }
                    catch (Exception E)
                    {
                        log.Info("Error | lr:" + E.Message);
                        break;
                    }
                    continue;
                }
            }
        }
        public static void InitializeModifyContainerPermissionsInApplication(ILog log, string adamPrefix, string galtemexPartitionDN)
        {
            log.Info("Application partition distinguished name is " + galtemexPartitionDN);

            // The Modify Containers entry in the application partition. Its SID gets three
            // GUID-less rights on Tokens2.
            string controllerPermissionPath = string.Format("CN={0},CN=Permissions,{1}", strAvailablePermissions[(int) AvailablePermissions.Modify_Containers], galtemexPartitionDN);
            SecurityMasks workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;
            SecurityIdentifier controllerSid = GetRoleSid(adamPrefix + controllerPermissionPath);

            log.Info(string.Format("SID of {0} is {1}", controllerPermissionPath, controllerSid.Value));
            // Getting LDAP path to the 'Tokens' container for the partition
            string tokensContainerDN = "CN=Tokens2," + galtemexPartitionDN;
            log.Info(string.Format("{0} group will be getting permission on {1}.", controllerPermissionPath,
                                   tokensContainerDN));
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for tokenContainer ::");
                try
                {
                    using (DirectoryEntry tokenContainer = new DirectoryEntry(adamPrefix + tokensContainerDN))
                    {
                        tokenContainer.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity tokenContainerSecurity = tokenContainer.ObjectSecurity;

                        // CreateChild, DeleteChild and WriteProperty with no GUIDs, so they are
                        // not restricted to one class or attribute.
                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            tokenContainerSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.CreateChild);
                            tokenContainerSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.DeleteChild);
                            tokenContainerSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty);
                        });

                        // First let's fill in the permissions
                        alterPermission(controllerSid);

                        //Save permission
                        tokenContainer.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", tokensContainerDN, controllerPermissionPath));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception exception)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, exception);
                    }
                    catch (Exception E)
                    {
                        log.Info("Error | lr:" + E.Message);
                        break;
                    }
                    continue;
                }
            }
        }
        public static void InitializeDeleteTokensPermissionsInApplication(ILog log, string adamPrefix, string galtemexPartitionDN)
        {
            log.Info("Application partition distinguished name is " + galtemexPartitionDN);

            // The Delete Tokens entry in the application partition. Note that the format call uses
            // String.Format, equivalent to string.Format.
            string controllerPermissionPath = String.Format("CN={0},CN=Permissions,{1}", strAvailablePermissions[(int) AvailablePermissions.Delete_Tokens], galtemexPartitionDN);
            SecurityMasks workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;
            SecurityIdentifier controllerSid = GetRoleSid(adamPrefix + controllerPermissionPath);

            log.Info(string.Format("SID of {0} is {1}", controllerPermissionPath, controllerSid.Value));

            // Getting LDAP path to the 'Tokens' container for the partition
            string tokensContainerDN = "CN=Tokens2," + galtemexPartitionDN;
            log.Info(string.Format("{0} group will be getting permission on {1}.", controllerPermissionPath, tokensContainerDN));
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for tokenContainer ::");
                try
                {
                    using (DirectoryEntry tokenContainer = new DirectoryEntry(adamPrefix + tokensContainerDN))
                    {
                        tokenContainer.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity tokenContainerSecurity = tokenContainer.ObjectSecurity;

                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            // The Delete right on Tokens2 with no GUID, unlike DeleteChild in the
                            // Import method.
                            tokenContainerSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.Delete);
                        });

                        // First let's fill in the permissions
                        alterPermission(controllerSid);

                        //Save permission
                        tokenContainer.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", tokensContainerDN, controllerPermissionPath));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception exception)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, exception);
                    }
                    catch (Exception E)
                    {
                        log.Info("Error | lr:" + E.Message);
                        break;
                    }
                    continue;
                }
            }
        }
        public static void InitializeAutoAssignTokensPermissionsInApplication(ILog log, string adamPrefix, string galtemexPartitionDN)
        {
            log.Info("Application partition distinguished name is " + galtemexPartitionDN);

            // The Auto-assignment entry in the application partition.
            string controllerPermissionPath = string.Format("CN={0},CN=Permissions,{1}", strAvailablePermissions[(int) AvailablePermissions.Auto_assignment], galtemexPartitionDN);
            SecurityMasks workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;
            SecurityIdentifier controllerSid = GetRoleSid(adamPrefix + controllerPermissionPath);

            log.Info(string.Format("SID of {0} is {1}", controllerPermissionPath, controllerSid.Value));
            // Getting LDAP path to the 'Tokens' container for the partition
            string tokensContainerDN = "CN=Tokens2," + galtemexPartitionDN;
            log.Info(string.Format("{0} group will be getting permission on {1}.", controllerPermissionPath,
                                   tokensContainerDN));
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for tokenContainer ::");
                try
                {
                    using (DirectoryEntry tokenContainer = new DirectoryEntry(adamPrefix + tokensContainerDN))
                    {
                        tokenContainer.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity tokenContainerSecurity = tokenContainer.ObjectSecurity;

                        // Read and write on one GUID as two rules on Tokens2. The same GUID is
                        // among the reads granted by the View Tokens method.
                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            tokenContainerSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "6aa729f5-9722-4647-8780-486d30e6fb95");
                            tokenContainerSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "6aa729f5-9722-4647-8780-486d30e6fb95");
                        });

                        // First let's fill in the permissions
                        alterPermission(controllerSid);

                        //Save permission
                        tokenContainer.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", tokensContainerDN, controllerPermissionPath));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception exception)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, exception);
                    }
                    catch (Exception E)
                    {
                        log.Info("Error | lr:" + E.Message);
                        break;
                    }
                    continue;
                }
            }
        }
        public static void InitializeGenerateSoftTokenPermissionsInApplication(ILog log, string adamPrefix, string galtemexPartitionDN)
        {
            log.Info("Application partition distinguished name is " + galtemexPartitionDN);

            // The Generate Soft Tokens entry in the application partition. Its SID gets every
            // grant below.
            string controllerPermissionPath = string.Format("CN={0},CN=Permissions,{1}", strAvailablePermissions[(int) AvailablePermissions.Generate_Soft_Tokens], galtemexPartitionDN);
            SecurityMasks workingMasks = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl | SecurityMasks.Sacl;
            SecurityIdentifier controllerSid = GetRoleSid(adamPrefix + controllerPermissionPath);

            log.Info(string.Format("SID of {0} is {1}", controllerPermissionPath, controllerSid.Value));
            // Setting permissions to the Mobile Soft Token container
            string mobileSoftTokenContainer = "CN= Mobile Soft Tokens,CN=Tokens2," + galtemexPartitionDN;
            log.Info(string.Format("{0} group will be getting permission on {1}.", controllerPermissionPath, mobileSoftTokenContainer));
            // One target, the Mobile Soft Tokens container under Tokens2, with the leading-space
            // CN that RevokeAllPermissionsFromApplication also uses.
            while (workingMasks != SecurityMasks.None)
            {
                log.Info("Security for configurationPartition ::");
                
                try
                {
                    using (DirectoryEntry msktContainer = new DirectoryEntry(adamPrefix + mobileSoftTokenContainer))
                    {
                        msktContainer.Options.SecurityMasks = workingMasks;
                        ActiveDirectorySecurity softTokenSecurity = msktContainer.ObjectSecurity;

                        // The AllowNoInheritance calls cover ListChildren, CreateChild with one
                        // GUID, and read and write of another GUID.
                        AlterPermissionDelegate alterPermission = new AlterPermissionDelegate(delegate(SecurityIdentifier trustee)
                        {
                            softTokenSecurity.AllowNoInheritance(trustee, ActiveDirectoryRights.ListChildren);
                            softTokenSecurity.AllowNoInheritance(trustee, ActiveDirectoryRights.CreateChild, "19ca1f19-c9d5-b443-ae17-a3243e5b3013");
                            softTokenSecurity.AllowNoInheritance(trustee, ActiveDirectoryRights.ReadProperty, "d37c4811-f6ed-d548-90aa-b232a569e947");
                            softTokenSecurity.AllowNoInheritance(trustee, ActiveDirectoryRights.WriteProperty, "d37c4811-f6ed-d548-90aa-b232a569e947");
                            // Each of these AllowWithInheritance WriteProperty grants passes, as
                            // its second GUID, the same value as the CreateChild grant above.
                            softTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "afeef501-e8c1-b047-a2c5-53b655e01d43", "19ca1f19-c9d5-b443-ae17-a3243e5b3013");
                            softTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "b7066d59-e930-5347-9219-d4ce9a458b9e", "19ca1f19-c9d5-b443-ae17-a3243e5b3013");
                            softTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "a100c54a-9ead-f24e-bb24-d7c82955a6f2", "19ca1f19-c9d5-b443-ae17-a3243e5b3013");
                            softTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "ee1abb36-8ca3-e740-96b6-04f636b4773b", "19ca1f19-c9d5-b443-ae17-a3243e5b3013");
                            softTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "bf9679e5-0de6-11d0-a285-00aa003049e2", "19ca1f19-c9d5-b443-ae17-a3243e5b3013");
                            softTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "82cbce3f-8a1d-764c-a8ef-9281797c15ba", "19ca1f19-c9d5-b443-ae17-a3243e5b3013");
                            softTokenSecurity.AllowWithInheritance(trustee, ActiveDirectoryRights.WriteProperty, "7b9f9664-417c-4a4d-ac00-4a634b626720", "19ca1f19-c9d5-b443-ae17-a3243e5b3013");
                        });

                        // First let's fill in the permissions
                        alterPermission(controllerSid);

                        //Save permission
                        msktContainer.CommitChanges();
                        log.Info(string.Format("Permissions on {0} are successfully commited for {1}.", mobileSoftTokenContainer, controllerPermissionPath));
                    }
                    log.Info("Great success!");
                    break;
                }
                catch (Exception exception)
                {
                    try
                    {
                        ModifySecurityMask(log, ref workingMasks, exception);
                    }
                    catch (Exception E)
                    {
                        log.Info("Error | lr:" + E.Message);
                        break;
                    }
                    continue;
                }
            }
        }
        /// <summary>
        /// Use this method to update a Role's permissions
        /// </summary>
        /// <param name="log">Log to log info</param>
        /// <param name="adamPrefix">ADAM service's connection prefix</param>
        /// <param name="partitionDN">The application partition's DN; empty for the configuration partition</param>
        /// <param name="roleName">Name of the role</param>
        /// <param name="permissionMask">Permission to grant or revoke</param>
        /// <param name="allow">True to grant, false to revoke</param>
        /// <returns>False on access denied, otherwise true</returns>
        public static bool UpdatePermissions(ILog log, string adamPrefix, string partitionDN, string roleName, AvailablePermissions permissionMask, bool allow)
        {
            // Basic_Permissions is checked before indexing because it has no slot in
            // strAvailablePermissions.
            if (allow)
                log.Info(string.Format("Granting {0} permission to {1} GalteMex role.", permissionMask == AvailablePermissions.Basic_Permissions ? "Basic Permissions" : strAvailablePermissions[(int)permissionMask], roleName));
            else
                log.Info(string.Format("Revoking {0} permission from {1} GalteMex role.", permissionMask == AvailablePermissions.Basic_Permissions ? "Basic Permissions" : strAvailablePermissions[(int)permissionMask], roleName));

            //Configure the GalteMex role to assign the permissions to.
            string permissionPath = permissionMask == AvailablePermissions.Basic_Permissions ? "Basic Permissions" : strAvailablePermissions[(int) permissionMask];

            // The same '/'-to-'_' rule as everywhere else. Basic Permissions has no '/'.
            if (permissionPath.Contains("/"))
                permissionPath = permissionPath.Replace('/', '_');

            string configPartitionDN, partitionPermissionPathDN;

            // Chooses the partition according to what IsNullOrEmpty reports for partitionDN. The
            // configuration side nests permissions under CN=GalteMex,CN=Services, while the
            // application side puts them directly under CN=Permissions.
            if (MiscExtensionMethods.IsNullOrEmpty(partitionDN))
            {
            // Add a permission to an GalteMex permission using configuration partition.

            // Connect to the configuration partition; extract needed info
                configPartitionDN = GetConfigDN(adamPrefix + "rootDSE");
                log.Info("Configuration partition distinguished name is " + configPartitionDN);

            // Example: Set_Remove PIN with an empty partitionDN gives CN=Set_Remove
            // PIN,CN=Permissions,CN=GalteMex,CN=Services, followed by the configuration DN.
            partitionPermissionPathDN = string.Format("CN={0},CN=Permissions,CN=GalteMex,CN=Services,{1}", permissionPath, configPartitionDN);
            }
            else
            {
                // The role DN below is built from the same partition, so a role and the permission
                // it is added to always come from the same partition.
                configPartitionDN = partitionDN;  // Since we don't have the config container, this applies for the app.
                log.Info("Application partition distinguished name is " + configPartitionDN);

                // Example: View Tokens with a given partitionDN gives CN=View
                // Tokens,CN=Permissions, followed by that DN.
                partitionPermissionPathDN = string.Format("CN={0},CN=Permissions,{1}", permissionPath, configPartitionDN);
            }

            // The role is written into 'member' as this full DN. GetPermissionsByRole looks for
            // the same form, but only in the configuration partition.
            string roleDN = string.Format("CN={0},CN=Roles,{1}", roleName, configPartitionDN);
            log.Info(string.Format("Permission {0} will be assigned to {1}", partitionPermissionPathDN, roleDN));
            // Binding is lazy. A missing permission entry shows up inside the try below, on the
            // first property access.
            using (DirectoryEntry target = new DirectoryEntry(adamPrefix + partitionPermissionPathDN))
            {
                try
                {
                    // Add and Remove change only the pending 'member' values. Nothing reaches the
                    // directory until CommitChanges.
                    if (allow)
                        target.Properties["member"].Add(roleDN);
                    else
                        target.Properties["member"].Remove(roleDN);

                    // Commits the single change. If it fails, the success log below is skipped.
                    target.CommitChanges();
                }
                catch (System.UnauthorizedAccessException e)
                {
                    // The only path that returns false. Callers can treat false as denied access.
                    log.ErrorFormat("Unauthorized Access Exception Caught.\nException Message: {0}\n and stack trace log: {1}", e.Message, e.StackTrace);
                    return false;
                }
                catch (System.Exception ex)
                {
                    // Every other exception is logged and still yields true, so true does not by
                    // itself mean the membership changed.
                    log.ErrorFormat("Other error.\nException Message: {0}\n and stack trace log: {1}", ex.Message, ex.StackTrace);
                    return true;
                }

                // Reached only after a successful commit. The message says granted or revoked
                // according to allow.
                if (allow)
                    log.Info(string.Format("Permission {0} is successfully granted and commited to {1}.", partitionPermissionPathDN, roleDN));
                else
                    log.Info(string.Format("Permission {0} is successfully revoked and commited from {1}.", partitionPermissionPathDN, roleDN));
            }
            // Returns true after a successful commit, the same value the generic catch returns.
            return true;
        }
    }    
}
