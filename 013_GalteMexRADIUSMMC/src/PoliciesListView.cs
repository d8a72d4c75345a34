/*
 * Lists connection request policies with their GalteMex settings and lets the user toggle those
 * settings from the actions pane. Refresh builds one row for each policy name that LocalMachineSDO
 * reports, reading its values from a registry subkey of the same name. It then adds registry
 * subkeys that have no matching policy as missing rows. Selecting a row builds actions whose
 * labels come from the row's "yes"/"no" texts; running one writes the registry value, updates the
 * row text in place and rewrites the config cookie. Refresh runs on initialize, on show and
 * whenever the parent PoliciesNode raises RefreshEvent.
 */
using System;
using System.Security.Principal;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Win32;
using Microsoft.ManagementConsole;
using GalteMex.ExceptionMessageBox;
using GalteMex.ActiveDirectory.GUI;
using GalteMex.RADIUS.SDO;

namespace GalteMex.RADIUS.MMC
{
    class PoliciesListView : MmcListView
    {
        /// <summary>
        /// Action labels are also the values OnSyncSelectionAction switches on, so changing a label
        /// changes both what the user sees and which case runs.
        /// </summary>
        private const string ACTION_REMOVE_TEXT = "Remove missing policy";
        private const string ACTION_ENABLE_TEXT = "Enable GalteMex";
        private const string ACTION_DISABLE_TEXT = "Disable GalteMex";
        private const string ACTION_ENABLE_SMS_TEXT = "Enable SMS authentication";
        private const string ACTION_DISABLE_SMS_TEXT = "Disable SMS authentication";
        private const string ACTION_REQUIRE_GROUP = "Require users to be in a group...";
        private const string ACTION_DONT_REQUIRE_GROUP = "Don't check Windows groups";
        private const string ACTION_ENABLE_BYPASS_TEXT = "Accept users with no tokens assigned";
        private const string ACTION_DISABLE_BYPASS_TEXT = "Reject users with no tokens assigned";
        private const string ACTION_ENABLE_RL_TEXT = "Enable rate limiting";
        private const string ACTION_DISABLE_RL_TEXT = "Disable rate limiting";
        /// <summary>
        /// Registry value names under each policy subkey: the group is a binary SID, and the others
        /// are DWORDs where any value above zero counts as set.
        /// </summary>
        private const string REQUIRED_GROUP_VALUE = "Required group";
        private const string ENABLE_SMS_VALUE = "Enable SMS";
        private const string DISABLED_VALUE = "Disabled";
        private const string ENABLE_BYPASS_VALUE = "Enable Bypass";
        private const string ENABLE_RL_VALUE = "Enable rate limiting";

        protected override void OnInitialize(AsyncStatus status)
        {
            base.OnInitialize(status);

            this.Columns[0].Title = "Connection Request Policy";
            this.Columns[0].SetWidth(230);

            // Sub-item columns follow the order in which AddNode fills SubItemDisplayNames:
            // sub-item 0 is the enabled column, 1 the group, 2 SMS, 3 bypass and 4 rate limiting.
            this.Columns.Add(new MmcListViewColumn("GalteMex enabled"));
            this.Columns.Add(new MmcListViewColumn("Required Windows group"));
            this.Columns.Add(new MmcListViewColumn("SMS enabled"));
            this.Columns.Add(new MmcListViewColumn("No-Token Bypass"));
            this.Columns.Add(new MmcListViewColumn("Rate Limiting"));

            this.Mode = MmcListViewMode.LargeIcon;

            // PoliciesNode stores its description's display name in the Tag, so the bar shows the
            // same IAS or NPS wording as the view name.
            this.DescriptionBarText = (String)this.ViewDescriptionTag;

            PoliciesNode parentNode = (PoliciesNode)ScopeNode;
            // Subscribed here and removed in OnShutdown; the handler is a method on this instance,
            // so removing a new delegate over the same method detaches it.
            parentNode.RefreshEvent += new OnRefreshNode(OnScopeRefreshed);

            this.Refresh();
        }

