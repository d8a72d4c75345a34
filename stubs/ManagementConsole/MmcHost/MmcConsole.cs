// Stand-in for MMC itself (mmc.exe): loads a snap-in, builds the primary node an extension extends, keeps the
// console's selection and views, runs verbs, actions and property sheets, answers modal dialogs from a script,
// and prints what the console shows. ConsoleWindow is its window.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.ManagementConsole;
using Microsoft.ManagementConsole.Advanced;
using View = Microsoft.ManagementConsole.View;

namespace MmcHost
{
	public class MmcConsole
	{
		/// <summary>Primary node types the host knows: display name, then the children the primary snap-in shows.</summary>
		static readonly Dictionary<Guid, string[]> KnownPrimaries = new Dictionary<Guid, string[]>
		{
			{ new Guid("19195A5B-6DA0-11D0-AFD3-00C04FD930C9"), new[] { "Domain", "Builtin", "Computers", "Users" } }, // AD Users and Computers: domain
			{ new Guid("02BBE102-6C29-11d1-9563-0060B0576642"), new[] { "Internet Authentication Service (Local)", "RADIUS Clients", "Remote Access Logging", "Remote Access Policies", "Connection Request Processing" } },
			{ new Guid("4429F174-D951-4332-9098-0AE38147C39E"), new[] { "NPS (Local)", "RADIUS Clients and Servers", "Policies", "Network Access Protection", "Accounting", "Templates Management" } },
		};

		public NamespaceSnapInBase SnapIn { get; private set; }
		public ScopeNode Top { get; private set; }
		public ScopeNode Selected { get; private set; }
		public View View { get; private set; }
		public TextWriter Out = System.Console.Out;
		/// <summary>Exceptions that reached the console (from the snap-in or from a bad command).</summary>
		public int Errors;
		public bool ExitWhenDone;
		internal ConsoleWindow Window;
		internal SheetWindow Sheet;

		readonly Dictionary<string, byte[]> published = new Dictionary<string, byte[]>();
		readonly HashSet<string> failing = new HashSet<string>();
		readonly Queue<string> script = new Queue<string>();
		readonly HashSet<Form> seenForms = new HashSet<Form>();
		bool rowsSelected, scripted;
		WritableSharedData clipData; object clipSource; bool clipCut;
		ScopeNode pendingSelect;
		int depth;
		DateTime resumeAt;
		System.Windows.Forms.Timer driver;

		public MmcListView ListView { get { return View as MmcListView; } }

		// ---- loading ----

		public static Type FindSnapInType(Assembly assembly, string name)
		{
			var types = assembly.GetTypes().Where(t => !t.IsAbstract && typeof(NamespaceSnapInBase).IsAssignableFrom(t)).ToList();
			if (name != null)
				return types.First(t => t.Name == name || t.FullName == name);
			return types.FirstOrDefault(t => typeof(SnapIn).IsAssignableFrom(t)) ?? types.First();
		}

		/// <summary>DSOBJECTNAMES as AD Users and Computers publishes it for one object: CLSID, count, {flags, provider flags, name offset, class offset}, UTF-16 strings.</summary>
		public static byte[] DsObjectNames(string ldapUrl, string objectClass = "domainDNS")
		{
			var ms = new MemoryStream();
			var w = new BinaryWriter(ms);
			int offName = 16 + 4 + 16, offClass = offName + (ldapUrl.Length + 1) * 2;
			w.Write(new byte[16]); w.Write(1u); w.Write(0); w.Write(0); w.Write(offName); w.Write(offClass);
			w.Write(Encoding.Unicode.GetBytes(ldapUrl + "\0" + objectClass + "\0"));
			return ms.ToArray();
		}

		/// <summary>What the primary snap-in publishes; an extension that registered the format is told.</summary>
		public void Publish(string format, byte[] data)
		{
			published[format] = data;
			var ext = SnapIn as NamespaceExtension;
			SharedDataItem item = ext == null ? null : ext.PrimaryNode.SharedData.GetItem(format);
			if (item != null)
				Run(() => ext.SharedDataChanged(item));
		}

