/*
 * Node for a tokens subcontainer. It hides its expand icon when the container has no
 * subcontainers, and enables editing verbs only for users with modify-container rights on
 * containers other than temporary tokens.
 */
using System;
using System.Linq;
using GalteMex.ActiveDirectory.Library;
using System.DirectoryServices;
using Microsoft.ManagementConsole;
using log4net;

namespace GalteMex.ActiveDirectory.MMCv2
{
    class SubcontainerTokensNode : TokensNode
    {
        private static log4net.ILog log = LogManager.GetLogger(typeof(SubcontainerTokensNode));

        internal SubcontainerTokensNode(bool hideExpandIcon)
            : base(hideExpandIcon)
        {
        }

        /// <summary>
        /// Hides the expand icon when the first MoveNext over the subcontainers returns false, that
        /// is, when there are none.
        /// </summary>
        internal SubcontainerTokensNode(SubcontainerProvider provider)
            :base(!provider.ThisContainer.GetSubcontainers().GetEnumerator().MoveNext())
        {
        }

        protected override void OnLoadedSuccessfully()
        {
            var perms = GUI.MTPerms.get(Container.Partition.ConfigSet);
            bool simulationModeOn = perms.hasModifyContainerPermission;
            // Containers whose display name contains "Temporary Tokens" get Refresh only, even for
            // users with modify rights.
            if (simulationModeOn && !Container.DisplayName.Contains("Temporary Tokens"))
                this.EnabledStandardVerbs = StandardVerbs.Copy | StandardVerbs.Delete | StandardVerbs.Rename | StandardVerbs.Paste | StandardVerbs.Refresh;
            else
                this.EnabledStandardVerbs = StandardVerbs.Refresh;

            SelectedImageIndex = ImageIndex = SnapInIcons.tokens_folder;
        }


        internal override string DescriptionBarText
        {
            get { return "GalteMex Subcontainer"; }
        }

    }

}
