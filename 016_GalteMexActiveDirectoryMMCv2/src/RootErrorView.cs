using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.ManagementConsole;
using log4net;

namespace GalteMex.ActiveDirectory.MMCv2
{
	/// <summary>
	/// Form view of a root node that failed to load: the short and the full message, the exception's details
	/// and one button for the action (ErrorViewParams in the view description's tag) that may resolve it.
	/// </summary>
	public class RootErrorView : UserControl, IFormViewControl
	{
		static ILog log = LogManager.GetLogger(typeof(RootErrorView));
		readonly Label lblShortMessage = new Label { Name = "lblShortMessage", Dock = DockStyle.Top, Height = 28, Font = new Font(SystemFonts.DefaultFont.FontFamily, 11f, FontStyle.Bold) };
		readonly Label lblMessage = new Label { Name = "lblMessage", Dock = DockStyle.Top, Height = 48 };
		readonly Button btnAction = new Button { Name = "btnAction", Dock = DockStyle.Top, AutoSize = true };
		readonly TextBox txtDetails = new TextBox { Name = "txtDetails", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };

		public RootErrorView()
		{
			Dock = DockStyle.Fill;
			Padding = new Padding(8);
			Controls.AddRange(new Control[] { txtDetails, new Label { Text = "Details:", Dock = DockStyle.Top }, btnAction, lblMessage, lblShortMessage });
		}

		void IFormViewControl.Initialize(FormView view)
		{
			ErrorViewParams p = (ErrorViewParams)view.ViewDescriptionTag;
			lblShortMessage.Text = p.ShortMessage;
			lblMessage.Text = p.Message;
			txtDetails.Text = p.Exception == null ? "" : p.Exception.ToString();
			btnAction.Text = p.Action.DisplayName;
			btnAction.Click += delegate
			{
				log.DebugFormat("error view action {0}", p.Action.DisplayName);
				p.ActionDelegate(p.Action, view);
			};
		}
	}
}