		/// <summary>The primary snap-in fails to deliver this format (GetData throws PrimarySnapInDataException).</summary>
		public void FailShared(string format) { failing.Add(format); }

		byte[] ReadPrimary(string format)
		{
			if (failing.Contains(format))
				throw new PrimarySnapInDataException("The primary snap-in did not deliver " + format);
			byte[] data;
			return published.TryGetValue(format, out data) ? data : null;
		}

		public void Load(Type type, Guid? nodeType = null, string primaryName = null, IList<string> primaryChildren = null)
		{
			ConsoleHost.Current = new Hooks(this);
			SnapIn = (NamespaceSnapInBase)Activator.CreateInstance(type, true);
			var ext = SnapIn as NamespaceExtension;
			if (ext != null)
			{
				PrimaryScopeNode pn = ext.PrimaryNode;
				pn.NodeType = nodeType ?? type.GetCustomAttributes(typeof(ExtendsNodeTypeAttribute), false).Cast<ExtendsNodeTypeAttribute>().First().NodeType;
				string[] known;
				if (!KnownPrimaries.TryGetValue(pn.NodeType, out known))
					known = new[] { "Primary node " + pn.NodeType.ToString("B") };
				// The primary node's name and children come from a published DsObjectNames domain,
				// the table above or the arguments, not from a running primary snap-in as in MMC.
				pn.DisplayName = primaryName ?? DomainName() ?? known[0];
				foreach (string child in primaryChildren ?? known.Skip(1).ToList())
					pn.Children.Add(new ScopeNode(true) { DisplayName = child });
				pn.Expanded = true; // the primary snap-in has already listed its own children
				pn.SharedData.Source = ReadPrimary;
				Top = pn;
			}
			SnapIn.Initialize();
			if (ext == null)
				Top = ((SnapIn)SnapIn).RootNode;
			else
				foreach (SharedDataItem item in ext.PrimaryNode.SharedData.Items.ToList())
					if (published.ContainsKey(item.ClipboardFormatId))
						Run(() => ext.SharedDataChanged(item));
			var settings = (SnapInSettingsAttribute)type.GetCustomAttributes(typeof(SnapInSettingsAttribute), false).FirstOrDefault();
			Out.WriteLine("loaded {0}{1}", settings != null ? settings.DisplayName : type.Name, ext != null ? " under " + Top.DisplayName : "");
			Run(() => Select(Top));
		}

		string DomainName()
		{
			byte[] names;
			if (SnapIn is NamespaceExtension && published.TryGetValue("DsObjectNames", out names) && names != null)
			{
				string url = Encoding.Unicode.GetString(names, 36, names.Length - 36).Split('\0')[0];
				var dcs = new Uri(url).AbsolutePath.Split(',').Where(p => p.Trim('/').StartsWith("DC=", StringComparison.OrdinalIgnoreCase));
				string dns = string.Join(".", dcs.Select(p => p.Trim('/').Substring(3)));
				return dns.Length > 0 ? dns : null;
			}
			return null;
		}

		public void Shutdown()
		{
			Run(CloseView);
			if (SnapIn != null) Run(SnapIn.Shutdown);
			if (driver != null) driver.Dispose();
			driver = null;
		}

		// ---- running things the way the console does ----

		/// <summary>Every call into the snap-in goes through here: an exception is reported, not fatal.</summary>
		public void Run(System.Action op)
		{
			depth++;
			try
			{
				op();
				if (depth == 1) Prune();
			}
			catch (Exception e)
			{
				// A snap-in exception is counted, printed and swallowed so the run goes on; MMC
				// itself stops at such an exception with its own snap-in error dialog.
				Errors++;
				Out.WriteLine("! error: " + e.GetType().Name + ": " + e.Message);
				System.Console.Error.WriteLine(e);
			}
			finally { depth--; }
			if (depth == 0 && pendingSelect != null)
			{
				ScopeNode n = pendingSelect;
				pendingSelect = null;
				Run(() => { Select(n); PrintState(); });
			}
			if (depth == 0 && Window != null)
				Window.Sync();
			Out.Flush();
		}

