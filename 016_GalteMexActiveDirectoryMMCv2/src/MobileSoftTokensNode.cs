/*
 * Adds a "Generate soft-token..." action to a mobile-token folder node and runs the dialogs that
 * create hosted soft tokens. OnLoadedSuccessfully and GetActionPaneItems apply the same test: the
 * current permissions must include soft-token rights, and hasSetPINPermissionWhenPINRequired must
 * pass. OnNewSoftToken first checks licensing, then reads the key-encryption key and customer id
 * from a SoftTokenGenerator. It then loops: pick a user, ask for a PIN through AskForPin if
 * required, build a HostedSoftTokenRequest, show its URL in the NewSoftToken dialog, and store an
 * activated token when that dialog returns OK.
 */
using Microsoft.ManagementConsole;
using GalteMex.ActiveDirectory.GUI;
using GalteMex.ActiveDirectory.Library;
using GalteMex.ActiveDirectory.Library.Licensing;
using GalteMex.ActiveDirectory.MMCv2.Core;
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using log4net;
using GalteMex.SoftTokens.Hosted.Request;

namespace GalteMex.ActiveDirectory.MMCv2
{
    class MobileSoftTokensNode : TokensNode
    {
        private static log4net.ILog log = LogManager.GetLogger(typeof(MobileSoftTokensNode));
        /// <summary>
        /// Passes true to the base constructor, the same argument SubcontainerTokensNode forwards
        /// as hideExpandIcon.
        /// </summary>
        internal MobileSoftTokensNode()
            : base(true)
        {
        }

        protected override void OnLoadedSuccessfully()
        {
            // Only the Refresh verb is enabled on this folder; no copy, paste or delete.
            EnabledStandardVerbs = StandardVerbs.Refresh;
            SelectedImageIndex = ImageIndex = SnapInIcons.tokens_folder_phone;
            MTPermissions perms = GUI.MTPerms.get(Container.Partition.ConfigSet);
            bool hasSTPermissions = perms.hasSoftTokenPermission;
            bool hasset_PIN_permission = hasSetPINPermissionWhenPINRequired(perms);
            if (hasSTPermissions)
            {
                if (hasset_PIN_permission)
                {
                    ActionsPaneItems.Add(new SyncAction("Generate soft-token...", "Generates a new soft-token for a user and provides a download link") { Checked = false, Tag = new NodeActionDelegate(this.OnNewSoftToken) });
                }
            }

            // The debug line is written only when missing PIN rights block the action; missing
            // soft-token rights alone log nothing.
            if (hasset_PIN_permission == false)
            {
                log.Debug("Generate soft-token not added because PIN is required when assigning token and user does not have set-PIN permission.");
            }
        }


        protected override IEnumerable<ActionsPaneItem> GetActionPaneItems()
        {
            var perms = GUI.MTPerms.get(Container.Partition.ConfigSet);
            bool hasSTPermissions = perms.hasSoftTokenPermission;
            bool hasset_PIN_permission = hasSetPINPermissionWhenPINRequired(perms);
            if (hasSTPermissions)
            {
                if (hasset_PIN_permission)
                {
                    yield return new SyncAction("Generate soft-token...", "Generates a new soft-token for a user and provides a download link") { Checked = false, Tag = new NodeActionDelegate(this.OnNewSoftToken) };
                }
            }

            if (hasset_PIN_permission == false)
            {
                log.Debug("Generate soft-token not added to ActionPane because PIN is required when assigning token and user does not have set-PIN permission.");
            }
        }

        /// <summary>
        /// Returns true when the partition does not require a PIN on assignment; otherwise it
        /// returns the set/reset-PIN right. For example, PIN required and no set/reset right gives
        /// false, and the action is hidden.
        /// </summary>
        private bool hasSetPINPermissionWhenPINRequired(MTPermissions perms)
        {
            bool pin_is_required = Utils.GetPINRequiredSetting(Container.Partition.ConfigSet);
            bool has_permission = true; // if no PIN required, then the user DOESN'T need set-pin permission
            if (pin_is_required)
            {
                has_permission = perms.hasSetResetPINPermission;
            }
            return has_permission;
        }

