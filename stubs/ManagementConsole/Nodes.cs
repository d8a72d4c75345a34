// Stand-in for MMC 3.0's managed API (Microsoft.ManagementConsole.dll): scope and result nodes, standard verbs,
// shared (clipboard) data and the actions pane items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.ManagementConsole
{
	/// <summary>
	/// Scope and result nodes, the child collection that keeps each node's Parent in step, shared
	/// data keyed by clipboard format, and actions pane items. The console drives a node through
	/// its internal methods, and each of these calls the matching protected On hook with a fresh
	/// status object. A node's first Expand is the only one that reaches the hooks.
	/// </summary>
	[Flags]
	public enum StandardVerbs { None = 0, Copy = 1, Paste = 2, Delete = 4, Properties = 8, Rename = 16, Refresh = 32, Cut = 128 }

	/// <summary>Members as the snap-ins spell them.</summary>
	public enum DragAndDropVerb { Copy = 1, Move = 2 }

	public abstract class Node
	{
		protected Node() { SubItemDisplayNames = new Collection<string>(); }
		public string DisplayName { get; set; }
		public int ImageIndex { get; set; }
		public object Tag { get; set; }
		/// <summary>Texts of the list columns after the first.</summary>
		public Collection<string> SubItemDisplayNames { get; private set; }
	}

	public class ResultNode : Node { }

	public class ScopeNode : Node
	{
		internal NamespaceSnapInBase owner = NamespaceSnapInBase.Current;
		internal string[] PasteFormats = new string[0];
		internal bool Expanded;

		public ScopeNode() : this(false) { }
		public ScopeNode(bool hideExpandIcon)
		{
			HideExpandIcon = hideExpandIcon;
			Children = new ScopeNodeCollection(this);
			ViewDescriptions = new ViewDescriptionCollection();
			ActionsPaneItems = new ActionsPaneItemCollection();
			SharedData = new WritableSharedData();
		}

		internal bool HideExpandIcon { get; private set; }
		/// <summary>The snap-in of the tree the node is in; a node not yet inserted has the snap-in that created it.</summary>
		public NamespaceSnapInBase SnapIn { get { return Parent != null ? Parent.SnapIn : owner; } }
		public ScopeNode Parent { get; internal set; }
		public ScopeNodeCollection Children { get; private set; }
		public ViewDescriptionCollection ViewDescriptions { get; private set; }
		public ActionsPaneItemCollection ActionsPaneItems { get; private set; }
		public int SelectedImageIndex { get; set; }
		public StandardVerbs EnabledStandardVerbs { get; set; }
		public WritableSharedData SharedData { get; private set; }
		public DragAndDropVerb DefaultDragAndDropVerb { get; set; }

		/// <summary>Formats this node accepts in a paste or drop; an empty list turns paste off.</summary>
		public void SetAllowedClipboardFormatIdsForPaste(string[] clipboardFormatIds) { PasteFormats = clipboardFormatIds ?? new string[0]; }

		protected virtual void OnAction(Action action, AsyncStatus status) { }
		protected virtual void OnSyncAction(SyncAction action, SyncStatus status) { }
		protected virtual void OnRefresh(AsyncStatus status) { }
		protected virtual void OnExpand(AsyncStatus status) { }
		protected virtual bool OnExpandFromLoad(SyncStatus status) { return false; }
		protected virtual void OnAddPropertyPages(PropertyPageCollection propertyPages) { }
		protected virtual void OnCut(AsyncStatus status) { }
		protected virtual void OnDelete(SyncStatus status) { }
		protected virtual void OnRename(string newText, SyncStatus status) { }
		protected virtual bool OnPaste(SharedData data, DragAndDropVerb pasteType, SyncStatus status) { return false; }

		// What the console calls.
		/// <summary>First expansion: OnExpandFromLoad, and OnExpand when that returns false.</summary>
		internal void Expand()
		{
			if (Expanded) return;
			Expanded = true;
			if (!OnExpandFromLoad(new SyncStatus()))
				OnExpand(new AsyncStatus());
		}
		internal void RunAction(ActionsPaneItem item)
		{
			if (item is SyncAction) { ((SyncAction)item).Raise(); OnSyncAction((SyncAction)item, new SyncStatus()); }
			else if (item is Action) OnAction((Action)item, new AsyncStatus());
		}
		internal void Refresh() { OnRefresh(new AsyncStatus()); }
		internal void AddPropertyPages(PropertyPageCollection pages) { OnAddPropertyPages(pages); }
		internal void Cut() { OnCut(new AsyncStatus()); }
		internal void Delete() { OnDelete(new SyncStatus()); }
		internal void Rename(string newText) { OnRename(newText, new SyncStatus()); }
		internal bool Paste(SharedData data, DragAndDropVerb verb) { return OnPaste(data, verb, new SyncStatus()); }
	}

	public sealed class ScopeNodeCollection : IEnumerable<ScopeNode>
	{
		private readonly ScopeNode parent;
		private readonly List<ScopeNode> items = new List<ScopeNode>();
		internal ScopeNodeCollection(ScopeNode parent) { this.parent = parent; }

		public int Count { get { return items.Count; } }
		public void Add(ScopeNode node) { Insert(items.Count, node); }
		public void AddRange(ScopeNode[] nodes) { foreach (ScopeNode n in nodes) Add(n); }
		public void Insert(int index, ScopeNode node) { items.Insert(index, node); node.Parent = parent; }
		public void Remove(ScopeNode node) { if (items.Remove(node)) node.Parent = null; }
		public void Clear() { foreach (ScopeNode n in items) n.Parent = null; items.Clear(); }
		public IEnumerator<ScopeNode> GetEnumerator() { return items.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
	}

	public sealed class ResultNodeCollection : Collection<ResultNode> { }

	// ---- shared data (what a node or a selection publishes, e.g. for cut/paste) ----

	public abstract class SharedDataItemBase
	{
		internal SharedDataItemBase(string clipboardFormatId) { ClipboardFormatId = clipboardFormatId; }
		public string ClipboardFormatId { get; private set; }
	}

	/// <summary>An item requested from another party (the primary snap-in, or the source of a paste).</summary>
	public class SharedDataItem : SharedDataItemBase
	{
		internal SharedData Owner;
		public SharedDataItem(string clipboardFormatId) : base(clipboardFormatId) { }
		/// <summary>The bytes published under this format, or null when the other party publishes none.</summary>
		public byte[] GetData() { return Owner == null || Owner.Source == null ? null : Owner.Source(ClipboardFormatId); }
	}

	public class SharedData
	{
		private readonly Dictionary<string, SharedDataItem> items = new Dictionary<string, SharedDataItem>();
		/// <summary>Set by the console: reads a format from the publisher (null when not published).</summary>
		internal Func<string, byte[]> Source;
		internal IEnumerable<SharedDataItem> Items { get { return items.Values; } }

		public void Add(SharedDataItem item)
		{
			if (items.ContainsKey(item.ClipboardFormatId))
				throw new ArgumentException("A shared data item with this clipboard format already exists: " + item.ClipboardFormatId);
			items.Add(item.ClipboardFormatId, item);
			item.Owner = this;
		}
		public SharedDataItem GetItem(string clipboardFormatId)
		{
			SharedDataItem item;
			return items.TryGetValue(clipboardFormatId, out item) ? item : null;
		}
	}

	public sealed class WritableSharedDataItem : SharedDataItemBase
	{
		internal byte[] Data;
		/// <summary>
		/// The requiresCallback argument is ignored here, so only the bytes given to SetData are
		/// ever read; in MMC, passing true makes the console ask the item for its data when that
		/// data is requested.
		/// </summary>
		public WritableSharedDataItem(string clipboardFormatId, bool requiresCallback) : base(clipboardFormatId) { }
		public void SetData(byte[] data) { Data = data; }
	}

	/// <summary>What a node or a selection publishes.</summary>
	public sealed class WritableSharedData
	{
		private readonly Dictionary<string, WritableSharedDataItem> items = new Dictionary<string, WritableSharedDataItem>();
		internal ICollection<string> Formats { get { return items.Keys; } }

		public void Add(WritableSharedDataItem item)
		{
			if (items.ContainsKey(item.ClipboardFormatId))
				throw new ArgumentException("A shared data item with this clipboard format already exists: " + item.ClipboardFormatId);
			items.Add(item.ClipboardFormatId, item);
		}
		public WritableSharedDataItem GetItem(string clipboardFormatId)
		{
			WritableSharedDataItem item;
			return items.TryGetValue(clipboardFormatId, out item) ? item : null;
		}
		public void Remove(string clipboardFormatId) { items.Remove(clipboardFormatId); }
		internal byte[] Read(string clipboardFormatId)
		{
			WritableSharedDataItem item = GetItem(clipboardFormatId);
			return item == null ? null : item.Data;
		}
	}

	// ---- actions pane ----

	public abstract class ActionsPaneItem
	{
		public object Tag { get; set; }
	}

	public abstract class ActionsPaneExtendedItem : ActionsPaneItem
	{
		internal ActionsPaneExtendedItem(string displayName, string description) { DisplayName = displayName; Description = description; Enabled = true; }
		public string DisplayName { get; set; }
		public string Description { get; set; }
		public bool Enabled { get; set; }
		public bool Checked { get; set; }
	}

	/// <summary>Asynchronous action: the console calls the owner's OnAction.</summary>
	public class Action : ActionsPaneExtendedItem
	{
		/// <summary>
		/// Only the parameterless constructor exists here, while the MMC class also has
		/// constructors that take a display name, a description, an image index and a tag.
		/// </summary>
		public Action() : base(null, null) { }
	}

	/// <summary>Synchronous action: the console raises Triggered, then calls the owner's OnSyncAction.</summary>
	public class SyncAction : ActionsPaneExtendedItem
	{
		public delegate void SyncActionEventHandler(object sender, SyncActionEventArgs e);
		public event SyncActionEventHandler Triggered;

		public SyncAction() : base(null, null) { }
		public SyncAction(string displayName, string description) : base(displayName, description) { }
		internal void Raise() { if (Triggered != null) Triggered(this, new SyncActionEventArgs(this)); }
	}

	public sealed class SyncActionEventArgs : EventArgs
	{
		internal SyncActionEventArgs(SyncAction action) { Action = action; }
		public SyncAction Action { get; private set; }
	}

	/// <summary>A submenu of actions.</summary>
	public sealed class ActionGroup : ActionsPaneExtendedItem
	{
		public ActionGroup(string displayName, string description) : base(displayName, description) { Items = new ActionsPaneItemCollection(); }
		public ActionsPaneItemCollection Items { get; private set; }
	}

	public sealed class ActionSeparator : ActionsPaneItem { }

	public sealed class ActionsPaneItemCollection : Collection<ActionsPaneItem>
	{
		public void AddRange(ActionsPaneItem[] items) { foreach (ActionsPaneItem i in items) Add(i); }
	}
}
