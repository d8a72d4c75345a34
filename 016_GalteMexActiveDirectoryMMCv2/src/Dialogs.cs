// The snap-in's small input dialogs its callers name (new container, PIN, serial search, admin instance, new role),
// laid out in code on a common base: labelled rows stacked top-down, OK and Cancel at the bottom.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.Library;

namespace GalteMex.ActiveDirectory.MMCv2
{
	/// <summary>Base of the input dialogs. OK closes with DialogResult.OK only when ValidateInput agrees.</summary>
	class InputDialog : Form
	{
		readonly TableLayoutPanel table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(8) };
		protected readonly Button btnOK = new Button { Name = "btnOK", Text = "OK" };
		protected readonly Button btnCancel = new Button { Name = "btnCancel", Text = "Cancel", DialogResult = DialogResult.Cancel };

		protected InputDialog(string title)
		{
			Text = title;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = MaximizeBox = ShowInTaskbar = false;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			AcceptButton = btnOK;
			CancelButton = btnCancel;
			btnOK.Click += delegate
			{
				if (ValidateInput())
					DialogResult = DialogResult.OK;
			};
			var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Bottom };
			buttons.Controls.AddRange(new Control[] { btnCancel, btnOK });
			Controls.Add(table);
			Controls.Add(buttons);
		}

		/// <summary>Adds a row: the label (none when null) and the control, which is returned.</summary>
		protected T AddRow<T>(string label, T control) where T : Control
		{
			if (control is TextBox || control is ComboBox)
				control.Width = 260;
			if (label != null)
				table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
			table.Controls.Add(control);
			if (label == null)
				table.SetColumnSpan(control, 2);
			return control;
		}

		protected virtual bool ValidateInput() { return true; }

		protected bool Refuse(string message)
		{
			MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return false;
		}
	}

	/// <summary>Name of a new subcontainer of a tokens container.</summary>
	class NewContainer : InputDialog
	{
		readonly TextBox txtName;

		internal NewContainer(TokensContainer parent) : base("New Container")
		{
			AddRow(null, new Label { Text = "Create in: " + parent.DisplayName, AutoSize = true });
			txtName = AddRow("Name:", new TextBox { Name = "txtName" });
		}

		public string ChosenName { get { return txtName.Text.Trim(); } }

		protected override bool ValidateInput()
		{
			return ChosenName.Length > 0 || Refuse("Please enter a name for the container.");
		}
	}

	/// <summary>A new PIN, entered twice.</summary>
	class SetPinDialog : InputDialog
	{
		readonly TextBox txtPIN, txtConfirm;

		internal SetPinDialog() : base("Set PIN")
		{
			txtPIN = AddRow("New PIN:", new TextBox { Name = "txtPIN", UseSystemPasswordChar = true });
			txtConfirm = AddRow("Confirm PIN:", new TextBox { Name = "txtConfirm", UseSystemPasswordChar = true });
		}

		public string NewPIN { get { return txtPIN.Text; } }

		protected override bool ValidateInput()
		{
			if (txtPIN.Text.Length == 0)
				return Refuse("Please enter a PIN.");
			return txtPIN.Text == txtConfirm.Text || Refuse("The PINs do not match.");
		}
	}

	/// <summary>A serial number, or a YubiKey's output, to search for.</summary>
	class FindBySerial : InputDialog
	{
		readonly TextBox txtSerial;

		internal FindBySerial() : base("Find tokens by serial")
		{
			txtSerial = AddRow("Serial number or YubiKey output:", new TextBox { Name = "txtSerial" });
		}

		public string EnteredText { get { return txtSerial.Text.Trim(); } }
	}

	/// <summary>The GalteMex server (host:port) to connect to, optionally kept as the domain's default.</summary>
	class ChooseAdminInstance : InputDialog
	{
		readonly ComboBox cmbInstance;
		readonly CheckBox chkDefault;

		internal ChooseAdminInstance() : base("Connect to GalteMex Server")
		{
			cmbInstance = AddRow("Server (host:port):", new ComboBox { Name = "cmbInstance" });
			chkDefault = AddRow(null, new CheckBox { Name = "chkDefault", Text = "Make this the Primary GalteMex Server for this domain", AutoSize = true });
			try
			{
				cmbInstance.Items.AddRange(GalteMexInstance.GetAllInstancesInForest().Select(i => (object)i.HostAndPort).ToArray());
			}
			catch (Exception)
			{
				// no published instances: the server is typed in
			}
		}

		public GalteMexInstance SelectedInstance { get; private set; }
		public bool ShouldMakeDefault { get { return chkDefault.Checked; } }

		protected override bool ValidateInput()
		{
			string[] parts = cmbInstance.Text.Trim().Split(':');
			int port;
			if (parts.Length != 2 || parts[0].Length == 0 || !int.TryParse(parts[1], out port) || port <= 0 || port > 65535)
				return Refuse("Please enter the server as host:port.");
			SelectedInstance = new GalteMexInstance(parts[0], port);
			return true;
		}
	}

	/// <summary>Name of a new GalteMex role; null when cancelled.</summary>
	class AddRoles : InputDialog
	{
		readonly TextBox txtRole;

		internal AddRoles() : base("Add Role")
		{
			txtRole = AddRow("Role name:", new TextBox { Name = "txtRole" });
		}

		public string RoleName { get { return DialogResult == DialogResult.OK ? txtRole.Text.Trim() : null; } }
	}

	/// <summary>A user and the GalteMex role to add the user to (AdminDelegationPage).</summary>
	class UserSelectWithGroupSpecial : InputDialog
	{
		readonly ComboBox cmbRole;
		readonly TextBox txtUser;
		public PickedUser pickedUser;
		public string galteMexRoleName;

		internal UserSelectWithGroupSpecial(IEnumerable<string> roles) : base("Add Administrator")
		{
			cmbRole = AddRow("Role:", new ComboBox { Name = "cmbRole", DropDownStyle = ComboBoxStyle.DropDownList });
			cmbRole.Items.AddRange(roles.Cast<object>().ToArray());
			txtUser = AddRow("User or group:", new TextBox { Name = "txtUser", ReadOnly = true });
			Button pick = AddRow(null, new Button { Name = "btnPick", Text = "Pick...", AutoSize = true });
			pick.Click += delegate
			{
				PickedUser u = Utils.ShowPickAllDialog(this);
				if (u != null)
				{
					pickedUser = u;
					txtUser.Text = u.DisplayName;
				}
			};
		}

		protected override bool ValidateInput()
		{
			if (pickedUser == null || cmbRole.SelectedItem == null)
				return Refuse("Please pick a user or group and a role.");
			galteMexRoleName = (string)cmbRole.SelectedItem;
			return true;
		}
	}
}
