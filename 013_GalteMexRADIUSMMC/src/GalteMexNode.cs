/*
 * Builds the top GalteMex console node: it shows a message view, offers Refresh, and owns a
 * policies child and a status child. Refreshing it raises RefreshEvent, which PoliciesNode passes
 * on to the policy list.
 */
using System;
using System.Drawing;
using Microsoft.ManagementConsole;

namespace GalteMex.RADIUS.MMC
{
    class GalteMexNode : ScopeNode
    {
        internal event OnRefreshNode RefreshEvent = delegate { };


        internal GalteMexNode()
            : base(false)
        {
            this.LoadIcons();

            this.DisplayName = "GalteMex";
            this.EnabledStandardVerbs = StandardVerbs.Refresh;
            var desc1 = new MessageViewDescription();
            desc1.IconId = MessageViewIcon.Custom;
            desc1.Title = "GalteMex RADIUS plug-in";
            desc1.DisplayName = "GalteMex RADIUS plug-in configuration";
            this.ViewDescriptions.Add(desc1);
            this.ViewDescriptions.DefaultIndex = 0;

            this.Children.Add(new PoliciesNode(this));
            this.Children.Add(new StatusNode(this));
        }

        /// <summary>
        /// Appends the suffix in parentheses, so "Local" gives "GalteMex (Local)".
        /// </summary>
        internal GalteMexNode(string nameSuffix) : this()
        {
            this.DisplayName += " (" + nameSuffix + ")";
        }

        protected override void OnRefresh(AsyncStatus status)
        {
            RefreshEvent();
        }


        private void LoadIcons()
        {
            // Adds Icon00 to Icon05 to the snap-in's shared small-image list in that order; the
            // image indexes used by these nodes and views (0, 1, 2, 3, 5) point into it.
            for (int i = 0; i <= 5; i++)
            {
                string name = String.Format("Icon{0:00}", i);
                Icon icon = (Icon)Icons.ResourceManager.GetObject(name);
                SnapIn.SmallImages.Add(icon);
            }

            this.ImageIndex = 2;
            this.SelectedImageIndex = 2;
        }
    }
}
