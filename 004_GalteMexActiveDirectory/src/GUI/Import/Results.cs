/*
 * Shows the importer's counters, any failure message and the captured import log. It then chooses
 * between the demo token page and the end of the wizard.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.Library;

namespace GalteMex.ActiveDirectory.GUI.Import
{
	/// <summary>
	/// Shows the counts, the error and the log of the import. Goes on to the demo token page when
	/// the directory held demo tokens.
	/// </summary>
	internal class Results : UserControl, IImportWizardPage
	{
		private Label lblSummary;
		private TextBox txtLog;

		public Results()
		{
			InitializeComponent();
		}

		public void OnOpened(Importer importer, GalteMexPartition partition)
		{
			var wizard = ((ImportTokensWizard)FindForm()).Wizard;
			wizard.BackEnabled = false;

			string summary = string.Format("Imported: {0}    Already existing: {1}    Errors: {2}    Warnings: {3}",
				importer.NumImported, importer.NumAlreadyExisting, importer.NumErrors, importer.NumWarnings);
			if (importer.ImportException != null)
				summary += Environment.NewLine + "The import failed: " + importer.ImportException.Message;
			lblSummary.Text = summary;
			// A null log shows as empty. Line ends are first reduced to \n and then widened to the
			// platform newline, so the multiline box breaks every line whatever mix the log used.
			txtLog.Text = (importer.ImportLog ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
		}

		public Type OnNext(ref Importer importer)
		{
			// Returning null makes this the final page when no demo tokens of either kind were
			// reported.
			if (importer.HasDemoSoftTokens || importer.HasDemoHardTokens)
				return typeof(RemoveDemoTokens);
			return null;
		}

		public void OnBack()
		{
		}

		private void InitializeComponent()
		{
			this.lblSummary = new Label();
			this.txtLog = new TextBox();
			this.SuspendLayout();
			// 
			// lblSummary
			// 
			this.lblSummary.Location = new Point(8, 0);
			this.lblSummary.Name = "lblSummary";
			this.lblSummary.Size = new Size(451, 44);
			// 
			// txtLog
			// 
			this.txtLog.Location = new Point(8, 48);
			this.txtLog.Multiline = true;
			this.txtLog.Name = "txtLog";
			this.txtLog.ReadOnly = true;
			this.txtLog.ScrollBars = ScrollBars.Both;
			this.txtLog.Size = new Size(451, 240);
			this.txtLog.WordWrap = false;
			// 
			// Results
			// 
			this.Controls.Add(this.lblSummary);
			this.Controls.Add(this.txtLog);
			this.Name = "Results";
			this.Size = new Size(467, 295);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
