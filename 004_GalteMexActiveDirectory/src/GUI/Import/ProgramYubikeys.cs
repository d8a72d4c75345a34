/*
 * Tries to create the YubiKey configuration component when the page opens, and keeps and shows any
 * failure. While that failure stands, Next is refused and the wizard cannot go on to Progress.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.Library;
using YubiKcomLib;

namespace GalteMex.ActiveDirectory.GUI.Import
{
	/// <summary>
	/// Opens the YubiKey configuration component (YubiKcomLib). Without it no YubiKey can be
	/// programmed, so the page does not let the wizard go on.
	/// </summary>
	internal class ProgramYubikeys : UserControl, IImportWizardPage
	{
		private Label lblStatus;
		private Exception componentError;

		public ProgramYubikeys()
		{
			InitializeComponent();
		}

		public void OnOpened(Importer importer, GalteMexPartition partition)
		{
			try
			{
				OpenYubikeyComponent();
				// Cleared on each successful open, so a failure from an earlier visit does not
				// block a later one.
				componentError = null;
				lblStatus.Text = "Insert the YubiKeys to program one at a time, then click Next.";
			}
			catch (Exception e)
			{
				componentError = e;
				lblStatus.Text = "The YubiKey programming component is not available: " + e.Message;
			}
		}

		/// <summary>
		/// Not inlined, so an error loading the component is raised inside this call, where the
		/// catch in OnOpened handles it.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void OpenYubikeyComponent()
		{
			// The object is created only to test that the component works; it is not kept.
			YubiKeyConfig config = new YubiKeyConfig();
		}

		public Type OnNext(ref Importer importer)
		{
			if (componentError != null)
				throw new PageValidationError("YubiKeys cannot be programmed on this computer: " + componentError.Message);
			return typeof(Progress);
		}

		public void OnBack()
		{
		}

		private void InitializeComponent()
		{
			this.lblStatus = new Label();
			this.SuspendLayout();
			// 
			// lblStatus
			// 
			this.lblStatus.Location = new Point(12, 8);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new Size(450, 120);
			// 
			// ProgramYubikeys
			// 
			this.Controls.Add(this.lblStatus);
			this.Name = "ProgramYubikeys";
			this.Size = new Size(476, 260);
			this.ResumeLayout(false);
		}
	}
}
