/*
 * Edits the configuration set's API clients as a property page, holding the pending changes in
 * three lists until Apply. OnMMCInitialise fills the list view from configSet.ApiClients and tags
 * each row with its ApiClient object. Add, AddWithKey and Remove update the view and the added and
 * removed lists. The check boxes write rights straight onto the selected client object and record
 * it in changed. OnMMCApply then removes, adds and updates clients in that order and empties the
 * lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.Library;
using log4net;

namespace GalteMex.ActiveDirectory.MMCv2
{
	/// <summary>
	/// The API clients of the configuration set (configSet.ApiClients): add a client by its certificate file, or a
	/// REST client by name with a new random shared key (shown base64 for its caller, the key of the session
	/// handshake), remove one, and choose which calls each may make. Changes are written on Apply.
	/// </summary>
	public class ApiClientsPage : UserControl, IPropertyPageControl
	{
		static ILog log = LogManager.GetLogger(typeof(ApiClientsPage));
		readonly GalteMexConfigurationSet configSet;
		/// <summary>
		/// No client is ever both added and removed, because Remove drops a pending addition
		/// instead of marking it. The changed list may hold newly added clients.
		/// </summary>
		readonly List<ApiClient> added = new List<ApiClient>(), removed = new List<ApiClient>(), changed = new List<ApiClient>();
		/// <summary>
		/// While this is true, CheckedChanged events come from ShowFlags rather than from the user.
		/// </summary>
		bool loading;

		readonly ListView lstClients = new ListView { Name = "lstClients", View = System.Windows.Forms.View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, Dock = DockStyle.Fill };
		readonly CheckBox chkAuth = new CheckBox { Name = "chkAuth", Text = "Authentication calls", AutoSize = true };
		readonly CheckBox chkMgmt = new CheckBox { Name = "chkMgmt", Text = "Management calls", AutoSize = true };
		readonly CheckBox chkAdLookup = new CheckBox { Name = "chkAdLookup", Text = "User lookup in AD", AutoSize = true };
		readonly TextBox txtCertificate = new TextBox { Name = "txtCertificate", Width = 220 };
		readonly TextBox txtClientName = new TextBox { Name = "txtClientName", Width = 140 };
		readonly TextBox txtKey = new TextBox { Name = "txtKey", Width = 330, ReadOnly = true };

		public ApiClientsPage(GalteMexConfigurationSet configSet)
		{
			this.configSet = configSet;
			// The widths are 140 for Client, 180 for Thumbprint and 60 for the rest. The column
			// order fixes the subitem indexes 2–4 that FlagsChanged rewrites.
			foreach (string c in new[] { "Client", "Thumbprint", "Auth", "Mgmt", "AD lookup" })
				lstClients.Columns.Add(c, c == "Thumbprint" ? 180 : c == "Client" ? 140 : 60);
			var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
			bottom.Controls.AddRange(new Control[] { chkAuth, chkMgmt, chkAdLookup, new Label { Text = "Certificate file:", AutoSize = true }, txtCertificate,
				MakeButton("btnBrowse", "Browse...", Browse), MakeButton("btnAdd", "Add", Add), MakeButton("btnRemove", "Remove", Remove),
				new Label { Text = "Shared-key client:", AutoSize = true }, txtClientName, MakeButton("btnAddKey", "Add with key", AddWithKey),
				new Label { Text = "Key:", AutoSize = true }, txtKey });
			Controls.Add(lstClients);
			Controls.Add(bottom);
			lstClients.SelectedIndexChanged += delegate { ShowFlags(); };
			foreach (CheckBox c in new[] { chkAuth, chkMgmt, chkAdLookup })
				c.CheckedChanged += delegate { FlagsChanged(); };
		}

		static Button MakeButton(string name, string text, System.Action click)
		{
			var b = new Button { Name = name, Text = text, AutoSize = true };
			b.Click += delegate { click(); };
			return b;
		}

		public TokenPropertyPage page { get; set; }
		string IPropertyPageControl.MMCGetTitle() { return "API Clients"; }

		void IPropertyPageControl.OnMMCInitialise()
		{
			lstClients.Items.Clear();
			foreach (ApiClient c in configSet.ApiClients)
				AddItem(c);
			ShowFlags();
			// Filling the list from the stored clients does not count as an edit.
			page.Dirty = false;
		}

		bool IPropertyPageControl.OnMMCApply()
		{
			foreach (ApiClient c in removed) configSet.ApiClients.Remove(c);
			foreach (ApiClient c in added) configSet.ApiClients.Add(c);
			// Except(added) skips the new clients, whose current rights are already stored by Add.
			foreach (ApiClient c in changed.Except(added)) configSet.ApiClients.Update(c);
			log.InfoFormat("API clients: {0} added, {1} removed, {2} changed", added.Count, removed.Count, changed.Except(added).Count());
			added.Clear(); removed.Clear(); changed.Clear();
			page.Dirty = false;
			return true;
		}

		void AddItem(ApiClient c)
		{
			// Certificate clients show the simple name from their stored certificate bytes;
			// shared-key clients show SymmetricName.
			string name = c.SymmetricCert ? c.SymmetricName : new X509Certificate2(c.ClientCertificate).GetNameInfo(X509NameType.SimpleName, false);
			var item = new ListViewItem(new[] { name, c.ThumbprintSha1WithSpaces(), YesNo(c.AllowAuthenticationCalls), YesNo(c.AllowManagementCalls), YesNo(c.AllowUserAdLookup) }) { Tag = c };
			lstClients.Items.Add(item);
		}

		static string YesNo(bool b) { return b ? "Yes" : "No"; }

		/// <summary>
		/// MultiSelect is off, so at most one row is selected.
		/// </summary>
		ApiClient Selected { get { return lstClients.SelectedItems.Count == 0 ? null : (ApiClient)lstClients.SelectedItems[0].Tag; } }

		void ShowFlags()
		{
			// Without this flag, the Checked assignments below would raise CheckedChanged, and
			// FlagsChanged would mark the page dirty and put the client in changed.
			loading = true;
			ApiClient c = Selected;
			foreach (CheckBox b in new[] { chkAuth, chkMgmt, chkAdLookup })
				b.Enabled = c != null;
			chkAuth.Checked = c != null && c.AllowAuthenticationCalls;
			chkMgmt.Checked = c != null && c.AllowManagementCalls;
			chkAdLookup.Checked = c != null && c.AllowUserAdLookup;
			// The key is shown only for a shared-key client that has one.
			txtKey.Text = c != null && c.SymmetricCert && c.SymmetricKey != null ? Convert.ToBase64String(c.SymmetricKey) : "";
			loading = false;
		}

		void FlagsChanged()
		{
			ApiClient c = Selected;
			if (loading || c == null)
				return;
			// All three rights are copied from the boxes together, whichever box changed.
			c.AllowAuthenticationCalls = chkAuth.Checked;
			c.AllowManagementCalls = chkMgmt.Checked;
			c.AllowUserAdLookup = chkAdLookup.Checked;
			ListViewItem item = lstClients.SelectedItems[0];
			item.SubItems[2].Text = YesNo(c.AllowAuthenticationCalls);
			item.SubItems[3].Text = YesNo(c.AllowManagementCalls);
			item.SubItems[4].Text = YesNo(c.AllowUserAdLookup);
			// Each client is listed once, however many boxes change.
			if (!changed.Contains(c)) changed.Add(c);
			page.Dirty = true;
		}

		void Browse()
		{
			using (var dlg = new OpenFileDialog { Filter = "Certificates (*.cer;*.crt;*.der;*.pem)|*.cer;*.crt;*.der;*.pem|All files|*.*" })
				if (dlg.ShowDialog(this) == DialogResult.OK)
					txtCertificate.Text = dlg.FileName;
		}

		void Add()
		{
			try
			{
				// A missing file or one that doesn't parse as a certificate ends up in the catch,
				// and nothing is added. Only the certificate's raw bytes are stored.
				var cert = new X509Certificate2(File.ReadAllBytes(txtCertificate.Text.Trim()));
				AddClient(new ApiClient { SymmetricCert = false, ClientCertificate = cert.RawData });
				txtCertificate.Text = "";
			}
			catch (Exception e)
			{
				ExceptionMessageBoxWrapper.Show(e, "Could not read the certificate", log, this);
			}
		}

		/// <summary>A REST client (getchallenge/newsession by name) with a new random 256-bit key.</summary>
		void AddWithKey()
		{
			string name = txtClientName.Text.Trim();
			if (name.Length == 0)
				return;
			// 32 bytes make 256 bits. Their base64 form, which ShowFlags puts in txtKey once
			// AddClient selects the client, is 44 characters.
			byte[] key = new byte[32];
			using (var rng = new RNGCryptoServiceProvider())
				rng.GetBytes(key);
			AddClient(new ApiClient { SymmetricCert = true, SymmetricName = name, SymmetricKey = key });
			txtClientName.Text = "";
		}

		void AddClient(ApiClient c)
		{
			added.Add(c);
			AddItem(c);
			// The new row is the last one, and selecting it makes it Selected for ShowFlags.
			lstClients.Items[lstClients.Items.Count - 1].Selected = true;
			// The boxes are set for the new client here, not left to SelectedIndexChanged, which Mono's list
			// doesn't always raise for a selection made in code; else they keep the last client's rights.
			ShowFlags();
			page.Dirty = true;
		}

		void Remove()
		{
			ApiClient c = Selected;
			if (c == null)
				return;
			// A client added since the last Apply is simply dropped; any other is marked to be
			// removed from the set.
			if (!added.Remove(c))
				removed.Add(c);
			// Dropped from changed so that Apply does not update a client it is removing.
			changed.Remove(c);
			lstClients.Items.Remove(lstClients.SelectedItems[0]);
			ShowFlags();
			page.Dirty = true;
		}
	}
}
