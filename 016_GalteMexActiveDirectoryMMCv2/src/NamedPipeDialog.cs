using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace GalteMex.ActiveDirectory.MMCv2
{
	/// <summary>
	/// Edits the delivery settings of the SMS service (SMPP*, HTTP*, SMTP*, SendFlags and the directory
	/// attributes the phone number and e-mail come from) in the dictionary the Two-Phase page writes. OK
	/// stores the edits in it; Cancel leaves it as it was.
	/// </summary>
	class NamedPipeDialog : InputDialog
	{
		readonly Dictionary<string, string> settings;
		readonly DataGridView grid = new DataGridView
		{
			Name = "grid", Width = 460, Height = 360, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
			RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
		};

		public NamedPipeDialog(ref Dictionary<string, string> settings) : base("SMS Delivery Settings")
		{
			this.settings = settings;
			grid.Columns.Add("Setting", "Setting");
			grid.Columns.Add("Value", "Value");
			grid.Columns[0].ReadOnly = true;
			var shown = new Dictionary<string, string>(settings);
			if (!shown.ContainsKey("DestPhoneADSource")) shown["DestPhoneADSource"] = "[mobile]";
			if (!shown.ContainsKey("DestEmailADSource")) shown["DestEmailADSource"] = "[email]";
			foreach (var kv in shown)
				grid.Rows.Add(kv.Key, kv.Value);
			AddRow(null, grid);
		}

		protected override bool ValidateInput()
		{
			grid.EndEdit();
			foreach (DataGridViewRow row in grid.Rows)
				settings[(string)row.Cells[0].Value] = Convert.ToString(row.Cells[1].Value) ?? "";
			return true;
		}
	}
}
