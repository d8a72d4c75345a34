/*
 * Lets a user pick one user, group, computer or contact of the current domain through a
 * CommonDialog. ShowDialog runs RunDialog, which opens the nested PickerForm. Its Find button
 * reads the default naming context from RootDSE, searches it with an LDAP filter built from the
 * allowed kinds and the typed prefix, and lists each hit with its SearchResult in the row's Tag.
 * Only OK with one selected row stores that result in picked, and the Get* methods read the first
 * value of each fetched attribute from it.
 */
using System;
using System.DirectoryServices;
using System.Drawing;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace GalteMex.ActiveDirectory.GUI
{
    /// <summary>
    /// Picks one object of the current domain: the user types the start of a name, the dialog
    /// searches the domain with DirectorySearcher and lists the matches of the allowed kinds.
    /// After OK the Get* methods return the picked object's attributes; GetObjectPath() returns ""
    /// when nothing was picked.
    /// </summary>
    public class CObjectPickerDlg : CommonDialog
    {
        /// <summary>
        /// Only these attributes are loaded with each result, so GetProperty and the list can read
        /// nothing else; KindOf needs objectClass.
        /// </summary>
        private static readonly string[] FetchedProperties = { "cn", "sAMAccountName", "objectSid", "objectGUID", "mail", "mobile", "objectClass" };

        private readonly bool allowGroups;
        private readonly bool allowUsers;
        private readonly bool allowComputers;
        private readonly bool allowContacts;

        /// <summary>
        /// Null before a pick, after Reset and after a cancelled dialog; the Get* accessors then
        /// return null, Guid.Empty or "".
        /// </summary>
        private SearchResult picked;

        public CObjectPickerDlg(bool allowGroups, bool allowUsers) : this(allowGroups, allowUsers, false, false)
        {
        }

        public CObjectPickerDlg(bool allowGroups, bool allowUsers, bool allowComputers, bool allowContacts)
        {
            this.allowGroups = allowGroups;
            this.allowUsers = allowUsers;
            this.allowComputers = allowComputers;
            this.allowContacts = allowContacts;
        }

        public override void Reset()
        {
            picked = null;
        }

        protected override bool RunDialog(IntPtr hwndOwner)
        {
            picked = null;
            using (var form = new PickerForm(this))
            {
                IWin32Window owner = hwndOwner == IntPtr.Zero ? null : NativeWindow.FromHandle(hwndOwner);
                // Cancel, closing the window, or OK without a single selected row all return
                // false, which CommonDialog.ShowDialog reports as Cancel.
                if (form.ShowDialog(owner) != DialogResult.OK || form.Selected == null)
                    return false;
                picked = form.Selected;
                return true;
            }
        }

        public string GetObjectPath()
        {
            return picked == null ? "" : picked.Path;
        }

        public SecurityIdentifier GetObjectSID()
        {
            byte[] sid = (byte[])GetProperty("objectSid");
            return sid == null ? null : new SecurityIdentifier(sid, 0);
        }

        public Guid GetObjectGuid()
        {
            byte[] guid = (byte[])GetProperty("objectGUID");
            return guid == null ? Guid.Empty : new Guid(guid);
        }

        public string GetObjectCN()
        {
            return (string)GetProperty("cn");
        }

        public string GetObjectAccountName()
        {
            return (string)GetProperty("sAMAccountName");
        }

        public string GetObjectEmail()
        {
            return (string)GetProperty("mail");
        }

        public string GetObjectMobile()
        {
            return (string)GetProperty("mobile");
        }

        private object GetProperty(string name)
        {
            // A missing attribute and an attribute with no values both give null; for a
            // multi-valued attribute only the first value is returned.
            if (picked == null || !picked.Properties.Contains(name) || picked.Properties[name].Count == 0)
                return null;
            return picked.Properties[name][0];
        }

        /// <summary>
        /// The LDAP filter for the allowed kinds whose cn, sAMAccountName or displayName starts
        /// with the typed text.
        /// </summary>
        private string BuildFilter(string name)
        {
            // Computers also carry objectClass user, so the user term excludes them. Each allowed
            // kind adds one term to an OR; with users and groups allowed, the kinds part is
            // (|(&(objectClass=user)(!(objectClass=computer)))(objectClass=group)). The typed text
            // is then matched as a prefix of cn, sAMAccountName or displayName through a trailing
            // *.
            var kinds = new StringBuilder();
            if (allowUsers)
                kinds.Append("(&(objectClass=user)(!(objectClass=computer)))");
            if (allowGroups)
                kinds.Append("(objectClass=group)");
            if (allowComputers)
                kinds.Append("(objectClass=computer)");
            if (allowContacts)
                kinds.Append("(objectClass=contact)");

            string value = GalteMex.ActiveDirectory.Library.Utils.EscapeLdapFilterValue(name.Trim());
            return string.Format("(&(|{0})(|(cn={1}*)(sAMAccountName={1}*)(displayName={1}*)))", kinds, value);
        }

        /// <summary>
        /// objectClass lists every class of the object, so several values may match. A later group,
        /// computer or contact value replaces the kind found so far, while user only fills an empty
        /// kind, so an object listing both user and computer shows as Computer. No match gives "".
        /// </summary>
        private static string KindOf(SearchResult result)
        {
            string kind = "";
            foreach (object objectClass in result.Properties["objectClass"])
            {
                string name = objectClass as string;
                if ("user".Equals(name, StringComparison.OrdinalIgnoreCase) && kind.Length == 0)
                    kind = "User";
                else if ("group".Equals(name, StringComparison.OrdinalIgnoreCase))
                    kind = "Group";
                else if ("computer".Equals(name, StringComparison.OrdinalIgnoreCase))
                    kind = "Computer";
                else if ("contact".Equals(name, StringComparison.OrdinalIgnoreCase))
                    kind = "Contact";
            }
            return kind;
        }

        private class PickerForm : Form
        {
            private readonly CObjectPickerDlg dialog;

            private Label lblName;
            private TextBox txtName;
            private Button btnFind;
            private ListView lvResults;
            private Label lblStatus;
            private Button btnOK;
            private Button btnCancel;

            public PickerForm(CObjectPickerDlg dialog)
            {
                this.dialog = dialog;
                InitializeComponent();
                var kinds = new StringBuilder();
                if (dialog.allowUsers) kinds.Append("users, ");
                if (dialog.allowGroups) kinds.Append("groups, ");
                if (dialog.allowComputers) kinds.Append("computers, ");
                if (dialog.allowContacts) kinds.Append("contacts, ");
                // Each allowed kind adds "name, " and the trailing separator is trimmed, so users
                // and groups give "Select users, groups".
                Text = "Select " + kinds.ToString().TrimEnd(',', ' ');
            }

            public SearchResult Selected
            {
                // With MultiSelect off, the count is 0 or 1, and the row's Tag holds the
                // SearchResult the row was built from.
                get { return lvResults.SelectedItems.Count == 1 ? (SearchResult)lvResults.SelectedItems[0].Tag : null; }
            }

            private void btnFind_Click(object sender, EventArgs e)
            {
                lvResults.Items.Clear();
                try
                {
                    string defaultNamingContext;
                    // RootDSE gives the default naming context, so the subtree search covers the
                    // current domain without a configured path.
                    using (var rootDse = new DirectoryEntry("LDAP://RootDSE"))
                    {
                        defaultNamingContext = (string)rootDse.Properties["defaultNamingContext"].Value;
                    }
                    using (var root = new DirectoryEntry("LDAP://" + defaultNamingContext))
                    using (var searcher = new DirectorySearcher(root, dialog.BuildFilter(txtName.Text), FetchedProperties, SearchScope.Subtree))
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            // Without cn the row shows the ADsPath; without sAMAccountName the
                            // account column is empty.
                            string cn = result.Properties["cn"].Count > 0 ? (string)result.Properties["cn"][0] : result.Path;
                            string account = result.Properties["sAMAccountName"].Count > 0 ? (string)result.Properties["sAMAccountName"][0] : "";
                            var item = new ListViewItem(new[] { cn, KindOf(result), account }) { Tag = result };
                            lvResults.Items.Add(item);
                        }
                    }
                    lblStatus.Text = lvResults.Items.Count + " object(s) found";
                    // Selecting the only hit raises SelectedIndexChanged, which enables OK, so a
                    // single match can be taken at once.
                    if (lvResults.Items.Count == 1)
                        lvResults.Items[0].Selected = true;
                }
                catch (Exception ex)
                {
                    // A failed bind or search is shown in the status line and the dialog stays
                    // open.
                    lblStatus.Text = "Search failed: " + ex.Message;
                }
            }

            private void lvResults_SelectedIndexChanged(object sender, EventArgs e)
            {
                // OK stays disabled unless exactly one row is selected.
                btnOK.Enabled = lvResults.SelectedItems.Count == 1;
            }

            private void lvResults_DoubleClick(object sender, EventArgs e)
            {
                // A double-click on a row accepts it as OK does.
                if (lvResults.SelectedItems.Count == 1)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }

            /// <summary>
            /// AcceptButton is btnFind, so Enter runs a search rather than accepting the selection.
            /// </summary>
            private void InitializeComponent()
            {
                lblName = new Label();
                txtName = new TextBox();
                btnFind = new Button();
                lvResults = new ListView();
                lblStatus = new Label();
                btnOK = new Button();
                btnCancel = new Button();
                SuspendLayout();
                // 
                // lblName
                // 
                lblName.AutoSize = true;
                lblName.Location = new Point(12, 15);
                lblName.Text = "Name starts with:";
                // 
                // txtName
                // 
                txtName.Location = new Point(120, 12);
                txtName.Name = "txtName";
                txtName.Size = new Size(220, 20);
                // 
                // btnFind
                // 
                btnFind.Location = new Point(350, 10);
                btnFind.Name = "btnFind";
                btnFind.Size = new Size(75, 23);
                btnFind.Text = "Find";
                btnFind.Click += btnFind_Click;
                // 
                // lvResults
                // 
                lvResults.Columns.Add("Name", 180);
                lvResults.Columns.Add("Type", 70);
                lvResults.Columns.Add("Account", 150);
                lvResults.FullRowSelect = true;
                lvResults.HideSelection = false;
                lvResults.Location = new Point(12, 42);
                lvResults.MultiSelect = false;
                lvResults.Name = "lvResults";
                lvResults.Size = new Size(413, 200);
                lvResults.View = View.Details;
                lvResults.SelectedIndexChanged += lvResults_SelectedIndexChanged;
                lvResults.DoubleClick += lvResults_DoubleClick;
                // 
                // lblStatus
                // 
                lblStatus.Location = new Point(12, 248);
                lblStatus.Name = "lblStatus";
                lblStatus.Size = new Size(413, 30);
                // 
                // btnOK
                // 
                btnOK.DialogResult = DialogResult.OK;
                btnOK.Enabled = false;
                btnOK.Location = new Point(269, 282);
                btnOK.Name = "btnOK";
                btnOK.Size = new Size(75, 23);
                btnOK.Text = "OK";
                // 
                // btnCancel
                // 
                btnCancel.DialogResult = DialogResult.Cancel;
                btnCancel.Location = new Point(350, 282);
                btnCancel.Name = "btnCancel";
                btnCancel.Size = new Size(75, 23);
                btnCancel.Text = "Cancel";
                // 
                // PickerForm
                // 
                AcceptButton = btnFind;
                CancelButton = btnCancel;
                ClientSize = new Size(437, 317);
                Controls.Add(lblName);
                Controls.Add(txtName);
                Controls.Add(btnFind);
                Controls.Add(lvResults);
                Controls.Add(lblStatus);
                Controls.Add(btnOK);
                Controls.Add(btnCancel);
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                Name = "CObjectPickerDlg";
                ShowIcon = false;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.CenterParent;
                ResumeLayout(false);
                PerformLayout();
            }
        }
    }
}