		internal void RequestSelect(ScopeNode node)
		{
			pendingSelect = node;
			if (depth == 0 && Window != null)
				Window.BeginInvoke(new MethodInvoker(() => Run(() => { })));
		}

		public void Select(ScopeNode node)
		{
			CloseView();
			Selected = node;
			node.Expand();
			if (node.ViewDescriptions.Count == 0)
				return;
			ViewDescription d = node.ViewDescriptions[Math.Min(Math.Max(node.ViewDescriptions.DefaultIndex, 0), node.ViewDescriptions.Count - 1)];
			var v = (View)Activator.CreateInstance(d.ViewType, true);
			v.ScopeNode = node;
			v.ViewDescriptionTag = d.Tag;
			v.Description = d;
			var fv = v as FormView;
			if (fv != null)
			{
				fv.Control = (Control)Activator.CreateInstance(((FormViewDescription)d).ControlType, true);
				var fc = fv.Control as IFormViewControl;
				if (fc != null) fc.Initialize(fv);
			}
			View = v;
			v.Initialize();
			v.Show();
		}

		void CloseView()
		{
			View v = View;
			View = null;
			rowsSelected = false;
			if (v == null) return;
			v.Hide();
			v.Shutdown();
			var fv = v as FormView;
			if (fv != null && fv.Control != null) fv.Control.Dispose();
		}

		/// <summary>The rows of the list view: the node's children (unless ExcludeScopeNodes), then its result nodes.</summary>
		public List<Node> Rows
		{
			get
			{
				var rows = new List<Node>();
				MmcListView lv = ListView;
				if (lv == null) return rows;
				if ((lv.Options & MmcListViewOptions.ExcludeScopeNodes) == 0)
					rows.AddRange(Selected.Children);
				rows.AddRange(lv.ResultNodes);
				return rows;
			}
		}

		/// <summary>Rows the snap-in removed leave the selection, which the snap-in is told about.</summary>
		void Prune()
		{
			if (rowsSelected && ListView != null && ListView.SelectedNodes.Except(Rows).Any())
				SelectRows(ListView.SelectedNodes.Intersect(Rows).ToList());
		}

		public void SelectRows(IEnumerable<Node> nodes)
		{
			ListView.Select(nodes);
			rowsSelected = ListView.SelectedNodes.Count > 0;
		}

		/// <summary>A single selected scope row takes the verbs itself; otherwise the selected scope node does.</summary>
		ScopeNode Focus
		{
			get { return rowsSelected && ListView.SelectedNodes.Count == 1 && ListView.SelectedNodes[0] is ScopeNode ? (ScopeNode)ListView.SelectedNodes[0] : Selected; }
		}

		bool SelectionHasVerbs { get { return rowsSelected && !(ListView.SelectedNodes.Count == 1 && ListView.SelectedNodes[0] is ScopeNode); } }

		public StandardVerbs Verbs { get { return SelectionHasVerbs ? ListView.SelectionData.EnabledStandardVerbs : Focus.EnabledStandardVerbs; } }

		/// <summary>Actions pane: the selection's, the view's, then the node's items.</summary>
		public IEnumerable<KeyValuePair<object, ActionsPaneItemCollection>> ActionSets
		{
			get
			{
				if (rowsSelected && ListView != null) yield return new KeyValuePair<object, ActionsPaneItemCollection>(ListView.SelectionData, ListView.SelectionData.ActionsPaneItems);
				if (View != null) yield return new KeyValuePair<object, ActionsPaneItemCollection>(View, View.ActionsPaneItems);
				if (Selected != null) yield return new KeyValuePair<object, ActionsPaneItemCollection>(Selected, Selected.ActionsPaneItems);
			}
		}

