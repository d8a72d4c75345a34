// Dialogs of the Miscellaneous settings: a raw user name (when RawUsernames is on) and the mobile soft-token settings
// the snap-in reads (SoftTokenMultiUserMode, SoftTokenLinkBase, SoftTokenLinkExpiry).
using System;
using System.Text;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.Library;

namespace GalteMex.ActiveDirectory.MMCv2.Misc_controls
{
	/// <summary>A user name typed as it is stored, instead of picked from the directory.</summary>
	class SetRawUsername : InputDialog
	{
		readonly TextBox txtUsername;

		internal SetRawUsername() : base("User name")
		{
			txtUsername = AddRow("User name:", new TextBox { Name = "txtUsername" });
		}

		public string GetRawUsername() { return txtUsername.Text.Trim(); }

		protected override bool ValidateInput()
		{
			return GetRawUsername().Length > 0 || Refuse("Please enter a user name.");
		}
	}

	/// <summary>
	/// Public settings of hosted mobile soft tokens: several profiles per device (one byte, 1 = on), the
	/// provisioning link base (ASCII; empty removes it, so the built-in default applies) and the link expiry in
	/// minutes (UInt32, 1 to 1440).
	/// </summary>
	class SoftTokenConfig : InputDialog
	{
		readonly GalteMexConfigurationSet configSet;
		readonly CheckBox chkMultiUser;
		readonly TextBox txtLinkBase;
		readonly NumericUpDown numExpiry;

		internal SoftTokenConfig(GalteMexConfigurationSet configSet) : base("Soft Token Settings")
		{
			this.configSet = configSet;
			chkMultiUser = AddRow(null, new CheckBox { Name = "chkMultiUser", Text = "One device holds profiles of several users", AutoSize = true });
			txtLinkBase = AddRow("Provisioning link base:", new TextBox { Name = "txtLinkBase" });
			numExpiry = AddRow("Link expiry (minutes):", new NumericUpDown { Name = "numExpiry", Minimum = 1, Maximum = 1440, Value = 20 });

			byte[] v = configSet.GetPublicSetting("SoftTokenMultiUserMode");
			chkMultiUser.Checked = v != null && v.Length > 0 && v[0] == 1;
			v = configSet.GetPublicSetting("SoftTokenLinkBase");
			if (v != null)
				txtLinkBase.Text = Encoding.ASCII.GetString(v);
			v = configSet.GetPublicSetting("SoftTokenLinkExpiry");
			if (v != null)
			{
				Array.Resize(ref v, 4);
				numExpiry.Value = Math.Max(numExpiry.Minimum, Math.Min(numExpiry.Maximum, BitConverter.ToUInt32(v, 0)));
			}
		}

		protected override bool ValidateInput()
		{
			string linkBase = txtLinkBase.Text.Trim();
			if (linkBase.Length > 0 && !Uri.IsWellFormedUriString(linkBase, UriKind.Absolute))
				return Refuse("The provisioning link base must be an absolute URL.");
			configSet.SetPublicSetting("SoftTokenMultiUserMode", new byte[] { (byte)(chkMultiUser.Checked ? 1 : 0) });
			configSet.SetPublicSetting("SoftTokenLinkBase", linkBase.Length > 0 ? Encoding.ASCII.GetBytes(linkBase) : null);
			configSet.SetPublicSetting("SoftTokenLinkExpiry", BitConverter.GetBytes((uint)numExpiry.Value));
			return true;
		}
	}
}