        /// <summary>
        /// The whole flow runs inside one SoftTokenGenerator and cipher. Every return inside the
        /// loop disposes both through the using blocks.
        /// </summary>
        private void OnNewSoftToken(SyncStatus status)
        {
            // check that we're licensed to create more mobile soft tokens
            {
                LicensingStatus outLicStatus;
                // A refused licence check shows the warning and stops before any key material is
                // read.
                if (LicensingNode.AllowNewTokenAssignment(out outLicStatus) == false)
                {
                    LicensingNode.ShowDisallowedWarning(outLicStatus, SnapIn);
                    return;
                }
            }

            using (SoftTokenGenerator stGenerator = new SoftTokenGenerator(Container))
            {
                using (var aes = new TripleDESCryptoServiceProvider())
                {
                    byte[] kek = stGenerator.KekBytes;
                    // A null or empty key is treated as a permission problem and aborts with a
                    // SecurityException before any dialog opens.
                    if ((kek == null) || (kek.Length == 0))
                    {
                        log.Debug("Could not get KEK, possibly due to the caller's insufficient permissions");
                        throw new SecurityException("Could not read data. Please ensure the user has been granted the required permissions.");
                    }

                    // This has to run before Array.Clear below, because after the clear the array
                    // holds only zeros and would no longer match DemoKEK.
                    bool simpleStaticDemo = kek.BytesEqual(SoftTokenGenerator.DemoKEK);
                    
                    aes.Key = kek;
                    // Clears the array returned by KekBytes once the cipher has been given its
                    // key.
                    Array.Clear(kek, 0, kek.Length);

                    aes.IV = new byte[aes.BlockSize / 8];
                               

                    string customer_id = stGenerator.KekCustomerId;
                    // The customer id is part of every token URL, so a key without one stops the
                    // action before a user is picked.
                    if (customer_id.IsNullOrEmpty())
                        throw new Exception("Please import a soft-tokens master key that includes customer-id information.");

                    // The two checkbox states from the link dialog carry over to the next pass, so
                    // a repeated generation opens with the user's last choices.
                    bool copyAutomatically = true;
                    bool generateAnother = false;

                    while (true)
                    {
                        log.Debug("OnNewSoftToken: picking user");
                        PickedUser user = Utils.ShowPickUserDialog(SnapIn, false);
                        // Cancelling the user picker ends the whole loop, not just this pass.
                        if (user == null) return; // user picker: DialogResult.Cancel

                        string pin = null;
                        // The PIN setting is read again on every pass. A null from AskForPin means
                        // the PIN dialog was cancelled and ends the loop.
                        bool pin_is_required = Utils.GetPINRequiredSetting(Container.Partition.ConfigSet);
                        if (pin_is_required)
                        {
                            log.Debug("OnNewSoftToken: asking for setting PIN because PIN is required when assigning token");
                            pin = AskForPin();
                            if (pin == null)
                            {
                                return;
                            }
                        }

                        log.Debug("OnNewSoftToken: generating token and url");

                        // Based on the stored setting, we determine whether the hosted device will have multiple profiles (hence the account name appended to the token customer ID)
                        var multiUserModeSetting = Container.Partition.ConfigSet.GetPublicSetting("SoftTokenMultiUserMode");
                        var linkBaseSetting = Container.Partition.ConfigSet.GetPublicSetting("SoftTokenLinkBase");

                        // Multi-user mode is on only when the stored setting exists and its first
                        // byte is 1.
                        bool multipleProfiles = multiUserModeSetting != null && multiUserModeSetting[0] == 1;
                        
                        const string defaultLinkBase = "https://mobile.softtokens.example/4/";

                        // The stored link base is decoded as ASCII bytes; without that setting,
                        // the constant above is used.
                        string linkBase = linkBaseSetting != null ? System.Text.ASCIIEncoding.ASCII.GetString(linkBaseSetting) : defaultLinkBase;
                                            
                        // In multi-user mode the account name is appended after two underscores.
                        // For example, customer "C1" and account "user1" give "C1__user1".
                        string actualCustomerId = multipleProfiles ? customer_id + "__" + user.AccountName : customer_id;
                        
                        // Each pass makes a new request id and a new KeyWrapper. The same
                        // requestId and iKek bytes go into both the request URL and the stored
                        // token, which ties the link to the token record.
                        Guid requestId = Guid.NewGuid();
                        using (var iKek = KeyWrapper.GenerateNew(20))
                        {
                            using (HostedSoftTokenRequest stHostedRequest = new HostedSoftTokenRequest(actualCustomerId, linkBase, GalteMex.SoftTokens.Hosted.Request.UserSelectedDeviceType.Mobile, aes, iKek.Bytes, requestId, DateTime.Now))                        
                            {                            
                                log.Debug("OnNewSoftToken: showing link");
                                using (var dlg = new NewSoftToken(user, stHostedRequest.TokenURL, Container))
                                {
                                    dlg.CopyAutomatically = copyAutomatically;
                                    dlg.GenerateAnother = generateAnother;

                                    DialogResult dlgResult = SnapIn.Console.ShowDialog(dlg);

                                    // The token object is created only on OK. A cancelled dialog
                                    // still loops again if GenerateAnother was left checked.
                                    if (dlgResult == DialogResult.OK)
                                    {
                                        log.Debug("OnNewSoftToken; creating and activating token object");
                                        // The account name is passed as the last argument only
                                        // when the picked user has no GUID; otherwise that
                                        // argument is null.
                                        stGenerator.CreateActivatedTokenForHostedDownload(user.GUID, iKek.Bytes, requestId, simpleStaticDemo, pin, false, false, user.GUID != null ? null : user.AccountName);
                                    }

                                    copyAutomatically = dlg.CopyAutomatically;
                                    generateAnother = dlg.GenerateAnother;

                                    // The checkbox is read after the dialog closes, so unchecking
                                    // it ends generation whatever button was pressed.
                                    if (dlg.GenerateAnother == false)
                                    {
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the entered PIN on OK and null otherwise. OnNewSoftToken treats null as an
        /// abort.
        /// </summary>
        private string AskForPin()
        {
            string new_pin = null;

            using (SetPinDialog dlg = new SetPinDialog())
            {
                DialogResult dr = SnapIn.Console.ShowDialog(dlg);
                if (dr == DialogResult.OK)
                {
                    new_pin = dlg.NewPIN;
                }
            }

            return new_pin;
        }

        internal override string DescriptionBarText
        {
            get { return "Mobile Soft Tokens"; }
        }
    }
}
