// Stand-in for the CristiPotlog.Controls wizard page (third-party control, see Wizard.cs): a
// panel that paints the wizard's header (title, description, header image) unless its style is
// Custom.
using System.Drawing;
using System.Windows.Forms;

namespace CristiPotlog.Controls
{
	public enum WizardPageStyle
	{
		Standard,
		Custom
	}

	public class WizardPage : Panel
	{
		private const int HeaderHeight = 64;

		private string title = "";
		private string description = "";
		private WizardPageStyle style = WizardPageStyle.Standard;

		public WizardPage()
		{
			SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
		}

		public string Title
		{
			get { return title; }
			set { title = value ?? ""; Invalidate(); }
		}

		public string Description
		{
			get { return description; }
			set { description = value ?? ""; Invalidate(); }
		}

		public WizardPageStyle Style
		{
			get { return style; }
			set { style = value; Invalidate(); }
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			if (style != WizardPageStyle.Standard)
				return;

			Graphics g = e.Graphics;
			g.FillRectangle(SystemBrushes.Window, 0, 0, Width, HeaderHeight);
			g.DrawLine(SystemPens.ControlDark, 0, HeaderHeight, Width, HeaderHeight);

			int textRight = Width - 8;
			Wizard wizard = Parent as Wizard;
			Image image = wizard == null ? null : wizard.HeaderImage;
			if (image != null)
			{
				int size = HeaderHeight - 8;
				var bounds = new Rectangle(Width - size - 4, 4, size, size);
				g.DrawImage(image, bounds);
				textRight = bounds.Left - 4;
			}

			using (var bold = new Font(Font, FontStyle.Bold))
			{
				g.DrawString(title, bold, SystemBrushes.WindowText, new RectangleF(8, 8, textRight - 8, 18));
			}
			g.DrawString(description, Font, SystemBrushes.WindowText, new RectangleF(24, 28, textRight - 24, HeaderHeight - 30));
		}
	}
}
