/*
 * Lets the user pick a role and view or change its Allow and Deny permissions in the directory.
 * OnMMCInitialise loads the roles and keeps the modifiable ones. Selecting the first role fires
 * the role list's change handler, which rebuilds the permission rows and the chkBxList states that
 * the owner-drawn list view paints from. A click on a check box flips the row's state and writes
 * it to the directory at once through PermissionsHelper, at a null scope and at the last
 * partition's DN; Apply only saves role objects. chkBxList must exist before any row is drawn or
 * clicked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.Drawing;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.Library;
using log4net;

namespace GalteMex.ActiveDirectory.MMCv2
{
    public class SecurityPermissionsPage : System.Windows.Forms.UserControl, IPropertyPageControl
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SecurityPermissionsPage));
        /// <summary>
        /// Static, so shared by every instance; each constructor replaces it with a fresh set
        /// filled from PermissionsHelper.rolesToIgnore.
        /// </summary>
        private static HashSet<string> ignoredRoles;
        /// <summary>
        /// One entry per list view row, in row order; the Allow column paints its state and the
        /// Deny column paints the opposite.
        /// </summary>
        private List<CheckBoxPermissions> chkBxList;
        private GalteMexConfigurationSet configSet;

        public TokenPropertyPage page { get; set; }
        private bool dirty = false;
        /// <summary>
        /// Holds only roles that are both modifiable and not ignored, keyed by name; it decides
        /// which roles are editable and which are saved on apply.
        /// </summary>
        private Dictionary<string, GalteMexRole> roles;
        private System.ComponentModel.IContainer components;
        private ListBox lstBxRoles;
        private Label lblGroupUsers;
        private Label lblPermissions;
        private ListView lstVwPermissions;
        private ColumnHeader colHdrPermission;
        private ColumnHeader colHdrAllowed;
        private ColumnHeader colHdrDeny;

        internal SecurityPermissionsPage(GalteMexPartition partition)
        {
            InitializeComponent();
            this.configSet = partition.ConfigSet;
            ignoredRoles = new HashSet<string>();
            foreach (string s in PermissionsHelper.rolesToIgnore)
            {
                ignoredRoles.Add(s);
            }
        }

        #region IPropertyPageControl Members

        string IPropertyPageControl.MMCGetTitle()
        {
            return "Security Permissions";
        }

        private void validateBasicPermissions(GalteMexRole role)
        {
            String sRole = role.name;
            Boolean bAllow = true;
            String sLDAPnServer = String.Format("LDAP://{0}/", configSet.HostAndPort);
            IEnumerator<GalteMexPartition> enumerator = configSet.Partitions.GetEnumerator();
            String sDN = null;
            // Walking to the end leaves sDN holding the last partition's DN; with partitions A
            // then B it is B's DN, and with none it stays null.
            while (enumerator.MoveNext())
            {
                sDN = enumerator.Current.DN;
            }
            PermissionsHelper.AvailablePermissions i = PermissionsHelper.AvailablePermissions.Basic_Permissions;
            PermissionsHelper.UpdatePermissions(log, sLDAPnServer, null, sRole, i, bAllow);
            PermissionsHelper.UpdatePermissions(log, sLDAPnServer, sDN, sRole, i, bAllow);
        }

        void IPropertyPageControl.OnMMCInitialise()
        {
            try
            {
                List<GalteMexRole> all_roles = ((GalteMexPartitionBase)configSet).GetAllRoles();
                roles = new Dictionary<string, GalteMexRole>();
                foreach (GalteMexRole role in all_roles)
                {
                    // Ignored roles are not listed, not kept as editable and not given basic
                    // permissions; a listed role that cannot be modified is shown but left out of
                    // roles.
                    if (!ignoredRoles.Contains(role.name))
                        lstBxRoles.Items.Add(role.name);
                    if (role.CanModify && !ignoredRoles.Contains(role.name))
                        roles[role.name] = role;

                    // This writes to the directory for every listed role each time the page is
                    // initialised.
                    if (!ignoredRoles.Contains(role.name))
                        validateBasicPermissions(role);
                }
                // With no modifiable role, both lists are disabled, though the roles are still
                // listed.
                if (roles.Count == 0)
                {
                    log.DebugFormat("user not allowed to modify any roles");
                    lstBxRoles.Enabled = false;
                    lstVwPermissions.Enabled = false;
                }

            }
            catch (Exception ex)
            {
                // These two exceptions end initialisation early with the controls disabled, no
                // role selected and the dirty flags untouched; any other exception goes to
                // TokenPropertyPage.OnInitialize, which shows it.
                if (ex is ObjectNotFound || ex is AttributeMissing)
                {
                    log.DebugFormat("user not allowed to even view");
                    lstBxRoles.Enabled = false;
                    lstVwPermissions.Enabled = false;
                    return;
                }
                else throw;
            }

            // Selecting a role fires lstBxRoles_SelectedIndexChanged, which builds the rows and
            // chkBxList; with no listed roles nothing is built.
            if (lstBxRoles.Items.Count > 0)
                lstBxRoles.SelectedIndex = 0;
            page.Dirty = false;
            dirty = false;
        }

        bool IPropertyPageControl.OnMMCApply()
        {
            // When the dirty flag is set, every role in roles is saved and then relinked by name;
            // permission changes made by clicking were already written.
            if (dirty)
            {
                foreach (GalteMexRole role in roles.Values)
                {
                    role.SaveChanges();
                    configSet.SetLinkFromConfRoleToAppRoles(role.name);
                }
            }
            page.Dirty = false;
            dirty = false;
            return true;
        }
        #endregion

        private void RefreshPermissionsListView()
        {
            // Rows follow the order of strAvailablePermissions, so a row index equals the
            // AvailablePermissions value that the click handler casts it to.
            List<String> l = new List<string>();
            foreach (String s in PermissionsHelper.strAvailablePermissions)
            {
                l.Add(s);
            }
            lstVwPermissions.Items.Clear();
            ListViewItem item1;
            foreach (String p in l)
            {
                item1 = lstVwPermissions.Items.Add(p);
                // The two empty sub-items are the Allow and Deny cells, painted by
                // lstVwPermissions_DrawSubItem.
                item1.SubItems.Add("");
                item1.SubItems.Add("");
            }

            IEnumerator<GalteMexPartition> enumerator = configSet.Partitions.GetEnumerator();
            {
                // SelectedItem must not be null here, since ToString is called on it.
                String sRole = lstBxRoles.SelectedItem.ToString();
                String sDN = null;
                while (enumerator.MoveNext())
                {
                    sDN = enumerator.Current.DN;
                }
                String sRootDN;
                String sLDAPnServer = String.Format("LDAP://{0}/", configSet.HostAndPort);
                // configurationNamingContext is read from rootDSE only to check that it is not
                // empty; a failure to read it propagates to the caller.
                using (DirectoryEntry root = new DirectoryEntry(sLDAPnServer + "rootDSE"))
                {
                    sRootDN = root.Properties["configurationNamingContext"].Value.ToString();
                }
                while (enumerator.MoveNext())
                {
                    sDN = enumerator.Current.DN;
                }
                // If either DN is empty, chkBxList is not rebuilt and keeps its earlier contents.
                if (!sDN.IsNullOrEmpty() && !sRootDN.IsNullOrEmpty())
                {
                    bool[] returnFlags;
                    returnFlags = PermissionsHelper.GetPermissionsByRole(log, sLDAPnServer, sRole);
                    chkBxList = new List<CheckBoxPermissions>();
                    for (int i = 0; i < lstVwPermissions.Items.Count; i++)
                    {
                        // A true first flag checks every row; otherwise row i takes flag i. Flags
                        // true,false,false give all rows checked, and false,true,false give
                        // unchecked, checked, unchecked. The array needs at least one entry per
                        // row.
                        if (returnFlags[0])
                        {
                            chkBxList.Add(new CheckBoxPermissions(returnFlags[0]));
                        }
                        else
                        {
                            chkBxList.Add(new CheckBoxPermissions(returnFlags[i]));
                        }
                    }
                }
            }
        }

        private void lstBxRoles_SelectedIndexChanged(object sender, EventArgs e)
        {
            lblPermissions.Text = String.Format("Permissions for \"{0}\" role", 
                lstBxRoles.SelectedItem.ToString());
            RefreshPermissionsListView();
            // Administrators and roles outside roles are shown read-only: the list view is
            // disabled, so no check box can be clicked.
            if (lstBxRoles.SelectedItem.ToString().Equals("Administrators") || !roles.ContainsKey(lstBxRoles.SelectedItem.ToString()))
            {
                lstVwPermissions.Enabled = false;
            }
            else lstVwPermissions.Enabled = true;
        }

        /// <summary>
        /// Column 0 falls through to default drawing; the check-box columns are found by counting
        /// back from the last column.
        /// </summary>
        private void lstVwPermissions_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            // with ownerdraw set to true, you have to handle the drawing of the subitems too
            if ((e.ColumnIndex == lstVwPermissions.Columns.Count - 2))
            {
                // With three columns this branch is the Allow column at index 1. The text is drawn
                // 20 pixels right of the cell edge to clear the check box at the edge, white on
                // DodgerBlue when the row is selected.
                Graphics g = e.Graphics;
                if (lstVwPermissions.Items[e.ItemIndex].Selected)
                    TextRenderer.DrawText(g, e.SubItem.Text, lstVwPermissions.Font, new Point(e.Bounds.X + 20, e.Bounds.Y), System.Drawing.Color.White, System.Drawing.Color.FromName("DodgerBlue"));
                else
                    TextRenderer.DrawText(g, e.SubItem.Text, lstVwPermissions.Font, new Point(e.Bounds.X + 20, e.Bounds.Y), System.Drawing.Color.Black);
                if (this.chkBxList[e.ItemIndex].CurrentState)
                {
                    CheckBoxRenderer.DrawCheckBox(g, new Point(e.Bounds.X, e.Bounds.Y), System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal);
                }
                else
                {
                    CheckBoxRenderer.DrawCheckBox(g, new Point(e.Bounds.X, e.Bounds.Y), System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
                }
            }
            else if ((e.ColumnIndex == lstVwPermissions.Columns.Count - 1))
            {
                // The Deny column paints the opposite of the row state, so a row whose state is
                // true shows Allow checked and Deny unchecked.
                Graphics g = e.Graphics;
                if (lstVwPermissions.Items[e.ItemIndex].Selected)
                    TextRenderer.DrawText(g, e.SubItem.Text, lstVwPermissions.Font, new Point(e.Bounds.X + 20, e.Bounds.Y), System.Drawing.Color.White, System.Drawing.Color.FromName("DodgerBlue"));
                else
                    TextRenderer.DrawText(g, e.SubItem.Text, lstVwPermissions.Font, new Point(e.Bounds.X + 20, e.Bounds.Y), System.Drawing.Color.Black);
                if (this.chkBxList[e.ItemIndex].CurrentState)
                {
                    CheckBoxRenderer.DrawCheckBox(g, new Point(e.Bounds.X, e.Bounds.Y), System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
                }
                else
                {
                    CheckBoxRenderer.DrawCheckBox(g, new Point(e.Bounds.X, e.Bounds.Y), System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal);
                }
            }
            else e.DrawDefault = true;
        }

        private void lstVwPermissions_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            // as we want the default look for the header
            e.DrawDefault = true;
        }

        private void lstVwPermissions_MouseClick(object sender, MouseEventArgs e)
        {
                ListViewItem.ListViewSubItem clickedItem = lstVwPermissions.HitTest(e.X, e.Y).SubItem;
                Point pt = new Point(e.X, e.Y);
                // Uses the selected row rather than the hit-test row; with MultiSelect off, a
                // click selects its row first. A click outside any sub-item or row does nothing.
                if (clickedItem == null || lstVwPermissions.SelectedItems.Count == 0)
                    return;
                int index = lstVwPermissions.SelectedItems[0].Index;

                // clicked item has a checkbox
                Rectangle clickableRegion = new Rectangle(clickedItem.Bounds.X, clickedItem.Bounds.Y, 12, clickedItem.Bounds.Height);
                // Only the leftmost 12 pixels of an Allow or Deny cell count, matching where the
                // box is drawn. Both columns flip the same state, so clicking Deny on an allowed
                // row makes it denied.
                if (clickableRegion.Contains(pt) && lstVwPermissions.HitTest(e.X, e.Y).Item.SubItems.IndexOf(clickedItem) >= lstVwPermissions.Columns.Count - 2)
                {
                    chkBxList[index].CurrentState = !(chkBxList[index].CurrentState);
                    lstVwPermissions.Invalidate();

                    // check if it's the header item (in which case we want to [un]check all items)
                    if (index == 0)
                    {
                        // Row 0 acts as a master switch: every other row in chkBxList takes row
                        // 0's new state.
                        for (int i = 0; i < lstVwPermissions.Items.Count; i++)
                        {
                            if (i != index)
                                chkBxList[i].CurrentState = chkBxList[index].CurrentState;
                        }
                        lstVwPermissions.Invalidate();
                    }
                    String sRole = lstBxRoles.SelectedItem.ToString();
                    Boolean bAllow = chkBxList[index].CurrentState;

                    String sLDAPnServer = String.Format("LDAP://{0}/", configSet.HostAndPort);
                    IEnumerator<GalteMexPartition> enumerator = configSet.Partitions.GetEnumerator();
                    String sDN = null;
                    while (enumerator.MoveNext())
                    {
                        sDN = enumerator.Current.DN;
                    }

                    // Revoking View_Tokens asks for confirmation; answering No sets the row back
                    // to allowed and returns before anything is written.
                    if ((PermissionsHelper.AvailablePermissions)index == PermissionsHelper.AvailablePermissions.View_Tokens && !bAllow)
                    {
                        DialogResult boxResult = MessageBox.Show(this, String.Format(
                        "Do you really want to revoke 'Viewing Token' from {0} role? Any members of this role will not be able to see tokens.", sRole),
                        "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (boxResult == System.Windows.Forms.DialogResult.No)
                        {
                            chkBxList[index].CurrentState = true;
                            return;
                        }
                    }

                    // Full_Control writes every permission index from 0 to
                    // strAvailablePermissions.Length - 1 with the same allow value, each at both
                    // scopes; any other row writes only its own permission.
                    if ((PermissionsHelper.AvailablePermissions)index == PermissionsHelper.AvailablePermissions.Full_Control)
                    {
                        for (int i = 0; i < PermissionsHelper.strAvailablePermissions.Length; i++)
                        {
                            PermissionsHelper.UpdatePermissions(log, sLDAPnServer, null, sRole, (PermissionsHelper.AvailablePermissions)i, bAllow);
                            PermissionsHelper.UpdatePermissions(log, sLDAPnServer, sDN, sRole, (PermissionsHelper.AvailablePermissions)i, bAllow);
                        }
                    }
                    else
                    {
                        // Both scopes match validateBasicPermissions: first with a null DN, then
                        // with the last partition's DN.
                        PermissionsHelper.UpdatePermissions(log, sLDAPnServer, null, sRole, (PermissionsHelper.AvailablePermissions)index, bAllow);
                        PermissionsHelper.UpdatePermissions(log, sLDAPnServer, sDN, sRole, (PermissionsHelper.AvailablePermissions)index, bAllow);
                    }
                }
        }

        private void lstVwPermissions_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lstBxRoles = new System.Windows.Forms.ListBox();
            this.lblGroupUsers = new System.Windows.Forms.Label();
            this.lblPermissions = new System.Windows.Forms.Label();
            this.lstVwPermissions = new System.Windows.Forms.ListView();
            this.colHdrPermission = new System.Windows.Forms.ColumnHeader();
            this.colHdrAllowed = new System.Windows.Forms.ColumnHeader();
            this.colHdrDeny = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            // 
            // lstBxRoles
            // 
            this.lstBxRoles.FormattingEnabled = true;
            this.lstBxRoles.Location = new System.Drawing.Point(12, 44);
            this.lstBxRoles.Name = "lstBxRolesUsers";
            this.lstBxRoles.Size = new System.Drawing.Size(325, 199);
            this.lstBxRoles.TabIndex = 1;
            this.lstBxRoles.SelectedIndexChanged += new System.EventHandler(this.lstBxRoles_SelectedIndexChanged);
            // 
            // lblGroupUsers
            // 
            this.lblGroupUsers.AutoSize = true;
            this.lblGroupUsers.Location = new System.Drawing.Point(9, 28);
            this.lblGroupUsers.Name = "lblGroupUsers";
            this.lblGroupUsers.Size = new System.Drawing.Size(34, 13);
            this.lblGroupUsers.TabIndex = 0;
            this.lblGroupUsers.Text = "Roles";
            // 
            // lblPermissions
            // 
            this.lblPermissions.AutoSize = true;
            this.lblPermissions.Location = new System.Drawing.Point(359, 27);
            this.lblPermissions.Name = "lblPermissions";
            this.lblPermissions.Size = new System.Drawing.Size(80, 13);
            this.lblPermissions.TabIndex = 2;
            this.lblPermissions.Text = "Permissions for ";
            // 
            // lstVwPermissions
            // 
            this.lstVwPermissions.AllowColumnReorder = true;
            this.lstVwPermissions.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lstVwPermissions.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colHdrPermission,
            this.colHdrAllowed,
            this.colHdrDeny});
            this.lstVwPermissions.FullRowSelect = true;
            this.lstVwPermissions.HideSelection = false;
            this.lstVwPermissions.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lstVwPermissions.Location = new System.Drawing.Point(360, 44);
            this.lstVwPermissions.Margin = new System.Windows.Forms.Padding(2);
            this.lstVwPermissions.MultiSelect = false;
            this.lstVwPermissions.Name = "lstVwPermissions";
            this.lstVwPermissions.OwnerDraw = true;
            this.lstVwPermissions.ShowGroups = false;
            this.lstVwPermissions.Size = new System.Drawing.Size(325, 199);
            this.lstVwPermissions.TabIndex = 3;
            this.lstVwPermissions.UseCompatibleStateImageBehavior = false;
            this.lstVwPermissions.View = System.Windows.Forms.View.Details;
            this.lstVwPermissions.DrawColumnHeader += new System.Windows.Forms.DrawListViewColumnHeaderEventHandler(this.lstVwPermissions_DrawColumnHeader);
            this.lstVwPermissions.DrawSubItem += new System.Windows.Forms.DrawListViewSubItemEventHandler(this.lstVwPermissions_DrawSubItem);
            this.lstVwPermissions.MouseClick += new System.Windows.Forms.MouseEventHandler(this.lstVwPermissions_MouseClick);
            // 
            // colHdrPermission
            // 
            this.colHdrPermission.Text = "Permission";
            this.colHdrPermission.Width = 200;
            // 
            // colHdrAllowed
            // 
            this.colHdrAllowed.Text = "Allow";
            this.colHdrAllowed.Width = 50;
            // 
            // colHdrDeny
            // 
            this.colHdrDeny.Text = "Deny";
            this.colHdrDeny.Width = 50;
            // 
            // SecurityPermissionsPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lstVwPermissions);
            this.Controls.Add(this.lblPermissions);
            this.Controls.Add(this.lblGroupUsers);
            this.Controls.Add(this.lstBxRoles);
            this.Name = "SecurityPermissionsPage";
            this.Size = new System.Drawing.Size(700, 300);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }

    /// <summary>
    /// Holds one row's check state as a mutable object so chkBxList entries can be flipped in
    /// place.
    /// </summary>
    public class CheckBoxPermissions
    {
        private Boolean state_now;

        public CheckBoxPermissions(Boolean initialState)
        {
            state_now = initialState;
        }

        public Boolean CurrentState
        {
            get { return state_now; }
            set { state_now = value; }
        }
    }
}