		public void RunAction(string path)
		{
			string[] segs = path.Split('/');
			foreach (var set in ActionSets)
			{
				ActionsPaneItemCollection items = set.Value;
				ActionsPaneExtendedItem found = null;
				foreach (string seg in segs)
				{
					found = items == null ? null : items.OfType<ActionsPaneExtendedItem>().FirstOrDefault(a => Same(a.DisplayName, seg));
					items = found is ActionGroup ? ((ActionGroup)found).Items : null;
					if (found == null) break;
				}
				if (found == null || found is ActionGroup) continue;
				if (set.Key is SelectionData) ListView.RunSelectionAction((SyncAction)found);
				else if (set.Key is View) ((View)set.Key).RunAction((SyncAction)found);
				else ((ScopeNode)set.Key).RunAction(found);
				return;
			}
			throw new ArgumentException("no action " + path);
		}

		static bool Same(string name, string wanted)
		{
			return name == wanted || (name ?? "").TrimEnd('.') == wanted.TrimEnd('.');
		}

		void Need(StandardVerbs verb, StandardVerbs enabled)
		{
			if ((enabled & verb) == 0) throw new InvalidOperationException("verb " + verb + " is not enabled here");
		}

		public void Verb(string verb, string arg)
		{
			// With result rows selected, Refresh, Rename, Delete, Paste and Properties still go to
			// the scope node in Focus and check that node's verbs; only Cut and Copy use the
			// selection's verbs. MMC instead hands these verbs for a result selection to the list
			// view.
			ScopeNode focus = Focus;
			switch (verb)
			{
				case "refresh": Need(StandardVerbs.Refresh, focus.EnabledStandardVerbs); focus.Refresh(); break;
				case "rename": Need(StandardVerbs.Rename, focus.EnabledStandardVerbs); focus.Rename(arg); break;
				case "delete":
					Need(StandardVerbs.Delete, focus.EnabledStandardVerbs);
					ScopeNode parent = focus.Parent;
					focus.Delete();
					if (focus == Selected && focus.Parent == null && parent != null) Select(parent);
					break;
				case "copy": case "cut":
					Need(verb == "cut" ? StandardVerbs.Cut : StandardVerbs.Copy, Verbs);
					Capture();
					clipCut = verb == "cut";
					break;
				case "paste":
					Need(StandardVerbs.Paste, focus.EnabledStandardVerbs);
					Paste(focus, clipCut ? DragAndDropVerb.Move : DragAndDropVerb.Copy);
					break;
				case "properties": Need(StandardVerbs.Properties, focus.EnabledStandardVerbs); OpenSheet(focus); break;
			}
		}

		void Capture()
		{
			if (SelectionHasVerbs) { clipSource = ListView; clipData = ListView.SelectionData.SharedData; }
			else { clipSource = Focus; clipData = Focus.SharedData; }
		}

		/// <summary>Drag the current selection onto a node: a paste with the target's default drag-and-drop verb.</summary>
		public void Drop(ScopeNode target)
		{
			Capture();
			Need(StandardVerbs.Paste, target.EnabledStandardVerbs);
			Paste(target, target.DefaultDragAndDropVerb);
		}

		void Paste(ScopeNode target, DragAndDropVerb verb)
		{
			if (clipData == null || !target.PasteFormats.Intersect(clipData.Formats).Any())
				throw new InvalidOperationException("nothing that " + target.DisplayName + " accepts is on the clipboard");
			WritableSharedData source = clipData;
			var data = new SharedData { Source = source.Read };
			bool done = target.Paste(data, verb);
			Out.WriteLine("paste ({0}) onto {1}: {2}", verb, target.DisplayName, done ? "done" : "refused");
			if (!done || verb != DragAndDropVerb.Move) return;
			if (clipSource is MmcListView) ((MmcListView)clipSource).Cut(); else ((ScopeNode)clipSource).Cut();
			clipData = null;
		}

		void OpenSheet(ScopeNode node)
		{
			// Only one property sheet can be open here, and a second Properties request throws;
			// MMC keeps property sheets modeless and lets several stay open at once for different
			// items.
			if (Sheet != null) throw new InvalidOperationException("a property sheet is already open");
			var pages = new PropertyPageCollection();
			node.AddPropertyPages(pages);
			if (pages.Count == 0) { Out.WriteLine("no property pages"); return; }
			EnsureDriver();
			Sheet = new SheetWindow(this, node.DisplayName + " Properties", pages);
			Sheet.Show(Window);
			Sheet.ShowPage(0);
		}

