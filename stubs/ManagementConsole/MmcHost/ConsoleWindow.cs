// Stand-in for MMC's console window and property sheet frame: scope tree, result pane (list, message or form
// view), actions pane and verb buttons; the sheet is tabs with OK, Cancel and Apply. Every user step goes through
// MmcConsole.Execute, so it is printed like a scripted one.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.ManagementConsole;
using View = Microsoft.ManagementConsole.View;

namespace MmcHost
{
	public class ConsoleWindow : Form
	{
		readonly MmcConsole c;
		readonly TreeView tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
		readonly Panel result = new Panel { Dock = DockStyle.Fill };
		readonly Label bar = new Label { Dock = DockStyle.Top, Height = 22, BackColor = SystemColors.ControlDark, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleLeft };
		readonly ListBox actions = new ListBox { Dock = DockStyle.Right, Width = 230, IntegralHeight = false };
		readonly ToolStrip verbs = new ToolStrip();
		readonly ImageList images = new ImageList { ColorDepth = ColorDepth.Depth32Bit };
		readonly List<string> actionPaths = new List<string>();
		System.Windows.Forms.ListView list;
		View shown;
		bool syncing;

		public ConsoleWindow(MmcConsole console)
		{
			c = console;
			c.Window = this;
			Text = "Console Root - MmcHost";
			Size = new Size(1000, 650);
			var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
			Load += delegate { split.SplitterDistance = 260; };
			split.Panel1.Controls.Add(tree);
			split.Panel2.Controls.Add(result);
			split.Panel2.Controls.Add(actions);
			split.Panel2.Controls.Add(bar);
			Controls.Add(split);
			Controls.Add(verbs);
			tree.ImageList = images;
			foreach (string v in new[] { "refresh", "delete", "rename", "cut", "copy", "paste", "properties" })
			{
				string verb = v;
				verbs.Items.Add(new ToolStripButton(char.ToUpper(v[0]) + v.Substring(1), null, delegate { OnVerb(verb); }) { Name = v });
			}
			tree.AfterSelect += delegate { if (!syncing) Later("select:" + c.PathOf((ScopeNode)tree.SelectedNode.Tag)); };
			tree.BeforeExpand += (s, e) => { var n = (ScopeNode)e.Node.Tag; if (!syncing && !n.Expanded) Later("expand:" + c.PathOf(n)); };
			tree.AfterLabelEdit += (s, e) => { e.CancelEdit = true; tree.LabelEdit = false; if (e.Label != null) Later("rename:" + e.Label); };
			actions.DoubleClick += delegate { if (actions.SelectedIndex >= 0 && actionPaths[actions.SelectedIndex] != null) Later("action:" + actionPaths[actions.SelectedIndex]); };
			c.EnsureDriver();
		}

		void Later(string command) { BeginInvoke(new MethodInvoker(() => c.Execute(command))); }

		void OnVerb(string verb)
		{
			if (verb != "rename") { Later(verb); return; }
			tree.LabelEdit = true;
			if (tree.SelectedNode != null) tree.SelectedNode.BeginEdit();
		}

		/// <summary>Redraws everything from the snap-in's objects after each step.</summary>
		internal void Sync()
		{
			if (c.Top == null) return;
			syncing = true;
			try
			{
				List<Image> imgs = c.SnapIn.SmallImages.Images;
				if (images.Images.Count != imgs.Count) { images.Images.Clear(); foreach (Image i in imgs) images.Images.Add(i); }
				tree.BeginUpdate();
				tree.Nodes.Clear();
				Add(tree.Nodes, c.Top);
				tree.EndUpdate();
				if (shown != c.View) ShowView();
				else if (list != null) FillList();
				actions.Items.Clear();
				actionPaths.Clear();
				foreach (var set in c.ActionSets) AddActions(set.Value, "", "");
				StandardVerbs enabled = c.Selected == null ? StandardVerbs.None : c.Verbs;
				foreach (ToolStripItem b in verbs.Items)
					b.Enabled = (enabled & (StandardVerbs)Enum.Parse(typeof(StandardVerbs), b.Name, true)) != 0;
			}
			finally { syncing = false; }
		}

		void Add(TreeNodeCollection into, ScopeNode n)
		{
			var tn = new TreeNode(n.DisplayName, n.ImageIndex, n.SelectedImageIndex) { Tag = n };
			into.Add(tn);
			foreach (ScopeNode k in n.Children) Add(tn.Nodes, k);
			if (!n.Expanded && !n.HideExpandIcon) tn.Nodes.Add("...");
			if (n.Expanded) tn.Expand();
			if (n == c.Selected) tree.SelectedNode = tn;
		}

		void AddActions(ActionsPaneItemCollection items, string prefix, string indent)
		{
			foreach (ActionsPaneItem i in items)
			{
				var x = i as ActionsPaneExtendedItem;
				actions.Items.Add(indent + (x == null ? "----" : x.DisplayName + (i is ActionGroup ? " >" : "")));
				actionPaths.Add(x == null || i is ActionGroup ? null : prefix + x.DisplayName);
				if (i is ActionGroup) AddActions(((ActionGroup)i).Items, prefix + x.DisplayName + "/", indent + "    ");
			}
		}

