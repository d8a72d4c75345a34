/*
 * Presents a property page that lists the members of delegable roles and lets the user add or
 * remove them. OnMMCInitialise loads the roles from the configuration set, keeps those that can be
 * modified and are in the allowed set, and fills the list with one row per member. Add and remove
 * change these cached role objects and the list together, and they set the dirty flags. Nothing is
 * written until OnMMCApply, which saves each cached role and relinks it. The Remove button is
 * re-enabled or disabled after each change so that it follows the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.Library;
using System.DirectoryServices;
using System.Security.Principal;
using GalteMex.ActiveDirectory.GUI;
using Microsoft.ManagementConsole;
using Microsoft.ManagementConsole.Advanced;
using log4net;

namespace GalteMex.ActiveDirectory.MMCv2 {
	public class AdminDelegationPage : UserControl, IPropertyPageControl {
		/// <summary>
		/// Only roles with these exact names are shown; the constructor copies them into
		/// allowedRoles for lookups in OnMMCInitialise.
		/// </summary>
		private static String[] allowedRolesS = { "Administrators", "Token Operators" };
		private static HashSet<String> allowedRoles;

		private static ILog log = LogManager.GetLogger(typeof(AdminDelegationPage));
		private GalteMexConfigurationSet configSet;
		/// <summary>
		/// Add and remove set this flag, and initialise and apply clear it. Apply writes roles only
		/// when it is true, and page.Dirty is kept in step with it.
		/// </summary>
		private bool dirty;

		/// <summary>
		/// Keyed by role name, which is also the text of each row's second column; btnRemove_Click
		/// uses that text to find the role to edit.
		/// </summary>
		private Dictionary<string, GalteMexRole> roles;
		internal AdminDelegationPage(GalteMexPartition partition) {
			InitializeComponent();

			this.configSet = partition.ConfigSet;

			allowedRoles = new HashSet<String>();
			foreach (String s in allowedRolesS)
				allowedRoles.Add(s);

			//size the column widths
			this.listUsers.Columns[0].Width = listUsers.Width/3 -1;
			this.listUsers.Columns[1].Width = listUsers.Width/3 -1;
			this.listUsers.Columns[2].Width = listUsers.Width/3 -1;
		}


		#region IPropertyPageControl Members

		string IPropertyPageControl.MMCGetTitle() {
			return "Permissions";
		}

		void IPropertyPageControl.OnMMCInitialise() {
			try {
				// An ObjectNotFound or AttributeMissing failure here leaves the page disabled and
				// empty; any other exception propagates to the caller.
				List<GalteMexRole> roleList = configSet.GetAllRoles();
				this.roles = new Dictionary<string, GalteMexRole>();
				foreach (GalteMexRole r in roleList)
					if (r.CanModify && allowedRoles.Contains(r.name))
						this.roles[r.name] = r;
				// With no modifiable allowed role the controls are disabled, and the loop below
				// adds no rows because the dictionary is empty.
				if (this.roles.Count == 0) {
					log.DebugFormat("user not allowed to modify any roles");
					btnAdd.Enabled = false;
					btnRemove.Enabled = false;
					listUsers.Enabled = false;
				}
			} catch (Exception e) {
				if (e is ObjectNotFound || e is AttributeMissing) {
					log.DebugFormat("user not allowed to even view");
					btnAdd.Enabled = false;
					btnRemove.Enabled = false;
					listUsers.Enabled = false;
					return;
				} else {
					throw;
				}
			}
			foreach (GalteMexRole r in this.roles.Values) {
				foreach (GalteMexRole.Member m in r.Members) {

					if (log.IsDebugEnabled)
						log.DebugFormat(" member name={0} container={1}", m.Name, r.name);
					ListViewItem item = listUsers.Items.Add(m.Name);
					item.SubItems.Add(r.name);

					// The domain column is taken from the DC parts of adn, e.g.
					// "CN=Ann,OU=Staff,DC=corp,DC=example" splits into
					// ["CN=Ann,OU=Staff","corp","example"], and joining from index 1 gives
					// "corp.example".
					if (m.adn != null) {
						String[] temp = m.adn.Split(new String[] { ",DC=" }, StringSplitOptions.RemoveEmptyEntries);
						item.SubItems.Add(String.Join(".", temp, 1, temp.Length - 1));
					} else {
						item.SubItems.Add("[Local]");
					}
					// The SecurityIdentifier stored in Tag is what btnRemove_Click casts back and
					// passes to RemoveMember.
					item.Tag = m.SID;
				}
			}
			if (this.listUsers.Items.Count < 1 || listUsers.SelectedItems.Count == 0) {
				this.btnRemove.Enabled = false;
			} else {
				this.btnRemove.Enabled = true;
			}
			this.page.Dirty = false;
			this.dirty = false;
		}
		/// <summary>
		/// Once any edit was made, this saves every cached role, not only the changed ones, and
		/// relinks each role by name after its save.
		/// </summary>
		bool IPropertyPageControl.OnMMCApply() {
			if (dirty) {
				foreach (GalteMexRole r in roles.Values) {
					r.SaveChanges();
					this.configSet.SetLinkFromConfRoleToAppRoles(r.name);
				}
			}
			if (this.listUsers.Items.Count > 1 && listUsers.SelectedItems.Count > 0) {
				this.btnRemove.Enabled = true;
			} else {
				this.btnRemove.Enabled = false;
			}
			this.page.Dirty = false;
			this.dirty = false;
			return true;
		}
		public TokenPropertyPage page {
			get;
			set;
		}
		#endregion

		private void btnAdd_Click(object sender, EventArgs e) {
			try {
				UserSelectWithGroupSpecial s = new UserSelectWithGroupSpecial(this.roles.Keys);
				s.ShowDialog();
				// Closing the dialog without choosing both a user and a role changes nothing.
				if (s.pickedUser != null && s.galteMexRoleName != null) {
					String roleName = s.galteMexRoleName;
					Byte[] sid = s.pickedUser.SID;
					GalteMexRole.Member newMember = roles[roleName].AddMember(new SecurityIdentifier(sid, 0));
					// A null result from AddMember adds no row and leaves the page clean.
					if (newMember != null) {
						ListViewItem item = listUsers.Items.Add(newMember.Name);
						item.SubItems.Add(s.galteMexRoleName);
						// Well-known principals are shown as "[Local]", like members with no adn;
						// other members get the same DC-based domain text as in OnMMCInitialise.
						if (newMember.adn != null && !newMember.adn.Contains("WellKnown Security Principal")) {
							String[] temp = newMember.adn.Split(new String[] { ",DC=" }, StringSplitOptions.RemoveEmptyEntries);
							item.SubItems.Add(String.Join(".", temp, 1, temp.Length - 1));
						} else {
							item.SubItems.Add("[Local]");
						}
						//need to track both display name and sid for deletion
						item.Tag = newMember.SID;
						if (listUsers.SelectedItems.Count > 0) {
							this.btnRemove.Enabled = true;
						} else {
							this.btnRemove.Enabled = false;
						}
						this.dirty = true;
						this.page.Dirty = true;
					}
				}
			} catch (Exception ex) {
				// Any failure, such as a role name missing from roles or SID bytes the
				// SecurityIdentifier constructor rejects, is shown in a message box rather than
				// thrown out of the click handler.
				ExceptionMessageBoxWrapper.Show(ex, "Error adding delegating permissions", log, this);
				return;
			}
		}

		private void btnRemove_Click(object sender, EventArgs e) {
			if (listUsers.SelectedItems.Count > 0) {
				ListViewItem selected = listUsers.SelectedItems[0];
				SecurityIdentifier sid = (SecurityIdentifier)(selected.Tag);
				bool safeDelete = true;
				// An Administrators row may be removed only if the current user still matches a
				// remaining member, either by user SID or by one of their group SIDs. For example,
				// if the user belongs only through group G and G is the selected row, the removal
				// is refused.
				if (selected.SubItems[1].Text == "Administrators") {
					GalteMexRole adminsRole = roles["Administrators"];
					SUser currUser = GalteMex.ActiveDirectory.Library.SUser.getCurrentUser();
					HashSet<SecurityIdentifier> remainingSids = new HashSet<SecurityIdentifier>();
					foreach (SecurityIdentifier userSid in adminsRole.MemberSids) {
						if (userSid != sid)
							remainingSids.Add(userSid);
					}
					if (!remainingSids.Contains(currUser.userSID) && !currUser.groupSIDs.Any(remainingSids.Contains)) {
						safeDelete = false;
					}
				}
				if (safeDelete) {
					// The change is held in the cached role until Apply saves it.
					roles[selected.SubItems[1].Text].RemoveMember(sid);
					this.listUsers.Items.Remove(selected);
					if (this.listUsers.Items.Count < 1 || listUsers.SelectedItems.Count == 0) {
						this.btnRemove.Enabled = false;
					}
					this.dirty = true;
					this.page.Dirty = true;
				} else {
					MessageBox.Show(this, "You cannot remove your own administrative permissions.",
						"GalteMex Permissions Alert", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				}
			}
		}

		private void listUsers_SelectedIndexChanged(object sender, EventArgs e) {
			if (listUsers.SelectedItems.Count > 0) {
				this.btnRemove.Enabled = true;
			} else {
				this.btnRemove.Enabled = false;
			}
		}

		#region Component Designer generated code

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Button btnAdd;
		private System.Windows.Forms.ListView listUsers;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.Button btnRemove;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.ColumnHeader columnHeader2;

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.btnAdd = new System.Windows.Forms.Button();
			this.listUsers = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.btnRemove = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// btnAdd
			// 
			this.btnAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnAdd.Location = new System.Drawing.Point(14, 267);
			this.btnAdd.Margin = new System.Windows.Forms.Padding(2);
			this.btnAdd.Name = "btnAdd";
			this.btnAdd.Size = new System.Drawing.Size(75, 22);
			this.btnAdd.TabIndex = 6;
			this.btnAdd.Text = "A&dd...";
			this.btnAdd.UseVisualStyleBackColor = true;
			this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
			// 
			// listUsers
			// 
			this.listUsers.AllowColumnReorder = true;
			this.listUsers.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.listUsers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
				this.columnHeader1,
				this.columnHeader3,
				this.columnHeader2});
			this.listUsers.FullRowSelect = true;
			this.listUsers.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.listUsers.Location = new System.Drawing.Point(14, 19);
			this.listUsers.Margin = new System.Windows.Forms.Padding(2);
			this.listUsers.MultiSelect = false;
			this.listUsers.Name = "listUsers";
			this.listUsers.ShowGroups = false;
			this.listUsers.Size = new System.Drawing.Size(679, 244);
			this.listUsers.TabIndex = 4;
			this.listUsers.UseCompatibleStateImageBehavior = false;
			this.listUsers.View = System.Windows.Forms.View.Details;
			this.listUsers.SelectedIndexChanged += new System.EventHandler(this.listUsers_SelectedIndexChanged);
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Name / AD Group";
			this.columnHeader1.Width = 170;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "GalteMex Permission Set";
			this.columnHeader3.Width = 78;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Domain";
			this.columnHeader2.Width = 153;
			// 
			// btnRemove
			// 
			this.btnRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnRemove.Location = new System.Drawing.Point(93, 267);
			this.btnRemove.Margin = new System.Windows.Forms.Padding(2);
			this.btnRemove.Name = "btnRemove";
			this.btnRemove.Size = new System.Drawing.Size(75, 22);
			this.btnRemove.TabIndex = 7;
			this.btnRemove.Text = "&Remove";
			this.btnRemove.UseVisualStyleBackColor = true;
			this.btnRemove.Enabled = false;
			this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
			// 
			// AdminDelegationPage
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.btnAdd);
			this.Controls.Add(this.listUsers);
			this.Controls.Add(this.btnRemove);
			this.Name = "AdminDelegationPage";
			this.Size = new System.Drawing.Size(700, 300);
			this.ResumeLayout(false);
		}

		#endregion
	}
}
