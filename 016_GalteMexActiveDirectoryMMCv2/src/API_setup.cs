// The bypass table of the Desktop Login page (setting "BypassHashTable") held in memory, and the dialog that edits
// it. Per user: a 21-byte lead-in, the time the user's bypass ends as ASCII "yyyy-MM-ddTHH:mm:ssZ" (UTC) and a
// NUL (all zero: no end), followed by 20-byte SHA-1 hashes of the user's bypass codes (UTF-8).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace API_setup
{
	/// <summary>
	/// Users are kept in a case-insensitive sorted dictionary, so getUsernames returns the names in
	/// order and "Alice" and "alice" share one entry, spelled as it was first added. Each entry
	/// keeps its lead-in and its hash list apart, and getHashes joins them.
	/// </summary>
	public class BypassFromMemory
	{
		/// <summary>
		/// The 20 characters of TimeFormat plus one NUL fill the 21-byte lead-in; 20 is the SHA-1
		/// digest size that appendHash requires.
		/// </summary>
		const int LeadInLength = 21, HashLength = 20;
		const string TimeFormat = "yyyy-MM-ddTHH:mm:ssZ";

		class Entry
		{
			/// <summary>
			/// A new entry's lead-in is all zero, which GetBypassEnd reads as no end.
			/// </summary>
			public byte[] LeadIn = new byte[LeadInLength];
			public readonly List<byte[]> Hashes = new List<byte[]>();
		}

		readonly SortedDictionary<string, Entry> users = new SortedDictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// With create false an unknown user gives null and the table is unchanged; with create
		/// true an empty entry is added and returned.
		/// </summary>
		Entry Get(string username, bool create)
		{
			Entry e;
			if (!users.TryGetValue(username, out e) && create)
				users[username] = e = new Entry();
			return e;
		}

		public string[] getUsernames() { return users.Keys.ToArray(); }

		/// <summary>
		/// An unknown user counts 0 and is not added.
		/// </summary>
		public int getHashCount(string username) { Entry e = Get(username, false); return e == null ? 0 : e.Hashes.Count; }

		/// <summary>The lead-in followed by the hashes, as the table stores them.</summary>
		public byte[] getHashes(string username)
		{
			// An unknown user gets a throwaway entry, so the result is 21 zero bytes and no user
			// is created. A user with 2 hashes gives 21 + 40 = 61 bytes.
			Entry e = Get(username, false) ?? new Entry();
			return e.LeadIn.Concat(e.Hashes.SelectMany(h => h)).ToArray();
		}

		/// <summary>Takes the user's lead-in from the first 21 bytes of data (creating the user).</summary>
		public void setBypassTime(string username, byte[] data)
		{
			// Shorter data is padded with zeros and longer data is cut at 21 bytes. Empty data, as
			// SetBypassEnd passes for no end, leaves it all zero.
			var leadIn = new byte[LeadInLength];
			Array.Copy(data, leadIn, Math.Min(LeadInLength, data.Length));
			Get(username, true).LeadIn = leadIn;
		}

		public void appendHash(string username, byte[] hash)
		{
			if (hash == null || hash.Length != HashLength)
				throw new ArgumentException("a bypass hash is 20 bytes", "hash");
			// The stored hash is a copy, so later changes to the caller's array don't reach the
			// table. Duplicate hashes are not checked.
			Get(username, true).Hashes.Add((byte[])hash.Clone());
		}

		internal void AddUser(string username) { Get(username, true); }
		/// <summary>
		/// Removing a name that isn't there does nothing.
		/// </summary>
		internal void RemoveUser(string username) { users.Remove(username); }
		/// <summary>
		/// Only the hashes go; the lead-in, and so the bypass end, stays.
		/// </summary>
		internal void ClearHashes(string username) { Get(username, true).Hashes.Clear(); }

		internal void AddCode(string username, string code)
		{
			// A SHA-1 digest is always 20 bytes, so appendHash's length check passes.
			using (SHA1 sha = SHA1.Create())
				appendHash(username, sha.ComputeHash(Encoding.UTF8.GetBytes(code)));
		}

		/// <summary>When the user's bypass ends (UTC); null for no end.</summary>
		internal DateTime? GetBypassEnd(string username)
		{
			// Create is true here, so asking about an unknown user adds them. An all-zero lead-in
			// trims to nothing, fails the parse and gives null.
			string s = Encoding.ASCII.GetString(Get(username, true).LeadIn).TrimEnd('\0');
			DateTime t;
			// The parsed time is returned with Kind Utc.
			return DateTime.TryParseExact(s, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t) ? t : (DateTime?)null;
		}

		internal void SetBypassEnd(string username, DateTime? endUtc)
		{
			// The formatted time is 20 ASCII bytes, and setBypassTime pads them with the one NUL.
			setBypassTime(username, endUtc == null ? new byte[0] : Encoding.ASCII.GetBytes(endUtc.Value.ToUniversalTime().ToString(TimeFormat, CultureInfo.InvariantCulture)));
		}
	}

	/// <summary>Edits the bypass table in place: users, when each user's bypass ends, and their bypass codes.</summary>
	public class bypass : Form
	{
		/// <summary>
		/// Every edit goes straight into this table, and the dialog has no cancel step that could
		/// undo it.
		/// </summary>
		readonly BypassFromMemory table;
		readonly ListBox lstUsers = new ListBox { Name = "lstUsers", Width = 200, Height = 200 };
		readonly TextBox txtUser = new TextBox { Name = "txtUser", Width = 200 };
		readonly TextBox txtCode = new TextBox { Name = "txtCode", Width = 200 };
		readonly DateTimePicker dtEnd = new DateTimePicker { Name = "dtEnd", ShowCheckBox = true, Checked = false, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm", Width = 200 };
		readonly Label lblCodes = new Label { Name = "lblCodes", AutoSize = true };

		public bypass(BypassFromMemory table)
		{
			this.table = table;
			Text = "Bypass Codes";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = MaximizeBox = false;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			var right = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
			right.Controls.AddRange(new Control[] {
				new Label { Text = "User name:", AutoSize = true }, txtUser, Button("btnAddUser", "Add user", AddUser), Button("btnRemoveUser", "Remove user", RemoveUser),
				new Label { Text = "Bypass ends (local time):", AutoSize = true }, dtEnd,
				new Label { Text = "Bypass code:", AutoSize = true }, txtCode, Button("btnAddCode", "Add code", AddCode), Button("btnClearCodes", "Clear codes", ClearCodes),
				lblCodes, Button("btnClose", "Close", () => DialogResult = DialogResult.OK) });
			var all = new FlowLayoutPanel { AutoSize = true, Padding = new Padding(8) };
			all.Controls.AddRange(new Control[] { lstUsers, right });
			Controls.Add(all);
			lstUsers.SelectedIndexChanged += delegate { ShowUser(); };
			// Changing the picker rewrites the selected user's lead-in at once. An unchecked box
			// stores no end.
			dtEnd.ValueChanged += delegate { if (Current != null) table.SetBypassEnd(Current, dtEnd.Checked ? dtEnd.Value.ToUniversalTime() : (DateTime?)null); };
			LoadUsers(null);
		}

		static Button Button(string name, string text, System.Action click)
		{
			var b = new Button { Name = name, Text = text, AutoSize = true };
			b.Click += delegate { click(); };
			return b;
		}

		/// <summary>
		/// This is null when no user is selected, and each handler below returns early in that
		/// case.
		/// </summary>
		string Current { get { return lstUsers.SelectedItem as string; } }

		void LoadUsers(string select)
		{
			lstUsers.Items.Clear();
			lstUsers.Items.AddRange(table.getUsernames());
			// When select is null, or is a name not in the list, no user is selected. ShowUser is
			// called directly so the controls match even when no selection event fires.
			lstUsers.SelectedItem = select;
			ShowUser();
		}

		void ShowUser()
		{
			string u = Current;
			DateTime? end = u == null ? null : table.GetBypassEnd(u);
			dtEnd.Enabled = u != null;
			dtEnd.Checked = end != null;
			// With no end, the picker is unchecked but keeps its previous value.
			if (end != null) dtEnd.Value = end.Value.ToLocalTime();
			lblCodes.Text = u == null ? "" : string.Format("{0} bypass code(s) stored", table.getHashCount(u));
		}

		void AddUser()
		{
			// Adding a name that already exists, in any case, keeps that user's entry, including
			// its end and codes.
			string u = txtUser.Text.Trim();
			if (u.Length == 0) return;
			table.AddUser(u);
			txtUser.Text = "";
			LoadUsers(u);
		}

		void RemoveUser()
		{
			if (Current == null) return;
			table.RemoveUser(Current);
			LoadUsers(null);
		}

		void AddCode()
		{
			// The code is hashed as typed, without trimming.
			if (Current == null || txtCode.Text.Length == 0) return;
			table.AddCode(Current, txtCode.Text);
			txtCode.Text = "";
			ShowUser();
		}

		void ClearCodes()
		{
			if (Current == null) return;
			table.ClearHashes(Current);
			ShowUser();
		}
	}
}