		void ShowView()
		{
			result.Controls.Clear();
			list = null;
			shown = c.View;
			bar.Text = c.Selected == null ? "" : c.Selected.DisplayName;
			if (shown is FormView)
			{
				Control ctl = ((FormView)shown).Control;
				ctl.Dock = DockStyle.Fill;
				result.Controls.Add(ctl);
			}
			else if (shown is MessageView)
			{
				var d = (MessageViewDescription)shown.Description;
				result.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, Text = "[" + d.IconId + "] " + d.Title + "\r\n\r\n" + (d.BodyText ?? "").Replace("\n", "\r\n") });
			}
			else if (shown is MmcListView)
			{
				list = new System.Windows.Forms.ListView { Dock = DockStyle.Fill, FullRowSelect = true, SmallImageList = images, LargeImageList = images, HideSelection = false };
				list.SelectedIndexChanged += delegate { if (!syncing && list.SelectedIndices.Count > 0) Later("rows:" + string.Join(",", list.SelectedIndices.Cast<int>())); };
				list.DoubleClick += delegate { if (list.SelectedIndices.Count == 1 && c.Rows[list.SelectedIndices[0]] is ScopeNode) Later("open:" + list.SelectedIndices[0]); };
				result.Controls.Add(list);
				FillList();
			}
		}

		void FillList()
		{
			MmcListView lv = c.ListView;
			bar.Text = lv.DescriptionBarText ?? c.Selected.DisplayName;
			list.View = lv.Mode == MmcListViewMode.Report ? System.Windows.Forms.View.Details : System.Windows.Forms.View.LargeIcon;
			list.MultiSelect = (lv.Options & MmcListViewOptions.SingleSelect) == 0;
			list.BeginUpdate();
			list.Columns.Clear();
			foreach (MmcListViewColumn col in lv.Columns) list.Columns.Add(col.Title, col.Width > 0 ? col.Width : 120);
			list.Items.Clear();
			foreach (Node n in c.Rows)
			{
				var item = new ListViewItem(new[] { n.DisplayName }.Concat(n.SubItemDisplayNames).ToArray(), n.ImageIndex);
				list.Items.Add(item).Selected = lv.SelectedNodes.Contains(n);
			}
			list.EndUpdate();
		}
	}

	/// <summary>A property sheet: one tab per page; a page's control is added the first time its tab shows, then the page is initialised.</summary>
	public class SheetWindow : Form
	{
		readonly MmcConsole c;
		readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
		readonly Button apply = new Button { Name = "Apply", Text = "&Apply", Enabled = false };
		readonly bool[] initialised;
		internal readonly List<PropertyPage> Pages;
		internal readonly PropertySheet Sheet = new PropertySheet();

		public SheetWindow(MmcConsole console, string title, PropertyPageCollection pages)
		{
			c = console;
			Pages = pages.ToList();
			initialised = new bool[Pages.Count];
			Text = title;
			Size = new Size(520, 560);
			var ok = new Button { Name = "OK", Text = "OK" };
			var cancel = new Button { Name = "Cancel", Text = "Cancel" };
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
			buttons.Controls.AddRange(new Control[] { apply, cancel, ok });
			Controls.Add(tabs);
			Controls.Add(buttons);
			Sheet.Window = this;
			Sheet.DirtyChanged = () => apply.Enabled = Pages.Any(p => p.Dirty);
			foreach (PropertyPage p in Pages)
			{
				p.ParentSheet = Sheet;
				tabs.TabPages.Add(new TabPage(p.Title));
			}
			// Each page shows whole: the sheet grows to fit its largest page.
			Size room = tabs.DisplayRectangle.Size;
			Size += new Size(Math.Max(Pages.Max(p => p.Control == null ? 0 : p.Control.Width) - room.Width, 0), Math.Max(Pages.Max(p => p.Control == null ? 0 : p.Control.Height) - room.Height, 0));
			tabs.SelectedIndexChanged += delegate { if (tabs.SelectedIndex >= 0 && !initialised[tabs.SelectedIndex]) c.Execute("page:" + tabs.SelectedIndex); };
			ok.Click += delegate { c.Execute("ok"); };
			cancel.Click += delegate { c.Execute("cancel"); };
			apply.Click += delegate { c.Execute("apply"); };
			FormClosed += delegate { if (c.Sheet == this) c.Sheet = null; };
		}

		internal int CurrentIndex { get { return tabs.SelectedIndex; } }
		internal Control CurrentPage { get { return tabs.SelectedTab; } }

		internal void ShowPage(int index)
		{
			if (index < 0) throw new ArgumentException("no such page");
			bool first = !initialised[index];
			initialised[index] = true;
			tabs.SelectedIndex = index;
			if (!first) return;
			PropertyPage p = Pages[index];
			if (p.Control != null)
			{
				p.Control.Dock = DockStyle.Fill;
				tabs.TabPages[index].Controls.Add(p.Control); // creates the control: its Load event fires here
			}
			p.Initialize();
		}

		/// <summary>Apply on every page shown so far; a page returning false stops it.</summary>
		internal bool Apply()
		{
			for (int i = 0; i < Pages.Count; i++)
			{
				if (!initialised[i]) continue;
				if (!Pages[i].Apply()) return false;
				Pages[i].Dirty = false;
			}
			return true;
		}

		internal bool OK()
		{
			for (int i = 0; i < Pages.Count; i++)
				if (initialised[i] && !Pages[i].OK()) return false;
			Close();
			return true;
		}

		internal void Cancel()
		{
			for (int i = 0; i < Pages.Count; i++)
				if (initialised[i]) Pages[i].Cancel();
			Close();
		}
	}
}