		// ---- paths ----

		public ScopeNode Find(string path)
		{
			if (string.IsNullOrEmpty(path)) return Selected;
			string[] segs = path.Split('/');
			ScopeNode n = Top;
			if (!Matches(n, segs[0])) throw new ArgumentException("no scope node " + path);
			foreach (string seg in segs.Skip(1))
			{
				n.Expand();
				n = n.Children.FirstOrDefault(c => Matches(c, seg));
				if (n == null) throw new ArgumentException("no scope node " + path);
			}
			return n;
		}

		static bool Matches(Node n, string pattern)
		{
			return pattern.EndsWith("*") ? (n.DisplayName ?? "").StartsWith(pattern.TrimEnd('*')) : n.DisplayName == pattern;
		}

		public string PathOf(ScopeNode n)
		{
			return n.Parent == null ? n.DisplayName : PathOf(n.Parent) + "/" + n.DisplayName;
		}

		List<Node> ParseRows(string spec)
		{
			List<Node> rows = Rows;
			return spec.Split(',').Select(s =>
			{
				int i;
				Node n = int.TryParse(s, out i) ? (i >= 0 && i < rows.Count ? rows[i] : null) : rows.FirstOrDefault(r => Matches(r, s));
				if (n == null) throw new ArgumentException("no row " + s);
				return n;
			}).ToList();
		}

		// ---- script ----

		/// <summary>
		/// Commands (one argument each): tree | view | select:PATH | expand:PATH | rows:I,J or names | open:ROW | action:NAME[/SUB] |
		/// refresh | delete | rename:NEW | copy | cut | paste | drop:PATH | properties | page:TITLE | apply | ok | cancel |
		/// set:CONTROL=VALUE | click:CONTROL | show | wait:SECONDS | ds:LDAP-URL.
		/// PATH is display names from the top node joined by '/', a trailing '*' matching a prefix.
		/// </summary>
		public void Execute(string command)
		{
			Out.WriteLine("> " + command);
			int colon = command.IndexOf(':');
			string verb = colon < 0 ? command : command.Substring(0, colon), arg = colon < 0 ? null : command.Substring(colon + 1);
			Run(() => Dispatch(verb, arg));
		}

		void Dispatch(string verb, string arg)
		{
			switch (verb)
			{
				case "tree": PrintTree(Top, ""); break;
				case "view": PrintState(); break;
				case "select": Select(Find(arg)); PrintState(); break;
				case "expand": ScopeNode n = Find(arg); n.Expand(); PrintTree(n, ""); break;
				case "rows": SelectRows(ParseRows(arg)); PrintActions(); break;
				case "open": Select((ScopeNode)ParseRows(arg).Single()); PrintState(); break;
				case "action": RunAction(arg); PrintState(); break;
				case "refresh": case "delete": case "rename": case "copy": case "cut": case "paste": Verb(verb, arg); PrintState(); break;
				case "properties": Verb(verb, arg); if (Sheet != null) PrintPage(); break;
				case "drop": Drop(Find(arg)); PrintState(); break;
				case "page":
					int index;
					SheetOpen().ShowPage(int.TryParse(arg, out index) ? index : Sheet.Pages.FindIndex(p => p.Title == arg));
					PrintPage();
					break;
				case "apply": Out.WriteLine(SheetOpen().Apply() ? "applied" : "apply refused"); break;
				case "ok": Out.WriteLine(SheetOpen().OK() ? "sheet closed" : "OK refused"); break;
				case "cancel": SheetOpen().Cancel(); Out.WriteLine("sheet closed"); break;
				case "set": int eq = arg.IndexOf('='); Driver.Set(Driver.Find(Target(), arg.Substring(0, eq)), arg.Substring(eq + 1)); break;
				case "click": Driver.Click(Driver.Find(Target(), arg)); break;
				case "show": Control t = Target(); Out.WriteLine("{0} \"{1}\"", t.GetType().Name, t.Text); Driver.Print(Out, t, "  "); break;
				case "wait": resumeAt = DateTime.Now.AddSeconds(double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture)); break;
				case "ds": Publish("DsObjectNames", DsObjectNames(arg)); PrintState(); break;
				default: throw new ArgumentException("unknown command " + verb);
			}
		}

