using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.Library;

namespace GalteMex.ActiveDirectory.GUI.Import
{
	/// <summary>
	/// Runs the import on a worker thread and shows its progress. Next and Back stay disabled
	/// until the import ends, then the wizard moves on to the results by itself. Cancel stays
	/// disabled: what was imported stays imported, and the final page enables it as "Close".
	/// </summary>
	internal class Progress : UserControl, IImportWizardPage
	{
		private Label lblStatus;
		private ProgressBar progressBar;
		private volatile bool running;

		public Progress()
		{
			InitializeComponent();
		}

		public void OnOpened(Importer importer, GalteMexPartition partition)
		{
			var wizard = ((ImportTokensWizard)FindForm()).Wizard;
			wizard.NextEnabled = false;
			wizard.BackEnabled = false;
			wizard.CancelEnabled = false;
			progressBar.Value = 0;
			lblStatus.Text = "Importing...";
			running = true;

			var worker = new Thread(delegate()
			{
				importer.Import(delegate(int percentDone, string status)
				{
					BeginInvoke((MethodInvoker)delegate
					{
						progressBar.Value = Math.Max(0, Math.Min(100, percentDone));
						lblStatus.Text = status;
					});
				});
				BeginInvoke((MethodInvoker)delegate
				{
					running = false;
					lblStatus.Text = importer.ImportException == null ? "Import finished." : "Import failed.";
					wizard.NextEnabled = true;
					wizard.Next();
				});
			});
			worker.IsBackground = true;
			worker.Name = "Import";
			worker.Start();
		}

		public Type OnNext(ref Importer importer)
		{
			if (running)
				throw new PageValidationError("The import is still running.");
			return typeof(Results);
		}

		public void OnBack()
		{
		}

		private void InitializeComponent()
		{
			this.lblStatus = new Label();
			this.progressBar = new ProgressBar();
			this.SuspendLayout();
			// 
			// lblStatus
			// 
			this.lblStatus.Location = new Point(12, 10);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new Size(446, 40);
			// 
			// progressBar
			// 
			this.progressBar.Location = new Point(12, 56);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new Size(446, 23);
			// 
			// Progress
			// 
			this.Controls.Add(this.lblStatus);
			this.Controls.Add(this.progressBar);
			this.Name = "Progress";
			this.Size = new Size(470, 289);
			this.ResumeLayout(false);
		}
	}
}
