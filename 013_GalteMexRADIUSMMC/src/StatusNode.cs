/*
 * Shows plugin heartbeat status under a "Status" scope node in the management console. StatusNode
 * raises its own RefreshEvent when its parent refreshes, when the user invokes Refresh, or when it
 * is expanded. Each open StatusListView subscribes to that event and rebuilds its rows from a
 * fresh heartbeat read. If the read fails, the view adds an error child node whose message can be
 * copied to the clipboard.
 */
using System;
using Microsoft.ManagementConsole;
using System.Windows.Forms;

namespace GalteMex.RADIUS.MMC
{
	internal delegate void OnRefreshNode();

	class StatusListView : MmcListView
	{
		protected override void OnInitialize(AsyncStatus status)
		{
			base.OnInitialize(status);

			Columns[0].Title = "Property";
			Columns[0].SetWidth(200);
			Columns.Add(new MmcListViewColumn("Value", 250));

			Mode = MmcListViewMode.Report;
			// The description bar text comes from the view description's Tag, which StatusNode
			// sets to "Plugin status".
			DescriptionBarText = (string)ViewDescriptionTag;

			StatusNode scopeNode = (StatusNode)ScopeNode;
			// OnShutdown removes this handler, so the subscription lasts only for the view's
			// lifetime.
			scopeNode.RefreshEvent += OnScopeRefreshed;

			Refresh();
		}

		protected override void OnShow()
		{
			base.OnShow();

			Refresh();
		}

		protected override void OnShutdown(SyncStatus status)
		{
			base.OnShutdown(status);

			StatusNode scopeNode = (StatusNode)ScopeNode;
			scopeNode.RefreshEvent -= OnScopeRefreshed;
		}

		private void OnScopeRefreshed()
		{
			Refresh();
		}

		private void Refresh()
		{
			try
			{
				// Both collections are cleared first so repeated refreshes don't stack duplicate
				// rows or error nodes.
				ResultNodes.Clear();
				ScopeNode.Children.Clear();

				GalteMex.Heartbeats.PluginHeartbeat hb = GalteMex.Heartbeats.PluginHeartbeat.Read();
				// Throwing the stored error sends it to the catch below, so a failed read becomes
				// an error child node instead of rows.
				if (hb.HasError)
					throw hb.Error;

				// Icon 4 is set first and becomes 3 once any line reports an error; lines OK,
				// Error, OK leave it at 3.
				ScopeNode.ImageIndex = ScopeNode.SelectedImageIndex = 4;
				foreach (GalteMex.Heartbeats.PluginHeartbeat.InfoLine il in hb.InfoLines)
				{
					ResultNode rn = new ResultNode();
					rn.DisplayName = il.Name;
					rn.SubItemDisplayNames.Add(il.Value);
					rn.ImageIndex = il.Error ? 3 : 4;
					if (il.Error)
						ScopeNode.ImageIndex = ScopeNode.SelectedImageIndex = 3;

					ResultNodes.Add(rn);
				}
			}
			catch (Exception ex)
			{
				string msg = ex is GalteMex.Heartbeats.HeartbeatException ? "Heartbeat error" : "Internal error";

				MessageViewDescription mvd = new MessageViewDescription(
				  msg, ex.ToString(), MessageViewIcon.Error);
				mvd.DisplayName = "Error";

				ScopeNode sn = new ScopeNode(true);
				sn.DisplayName = "Error: double-click to view or right-click to copy";
				sn.ImageIndex = sn.SelectedImageIndex = 3;
				sn.ViewDescriptions.Add(mvd);

				SyncAction copyAction = new SyncAction("Copy error to clipboard", "Copy error to clipboard");
				copyAction.Triggered += copyAction_Triggered;
				copyAction.Checked = false;
				// The Tag holds the full exception text that copyAction_Triggered puts on the
				// clipboard.
				copyAction.Tag = ex.ToString();
				sn.ActionsPaneItems.Add(copyAction);

				ScopeNode.Children.Add(sn);
			}
		}

		private void copyAction_Triggered(object sender, SyncActionEventArgs e)
		{
			Clipboard.SetText((string)((ActionsPaneItem)e.Action).Tag);
		}
	}

	class StatusNode : ScopeNode
	{
		/// <summary>
		/// The empty delegate lets RefreshEvent be raised without a null check when no view is
		/// subscribed.
		/// </summary>
		internal event OnRefreshNode RefreshEvent = delegate {};

		internal StatusNode(GalteMexNode parent)
			: base(true)
		{
			DisplayName = "Status";
			EnabledStandardVerbs = StandardVerbs.Refresh;

			MmcListViewDescription mlvd = new MmcListViewDescription();
			mlvd.DisplayName = "Plugin status";
			mlvd.Tag = mlvd.DisplayName;
			mlvd.ViewType = typeof(StatusListView);
			// ExcludeScopeNodes keeps the error child node out of the result list, so it shows
			// only in the scope tree.
			mlvd.Options = MmcListViewOptions.ExcludeScopeNodes;
			ViewDescriptions.Add(mlvd);
			ViewDescriptions.DefaultIndex = 0;

			// The initial icon comes from a single heartbeat read, taken before any view is open.
			SelectedImageIndex = ImageIndex = GalteMex.Heartbeats.PluginHeartbeat.Read().HasError ? 3 : 4;

			parent.RefreshEvent += OnParentRefreshed;
		}

		private void OnParentRefreshed()
		{
			RefreshEvent();
		}

		protected override void OnRefresh(AsyncStatus status)
		{
			RefreshEvent();
		}

		protected override void OnExpand(AsyncStatus status)
		{
			base.OnExpand(status);
			RefreshEvent();
		}
	}
}
