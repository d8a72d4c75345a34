/*
 * Scope node for the connection request policy list; its result view is a single-select
 * PoliciesListView, which listens to RefreshEvent. The event fires on this node's Refresh, on
 * expand and when the parent GalteMexNode refreshes.
 */
using System;
using System.Windows.Forms;
using Microsoft.ManagementConsole;

namespace GalteMex.RADIUS.MMC
{
    class PoliciesNode : ScopeNode
    {
        internal event OnRefreshNode RefreshEvent = delegate { };


        internal PoliciesNode(GalteMexNode parent)
            : base(true)
        {
            var iasName = "IAS";
            // Major version 6 or higher picks the NPS label; anything lower keeps IAS.
            if (Environment.OSVersion.Version.Major >= 6)
            {
                iasName = "NPS";
            }
            this.DisplayName = "Connection Request Policies";
            this.EnabledStandardVerbs = StandardVerbs.Refresh;
            var description = new MmcListViewDescription();
            description.DisplayName = iasName + " connection request policies for GalteMex";
            // PoliciesListView reads the Tag as its description bar text.
            description.Tag = description.DisplayName;
            description.ViewType = typeof(PoliciesListView);
            description.Options = MmcListViewOptions.SingleSelect;
            this.ViewDescriptions.Add(description);
            this.ViewDescriptions.DefaultIndex = 0;

            parent.RefreshEvent += new OnRefreshNode(OnParentRefreshed);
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
