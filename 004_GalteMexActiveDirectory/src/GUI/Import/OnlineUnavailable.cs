/*
 * A notice page on the online route that shows a fixed message. Its OnNext returns null, so it
 * ends the wizard without importing anything.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.Library;

namespace GalteMex.ActiveDirectory.GUI.Import
{
	/// <summary>
	/// Notice page: online import is not available yet (ImportOnline imports nothing).
	/// </summary>
	internal class OnlineUnavailable : UserControl, IImportWizardPage
	{
		private Label lblNotice;

		public OnlineUnavailable()
		{
			InitializeComponent();
		}

		public void OnOpened(Importer importer, GalteMexPartition partition)
		{
		}

		public Type OnNext(ref Importer importer)
		{
			return null;
		}

		public void OnBack()
		{
		}

		private void InitializeComponent()
		{
			this.lblNotice = new Label();
			this.SuspendLayout();
			// 
			// lblNotice
			// 
			this.lblNotice.Dock = DockStyle.Fill;
			this.lblNotice.Name = "lblNotice";
			this.lblNotice.Text = "Online import is not available yet. Please import your tokens from a file.";
			// 
			// OnlineUnavailable
			// 
			this.Controls.Add(this.lblNotice);
			this.Name = "OnlineUnavailable";
			this.Size = new Size(332, 287);
			this.ResumeLayout(false);
		}
	}
}
