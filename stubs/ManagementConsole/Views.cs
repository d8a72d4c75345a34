// Stand-in for MMC 3.0's managed API (Microsoft.ManagementConsole.dll): view descriptions, the result-pane views
// (message, form, list) with their selection, and property pages and sheets.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Forms;

namespace Microsoft.ManagementConsole
{
	public enum MessageViewIcon { Error = 1, Information = 2, Custom = 3 }
	public enum MmcListViewMode { Report, LargeIcon }

	/// <summary>Members as the snap-ins spell them.</summary>
	[Flags]
	public enum MmcListViewOptions { SingleSelect = 1, ExcludeScopeNodes = 2, MultiSelect = 4 }

	public abstract class ViewDescription
	{
		internal ViewDescription(Type viewType) { ViewType = viewType; }
		public string DisplayName { get; set; }
		public Type ViewType { get; set; }
		/// <summary>Handed to the view as ViewDescriptionTag.</summary>
		public object Tag { get; set; }
	}

	public sealed class FormViewDescription : ViewDescription
	{
		public FormViewDescription() : base(typeof(FormView)) { }
		/// <summary>The control the console creates and puts into the result pane.</summary>
		public Type ControlType { get; set; }
	}

	public sealed class MmcListViewDescription : ViewDescription
	{
		public MmcListViewDescription() : base(typeof(MmcListView)) { }
		public MmcListViewOptions Options { get; set; }
	}

	public sealed class MessageViewDescription : ViewDescription
	{
		public MessageViewDescription() : base(typeof(MessageView)) { }
		public MessageViewDescription(string title, string bodyText, MessageViewIcon iconId) : this() { Title = title; BodyText = bodyText; IconId = iconId; }
		public string Title { get; set; }
		public string BodyText { get; set; }
		public MessageViewIcon IconId { get; set; }
	}

	public sealed class ViewDescriptionCollection : Collection<ViewDescription>
	{
		/// <summary>The view shown when the node is selected.</summary>
		public int DefaultIndex { get; set; }
	}

	/// <summary>A result-pane view: created by the console when its node is selected, shut down when left.</summary>
	public abstract class View
	{
		protected View() { ActionsPaneItems = new ActionsPaneItemCollection(); }
		public NamespaceSnapInBase SnapIn { get { return ScopeNode == null ? null : ScopeNode.SnapIn; } }
		public ScopeNode ScopeNode { get; internal set; }
		public object ViewDescriptionTag { get; internal set; }
		public ActionsPaneItemCollection ActionsPaneItems { get; private set; }
		internal ViewDescription Description;

		/// <summary>Makes the console select the node (again) and rebuild its view.</summary>
		public void SelectScopeNode(ScopeNode node) { ConsoleHost.Current.SelectScopeNode(node); }

		protected virtual void OnInitialize(AsyncStatus status) { }
		protected virtual void OnShow() { }
		protected virtual void OnHide() { }
		protected virtual void OnShutdown(SyncStatus status) { }
		protected virtual void OnSyncAction(SyncAction action, SyncStatus status) { }

		internal void Initialize() { OnInitialize(new AsyncStatus()); }
		internal void Show() { OnShow(); }
		internal void Hide() { OnHide(); }
		internal void Shutdown() { OnShutdown(new SyncStatus()); }
		internal void RunAction(SyncAction action) { action.Raise(); OnSyncAction(action, new SyncStatus()); }
	}

	/// <summary>Shows the Title, BodyText and IconId of its description.</summary>
	public class MessageView : View { }

	/// <summary>Hosts a control of the description's ControlType.</summary>
	public class FormView : View
	{
		public Control Control { get; internal set; }
	}

	public interface IFormViewControl
	{
		void Initialize(FormView view);
	}

	public sealed class MmcListViewColumn
	{
		public MmcListViewColumn(string title) : this(title, -1) { }
		public MmcListViewColumn(string title, int width) { Title = title; Width = width; }
		public string Title { get; set; }
		internal int Width;
		public void SetWidth(int width) { Width = width; }
	}

