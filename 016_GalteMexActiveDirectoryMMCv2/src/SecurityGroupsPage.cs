using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Microsoft.ManagementConsole;
using System.Security.Principal;
using System.DirectoryServices;
using GalteMex.ActiveDirectory.Library;
using GalteMex.ExceptionMessageBox;

namespace GalteMex.ActiveDirectory.MMCv2
{
    public partial class SecurityGroupsPage : UserControl, IPropertyPageControl
    {
        #region IPropertyPageControl members

        private GalteMexConfigurationSet configSet = null;
        private bool dirty = false;
        private Dictionary<string, GalteMexRole> roles;

        private static HashSet<string> ignoredRoles;

        private static log4net.ILog log = log4net.LogManager.GetLogger(typeof(SecurityGroupsPage));

        #endregion

        internal SecurityGroupsPage(GalteMexPartition partition)
        {
            InitializeComponent();
            configSet = partition.ConfigSet;
            ignoredRoles = new HashSet<string>();
            foreach (string role in PermissionsHelper.rolesToIgnore)
            {
                ignoredRoles.Add(role);
            }
        }

        public TokenPropertyPage page { get; set; }

        string IPropertyPageControl.MMCGetTitle()
        {
            return "Security Roles";
        }

        void IPropertyPageControl.OnMMCInitialise()
        {
            try
            {
                List<GalteMexRole> allRoles = configSet.GetAllRoles();
                // The list box shows every role that is not ignored, but this dictionary keeps
                // only the modifiable ones. Handlers that index it by the selected name depend on
                // that difference.
                roles = new Dictionary<string, GalteMexRole>(); // Only holding the roles that can be modified by the current user
                foreach (GalteMexRole role in allRoles)
                {
                    if (!ignoredRoles.Contains(role.name))
                    {
                        lstBxRoles.Items.Add(role.name); //Add all roles to the listbox
                    }
                    if (role.CanModify && !ignoredRoles.Contains(role.name))
                    {
                        roles[role.name] = role;
                    }
                }

                if (roles.Count == 0)
                {
                    log.DebugFormat("user not allowed to modify any roles");
                    btnAddMember.Enabled = false;
                    btnRemoveMember.Enabled = false;
                    lstBxRoles.Enabled = false;
                    lstVwRoleMembers.Enabled = false;
                }
            }
            catch (Exception ex)
            {
                // A missing object or attribute means the user cannot even read the roles, so the
                // page is disabled rather than showing an error. Any other exception is rethrown.
                if (ex is ObjectNotFound || ex is AttributeMissing)
                {
                    // user not allowed to even view
                    log.DebugFormat("user not allowed to even view");
                    btnAddMember.Enabled = false;
                    btnRemoveMember.Enabled = false;
                    lstBxRoles.Enabled = false;
                    lstVwRoleMembers.Enabled = false;
                    return;
                }
                throw;
            }


            // Select the 1st element of the list
            if (lstBxRoles.Items.Count > 0)
            {
                // Setting the index raises SelectedIndexChanged, which fills the member list
                // before the Remove button state is worked out below.
                lstBxRoles.SelectedIndex = 0;
            }

            // Enable or Disable "Remove Member" dependig on whether the Role is empty or not
            if ((lstVwRoleMembers.Items.Count < 1) || (lstVwRoleMembers.SelectedItems.Count == 0))
            {
                btnRemoveMember.Enabled = false;
            }
            else
            {
                btnRemoveMember.Enabled = true;
            }

            // Loading the page must not count as an edit. Without this, Apply would be enabled
            // straight away.
            page.Dirty = false; // Apply button disable!!!
            dirty = false;
        } // OnMMCInitialize()