        protected override void OnShow()
        {
            base.OnShow();
            // Rebuilds the rows each time the view is shown, not only on initialize.
            this.Refresh();
        }

        protected override void OnShutdown(SyncStatus status)
        {
            base.OnShutdown(status);

            PoliciesNode parentNode = (PoliciesNode)ScopeNode;
            parentNode.RefreshEvent -= new OnRefreshNode(OnScopeRefreshed);
        }

        protected override void OnSelectionChanged(SyncStatus status)
        {
            base.OnSelectionChanged(status);

            // BeginUpdates and EndUpdates batch the actions pane changes; the finally keeps
            // EndUpdates paired with BeginUpdates even when a row text check below throws.
            this.SelectionData.BeginUpdates();
            try
            {
                this.SelectionData.ActionsPaneItems.Clear();

                int n = this.SelectedNodes.Count;

                if (n == 0)
                {
                    // No selection leaves the actions pane empty.
                    this.SelectionData.Clear();
                }
                else
                {
                    // Only the first selected node is used; PoliciesNode gives this view single
                    // selection.
                    Node node = this.SelectedNodes[0];
                    this.SelectionData.Update(node, false, null, null);

                    // Labels are chosen from the row's displayed text, not from the registry:
                    // "yes" offers the disabling toggle, "no" offers the enabling one, and any
                    // other text throws. AddNode and the action handlers write only "yes" or "no"
                    // into sub-items 0, 2, 3 and 4.
                    string e = node.SubItemDisplayNames[0];
                    var a1 = new SyncAction();
                    if (e == "yes")
                    {
                        a1.DisplayName = ACTION_DISABLE_TEXT;
                    }
                    else if (e == "no")
                    {
                        a1.DisplayName = ACTION_ENABLE_TEXT;
                    }
                    else
                    {
                        throw new ApplicationException("node's enabled text has an invalid value");
                    }

                    var g = node.SubItemDisplayNames[1];
                    var a2 = new SyncAction();
                    // Empty group text means no group is required, which is what AddNode shows for
                    // a missing or empty value.
                    if (string.IsNullOrEmpty(g))
                    {
                        a2.DisplayName = ACTION_REQUIRE_GROUP;
                    }
                    else
                    {
                        a2.DisplayName = ACTION_DONT_REQUIRE_GROUP;
                    }

                    var smsText = node.SubItemDisplayNames[2];
                    var a3 = new SyncAction();
                    if (smsText == "yes")
                    {
                        a3.DisplayName = ACTION_DISABLE_SMS_TEXT;
                    }
                    else if (smsText == "no")
                    {
                        a3.DisplayName = ACTION_ENABLE_SMS_TEXT;
                    }
                    else
                    {
                        throw new ApplicationException("node's SMS enabled text has an invalid value");
                    }

                    var bypassText = node.SubItemDisplayNames[3];
                    var a4 = new SyncAction();
                    if (bypassText == "yes")
                    {
                        a4.DisplayName = ACTION_DISABLE_BYPASS_TEXT;
                    }
                    else if (bypassText == "no")
                    {
                        a4.DisplayName = ACTION_ENABLE_BYPASS_TEXT;
                    }
                    else
                    {
                        throw new ApplicationException("node's bypass enabled text has an invalid value");
                    }

                    var rateText = node.SubItemDisplayNames[4];
                    var a5 = new SyncAction();
                    if (rateText == "yes")
                    {
                        a5.DisplayName = ACTION_DISABLE_RL_TEXT;
                    }
                    else if (rateText == "no")
                    {
                        a5.DisplayName = ACTION_ENABLE_RL_TEXT;
                    }
                    else
                    {
                        throw new ApplicationException("node's rate limit enabled text has an invalid value");
                    }

                    // Image 5 marks a registry subkey with no matching policy (set in Refresh);
                    // such rows offer only removal, and the five toggles built above go unused.
                    if (node.ImageIndex == 5)
                    {
                        var actionRemove = new SyncAction();
                        actionRemove.DisplayName = ACTION_REMOVE_TEXT;

                        this.SelectionData.ActionsPaneItems.Add(actionRemove);
                    }
                    else
                    {
                        this.SelectionData.ActionsPaneItems.Add(a1);
                        this.SelectionData.ActionsPaneItems.Add(a2);
                        this.SelectionData.ActionsPaneItems.Add(a3);
                        this.SelectionData.ActionsPaneItems.Add(a4);
                        this.SelectionData.ActionsPaneItems.Add(a5);
                    }
                }
            }
            finally
            {
                this.SelectionData.EndUpdates();
            }
        }