	public sealed class MmcListViewColumnCollection : Collection<MmcListViewColumn> { }

	/// <summary>Rows of a list view; scope children are listed ahead of them unless ExcludeScopeNodes.</summary>
	public class MmcListView : View
	{
		internal readonly List<Node> Selected = new List<Node>();

		public MmcListView()
		{
			Columns = new MmcListViewColumnCollection { new MmcListViewColumn("Name") };
			ResultNodes = new ResultNodeCollection();
			SelectionData = new SelectionData();
		}

		public MmcListViewColumnCollection Columns { get; private set; }
		public MmcListViewMode Mode { get; set; }
		public string DescriptionBarText { get; set; }
		public ResultNodeCollection ResultNodes { get; private set; }
		public ReadOnlyCollection<Node> SelectedNodes { get { return Selected.AsReadOnly(); } }
		/// <summary>What the snap-in publishes for the current selection: actions, verbs, shared data.</summary>
		public SelectionData SelectionData { get; private set; }
		internal MmcListViewOptions Options { get { return ((MmcListViewDescription)Description).Options; } }

		protected virtual void OnSelectionChanged(SyncStatus status) { }
		protected virtual void OnSyncSelectionAction(SyncAction action, SyncStatus status) { }
		/// <summary>Called on the source after a paste that moved the selection.</summary>
		protected virtual void OnCut(AsyncStatus status) { }

		internal void Select(IEnumerable<Node> nodes)
		{
			Selected.Clear();
			Selected.AddRange(nodes);
			OnSelectionChanged(new SyncStatus());
		}
		internal void RunSelectionAction(SyncAction action) { action.Raise(); OnSyncSelectionAction(action, new SyncStatus()); }
		internal void Cut() { OnCut(new AsyncStatus()); }
	}

	public sealed class SelectionData
	{
		internal SelectionData() { Clear(); }
		public ActionsPaneItemCollection ActionsPaneItems { get; private set; }
		public StandardVerbs EnabledStandardVerbs { get; set; }
		public WritableSharedData SharedData { get; private set; }

		public void Update(object selectionObject, bool multiSelection, Guid[] nodeTypes, WritableSharedData sharedData)
		{
			SharedData = sharedData ?? new WritableSharedData();
		}
		public void Clear()
		{
			ActionsPaneItems = new ActionsPaneItemCollection();
			EnabledStandardVerbs = StandardVerbs.None;
			SharedData = new WritableSharedData();
		}
		/// <summary>The console redraws the actions pane once the selection is complete; nothing to batch here.</summary>
		public void BeginUpdates() { }
		public void EndUpdates() { }
	}

	// ---- property pages ----

	public class PropertyPage
	{
		private bool dirty;
		public string Title { get; set; }
		/// <summary>Put into the sheet the first time the page is shown (its Load fires), before OnInitialize.</summary>
		public Control Control { get; set; }
		/// <summary>A dirty page enables Apply.</summary>
		public bool Dirty
		{
			get { return dirty; }
			set { dirty = value; if (ParentSheet != null && ParentSheet.DirtyChanged != null) ParentSheet.DirtyChanged(); }
		}
		public PropertySheet ParentSheet { get; internal set; }

		protected virtual void OnInitialize() { }
		protected virtual bool OnApply() { return true; }
		protected virtual bool OnOK() { return OnApply(); }
		protected virtual void OnCancel() { }

		internal void Initialize() { OnInitialize(); }
		internal bool Apply() { return OnApply(); }
		internal bool OK() { return OnOK(); }
		internal void Cancel() { OnCancel(); }
	}

	public sealed class PropertyPageCollection : Collection<PropertyPage> { }

	public sealed class PropertySheet
	{
		internal IWin32Window Window;
		internal System.Action DirtyChanged;
		internal PropertySheet() { }

		/// <summary>Modal dialog owned by the sheet.</summary>
		public DialogResult ShowDialog(CommonDialog dialog) { return ConsoleHost.Current.ShowDialog(dialog, Window); }
	}
}
