/*
 * Copies the YubiKey importer's settings into the checkboxes and slot buttons when the page opens,
 * and writes them back on Next before going to ProgramYubikeys. Both methods cast the importer to
 * ImportYubikeyViaReprogramming.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.Library;

namespace GalteMex.ActiveDirectory.GUI.Import
{
	/// <summary>
	/// Settings used when YubiKeys are reprogrammed: self-assignment, Enter after the output and
	/// the configuration slot.
	/// </summary>
	internal class YubikeySettings : UserControl, IImportWizardPage
	{
		private CheckBox chkEnableSelfAssignment;
		private CheckBox chkTypeEnter;
		private GroupBox grpSlot;
		private RadioButton rbSlot1;
		private RadioButton rbSlot2;

		public YubikeySettings()
		{
			InitializeComponent();
		}

		public void OnOpened(Importer importer, GalteMexPartition partition)
		{
			var yubikeyImporter = (ImportYubikeyViaReprogramming)importer;
			chkEnableSelfAssignment.Checked = yubikeyImporter.EnableSelfAssignment;
			chkTypeEnter.Checked = yubikeyImporter.TypeEnter;
			// If the stored slot is neither 1 nor 2, neither button is checked.
			rbSlot1.Checked = yubikeyImporter.Slot == 1;
			rbSlot2.Checked = yubikeyImporter.Slot == 2;
		}

		public Type OnNext(ref Importer importer)
		{
			var yubikeyImporter = (ImportYubikeyViaReprogramming)importer;
			yubikeyImporter.EnableSelfAssignment = chkEnableSelfAssignment.Checked;
			yubikeyImporter.TypeEnter = chkTypeEnter.Checked;
			// Any state other than slot 2 checked, including neither button checked, is saved as
			// slot 1.
			yubikeyImporter.Slot = (short)(rbSlot2.Checked ? 2 : 1);
			return typeof(ProgramYubikeys);
		}

		public void OnBack()
		{
		}

		private void InitializeComponent()
		{
			this.chkEnableSelfAssignment = new CheckBox();
			this.chkTypeEnter = new CheckBox();
			this.grpSlot = new GroupBox();
			this.rbSlot1 = new RadioButton();
			this.rbSlot2 = new RadioButton();
			this.grpSlot.SuspendLayout();
			this.SuspendLayout();
			// 
			// chkEnableSelfAssignment
			// 
			this.chkEnableSelfAssignment.AutoSize = true;
			this.chkEnableSelfAssignment.Location = new Point(8, 8);
			this.chkEnableSelfAssignment.Name = "chkEnableSelfAssignment";
			this.chkEnableSelfAssignment.Text = "Allow users to assign the YubiKeys to themselves";
			// 
			// chkTypeEnter
			// 
			this.chkTypeEnter.AutoSize = true;
			this.chkTypeEnter.Location = new Point(8, 34);
			this.chkTypeEnter.Name = "chkTypeEnter";
			this.chkTypeEnter.Text = "Press Enter after the one-time password";
			// 
			// grpSlot
			// 
			this.grpSlot.Controls.Add(this.rbSlot1);
			this.grpSlot.Controls.Add(this.rbSlot2);
			this.grpSlot.Location = new Point(8, 64);
			this.grpSlot.Name = "grpSlot";
			this.grpSlot.Size = new Size(300, 76);
			this.grpSlot.Text = "Configuration slot";
			// 
			// rbSlot1
			// 
			this.rbSlot1.AutoSize = true;
			this.rbSlot1.Location = new Point(12, 20);
			this.rbSlot1.Name = "rbSlot1";
			this.rbSlot1.Text = "Slot 1 (short press)";
			// 
			// rbSlot2
			// 
			this.rbSlot2.AutoSize = true;
			this.rbSlot2.Location = new Point(12, 44);
			this.rbSlot2.Name = "rbSlot2";
			this.rbSlot2.Text = "Slot 2 (long press)";
			// 
			// YubikeySettings
			// 
			this.Controls.Add(this.chkEnableSelfAssignment);
			this.Controls.Add(this.chkTypeEnter);
			this.Controls.Add(this.grpSlot);
			this.Name = "YubikeySettings";
			this.Size = new Size(328, 178);
			this.grpSlot.ResumeLayout(false);
			this.grpSlot.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