        protected override void OnSyncSelectionAction(SyncAction action, SyncStatus status)
        {
            base.OnSyncSelectionAction(action, status);

            // The action applies to the selected row; changing action.DisplayName in each case
            // below relabels the toggle so that its next use runs the opposite case.
            ResultNode node = (ResultNode)this.SelectedNodes[0];
            string polName = node.DisplayName;
            try
            {
                // Opens or creates the Policies key with write access; the using blocks dispose
                // both keys even when a handler throws.
                using (var policiesKey = Utils.GetPoliciesKey())
                {
                    if (policiesKey == null)
                    {
                        throw new ApplicationException("failed to create/open Policies");
                    }

                    // CreateSubKey also creates the policy's subkey when it has none yet, as for a
                    // policy shown with default settings.
                    using (RegistryKey key = policiesKey.CreateSubKey(polName, RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        if (key == null)
                        {
                            throw new ApplicationException("failed to create/open policy registry key: " + polName);
                        }

                        // A newly created key keeps the enabled and rate limiting states the row shows.
                        if (key.GetValue(DISABLED_VALUE) == null && node.SubItemDisplayNames[0] == "no")
                        {
                            key.SetValue(DISABLED_VALUE, 1);
                        }
                        // Example: a policy with no subkey shows enabled "no" and rate limiting
                        // "yes" (the GetPolicySettings defaults). Choosing Enable SMS creates the
                        // key; without these two writes, the next refresh would read Disabled and
                        // Enable rate limiting as 0 and show enabled "yes" and rate limiting "no".
                        if (key.GetValue(ENABLE_RL_VALUE) == null && node.SubItemDisplayNames[4] == "yes")
                        {
                            key.SetValue(ENABLE_RL_VALUE, 1);
                        }

                        // Each case writes the registry before it changes the row, so a failed
                        // write throws to the catch and leaves the row showing the old state.
                        switch (action.DisplayName)
                        {
                            case ACTION_REMOVE_TEXT:
                                {
                                    // The open handle is closed before the subkey is deleted;
                                    // DeleteSubKey throws if the policy key has subkeys of its
                                    // own. The row is removed, but the config cookie below is
                                    // still rewritten.
                                    key.Close();
                                    policiesKey.DeleteSubKey(polName);
                                    ResultNodes.Remove(node);
                                    break;
                                }
                            case ACTION_DISABLE_TEXT:
                                {
                                    key.SetValue(DISABLED_VALUE, 1);
                                    node.SubItemDisplayNames[0] = "no";
                                    node.ImageIndex = 1;
                                    action.DisplayName = ACTION_ENABLE_TEXT;
                                }
                                break;

                            case ACTION_ENABLE_TEXT:
                                {
                                    key.SetValue(DISABLED_VALUE, 0);
                                    node.SubItemDisplayNames[0] = "yes";
                                    node.ImageIndex = 0;
                                    action.DisplayName = ACTION_DISABLE_TEXT;
                                }
                                break;

                            case ACTION_REQUIRE_GROUP:
                                {
                                    var dlg = new CObjectPickerDlg(true, false);
                                    var result = SnapIn.Console.ShowDialog(dlg);
                                    // A cancelled picker leaves the switch with nothing stored,
                                    // though the cookie below is still rewritten.
                                    if (result != DialogResult.OK)
                                    {
                                        break;
                                    }

                                    var sid = dlg.GetObjectSID();

                                    var array = new byte[sid.BinaryLength];
                                    sid.GetBinaryForm(array, 0);
                                    // Stored as the SID's binary form, which GetPolicySettings
                                    // turns back into a SecurityIdentifier.
                                    key.SetValue(REQUIRED_GROUP_VALUE, array, RegistryValueKind.Binary);

                                    // A SID with no account name shows as its string form, as when
                                    // the list is rebuilt.
                                    try
                                    {
                                        var ntAccount = (NTAccount)sid.Translate(typeof(NTAccount));
                                        node.SubItemDisplayNames[1] = ntAccount.ToString();
                                    }
                                    catch (IdentityNotMappedException)
                                    {
                                        node.SubItemDisplayNames[1] = sid.ToString() + " (translation unavailable)";
                                    }

                                    action.DisplayName = ACTION_DONT_REQUIRE_GROUP;
                                }
                                break;

                            case ACTION_DONT_REQUIRE_GROUP:
                                {
                                    // DeleteValue called without the throw flag raises an
                                    // exception when the value is absent, and that ends in the
                                    // error dialog.
                                    key.DeleteValue(REQUIRED_GROUP_VALUE);
                                    node.SubItemDisplayNames[1] = "";
                                    action.DisplayName = ACTION_REQUIRE_GROUP;
                                }
                                break;

                            case ACTION_DISABLE_SMS_TEXT:
                                {
                                    // Disabling writes 0 rather than deleting the value;
                                    // GetPolicySettings treats 0 and an absent value alike.
                                    key.SetValue(ENABLE_SMS_VALUE, 0);
                                    node.SubItemDisplayNames[2] = "no";
                                    action.DisplayName = ACTION_ENABLE_SMS_TEXT;
                                }
                                break;

                            case ACTION_ENABLE_SMS_TEXT:
                                {
                                    key.SetValue(ENABLE_SMS_VALUE, 1);
                                    node.SubItemDisplayNames[2] = "yes";
                                    action.DisplayName = ACTION_DISABLE_SMS_TEXT;
                                }
                                break;

                            case ACTION_DISABLE_BYPASS_TEXT:
                                {
                                    key.SetValue(ENABLE_BYPASS_VALUE, 0);
                                    node.SubItemDisplayNames[3] = "no";
                                    action.DisplayName = ACTION_ENABLE_BYPASS_TEXT;
                                }
                                break;

                            case ACTION_ENABLE_BYPASS_TEXT:
                                {
                                    key.SetValue(ENABLE_BYPASS_VALUE, 1);
                                    node.SubItemDisplayNames[3] = "yes";
                                    action.DisplayName = ACTION_DISABLE_BYPASS_TEXT;
                                }
                                break;

                            case ACTION_DISABLE_RL_TEXT:
                                {
                                    key.SetValue(ENABLE_RL_VALUE, 0);
                                    node.SubItemDisplayNames[4] = "no";
                                    action.DisplayName = ACTION_ENABLE_RL_TEXT;
                                }
                                break;

                            case ACTION_ENABLE_RL_TEXT:
                                {
                                    key.SetValue(ENABLE_RL_VALUE, 1);
                                    node.SubItemDisplayNames[4] = "yes";
                                    action.DisplayName = ACTION_DISABLE_RL_TEXT;
                                }
                                break;
                        }

                        // Runs after every action, including removal and a cancelled group picker.
                        using (var plugKey = Utils.GetPluginKey())
                        {
                            var RND = new Random();
                            // Next(11, 98) yields 11 to 97, and a value equal to the stored one is
                            // bumped by one (97 becomes 98), so the stored cookie always changes.
                            // A missing value reads as 10, outside that range, and a non-DWORD
                            // value becomes null through the int? cast.
                            var cookie = RND.Next(11, 98);
                            var oldval = plugKey.GetValue("Config cookie", 10) as int?;
                            if (oldval.HasValue && oldval.Value == cookie)
                            {
                                cookie++;
                            }
                            plugKey.SetValue("Config cookie", cookie, RegistryValueKind.DWord);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure here, such as a registry error, is shown in a modal exception
                // dialog; registry writes made before the failure stay in place.
                ShowException(e);
            }
        }

        private void OnScopeRefreshed()
        {
            this.Refresh();
        }

        private void Refresh()
        {
            // Declared outside the try so the finally can close it whether the rebuild succeeds or
            // ends in the error node.
            RegistryKey policiesKey = null;
            try
            {
                policiesKey = Utils.GetPoliciesKey();
                // Registry key names are case-insensitive, so a key matches its policy whatever its case.
                var polsUsedBylocalMachine = new Dictionary<string, bool>(20, StringComparer.OrdinalIgnoreCase);

                // Rows are cleared before the rebuild so entries from the previous refresh never
                // remain.
                this.ResultNodes.Clear();
                // Drops the error node that an earlier failed refresh added.
                this.ScopeNode.Children.Clear();

                using (var mach = new LocalMachineSDO())
                {
                    // Each policy name becomes a row even when no registry subkey exists for it,
                    // using the defaults in GetPolicySettings.
                    var policyNames = mach.ConnectionRequestPolicies;

                    foreach (string polName in policyNames)
                    {
                        // Dictionary.Add throws on a name already present, ignoring case, and that
                        // sends the whole refresh to the error node.
                        polsUsedBylocalMachine.Add(polName, true);
                        this.AddNode(policiesKey, polName);
                    }
                }
                
                // Subkeys with no policy of the same name (compared ignoring case) become missing
                // rows marked with image 5, which limits their actions to removal.
                var names = policiesKey.GetSubKeyNames();
                foreach (var item in names)
                {
                    if (!polsUsedBylocalMachine.ContainsKey(item))
                    {
                        var missingPolNode = this.AddNode(policiesKey, item);
                        missingPolNode.ImageIndex = 5;
                    }
                }
            }
            catch (Exception e)
            {
                // On any failure the list is replaced by a single child scope node; its message
                // view holds the full exception text, and its copy action carries that text in its
                // Tag.
                var errorDescription = new MessageViewDescription("Internal error", e.ToString(), MessageViewIcon.Error);
                errorDescription.DisplayName = "Error";

                var scopeNode = new ScopeNode(true);
                scopeNode.DisplayName = "Error: double-click to view or right-click to copy";
                scopeNode.ImageIndex = scopeNode.SelectedImageIndex = 3; /* bad icon */
                scopeNode.ViewDescriptions.Add(errorDescription);

                var copyAction = new SyncAction("Copy error to clipboard", "Copy error to clipboard");
                copyAction.Triggered += new SyncAction.SyncActionEventHandler(copyAction_Triggered);
                copyAction.Checked = false;
                copyAction.Tag = e.ToString();
                scopeNode.ActionsPaneItems.Add(copyAction);

                // Clears again because the failure may come after some rows were already added.
                this.ResultNodes.Clear();
                this.ScopeNode.Children.Clear();
                this.ScopeNode.Children.Add(scopeNode);
            }
            finally
            {
                if (policiesKey != null)
                {
                    policiesKey.Close();
                }
            }
        }

        /// <summary>
        /// Builds one row and appends it; the sub-item order here fixes the indexes used in
        /// OnSelectionChanged and OnSyncSelectionAction.
        /// </summary>
        private ResultNode AddNode(RegistryKey policiesKey, string policyName)
        {
            var node = new ResultNode();
            node.DisplayName = policyName;

            bool disabled; string requiredGroup; bool enableSMS; bool enableBypass; bool enableRL;
            GetPolicySettings(policiesKey, policyName, out disabled, out requiredGroup, out enableSMS, out enableBypass, out enableRL);

            // Image 0 marks an enabled policy and image 1 a disabled one; Refresh may set image 5
            // after the node is returned.
            node.ImageIndex = disabled ? 1 : 0;
            node.SubItemDisplayNames.Add(disabled ? "no" : "yes");
            node.SubItemDisplayNames.Add(requiredGroup);
            node.SubItemDisplayNames.Add(enableSMS ? "yes" : "no");
            node.SubItemDisplayNames.Add(enableBypass ? "yes" : "no");
            node.SubItemDisplayNames.Add(enableRL ? "yes" : "no");

            this.ResultNodes.Add(node);

            return node;
        }

        private void copyAction_Triggered(object sender, SyncActionEventArgs e)
        {
            // The Tag holds the exception text, set when the error node was built.
            Clipboard.SetText((string)e.Action.Tag);
        }

        /// <summary>
        /// Reads one policy's settings from its subkey and closes the subkey in the finally.
        /// </summary>
        private void GetPolicySettings(RegistryKey policiesKey, string policyName, out bool disabled, out string requiredGroup, out bool enableSMS, out bool enableBypass, out bool enableRL)
        {
            var subKey = policiesKey.OpenSubKey(policyName);
            try
            {
                if (subKey == null)
                {
                    // A policy with no subkey reads as disabled, no group, SMS and bypass off, and
                    // rate limiting on; OnSyncSelectionAction writes the disabled and rate
                    // limiting values when it first creates such a key, so these defaults are
                    // kept.
                    disabled = true;
                    requiredGroup = "";
                    enableSMS = false;
                    enableBypass = false;
                    enableRL = true;
                }
                else
                {
                    // The casts expect DWORD values; a value of another type throws
                    // InvalidCastException, which Refresh turns into the error node. Any value
                    // above 0 counts as true, so 0 and an absent value both mean off.
                    int dwordValue = (int)subKey.GetValue(DISABLED_VALUE, 0);
                    disabled = (dwordValue > 0);

                    // An absent or empty group value yields an empty string, which is shown as no
                    // group required.
                    byte[] binValue = (byte[])subKey.GetValue(REQUIRED_GROUP_VALUE, new byte[] { });
                    if (binValue.Length > 0)
                    {
                        var sid = new SecurityIdentifier(binValue, 0);
                        try
                        {
                            var ntAccount = sid.Translate(typeof(NTAccount)) as NTAccount;

                            // A null translation shows "name unavailable"; an unmapped SID shows
                            // its string form with a suffix, the same text OnSyncSelectionAction
                            // writes.
                            requiredGroup = (ntAccount == null) ? "name unavailable" : ntAccount.ToString();
                        }
                        catch (IdentityNotMappedException)
                        {
                            requiredGroup = sid.ToString() + " (translation unavailable)";
                        }
                    }
                    else
                    {
                        requiredGroup = string.Empty;
                    }

                    dwordValue = (int)subKey.GetValue(ENABLE_SMS_VALUE, 0);
                    enableSMS = dwordValue > 0;

                    dwordValue = (int)subKey.GetValue(ENABLE_BYPASS_VALUE, 0);
                    enableBypass = dwordValue > 0;

                    // Unlike a missing subkey, an existing subkey without this value reads as rate
                    // limiting off.
                    dwordValue = (int)subKey.GetValue(ENABLE_RL_VALUE, 0);
                    enableRL = dwordValue > 0;
                }
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Close();
                }
            }
        }

        private void ShowException(Exception e)
        {
            // Shows the exception in a modal console dialog and disposes the form once it closes.
            using (var eform = new GalteMex.ExceptionMessageBox.ExceptionMessageBox(e))
            {
                this.SnapIn.Console.ShowDialog(eform);
            }
        }

    }
}
