// Stand-in for the CristiPotlog.Controls wizard control (a third-party WinForms control that is
// not in the sources and not served as a package). Own code, written from the members that
// 004's ImportTokensWizard and its pages use: a page host with a Back / Next / Cancel bar.
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CristiPotlog.Controls
{
	/// <summary>
	/// Shows one page of Pages at a time above a bar of Back, Next and Cancel buttons. Next and
	/// Back raise BeforeSwitchPages, whose handler may cancel the switch or change its target, and
	/// then AfterSwitchPages. The first page is shown on load without either event, and Cancel only
	/// closes the hosting form.
	/// </summary>
	public class Wizard : UserControl
	{
		public delegate void BeforeSwitchPagesEventHandler(object sender, BeforeSwitchPagesEventArgs e);
		public delegate void AfterSwitchPagesEventHandler(object sender, AfterSwitchPagesEventArgs e);

		public class BeforeSwitchPagesEventArgs : CancelEventArgs
		{
			internal BeforeSwitchPagesEventArgs(int oldIndex, int newIndex)
			{
				OldIndex = oldIndex;
				NewIndex = newIndex;
			}

			public int OldIndex { get; private set; }

			// The handler may send the wizard to another page than the next or previous one.
			public int NewIndex { get; set; }
		}

		public class AfterSwitchPagesEventArgs : EventArgs
		{
			internal AfterSwitchPagesEventArgs(int newIndex)
			{
				NewIndex = newIndex;
			}

			public int NewIndex { get; private set; }
		}

		public event BeforeSwitchPagesEventHandler BeforeSwitchPages;
		public event AfterSwitchPagesEventHandler AfterSwitchPages;

		private const int ButtonBarHeight = 48;

		private readonly WizardPagesCollection pages;
		private readonly Panel buttonBar;
		private readonly Button btnBack;
		private readonly Button btnNext;
		private readonly Button btnCancel;
		private int selectedIndex = -1;
		private Image headerImage;

		public Wizard()
		{
			pages = new WizardPagesCollection(this);

			btnBack = new Button { Name = "btnBack", Text = "< Back", Size = new Size(75, 23), Anchor = AnchorStyles.Top | AnchorStyles.Right };
			btnNext = new Button { Name = "btnNext", Text = "Next >", Size = new Size(75, 23), Anchor = AnchorStyles.Top | AnchorStyles.Right };
			btnCancel = new Button { Name = "btnCancel", Text = "Cancel", Size = new Size(75, 23), Anchor = AnchorStyles.Top | AnchorStyles.Right };
			btnBack.Click += delegate { Back(); };
			btnNext.Click += delegate { Next(); };
			btnCancel.Click += delegate
			{
				Form form = FindForm();
				if (form != null)
					form.Close();
			};

			buttonBar = new Panel { Dock = DockStyle.Bottom, Height = ButtonBarHeight };
			buttonBar.Controls.Add(btnBack);
			buttonBar.Controls.Add(btnNext);
			buttonBar.Controls.Add(btnCancel);
			buttonBar.Paint += delegate(object sender, PaintEventArgs e)
			{
				e.Graphics.DrawLine(SystemPens.ControlDark, 0, 0, buttonBar.Width, 0);
			};
			buttonBar.Resize += delegate { LayoutButtons(); };
			Controls.Add(buttonBar);
			LayoutButtons();
		}

		public WizardPagesCollection Pages
		{
			get { return pages; }
		}

		public Image HeaderImage
		{
			get { return headerImage; }
			set
			{
				headerImage = value;
				foreach (WizardPage page in pages)
					page.Invalidate();
			}
		}

		public string CancelText
		{
			get { return btnCancel.Text; }
			set { btnCancel.Text = value; }
		}

		public bool CancelEnabled
		{
			get { return btnCancel.Enabled; }
			set { btnCancel.Enabled = value; }
		}

		public bool NextEnabled
		{
			get { return btnNext.Enabled; }
			set { btnNext.Enabled = value; }
		}

		public bool BackEnabled
		{
			get { return btnBack.Enabled; }
			set { btnBack.Enabled = value; }
		}

		public void Next()
		{
			if (selectedIndex < pages.Count - 1)
				SwitchTo(selectedIndex + 1);
		}

		public void Back()
		{
			if (selectedIndex > 0)
				SwitchTo(selectedIndex - 1);
		}

		/// <summary>
		/// Page 0 is shown on load without any event: the form that hosts the wizard opens its
		/// first page itself.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			if (selectedIndex < 0 && pages.Count > 0)
				ActivatePage(0);
		}

		private void SwitchTo(int newIndex)
		{
			var before = new BeforeSwitchPagesEventArgs(selectedIndex, newIndex);
			if (BeforeSwitchPages != null)
				BeforeSwitchPages(this, before);
			if (before.Cancel)
				return;

			ActivatePage(before.NewIndex);
			if (AfterSwitchPages != null)
				AfterSwitchPages(this, new AfterSwitchPagesEventArgs(before.NewIndex));
		}

		private void ActivatePage(int index)
		{
			selectedIndex = index;
			for (int i = 0; i < pages.Count; i++)
			{
				pages[i].Visible = (i == index);
			}
			pages[index].BringToFront();

			bool last = index == pages.Count - 1;
			btnNext.Enabled = !last;
			// On the last page Back and Next are both disabled, so the host has to end the wizard
			// from that page.
			btnBack.Enabled = index > 0 && !last;
		}

		private void LayoutButtons()
		{
			int top = (ButtonBarHeight - btnNext.Height) / 2;
			int right = buttonBar.Width - 10;
			btnCancel.Location = new Point(right - btnCancel.Width, top);
			btnNext.Location = new Point(btnCancel.Left - 10 - btnNext.Width, top);
			btnBack.Location = new Point(btnNext.Left - btnBack.Width, top);
		}

		internal void PageAdded(WizardPage page)
		{
			if (!Controls.Contains(page))
				Controls.Add(page);
			page.Visible = false;
		}
	}

	public class WizardPagesCollection : CollectionBase
	{
		private readonly Wizard owner;

		internal WizardPagesCollection(Wizard owner)
		{
			this.owner = owner;
		}

		public WizardPage this[int index]
		{
			get { return (WizardPage)List[index]; }
		}

		public void AddRange(WizardPage[] pages)
		{
			foreach (WizardPage page in pages)
			{
				List.Add(page);
				owner.PageAdded(page);
			}
		}
	}
}
