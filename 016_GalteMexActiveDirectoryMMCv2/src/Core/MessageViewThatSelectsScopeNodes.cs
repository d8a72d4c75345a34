/*
 * Lets a message view follow node-selection requests from the snap-in. It subscribes to the
 * GalteMexADUCExtension's SelectScopeNodeEvent in OnInitialize and removes the handler in
 * OnShutdown. _shown gates the handler, so the view selects the node passed as the event's sender
 * only while it is visible.
 */
using System;
using Microsoft.ManagementConsole;
using Microsoft.ManagementConsole.Advanced;
using log4net;

namespace GalteMex.ActiveDirectory.MMCv2.Core {
	internal class MessageViewThatSelectsScopeNodes : MessageView {
		private static log4net.ILog log = log4net.LogManager.GetLogger(typeof(MessageViewThatSelectsScopeNodes));

		/// <summary>
		/// True from OnShow until OnHide or OnShutdown; starts false.
		/// </summary>
		private bool _shown = false;

		protected override void OnShow() {
			log.Debug("OnShow");
			_shown = true;
			base.OnShow();
		}

		protected override void OnHide() {
			log.Debug("OnHide");
			_shown = false;
			base.OnHide();
		}

		protected override void OnInitialize(AsyncStatus status) {
			log.Debug("OnInitialize");
			base.OnInitialize(status);
			GalteMexADUCExtension snapin = SnapIn as GalteMexADUCExtension;
			if (snapin != null) {
				// We can now hook up for the SelectScopeNodeEvent
				snapin.SelectScopeNodeEvent += new EventHandler(snapin_SelectScopeNodeEvent);
			}
		}

		protected override void OnShutdown(SyncStatus status) {
			_shown = false;
			log.Debug("OnShutdown");
			base.OnShutdown(status);
			GalteMexADUCExtension snapin = SnapIn as GalteMexADUCExtension;
			if (snapin != null) {
				// A new delegate for the same instance method compares equal, so this removes the
				// handler added in OnInitialize.
				snapin.SelectScopeNodeEvent -= new EventHandler(snapin_SelectScopeNodeEvent);
			}
		}

		private void snapin_SelectScopeNodeEvent(object sender, EventArgs e) {
			if (_shown) {
				ScopeNode node = (ScopeNode)sender;
				this.SelectScopeNode(node);
			}
		}
	}
}