        // Apply changes
        bool IPropertyPageControl.OnMMCApply()
        {
            // Every modifiable role is saved, not only the one that changed, and each gets its
            // link to the application roles set again.
            if (dirty)
            {
                foreach (GalteMexRole role in roles.Values)
                {
                    role.SaveChanges();
                    // Runs after SaveChanges so the link reflects the saved membership.
                    configSet.SetLinkFromConfRoleToAppRoles(role.name); // May silently fail
                }
            }

            // Enable or Disable "Remove Member" dependig on whether the Role is empty or not
            if ((lstVwRoleMembers.Items.Count < 1) || (lstVwRoleMembers.SelectedItems.Count == 0))
            {
                btnRemoveMember.Enabled = false;
            }
            else
            {
                btnRemoveMember.Enabled = true;
            }

            page.Dirty = false; // Apply button disable!!!
            dirty = false;
            return true; // All is ok
        }

        // Add Members Button Action
        private void btnAddMember_Click(object sender, EventArgs e)
        {
            // Builds up context step by step, so an error message shows how far the add got.
            string debugInfo = "";
            try
            {
                // A null result means the dialog was cancelled, so nothing changes.
                PickedUser pickedUser = Utils.ShowPickAllDialog(this);
                if (pickedUser == null)
                {
                    return;
                }

                debugInfo += string.Format("AccountName for pickedUser: {0}\n", pickedUser.AccountName);
                debugInfo += string.Format("DisplayName for pickedUser: {0}\n", pickedUser.DisplayName);
                if (pickedUser != null)
                {
                    debugInfo += string.Format("Adding user in role: {0}\n", lstBxRoles.SelectedItem.ToString());
                    // The SID bytes from the picker are read starting at offset 0. Using the
                    // indexer throws KeyNotFoundException when the selected role is not in
                    // "roles", meaning the user cannot modify it. The catch below reports that as
                    // an assignment error.
                    GalteMexRole.Member member = roles[lstBxRoles.SelectedItem.ToString()].AddMember(new SecurityIdentifier(pickedUser.SID, 0));
                    if (member != null)
                    {
                        ListViewItem li = lstVwRoleMembers.Items.Add("U/G");
                        if (!member.Name.IsNullOrEmpty())
                        {
                            debugInfo += string.Format("member name: {0}\n", member.Name);
                        }
                        if (!member.adn.IsNullOrEmpty())
                        {
                            debugInfo += string.Format("member adn: {0}\n", member.adn);
                        }
                        li.SubItems.Add(member.Name);
                        // Well-known security principals carry no domain, so they are shown as
                        // "[Local]", the same as members with no DN.
                        if (member.adn != null && !member.adn.Contains("WellKnown Security Principal"))
                        {
                            // Splits a DN such as "CN=Bob,OU=Staff,DC=corp,DC=example" on ",DC="
                            // into ["CN=Bob,OU=Staff", "corp", "example"]. Joining from index 1
                            // gives "corp.example". With no DC part, the join gets count 0 and
                            // yields an empty string.
                            string[] components = member.adn.Split(new string[] { ",DC=" }, StringSplitOptions.RemoveEmptyEntries);
                            li.SubItems.Add(string.Join(".", components, 1, components.Length - 1));
                        }
                        else
                        {
                            li.SubItems.Add("[Local]");
                        }

                        // The SID kept in the Tag is what a later removal uses to find the member.
                        li.Tag = member.SID;

                        // Enable or Disable "Remove Member" dependig on the number of elements in the list
                        if (lstVwRoleMembers.SelectedItems.Count > 0)
                        {
                            btnRemoveMember.Enabled = true;
                        }
                        else
                        {
                            btnRemoveMember.Enabled = false;
                        }

                        // Changes stay in memory until Apply. Only the Apply button makes them
                        // persist.
                        dirty = true;
                        page.Dirty = true; // Apply button enable!!!
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionMessageBoxWrapper.Show(ex, string.Format("Error assigning GalteMex role to a user. Some more details are:\n {0}", debugInfo), log, this);
            }
        }

        // Remove Member Button Action
        private void btnRemoveMember_Click(object sender, EventArgs e)
        {
            if (lstVwRoleMembers.SelectedItems.Count > 0)
            {
                ListViewItem li = lstVwRoleMembers.SelectedItems[0];
                SecurityIdentifier sid = (SecurityIdentifier)li.Tag;
                bool removeMemberIsOk = true;
                // Only the Administrators role is guarded against self-removal. Members of other
                // roles can be removed freely.
                if (lstBxRoles.SelectedItem.ToString().Equals("Administrators"))
                {
                    GalteMexRole adminsRole = roles["Administrators"];
                    // Mono's WindowsIdentity has no SIDs: the directory names the bound user (WhoAmI, its
                    // objectSid from the global catalog) and the groups of its token (tokenGroups).
                    List<SecurityIdentifier> mySids = configSet.Connection.GetMyGroups().ToList();
                    using (var gc = DirectoryUtils.MakeConnectionToGlobalCatalog())
                        mySids.Add(new SecurityIdentifier(DirectoryUtils.GetSingleBinaryAttribute("<GUID=" + userGrabber.GetGUID(configSet.Connection.WhoAmI().Substring(2)) + ">", gc, "objectSid"), 0));

                    // Builds the Administrators member set as it would be after the removal, so
                    // the lock-out check runs before anything is changed.
                    HashSet<SecurityIdentifier> membersSidsAfterRemoval = new HashSet<SecurityIdentifier>();
                    foreach (SecurityIdentifier s in adminsRole.MemberSids)
                        if (s != sid)
                            membersSidsAfterRemoval.Add(s);

                    // Removal is refused when, after taking this SID out, neither the current
                    // user's own SID nor any of their group SIDs is still listed in
                    // Administrators. This stops an administrator from locking themselves out. The
                    // check only looks at direct members of the role.
                    if (!mySids.Any(membersSidsAfterRemoval.Contains))
                        removeMemberIsOk = false;
                }
                if (removeMemberIsOk)
                {
                    roles[lstBxRoles.SelectedItem.ToString()].RemoveMember(sid);
                    lstVwRoleMembers.Items.Remove(li);
                    if ((lstVwRoleMembers.Items.Count < 1) || (lstVwRoleMembers.SelectedItems.Count == 0))
                    {
                        btnRemoveMember.Enabled = false;
                    }
                    dirty = true;
                    page.Dirty = true; // Apply button enable!!!
                }
                else
                {
                    MessageBox.Show(this, "You cannot remove your own administrative permissions.", 
                        "GalteMex Permissions Alert", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        // Roles Listbox 'Selected Index Changed' Action
        private void lstBxRoles_SelectedIndexChanged(object sender, EventArgs e)
        {
            lblMembers.Text = string.Format("Members of \"{0}\" role", lstBxRoles.SelectedItem.ToString());
            lstVwRoleMembers.Items.Clear();
            // Only roles the user can modify are stored in "roles", so a role shown but not
            // modifiable lists no members.
            foreach (GalteMexRole role in roles.Values)
            {
                foreach (GalteMexRole.Member member in role.Members)
                {
                    if (lstBxRoles.SelectedItem.ToString().Equals(role.name))
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.DebugFormat(" member name={0} container={1}", member.Name, role.name);
                        }
                        ListViewItem li = lstVwRoleMembers.Items.Add("U/G");
                        li.SubItems.Add(member.Name);
                        if (member.adn != null)
                        {
                            // Same DN-to-domain conversion as when adding a member, except that
                            // well-known principals are not special-cased here.
                            string[] components = member.adn.Split(new string[] { ",DC=" }, StringSplitOptions.RemoveEmptyEntries);
                            li.SubItems.Add(string.Join(".", components, 1, components.Length - 1));
                        }
                        else
                        {
                            li.SubItems.Add("[Local]");
                        }
                        li.Tag = member.SID;
                    }
                }
            }

            // A fresh member list has nothing selected, so Remove starts out disabled.
            btnRemoveMember.Enabled = false; // Disable Remove Member button upon changing the highlightned item in the Roles box
        }

        // Member List element Index changed
        private void lstVwRoleMembers_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Enable/Disable the Remove Member button
            if (lstVwRoleMembers.SelectedItems.Count > 0)
            {
                btnRemoveMember.Enabled = true;
            }
            else
            {
                btnRemoveMember.Enabled = false;
            }
        }

        // Add Roles to the system schema
        private void btnAddRoles_Click(object sender, EventArgs e)
        {
            AddRoles addRolesForm = new AddRoles();
            addRolesForm.ShowDialog(this);
            // A blank name means no role was entered (or the dialog was cancelled), so nothing is created.
            if (!addRolesForm.RoleName.IsNullOrEmpty())
            {
                string ccname;
                var partitionDNsEnumerator = configSet.Partitions.GetEnumerator();
                string hostAndPort = configSet.HostAndPort;
                string serverPrefix = String.Format("LDAP://{0}/", hostAndPort);
                using (DirectoryEntry rootDse = new DirectoryEntry(serverPrefix + "rootDSE"))
                {
                    // Role objects live under the configuration naming context read from rootDSE
                    // on the configured server.
                    ccname = rootDse.Properties["configurationNamingContext"].Value.ToString();
                }

                // Add two roles, one to schema and one to configuration
                string dn;
                string roleName = PermissionsHelper.TurnFirstToUpperLetter(addRolesForm.RoleName);

                string lastPartitionDN = null;
                try
                {
                    // First add the role to the Global Catalog
                    using (DirectoryEntry configurationRolesDirEntry = new DirectoryEntry(serverPrefix + @"CN=Roles," + ccname))
                    {
                        // The DN returned here becomes the "member" value of the application role
                        // created below, so this step must succeed first. On failure the method
                        // returns before any partition is touched.
                        PermissionsHelper.AddRole(serverPrefix, roleName, configurationRolesDirEntry, out dn); // 20111012: This returns the galtemexdn, we'll need it for the application role
                    }
                }
                catch (Exception ex)
                {
                    ExceptionMessageBoxWrapper.Show(ex, 
                        "More likely cause of this error is new role name contains invalid character(s).", 
                        log, this);
                    return;
                }

                // Then to the last Partition
                while (partitionDNsEnumerator.MoveNext())
                {
                    lastPartitionDN = partitionDNsEnumerator.Current.DN;
                }

                using (DirectoryEntry applicationRolesDirEntry = new DirectoryEntry(serverPrefix + string.Format("CN=Roles,{0}", lastPartitionDN)))
                {
                    string appDN;

                    // Add role to the Application Roles
                    PermissionsHelper.AddRole(serverPrefix, roleName, applicationRolesDirEntry, out appDN);

                    // Add galtemexconfrole link to the application role
                    using (DirectoryEntry newApplicationRole = new DirectoryEntry(serverPrefix + string.Format("CN={0},CN=Roles,{1}", roleName, lastPartitionDN)))
                    {
                        // Links the application role back to the configuration role by its DN.
                        newApplicationRole.Properties["member"].Value = dn;
                        newApplicationRole.CommitChanges();
                    }

                }

                // Set the permissions of new role on the new directory entry
                PermissionsHelper.UpdatePermissions(log, serverPrefix, null, roleName, PermissionsHelper.AvailablePermissions.View_Tokens, true);
                PermissionsHelper.UpdatePermissions(log, serverPrefix, null, roleName, PermissionsHelper.AvailablePermissions.Basic_Permissions, true);
                PermissionsHelper.UpdatePermissions(log, serverPrefix, lastPartitionDN, roleName, PermissionsHelper.AvailablePermissions.View_Tokens, true);
                PermissionsHelper.UpdatePermissions(log, serverPrefix, lastPartitionDN, roleName, PermissionsHelper.AvailablePermissions.Basic_Permissions, true);

                // Refresh the list of roles
                {
                    List<GalteMexRole> allRoles = configSet.GetAllRoles();
                    // The list is rebuilt from the directory so the new role appears. Modifiable,
                    // non-ignored roles not yet in "roles" are added; those already there keep
                    // their pending member changes.
                    lstBxRoles.Items.Clear();
                    foreach (GalteMexRole role in allRoles)
                    {
                        if (!ignoredRoles.Contains(role.name))
                        {
                            lstBxRoles.Items.Add(role.name); //Add all roles to the listbox
                        }
                        if (role.CanModify && !ignoredRoles.Contains(role.name) && !roles.ContainsKey(role.name))
                        {
                            roles[role.name] = role;
                        }
                    }
                }
            }
        }

        // Remove Roles from the system schema
        private void btnRemoveRoles_Click(object sender, EventArgs e)
        {
            string selectedRole = null;
            bool valid;
            try
            {
                // A NullReferenceException is treated as having no selection.
                selectedRole = lstBxRoles.SelectedItem.ToString();
                valid = true;
            }
            catch (NullReferenceException)
            {
                // if no item is currently selected by the user
                valid = false;
            }
            // Administrators can never be deleted, which keeps the self-lockout protection
            // meaningful.
            if (selectedRole == "Administrators")
            {
                MessageBox.Show(this, "The role " + selectedRole + " cannot be removed.", 
                    "GalteMex Permissions Alert", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (valid)
            {
                string ccname;
                var partitionDNsEnumerator = configSet.Partitions.GetEnumerator();
                string hostAndPort = configSet.HostAndPort;
                string serverPrefix = String.Format("LDAP://{0}/", hostAndPort);
                string lastPartitionDN = null;
                using (DirectoryEntry rootDse = new DirectoryEntry(serverPrefix + "rootDSE"))
                {
                    ccname = rootDse.Properties["configurationNamingContext"].Value.ToString();
                }
                // First we need to remove all the permissions associated with this role!!!

                // Remove permissions from the generic GalteMex containers!!!
                PermissionsHelper.UpdatePermissions(log, serverPrefix, null, selectedRole, PermissionsHelper.AvailablePermissions.View_Tokens, false);
                PermissionsHelper.UpdatePermissions(log, serverPrefix, null, selectedRole, PermissionsHelper.AvailablePermissions.Basic_Permissions, false);

                using (DirectoryEntry configurationRolesDirEntry = new DirectoryEntry(serverPrefix + @"CN=Roles," + ccname))
                {
                    // Remove role from the Global Conf partition
                    SecurityIdentifier roleSID = null; // not actually used
                    // A failure here is only logged. Cleanup continues through the partitions and
                    // the list still drops the role.
                    if (!PermissionsHelper.RemoveRole(serverPrefix, selectedRole, configurationRolesDirEntry, out roleSID))
                    {
                        log.Error("Cannot remove role " + selectedRole);
                    }
                }

                // Loop to alter all partitions
                while (partitionDNsEnumerator.MoveNext())
                {
                    lastPartitionDN = partitionDNsEnumerator.Current.DN;
                    // Remove permissions from every GalteMex container!!!
                    PermissionsHelper.UpdatePermissions(log, serverPrefix, lastPartitionDN, selectedRole, PermissionsHelper.AvailablePermissions.View_Tokens, false);
                    PermissionsHelper.UpdatePermissions(log, serverPrefix, lastPartitionDN, selectedRole, PermissionsHelper.AvailablePermissions.Basic_Permissions, false);
                    using (DirectoryEntry applicationRolesDirEntry = new DirectoryEntry(serverPrefix + string.Format("CN=Roles,{0}",lastPartitionDN)))
                    {
                        // Remove role from the Application Roles container
                        SecurityIdentifier roleSID = null; // not actually used
                        if (!PermissionsHelper.RemoveRole(serverPrefix, selectedRole, applicationRolesDirEntry, out roleSID))
                        {
                            log.Error("Cannot remove role " + selectedRole);
                        }
                    }
                } // done for all Partition Roles Containers
                

                // Correct the selected index of the listbox for highlightning the next (or the previous) element after an item removal
                int index = lstBxRoles.SelectedIndex;
                // The selection moves to a neighbour before the item is removed, so the member
                // list refreshes for an existing role. With only one item left, the selection is
                // cleared.
                if (lstBxRoles.Items.Count > 1)
                {
                    if (index != 0)
                    {
                        lstBxRoles.SelectedIndex = index - 1;
                    }
                    else
                    {
                        lstBxRoles.SelectedIndex = index + 1;
                    }
                }
                else
                {
                    lstBxRoles.ClearSelected();
                }
                lstBxRoles.Items.Remove(selectedRole); // After we have taken the necessary actions update the listbox items          
                roles.Remove(selectedRole);
            }

        } // method ends
    }
}
