/*
 * Root tokens node of a partition. On load it sets the verbs and icon, reads the temporary-token
 * lifetime, and keeps a temp-token action in step with that value. The action pane also offers a
 * new-item menu to domain admins. LoadNonTokenNodes adds a licensing child before the base loads
 * its own children. OnNewTempToken creates a temporary code for a picked user and shows it in an
 * alert together with its lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalteMex.ActiveDirectory.Library;
using Microsoft.ManagementConsole;
using log4net;
using System.DirectoryServices.Protocols;
using GalteMex.ActiveDirectory.Library.Licensing;
using GalteMex.ActiveDirectory.GUI;
using GalteMex.ActiveDirectory.MMCv2.Core;

namespace GalteMex.ActiveDirectory.MMCv2
{
    class RootTokensNode : TokensNode
    {
        private static log4net.ILog log = LogManager.GetLogger(typeof(RootTokensNode));

        /// <summary>
        /// Minutes a temporary access code stays valid, read from the "TemporaryTokens" setting;
        /// zero or less hides the action. Held per root node, so each partition keeps its own
        /// value.
        /// </summary>
        private int tempTokens;

        internal RootTokensNode()
            : base(false)
        {
        }

        protected override void OnLoadedSuccessfully()
        {
            StandardVerbs verbs = StandardVerbs.Refresh | StandardVerbs.Properties;

            MTPermissions perms = MTPerms.get(Container.Partition.ConfigSet);
            // Paste is enabled only when the permissions include modify-container rights; Refresh
            // and Properties are always on.
            bool simulationModeOn = perms.hasModifyContainerPermission;
            if (simulationModeOn)
            {
                verbs |= StandardVerbs.Paste;
            }

            EnabledStandardVerbs = verbs;
            SelectedImageIndex = ImageIndex = SnapInIcons.tokens_folder;

            try
            {
                // BitConverter reads the first four bytes in the machine's byte order. A setting
                // shorter than four bytes throws, is caught, and leaves the action hidden with
                // zero.
                var tempTokensBytes = Container.Partition.ConfigSet.GetPublicSetting("TemporaryTokens");
                if (tempTokensBytes != null)
                    tempTokens = BitConverter.ToInt32(tempTokensBytes, 0);
            }
            catch (Exception)
            {
                tempTokens = 0;
            }

            // The action is added here and also yielded by GetActionPaneItems, so both paths must
            // keep the same condition. A reload first drops the one the last load added.
            foreach (ActionsPaneItem old in ActionsPaneItems.OfType<SyncAction>().Where(a => a.DisplayName == "Generate temp-token...").ToList())
                ActionsPaneItems.Remove(old);
            if (tempTokens > 0)
            {
                ActionsPaneItems.Add(new SyncAction("Generate temp-token...", "Generates a new temporary token") { Checked = false, Tag = new NodeActionDelegate(OnNewTempToken) });
            }

            // The licence warning or nag is shown on every successful load of this node.
            Core.LicensingNode.ShowLicenseWarningOrNag(SnapIn.Console);
        }

        private void OnNewTempToken(SyncStatus status)
        {
            PickedUser user = Utils.ShowPickUserDialog(SnapIn, false);
            if (user != null)
            {
                string user_id = "";
                // The GUID is written with hyphens and in lower case. A user without a GUID is
                // identified by account name instead.
                if (user.GUID != null)
                    user_id = user.GUID.Value.ToString("D").ToLower();
                else
                    user_id = user.AccountName;

                LdapConnection connection = Container.Partition.ConfigSet.Connection;
                string dn = Container.Partition.DN;
                // The cast cannot go negative here, because this handler is reachable only while
                // tempTokens is above zero.
                uint lifespan = (uint)tempTokens;

                string new_temp_token;
                new_temp_token = GalteMex.ActiveDirectory.Library.SoftTokenGenerator.CreateTempToken(user_id, connection, dn, lifespan);

                TokensListView.showTempTokenAlert(new TokensListView.TempTokenParams()
                {
                    tempToken = new_temp_token,
                    alertContent = String.Format(
                        "Created temporary access code for {0}, valid for {1}.\nThe code is ",
                        user.DisplayName,
                        TokensListView.formTime((uint)(tempTokens * 60))
                    )
                }, SnapIn.Console);
            }
        }

        protected override IEnumerable<ActionsPaneItem> GetActionPaneItems()
        {
            // The new-item menu appears only when the connection's user is a domain admin.
            if (SDSPExtensionMethods.AmDomainAdmin(Container.Partition.ConfigSet.Connection))
            {
                yield return this.MakeNewMenu();
            }

            if (tempTokens > 0)
            {
                yield return new SyncAction("Generate temp-token...", "Generates a new temporary token") { Checked = false, Tag = new NodeActionDelegate(this.OnNewTempToken) };
            }
        }


        protected override void LoadNonTokenNodes(TokensContainer rootTokensContainer)
        {
            Licensing lic = new Licensing(rootTokensContainer.Partition.ConfigSet);
            LicensingStatus lsCache = lic.GetStoredLicensingStatus();
            log.DebugFormat("licensingStatus = {0}", lsCache);

            // No licensing node is shown when licensing is missing altogether; any other state
            // gets a node built from the stored status.
            if (lsCache.State != LicensingStatus.States.LicensingIsMissing)
            {
                LicensingNode licensingNode = new LicensingNode(lsCache, rootTokensContainer);
                Children.Add(licensingNode);
            }

            base.LoadNonTokenNodes(rootTokensContainer);
        }


        internal override string DescriptionBarText
        {
            get { return "GalteMex Partition"; }
        }

    }
}