		SheetWindow SheetOpen()
		{
			if (Sheet == null) throw new InvalidOperationException("no property sheet is open");
			return Sheet;
		}

		/// <summary>The topmost dialog (or the property sheet's current page), else the form view's control.</summary>
		Control Target()
		{
			Form f = TopForm();
			if (f == Sheet && Sheet != null) return Sheet.CurrentPage;
			if (f != null) return f;
			var fv = View as FormView;
			if (fv != null) return fv.Control;
			throw new InvalidOperationException("no dialog is open");
		}

		Form TopForm()
		{
			return Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f != Window);
		}

		public void Enqueue(IEnumerable<string> commands)
		{
			foreach (string c in commands) script.Enqueue(c);
			scripted |= script.Count > 0;
		}

		/// <summary>Runs queued commands; when one opens a modal dialog, the driver timer runs the next ones inside it.</summary>
		public void RunScript(IEnumerable<string> commands)
		{
			Enqueue(commands);
			while (script.Count > 0)
				if (!Step())
				{
					Thread.Sleep(20);
					if (driver != null) Application.DoEvents();
				}
		}

		bool Step()
		{
			NoteNewForms();
			if (script.Count == 0 || DateTime.Now < resumeAt) return false;
			Execute(script.Dequeue());
			NoteNewForms();
			return true;
		}

		internal void EnsureDriver()
		{
			if (driver == null) driver = NewTimer();
		}

		System.Windows.Forms.Timer NewTimer()
		{
			var t = new System.Windows.Forms.Timer { Interval = 50 };
			t.Tick += delegate
			{
				// Mono does not re-enter a timer that is still in its Tick: a fresh one drives any dialog this step opens.
				t.Stop();
				System.Windows.Forms.Timer inner = NewTimer();
				try { Tick(); }
				finally { inner.Dispose(); t.Start(); }
			};
			t.Start();
			return t;
		}

		void Tick()
		{
			if (Step() || !(scripted || Window == null) || script.Count > 0 || DateTime.Now < resumeAt) return;
			Form top = TopForm();
			if (top != null && top.Modal)
			{
				// A dialog the script does not answer would block the run: cancel it and say so.
				Errors++;
				Out.WriteLine("! unanswered dialog \"{0}\" cancelled", top.Text);
				top.DialogResult = DialogResult.Cancel;
			}
			else if (depth == 0 && ExitWhenDone)
			{
				ExitWhenDone = false;
				Shutdown();
				Out.Flush();
				Environment.Exit(Errors > 0 ? 1 : 0);
			}
		}

		void NoteNewForms()
		{
			foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
				if (f.Visible && f != Window && f != Sheet && seenForms.Add(f))
				{
					FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance); // Mono's MessageBoxForm
					Out.WriteLine("window: \"{0}\" ({1}){2}", f.Text, f.GetType().Name, text == null ? "" : ": " + text.GetValue(f));
				}
		}

		// ---- printing what the console shows ----

		public void PrintTree(ScopeNode n, string indent)
		{
			Out.WriteLine("{0}{1} [{2}]{3}{4}", indent, n.DisplayName, n.ImageIndex, n == Selected ? " *" : "", !n.Expanded && !n.HideExpandIcon ? " [+]" : "");
			foreach (ScopeNode c in n.Children) PrintTree(c, indent + "  ");
		}

		public void PrintState()
		{
			if (Selected == null) return;
			Prune();
			Out.WriteLine("node: {0} [{1}] verbs: {2}", PathOf(Selected), Selected.ImageIndex, Selected.EnabledStandardVerbs);
			foreach (ScopeNode c in Selected.Children) Out.WriteLine("  child: {0} [{1}]", c.DisplayName, c.ImageIndex);
			if (View == null) Out.WriteLine("view: none");
			else if (View is MessageView)
			{
				var d = (MessageViewDescription)View.Description;
				Out.WriteLine("view: message{0} ({1}) \"{2}\"", View.GetType() == typeof(MessageView) ? "" : " " + View.GetType().Name, d.IconId, d.Title);
				foreach (string line in (d.BodyText ?? "").Split('\n')) Out.WriteLine("  | " + line.TrimEnd('\r'));
			}
			else if (View is FormView)
			{
				Control c = ((FormView)View).Control;
				Out.WriteLine("view: form {0} \"{1}\"", c.GetType().Name, View.Description.DisplayName);
				Driver.Print(Out, c, "  ");
			}
			else
			{
				MmcListView lv = ListView;
				Out.WriteLine("view: list {0} \"{1}\" ({2})", lv.GetType().Name, lv.DescriptionBarText, lv.Mode);
				Out.WriteLine("  columns: " + string.Join(" | ", lv.Columns.Select(c => c.Title)));
				List<Node> rows = Rows;
				for (int i = 0; i < rows.Count; i++)
					Out.WriteLine("  {0}{1}: {2} [{3}]{4}", rows[i] is ScopeNode ? "node " : "row ", i, string.Join(" | ", new[] { rows[i].DisplayName }.Concat(rows[i].SubItemDisplayNames)), rows[i].ImageIndex, lv.SelectedNodes.Contains(rows[i]) ? " *" : "");
			}
			PrintActions();
		}

		void PrintActions()
		{
			foreach (var set in ActionSets)
				if (set.Value.Count > 0)
					Out.WriteLine("actions ({0}): {1}", set.Key is SelectionData ? "selection" : set.Key is View ? "view" : "node", Describe(set.Value));
			if (rowsSelected) Out.WriteLine("selection verbs: " + Verbs);
		}

		static string Describe(ActionsPaneItemCollection items)
		{
			return string.Join(" | ", items.Select(i => i is ActionGroup ? ((ActionGroup)i).DisplayName + " > [" + Describe(((ActionGroup)i).Items) + "]"
				: i is ActionSeparator ? "--" : ((ActionsPaneExtendedItem)i).DisplayName));
		}

		void PrintPage()
		{
			PropertyPage p = Sheet.Pages[Sheet.CurrentIndex];
			Out.WriteLine("sheet \"{0}\" pages: {1}", Sheet.Text, string.Join(" | ", Sheet.Pages.Select(x => x.Title)));
			Out.WriteLine("page: {0}{1}", p.Title, p.Dirty ? " (dirty)" : "");
			if (p.Control != null) Driver.Print(Out, p.Control, "  ");
		}

		/// <summary>MMC's side of the API objects: dialogs owned by the console window, scope node selection.</summary>
		sealed class Hooks : ConsoleHost
		{
			readonly MmcConsole c;
			internal Hooks(MmcConsole console) { c = console; }
			internal override IWin32Window Owner { get { return c.Window; } }
			internal override DialogResult ShowDialog(Form form, IWin32Window owner)
			{
				c.EnsureDriver();
				return Report(form.Text, form.ShowDialog(owner));
			}
			internal override DialogResult ShowDialog(CommonDialog dialog, IWin32Window owner)
			{
				c.EnsureDriver();
				return Report(dialog.GetType().Name, dialog.ShowDialog(owner));
			}
			internal override DialogResult ShowDialog(MessageBoxParameters p, IWin32Window owner)
			{
				c.EnsureDriver();
				c.Out.WriteLine("message box \"{0}\" ({1}, {2}): {3}", p.Caption, p.Icon, p.Buttons, p.Text);
				return Report("message box", MessageBox.Show(owner, p.Text, p.Caption, p.Buttons, p.Icon, p.DefaultButton));
			}
			DialogResult Report(string what, DialogResult r)
			{
				c.Out.WriteLine("dialog \"{0}\" closed: {1}", what, r);
				return r;
			}
			internal override void SelectScopeNode(ScopeNode node) { c.RequestSelect(node); }
		}
	}

	/// <summary>Works controls of dialogs and pages by name, as a user would, and prints them.</summary>
	public static class Driver
	{
		public static Control Find(Control root, string name)
		{
			Control c = All(root).FirstOrDefault(x => x.Name == name) ?? All(root).FirstOrDefault(x => x is ButtonBase && x.Text.Replace("&", "") == name);
			if (c == null && root is TabPage) c = Find(root.FindForm(), name);
			if (c == null) throw new ArgumentException("no control " + name + " in " + root.Text);
			return c;
		}

		static IEnumerable<Control> All(Control root)
		{
			foreach (Control c in root.Controls)
			{
				yield return c;
				foreach (Control k in All(c)) yield return k;
			}
		}

		public static void Set(Control c, string value)
		{
			if (c is CheckBox) ((CheckBox)c).Checked = bool.Parse(value);
			else if (c is RadioButton) ((RadioButton)c).Checked = bool.Parse(value);
			else if (c is NumericUpDown) ((NumericUpDown)c).Value = decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
			else if (c is DateTimePicker) ((DateTimePicker)c).Value = DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
			else if (c is ListControl)
			{
				System.Collections.IList items = c is ComboBox ? (System.Collections.IList)((ComboBox)c).Items : ((ListBox)c).Items;
				int i = items.Cast<object>().ToList().FindIndex(o => ((ListControl)c).GetItemText(o) == value);
				if (i < 0 && value.StartsWith("#")) i = int.Parse(value.Substring(1));
				if (i >= 0) ((ListControl)c).SelectedIndex = i;
				else c.Text = value;
			}
			else if (c is System.Windows.Forms.ListView) // selects the items one of whose columns shows the value
				foreach (ListViewItem i in ((System.Windows.Forms.ListView)c).Items) i.Selected = i.SubItems.Cast<ListViewItem.ListViewSubItem>().Any(x => x.Text == value);
			else c.Text = value;
		}

		public static void Click(Control c)
		{
			if (!c.Enabled) throw new InvalidOperationException(c.Name + " is disabled");
			if (c is Button) ((Button)c).PerformClick();
			else typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
		}

		/// <summary>One line per named control that shows a value; containers are walked.</summary>
		public static void Print(TextWriter o, Control root, string indent)
		{
			foreach (Control c in root.Controls.Cast<Control>().OrderBy(x => x.Top).ThenBy(x => x.Left))
			{
				string v = Value(c);
				if (v != null) o.WriteLine("{0}{1} ({2}){3}: {4}", indent, c.Name, c.GetType().Name, c.Enabled ? "" : " [disabled]", v.Replace("\r", "").Replace("\n", "\\n"));
				if (v == null || c is GroupBox) Print(o, c, indent + "  ");
			}
		}

		static string Value(Control c)
		{
			if (c is CheckBox) return (((CheckBox)c).Checked ? "[x] " : "[ ] ") + c.Text;
			if (c is RadioButton) return (((RadioButton)c).Checked ? "(*) " : "( ) ") + c.Text;
			if (c is NumericUpDown) return ((NumericUpDown)c).Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
			if (c is ListBox) { var l = (ListBox)c; return string.Join(" | ", l.Items.Cast<object>().Select((x, i) => (l.SelectedIndices.Contains(i) ? "*" : "") + l.GetItemText(x))); }
			if (c is System.Windows.Forms.ListView) return string.Join(" | ", ((System.Windows.Forms.ListView)c).Items.Cast<ListViewItem>().Select(i => string.Join(", ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))));
			if (c is DataGridView) return string.Join(" | ", ((DataGridView)c).Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => string.Join(", ", r.Cells.Cast<DataGridViewCell>().Select(x => x.FormattedValue))));
			if (c is TextBoxBase || c is ComboBox || c is ButtonBase || c is Label || c is GroupBox || c is DateTimePicker) return c.Text;
			return null;
		}
	}
}
