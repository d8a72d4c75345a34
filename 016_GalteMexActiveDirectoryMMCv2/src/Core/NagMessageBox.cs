/*
 * Shows a fixed-size warning or error dialog whose OK button counts down. The constructor sets a
 * UTC deadline, and a 250 ms timer calls UpdateButton. UpdateButton keeps OK disabled and shows
 * the seconds left until the deadline passes, then stops the timer. OnFormClosing cancels any
 * close before then, except a Windows shutdown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalteMex.ActiveDirectory.MMCv2.Core
{
	/// <summary>
	/// Licensing message box whose OK button stays disabled, and which refuses to close, until nagSeconds have
	/// passed. Zero seconds shows it without a wait.
	/// </summary>
	class NagMessageBox : Form
	{
		readonly DateTime _until;
		readonly Button btnOK = new Button { Name = "btnOK", Text = "OK", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
		readonly Timer _timer = new Timer { Interval = 250 };

		public NagMessageBox(string message, MessageBoxIcon icon, int nagSeconds)
		{
			Text = "GalteMex";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = MaximizeBox = ShowInTaskbar = false;
			ClientSize = new Size(420, 150);
			// Any icon other than Warning shows the error icon.
			Icon sysIcon = icon == MessageBoxIcon.Warning ? SystemIcons.Warning : SystemIcons.Error;
			Controls.Add(new PictureBox { Image = sysIcon.ToBitmap(), Location = new Point(12, 12), Size = new Size(32, 32) });
			Controls.Add(new Label { Name = "lblMessage", Text = message, Location = new Point(56, 12), Size = new Size(352, 90) });
			btnOK.Location = new Point(ClientSize.Width - 92, ClientSize.Height - 36);
			Controls.Add(btnOK);
			AcceptButton = btnOK;
			_until = DateTime.UtcNow.AddSeconds(nagSeconds);
			_timer.Tick += delegate { UpdateButton(); };
			UpdateButton();
			// With zero or negative seconds the wait is already over, so the close box stays and
			// the timer never starts.
			if (nagSeconds > 0)
			{
				ControlBox = false;
				_timer.Start();
			}
		}

		bool Waiting { get { return DateTime.UtcNow < _until; } }

		void UpdateButton()
		{
			btnOK.Enabled = !Waiting;
			// Rounding up shows "OK (1)" when 0.3 s are left, so the count reaches zero only when
			// OK turns on.
			btnOK.Text = Waiting ? string.Format("OK ({0})", (int)Math.Ceiling((_until - DateTime.UtcNow).TotalSeconds)) : "OK";
			if (!Waiting)
				_timer.Stop();
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// neither Escape, the close box nor the owner closing it ends the wait
			if (Waiting && e.CloseReason != CloseReason.WindowsShutDown)
				e.Cancel = true;
			base.OnFormClosing(e);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_timer.Dispose();
			base.Dispose(disposing);
		}
	}
}
