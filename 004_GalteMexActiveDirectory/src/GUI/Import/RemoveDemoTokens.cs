/*
 * Offers to delete demo tokens and ends the wizard. Each checkbox is ticked and enabled only when
 * the importer reports that kind of demo token. OnNext deletes the ticked kinds and returns null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.Library;

namespace GalteMex.ActiveDirectory.GUI.Import
{
	/// <summary>
	/// Offers to delete the sample and demo tokens that the directory still holds.
	/// </summary>
	internal class RemoveDemoTokens : UserControl, IImportWizardPage
	{
		private Label lblPrompt;
		private CheckBox chkSoftTokens;
		private CheckBox chkHardTokens;

		public RemoveDemoTokens()
		{
			InitializeComponent();
		}

		public void OnOpened(Importer importer, GalteMexPartition partition)
		{
			var wizard = ((ImportTokensWizard)FindForm()).Wizard;
			wizard.BackEnabled = false;

			// A kind that is not reported stays unticked and disabled, so it cannot be deleted
			// from this page.
			chkSoftTokens.Enabled = chkSoftTokens.Checked = importer.HasDemoSoftTokens;
			chkHardTokens.Enabled = chkHardTokens.Checked = importer.HasDemoHardTokens;
		}

		public Type OnNext(ref Importer importer)
		{
			if (chkSoftTokens.Checked)
				importer.DeleteDemoSoftTokens();
			if (chkHardTokens.Checked)
				importer.DeleteDemoHardTokens();
			return null;
		}

		public void OnBack()
		{
		}

		private void InitializeComponent()
		{
			this.lblPrompt = new Label();
			this.chkSoftTokens = new CheckBox();
			this.chkHardTokens = new CheckBox();
			this.SuspendLayout();
			// 
			// lblPrompt
			// 
			this.lblPrompt.Location = new Point(12, 20);
			this.lblPrompt.Name = "lblPrompt";
			this.lblPrompt.Size = new Size(450, 40);
			this.lblPrompt.Text = "The directory still holds sample and demo tokens. Select the ones to delete, then click Next.";
			// 
			// chkSoftTokens
			// 
			this.chkSoftTokens.AutoSize = true;
			this.chkSoftTokens.Location = new Point(24, 70);
			this.chkSoftTokens.Name = "chkSoftTokens";
			this.chkSoftTokens.Text = "Delete the demo mobile soft tokens";
			// 
			// chkHardTokens
			// 
			this.chkHardTokens.AutoSize = true;
			this.chkHardTokens.Location = new Point(24, 96);
			this.chkHardTokens.Name = "chkHardTokens";
			this.chkHardTokens.Text = "Delete the sample hardware tokens";
			// 
			// RemoveDemoTokens
			// 
			this.Controls.Add(this.lblPrompt);
			this.Controls.Add(this.chkSoftTokens);
			this.Controls.Add(this.chkHardTokens);
			this.Name = "RemoveDemoTokens";
			this.Size = new Size(476, 329);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
