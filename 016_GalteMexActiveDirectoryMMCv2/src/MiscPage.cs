/*
 * Backs a management-console property page that edits assorted directory-wide settings:
 * temporary-token duration, token limits, mutual authentication, the software-encryption key, the
 * soft-token password policy, and two registry switches. OnMMCInitialise reads each setting into
 * the controls from the configuration set's public settings, from LDAP through conn, or from the
 * registry. OnMMCApply encodes the controls back in a fixed order. The change handlers only mark
 * the page dirty, so nothing is written until apply. Software encryption is a small state machine
 * in sestatus: the button moves a settled state into a pending one, and apply performs the
 * directory change.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.ManagementConsole;
using log4net;

using GalteMex.ActiveDirectory.Library;

using System.DirectoryServices.Protocols;
using System.IO;
using System.DirectoryServices;
using System.Security.Cryptography;
using System.Security.Principal;

using Microsoft.Win32;

namespace GalteMex.ActiveDirectory.MMCv2
{
    public partial class MiscPage : UserControl, IPropertyPageControl
    {
        /// <summary>
        /// Supplies the partition's configuration set and LDAP connection; its BaseDN locates the
        /// mobile soft-token settings object.
        /// </summary>
        public TokensContainer tokensContainer;
        /// <summary>
        /// Same object as tokensContainer.Partition.ConfigSet, captured in the constructor; the
        /// code uses both forms interchangeably to read and write public settings.
        /// </summary>
        public GalteMexConfigurationSet configSet;
        /// <summary>
        /// Local mirror of page.Dirty; most handlers set both, and initialise and apply clear both.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Must be assigned before OnMMCInitialise or any user edit, because both the handlers and
        /// initialise write page.Dirty directly.
        /// </summary>
        public TokenPropertyPage page { get; set; }
        /// <summary>
        /// Read from the directory at initialise, switched to a pending state by SEncButton_Click,
        /// and turned into a directory change by apply.
        /// </summary>
        public SEStatus sestatus;

        /// <summary>
        /// Taken from the configuration set; every LDAP search, add and modify on this page goes
        /// through it.
        /// </summary>
        LdapConnection conn;

        /// <summary>
        /// Stays false until OnMMCInitialise finishes, so measureBox index changes made while the
        /// page is being filled don't mark it dirty.
        /// </summary>
        private bool isInited;

        /// <summary>
        /// Object GUID of the mutual-authentication group; null means no group, which apply stores
        /// as sixteen zero bytes.
        /// </summary>
        private Guid? mutualAuthGUID;
        /// <summary>
        /// The connection and configuration set are dereferenced before InitializeComponent, so the
        /// container's partition must already be populated when the page is built.
        /// </summary>
        public MiscPage(TokensContainer container)
        {
            tokensContainer = container;

            conn = tokensContainer.Partition.ConfigSet.Connection;

            configSet = tokensContainer.Partition.ConfigSet;
            mutualAuthGUID = null;

            InitializeComponent();

            isInited = false;
        }

        /// <summary>
        /// Defaults the unit to minutes; OnMMCInitialise may change it later when it decodes a
        /// stored duration.
        /// </summary>
        private void MiscPage_Load(object sender, EventArgs e)
        {
            measureBox.SelectedIndex = 0;
        }

        #region IPropertyPageControl Members

        string IPropertyPageControl.MMCGetTitle()
        {
            return "Miscellaneous";
        }

        /// <summary>
        /// Fills every control from stored values and then clears both dirty flags. The clear at
        /// the end is needed because assigning Checked, Text and SelectedIndex here fires the
        /// change handlers, which set page.Dirty.
        /// </summary>
        void IPropertyPageControl.OnMMCInitialise()
        {
            // Read now, but decoded further down after the boolean settings and the registry
            // switch.
            byte[] ttValue = tokensContainer.Partition.ConfigSet.GetPublicSetting("TemporaryTokens");

            #region Auth Using API
            byte[] authUsingAPIValue = tokensContainer.Partition.ConfigSet.GetPublicSetting("AuthUsingAPI");
            // A missing value, or any first byte other than 1, leaves the box unchecked; apply
            // writes a single byte, 1 or 0.
            if (authUsingAPIValue != null && authUsingAPIValue[0] == 1)
            {
                authUsingApi.Checked = true;
            }
            else
            {
                authUsingApi.Checked = false;
            }
            #endregion

            #region PIN reversal
            byte[] reverseablePIN = tokensContainer.Partition.ConfigSet.GetPublicSetting("ReversableEncryptionPINs");
            if (reverseablePIN != null && reverseablePIN[0] == 1)
            {
                checkPINsReversable.Checked = true;
            }
            else
            {
                checkPINsReversable.Checked = false;
            }
            #endregion

            #region PIN required for assigning token by ADUI
            checkPINRequiredAssignTokenByADUI.Checked = Utils.GetPINRequiredSetting(configSet);
            #endregion

            #region Raw Usernames
            RegistryKey registry;
            try
            {
                // Any failure lands in the catch and shows the box unchecked. That covers a
                // missing key (OpenSubKey returns null), a missing value (null can't unbox to int)
                // and a value that isn't a DWORD.
                registry = Registry.LocalMachine.OpenSubKey("Software\\GalteMex");
                if ((int)registry.GetValue("RawUsernames") == 1)
                {
                    checkBox1.Checked = true;
                }
                else
                {
                    checkBox1.Checked = false;
                }
            }
            catch
            {
                checkBox1.Checked = false;
            }
            #endregion

            int duration;
            if (ttValue != null)
            {
                try
                {
                    // Apply stores the duration in minutes as a four-byte integer in machine byte
                    // order via BitConverter.GetBytes. A value shorter than four bytes throws here
                    // and is treated as 0, which shows the feature disabled.
                    duration = BitConverter.ToInt32(ttValue, 0);
                }
                catch (Exception)
                {
                    duration = 0;
                }

                if (duration > 0)
                {
                    ttCheck.Checked = true;
                    validWindowTextBox.ReadOnly = false;
                    measureBox.Enabled = true;
                    // Picks the largest unit that yields at least two of it and rounds to the
                    // nearest whole unit. For example, 4320 minutes shows 3 days, 3000 shows 2
                    // days ((3000+720)/1440), 150 shows 3 hours and 90 stays 90 minutes. Because
                    // apply multiplies back, a saved 1 day (1440 minutes) reopens as 24 hours and
                    // a saved 1 hour reopens as 60 minutes.
                    if (duration >= 2880)
                    {
                        //days
                        measureBox.SelectedIndex = 2;
                        duration = (duration + 720) / 1440;
                    }
                    else if (duration >= 120)
                    {
                        //hours
                        measureBox.SelectedIndex = 1;
                        duration = (duration + 30) / 60;
                    }
                    else
                    {
                        measureBox.SelectedIndex = 0;
                    }

                    validWindowTextBox.Text = Convert.ToString(duration);
                }
                else
                {
                    // Zero or negative means off. The emptied text box is never parsed while
                    // ttCheck stays clear, because apply writes 0 whenever it is unchecked.
                    ttCheck.Checked = false;
                    validWindowTextBox.ReadOnly = true;
                    validWindowTextBox.Text = "";
                    measureBox.Enabled = false;
                }
            }
            else
            {
                ttCheck.Checked = false;
                validWindowTextBox.ReadOnly = true;
                validWindowTextBox.Text = "";
                measureBox.Enabled = false;
            }

            // Apply writes this layout: the combo index plus 3, a length byte and the expected
            // text in ASCII, sixteen GUID bytes, then a length byte and the group name.
            byte[] mutualAuthValue = tokensContainer.Partition.ConfigSet.GetPublicSetting("MutualAuthentication");

            // A value of length 0 or 1 counts as off; apply writes an empty array when the feature
            // is unchecked.
            if (mutualAuthValue != null && mutualAuthValue.Length > 1)
            {
                // Checking the box fires mutualAuthCheckBox_CheckedChanged, which enables the
                // combo, text box and group button; this branch relies on that rather than
                // enabling them itself.
                mutualAuthCheckBox.Checked = true;
                // Inverse of apply's +3: a stored byte 32 selects index 29 (NAS-Identifier), and a
                // stored 3 selects index 0 (CHAP-Password).
                mutualRADIUSCombo.SelectedIndex = mutualAuthValue[0] - 3;
                int surLen = mutualAuthValue[1];
                mutualTextBox.Text = System.Text.Encoding.ASCII.GetString(mutualAuthValue, 2, surLen);

                byte[] mutualGUIDBytes = new byte[16];
                Array.Copy(mutualAuthValue, 2 + surLen, mutualGUIDBytes, 0, 16);
                // An all-zero GUID is how apply records "no group", so the group-name bytes are
                // read only when some GUID byte is non-zero.
                bool isNonNull = false;
                foreach (byte b in mutualGUIDBytes)
                {
                    if (b != 0)
                    {
                        isNonNull = true;
                        break;
                    }
                }
                // ptr now points at the group-name length byte. With the text "unlock", surLen is
                // 6, the GUID occupies bytes 8 to 23, the length byte is 24 and the name starts at
                // 25.
                int ptr = 2 + surLen + 16;
                if (isNonNull)
                {
                    mutualAuthGUID = new Guid(mutualGUIDBytes);
                    surLen = mutualAuthValue[ptr++];
                    mutualGroup.Text = System.Text.Encoding.ASCII.GetString(mutualAuthValue, ptr, surLen);
                }
                else
                {
                    mutualAuthGUID = null;
                    mutualGroup.Text = "";
                }
            }
            else
            {
                mutualAuthCheckBox.Checked = false;
                // The box starts unchecked, so assigning false raises no CheckedChanged; the
                // editors are therefore disabled directly, and the attribute defaults to
                // NAS-Identifier.
                mutualRADIUSCombo.SelectedIndex = 29;
                mutualRADIUSCombo.Enabled = false;
                mutualTextBox.Enabled = false;
                mutualGroupButton.Enabled = false;
            }

            byte[] limitsValue = tokensContainer.Partition.ConfigSet.GetPublicSetting("TokenLimits");
            // Needs at least six bytes with marker byte 1; otherwise the boxes keep their designer
            // default of -1. The following bytes are the phone, desktop, total soft, hard and all
            // limits, with 255 shown as -1 (unlimited). For example, {1, 3, 255, 5, 0, 10} shows
            // 3, -1, 5, 0 and 10. The Yubikey, TOTP and HOTP boxes are neither read nor written.
            if (limitsValue != null && limitsValue.Length >= 6 && limitsValue[0] == 1)
            {
                phoneTokenLimit.Text = (limitsValue[1] == 255) ? "-1" : ((int)limitsValue[1]).ToString();
                desktopTokenLimit.Text = (limitsValue[2] == 255) ? "-1" : ((int)limitsValue[2]).ToString();
                totalSoftTokenLimit.Text = (limitsValue[3] == 255) ? "-1" : ((int)limitsValue[3]).ToString();
                hardTokenLimit.Text = (limitsValue[4] == 255) ? "-1" : ((int)limitsValue[4]).ToString();
                allTokenLimit.Text = (limitsValue[5] == 255) ? "-1" : ((int)limitsValue[5]).ToString();
            }

            string swCryptoDN;
            SearchRequest adRequest;
            SearchResponse adResponse;
            byte[] swCryptoBlob;
            try
            {
                swCryptoDN = "CN=SoftCrypto,CN=Keys,CN=GalteMex,CN=Services," + tokensContainer.Partition.ConfigSet.ConfigurationDN;
                // Absent object or no entries gives Disabled, and more than one entry gives
                // Illegal. A single entry whose galtemexBlob is exactly 32 bytes gives Enabled,
                // and any other size gives Illegal. An exception from the lookup or the attribute
                // read gives Unknown.
                if (DirectoryUtils.DoesExist(swCryptoDN, conn))
                {
                    // A base-scope search returns at most the object itself and requests only the
                    // key blob.
                    adRequest = new SearchRequest(
                        swCryptoDN,
                        "(objectClass=*)",
                        System.DirectoryServices.Protocols.SearchScope.Base,
                        "galtemexBlob");

                    adResponse = (SearchResponse)conn.SendRequest(adRequest);

                    if (adResponse.Entries.Count == 0)
                    {
                        sestatus = SEStatus.Disabled;
                    }
                    else if (adResponse.Entries.Count > 1)
                    {
                        sestatus = SEStatus.Illegal;
                    }
                    else
                    {
                        try
                        {
                            swCryptoBlob = DirectoryUtils.GetSingleBinaryAttribute(adResponse.Entries[0], "galtemexBlob");
                            if (swCryptoBlob.Length == 32)
                            {
                                sestatus = SEStatus.Enabled;
                            }
                            else
                            {
                                sestatus = SEStatus.Illegal;
                            }
                        }
                        catch (Exception)
                        {
                            sestatus = SEStatus.Unknown;
                        }
                    }
                }
                else
                {
                    sestatus = SEStatus.Disabled;
                }
            }
            catch (Exception)
            {
                sestatus = SEStatus.Unknown;
            }               
                
            // The soft-token password policy lives on a child of the container's BaseDN, not in
            // the public settings.
            string md5propDN = "CN=Mobile Soft Tokens," + tokensContainer.BaseDN;
            if (DirectoryUtils.DoesExist(md5propDN, conn))
            {
                SearchRequest request = new SearchRequest(
                    md5propDN,
                    "(objectClass=*)",
                    System.DirectoryServices.Protocols.SearchScope.Base,
                    "galtemexPasswordProtected");

                SearchResponse response = (SearchResponse)conn.SendRequest(request);
                if (response.Entries.Count == 1)
                {
                    try
                    {
                        string value = DirectoryUtils.GetSingleStringAttribute(response.Entries[0], "galtemexPasswordProtected");

                        // Compared case-insensitively, and "disable" is accepted as well as
                        // "disabled"; any other string leaves the combo untouched.
                        if (value.ToLower().Equals("required"))
                        {
                            cBxSoftTokenPassword.SelectedIndex = 0;
                        }
                        else if (value.ToLower().Equals("optional"))
                        {
                            cBxSoftTokenPassword.SelectedIndex = 1;
                        }
                        else if (value.ToLower().Equals("disabled") || value.ToLower().Equals("disable"))
                        {
                            cBxSoftTokenPassword.SelectedIndex = 2;
                        }
                    }
                    catch (Exception)
                    {
                         // When the attribute can't be read as a single string, it is overwritten
                         // with "required" right away, during initialise rather than apply, and
                         // the combo is not changed.
                         ModifyRequest request2 = new ModifyRequest(md5propDN, new DirectoryAttributeModification[0]);
                        DirectoryAttributeModification md5mod = new DirectoryAttributeModification();
                        md5mod.Name = "galtemexPasswordProtected";
                        md5mod.Operation = DirectoryAttributeOperation.Replace;
                        md5mod.Add("required");
                        request2.Modifications.Add(md5mod);

                        ModifyResponse response2 = (ModifyResponse)conn.SendRequest(request2);
                    }
                }
            }
            
            // sestatus has been settled above, so the label and button reflect it before the page
            // is shown.
            updateStatii();
            // A registry value "no" selects No and "yes" selects Yes; anything else, including no
            // value, defaults to Yes (index 1).
            cBoxUnassignDlg.SelectedIndex = (getUnassignDlgChanges() != -1) ? getUnassignDlgChanges() : 1;
            // Set only after every control is filled, so measureBox changes made above don't mark
            // the page dirty.
            isInited = true;
            page.Dirty = false;
            dirty = false;
        }

        /// <summary>
        /// Settled states offer the opposite action and pending states offer to cancel. Unknown and
        /// Illegal disable the button and explain the problem in label7. In the other states label7
        /// is left to the caller.
        /// </summary>
        private void updateStatii()
        {
            SEncLabel.Text = "Status: " + sestatus;

            if (sestatus == SEStatus.Enabled)
            {
                SEncButton.Enabled = true;
                SEncButton.Visible = true;
                SEncButton.Text = "Disable";
            }
            else if (sestatus == SEStatus.Disabled)
            {
                SEncButton.Enabled = true;
                SEncButton.Visible = true;
                SEncButton.Text = "Enable";
            }
            else if (sestatus == SEStatus.Enabling)
            {
                SEncButton.Enabled = true;
                SEncButton.Visible = true;
                SEncButton.Text = "Don't Enable";
            }
            else if (sestatus == SEStatus.Disabling)
            {
                SEncButton.Enabled = true;
                SEncButton.Visible = true;
                SEncButton.Text = "Don't Disable";
            }
            else if (sestatus == SEStatus.Unknown)
            {
                SEncButton.Enabled = false;
                SEncButton.Visible = true;
                SEncButton.Text = " ??? ";
                label7.Text = "Details: Unknown Software Encryption state. Ensure you have sufficient privileges to view and/or modify the Software Encryption options.";
            }
            else if (sestatus == SEStatus.Illegal)
            {
                SEncButton.Enabled = false;
                SEncButton.Visible = true;
                SEncButton.Text = " !!! ";
                label7.Text = "Details: Error in Software Encryption state. Ensure you have correctly installed GalteMex.";
            }


        }

        /// <summary>
        /// Converts a limit box's text to its stored byte: -1 becomes 255 (unlimited) and 0 to 254
        /// are kept, so "12" gives 12 and "-1" gives 255. Anything else, such as "255", "-2" or
        /// non-numeric text, throws. The range check's own exception is caught and replaced, so
        /// every failure carries the same generic message.
        /// </summary>
        private byte coerce(string limitValue)
        {
            try
            {
                int result = Convert.ToInt32(limitValue);
                if (result < -1 || result > 254)
                {
                    throw new Exception("Invalid value!");
                }
                if (result == -1)
                {
                    result = 255;
                }
                return (byte)result;
            }
            catch
            {
                throw new Exception("Invalid or badly formatted limit value!");
            }
        }

        /// <summary>
        /// Settings are written one at a time in a fixed order. An exception part way, for example
        /// from coerce on a bad limit, leaves the earlier settings saved and the later ones
        /// unwritten, and skips the dirty-flag reset at the end.
        /// </summary>
        bool IPropertyPageControl.OnMMCApply()
        {
            int ttDuration = 0;
            try
            {
                if (!ttCheck.Checked)
                {
                    ttDuration = 0;
                }
                else
                {
                    // Converts the box to minutes: minutes ×1, hours ×60, days ×1440, so "5" hours
                    // stores 300 and "2" days stores 2880. Non-numeric text falls into the catch
                    // and stores 0, which disables temporary tokens.
                    int multiplier = 1;
                    if (measureBox.SelectedIndex == 1)
                    {
                        multiplier = 60;
                    }
                    else if (measureBox.SelectedIndex == 2)
                    {
                        multiplier = 1440;
                    }
                    ttDuration = Convert.ToInt32(validWindowTextBox.Text) * multiplier;
                }
            }
            catch (Exception)
            {
                ttDuration = 0;
            }

            // Always written, even when the feature is off; 0 is how initialise recognises off.
            tokensContainer.Partition.ConfigSet.SetPublicSetting("TemporaryTokens", BitConverter.GetBytes(ttDuration));

            #region Set permissions of temporary tokens tool
            // Rewritten on every apply, whether or not temporary tokens changed. The role SID
            // resolved from the Temporary Tokens permissions object gets inherited ReadProperty on
            // the TemporaryTokens object for the given GUID, and CommitChanges writes the security
            // descriptor.
            String ldapPath = "LDAP://" + tokensContainer.Partition.ConfigSet.HostAndPort + "/";
            String temporaryTokensPropertySheet = ldapPath + "CN=TemporaryTokens,CN=GalteMex,CN=Services," + tokensContainer.Partition.ConfigSet.ConfigurationDN;

            using (DirectoryEntry de = new DirectoryEntry(temporaryTokensPropertySheet))
            {
                ActiveDirectorySecurity sd = de.ObjectSecurity;

                AlterPermissionDelegate dlg = delegate(SecurityIdentifier trustee)
                {
                    sd.AllowWithInheritance(trustee, ActiveDirectoryRights.ReadProperty, "afeef501-e8c1-b047-a2c5-53b655e01d43");
                };

                SecurityIdentifier helpdeskSid = PermissionsHelper.GetRoleSid(ldapPath + "CN=Temporary Tokens,CN=Permissions,CN=GalteMex,CN=Services," + tokensContainer.Partition.ConfigSet.ConfigurationDN);

                dlg(helpdeskSid);

                de.CommitChanges();
            }
            #endregion

            #region Save Auth Using API
            if (authUsingApi.Checked)
            {
                tokensContainer.Partition.ConfigSet.SetPublicSetting("AuthUsingAPI", new byte[] { 1 });
            }
            else
            {
                tokensContainer.Partition.ConfigSet.SetPublicSetting("AuthUsingAPI", new byte[] { 0 });
            }
            #endregion

            #region Save PIN reversal
            if (checkPINsReversable.Checked)
            {
                tokensContainer.Partition.ConfigSet.SetPublicSetting("ReversableEncryptionPINs", new byte[] { 1 });
            }
            else
            {
                tokensContainer.Partition.ConfigSet.SetPublicSetting("ReversableEncryptionPINs", new byte[] { 0 });
            }
            #endregion

            #region Save PIN required for assigning token by ADUI
            if (checkPINRequiredAssignTokenByADUI.Checked)
            {
                // Utils.GetPINRequiredSetting reads this setting back during initialise.
                configSet.SetPublicSetting("PINRequiredWhenAssigningTokenByADUI", new byte[] { 1 });
            }
            else
            {
                configSet.SetPublicSetting("PINRequiredWhenAssigningTokenByADUI", new byte[] { 0 });
            }
            #endregion

            #region Token Limits
            {
                // Same six-byte layout that initialise reads: marker 1, then the phone, desktop,
                // total soft, hard and all limits. Any coerce failure throws before TokenLimits or
                // any later setting is written.
                byte[] limitValue = new byte[6];
                limitValue[0] = 1;
                limitValue[1] = coerce(phoneTokenLimit.Text);
                limitValue[2] = coerce(desktopTokenLimit.Text);
                limitValue[3] = coerce(totalSoftTokenLimit.Text);
                limitValue[4] = coerce(hardTokenLimit.Text);
                limitValue[5] = coerce(allTokenLimit.Text);

                tokensContainer.Partition.ConfigSet.SetPublicSetting("TokenLimits", limitValue);
            }
            #endregion


            #region Raw username
            RegistryKey registry;
            try
            {
                // CreateSubKey opens or creates the machine-wide key. If it fails, registry is
                // null and a checked box is not saved.
                registry = Registry.LocalMachine.CreateSubKey("Software\\GalteMex");
            }
            catch
            {
                registry = null;
            }
            if (checkBox1.Checked)
            {
                if (registry != null)
                {
                    registry.SetValue("RawUsernames", 1);
                }
            }
            else
            {
                // Unchecking removes the value rather than writing 0; initialise reads a missing
                // value as unchecked. The empty catch covers a value that doesn't exist.
                try
                {
                    registry.DeleteValue("RawUsernames");
                }
                catch (Exception)
                {

                }
            }
            #endregion

            // A fresh 32-byte random key is generated on every enable. It replaces the blob of an
            // existing object, or creates a galtemexKey object holding it.
            if (sestatus == SEStatus.Enabling)
            {
                try
                {
                    string swCryptoDN = "CN=SoftCrypto,CN=Keys,CN=GalteMex,CN=Services," + tokensContainer.Partition.ConfigSet.ConfigurationDN;
                    // 32 bytes is the exact blob size initialise requires before it reports
                    // Enabled.
                    byte[] swKey = new byte[32];
                    using (RandomNumberGenerator r = RandomNumberGenerator.Create())
                    {
                        r.GetBytes(swKey);
                    }
                    if (DirectoryUtils.DoesExist(swCryptoDN, conn))
                    {
                        ModifyRequest adModificationRequest = new ModifyRequest(swCryptoDN, new DirectoryAttributeModification[0]);
                        DirectoryAttributeModification blobAtt = new DirectoryAttributeModification();

                        blobAtt.Name = "galtemexBlob";
                        blobAtt.Operation = DirectoryAttributeOperation.Replace;
                        blobAtt.Add(swKey);
                        adModificationRequest.Modifications.Add(blobAtt);

                        ModifyResponse modResponse = (ModifyResponse)conn.SendRequest(adModificationRequest);
                    }

                    else
                    {
                        AddRequest addRequest = new AddRequest(
                            swCryptoDN,
                            "galtemexKey");

                        DirectoryAttribute att = new DirectoryAttribute("galtemexBlob", swKey);
                        addRequest.Attributes.Add(att);

                        AddResponse addResponse = (AddResponse)conn.SendRequest(addRequest);
                    }

                    // On success sestatus becomes Enabled, so updateStatii offers Disable. On
                    // failure it stays Enabling and label7 shows the error, so the next apply
                    // tries again.
                    label7.Text = "Details: SoftCrypto enabled.";
                    sestatus = SEStatus.Enabled;
                }
                catch (Exception aex)
                {
                    label7.Text = "Details: Error - " + aex.Message;
                }
            }
            else if (sestatus == SEStatus.Disabling)
            {
                try
                {
                    string swCryptoDN = "CN=SoftCrypto,CN=Keys,CN=GalteMex,CN=Services," + tokensContainer.Partition.ConfigSet.ConfigurationDN;
                    if (DirectoryUtils.DoesExist(swCryptoDN, conn))
                    {
                        DirectoryUtils.DeleteIfEmpty(swCryptoDN, conn);
                    }

                    // Reached only if the existence check and DeleteIfEmpty don't throw; an
                    // exception keeps Disabling so the next apply retries.
                    sestatus = SEStatus.Disabled;
                    label7.Text = "Details: SoftCrypto disabled.";
                }
                catch (Exception aex)
                {
                    label7.Text = "Details: Error - " + aex.Message;
                }
            }
            // Refreshes the button after the enable or disable step, while keeping any error or
            // success text just put in label7.
            updateStatii();

            // Stored per user under the current-user hive, unlike the raw-usernames switch, which
            // is machine-wide.
            updateUnassignDlgChanges(cBoxUnassignDlg.SelectedIndex);

            #region Save Mutual Authentication
            if (mutualAuthCheckBox.Checked)
            {
                // Sized for the layout initialise parses: three single bytes (attribute, text
                // length, group length), 16 GUID bytes and both strings. For example, "unlock" and
                // "Admins" need 6+6+16+3 = 31 bytes.
                byte[] mutualAuthValue = new byte[mutualTextBox.Text.Length + mutualGroup.Text.Length + 16 + 3];
                // Inverse of initialise's -3; index 29 is stored as 32.
                mutualAuthValue[0] = (byte)(mutualRADIUSCombo.SelectedIndex + 3);
                mutualAuthValue[1] = (byte)mutualTextBox.Text.Length;
                if (mutualTextBox.Text.Length > 0)
                {
                    System.Array.Copy(System.Text.Encoding.ASCII.GetBytes(mutualTextBox.Text), 0, mutualAuthValue, 2, mutualTextBox.Text.Length);
                }
                int ptr = 2 + mutualTextBox.Text.Length;

                if (mutualAuthGUID.HasValue)
                {
                    System.Array.Copy(mutualAuthGUID.Value.ToByteArray(), 0, mutualAuthValue, ptr, 16);
                    ptr += 16;
                }
                else
                {
                    // A new array is already zero-filled, so this loop only makes the "no group"
                    // encoding explicit.
                    for (int i = ptr; i < ptr + 16; i++)
                    {
                        mutualAuthValue[i] = 0;
                    }
                    ptr += 16;
                }

                // Always written, even for an empty name, because initialise expects the length
                // byte right after the GUID bytes.
                mutualAuthValue[ptr] = (byte)mutualGroup.Text.Length;
                ptr++;
                if (mutualGroup.Text.Length > 0)
                {
                    System.Array.Copy(System.Text.Encoding.ASCII.GetBytes(mutualGroup.Text), 0, mutualAuthValue, ptr, mutualGroup.Text.Length);
                }
                ptr += mutualGroup.Text.Length;

                tokensContainer.Partition.ConfigSet.SetPublicSetting("MutualAuthentication", mutualAuthValue);
            }
            else
            {
                // An empty array reads back as disabled because initialise requires more than one
                // byte.
                tokensContainer.Partition.ConfigSet.SetPublicSetting("MutualAuthentication", new byte[0]);
            }
            #endregion

            string settingsDN = "CN=Mobile Soft Tokens," + tokensContainer.BaseDN;
            if (DirectoryUtils.DoesExist(settingsDN, conn))
            {
                SearchRequest request = new SearchRequest(
                    settingsDN,
                    "(objectClass=*)",
                    System.DirectoryServices.Protocols.SearchScope.Base,
                    "galtemexPasswordProtected");
                SearchResponse response = (SearchResponse)conn.SendRequest(request);
                if (response.Entries.Count == 1)
                {
                    try
                    {
                        string value = DirectoryUtils.GetSingleStringAttribute(response.Entries[0], "galtemexPasswordProtected");
                        // Rewrites only when a non-empty stored value differs from the selection,
                        // and the comparison is case-sensitive. A stored "Required" with
                        // "required" selected therefore writes "required".
                        if (!MiscExtensionMethods.IsNullOrEmpty(value) && !value.Equals(cBxSoftTokenPassword.SelectedItem))
                        {
                            ModifyRequest request2 = new ModifyRequest(settingsDN, new DirectoryAttributeModification[0]);
                            DirectoryAttributeModification md5mod = new DirectoryAttributeModification();
                            md5mod.Name = "galtemexPasswordProtected";
                            md5mod.Operation = DirectoryAttributeOperation.Replace;
                            md5mod.Add((string)cBxSoftTokenPassword.SelectedItem);
                            request2.Modifications.Add(md5mod);

                            ModifyResponse response2 = (ModifyResponse)conn.SendRequest(request2);
                        }
                    }
                    catch (Exception)
                    {
                        // If the read throws, the attribute is replaced with the selection, or
                        // with "Required" when nothing is selected.
                        ModifyRequest request2 = new ModifyRequest(settingsDN, new DirectoryAttributeModification[0]);
                        DirectoryAttributeModification md5mod = new DirectoryAttributeModification();
                        md5mod.Name = "galtemexPasswordProtected";
                        md5mod.Operation = DirectoryAttributeOperation.Replace;
                        md5mod.Add(!MiscExtensionMethods.IsNullOrEmpty((string)cBxSoftTokenPassword.SelectedItem) ? (string)cBxSoftTokenPassword.SelectedItem : "Required");
                        request2.Modifications.Add(md5mod);

                        ModifyResponse response2 = (ModifyResponse)conn.SendRequest(request2);
                    }
                }
            }

            dirty = false;
            page.Dirty = false;
            return true;
        }

        /// <summary>
        /// Combo index 0 writes "no" and 1 writes "yes"; any other index, such as -1, writes
        /// nothing. Only access-denied and security exceptions are caught, and in those cases the
        /// choice is not saved.
        /// </summary>
        private void updateUnassignDlgChanges(int selectedIndex)
        {
            RegistryKey registry;
            try
            {               
                registry = Registry.CurrentUser.CreateSubKey("SOFTWARE\\GalteMex\\MMC Snap-In", RegistryKeyPermissionCheck.ReadWriteSubTree);
            }
            catch (System.UnauthorizedAccessException)
            {
                registry = null;
            }
            catch (System.Security.SecurityException)
            {
                registry = null;
            }

            if (registry != null)
            {
                if (selectedIndex == 0)
                {
                    registry.SetValue("Prompt for Unassign", "no");
                }
                else if (selectedIndex == 1)
                {
                    registry.SetValue("Prompt for Unassign", "yes");
                }
            }
        }

        /// <summary>
        /// Reverse of updateUnassignDlgChanges: returns 0 for "no", 1 for "yes" and -1 otherwise.
        /// The key is opened with CreateSubKey, so reading also creates it when absent.
        /// </summary>
        private int getUnassignDlgChanges()
        {
            RegistryKey registry;
            string registrykeyString;

            registrykeyString = "SOFTWARE\\GalteMex\\MMC Snap-In";
            try
            {
                registry = Registry.CurrentUser.CreateSubKey(registrykeyString, RegistryKeyPermissionCheck.ReadSubTree);
            }
            catch (System.UnauthorizedAccessException)
            {
                registry = null;
            }
            catch (System.Security.SecurityException)
            {
                registry = null;
            }

            if (registry != null)
            {
                if (registry.GetValue("Prompt for Unassign") != null)
                {
                    String keyValue = registry.GetValue("Prompt for Unassign").ToString();
                    if (keyValue.Equals("no"))
                    {
                        return 0;
                    }
                    if (keyValue.Equals("yes"))
                    {
                        return 1;
                    }
                }
            }

            return -1;            
        }
        #endregion

        private void AAserviceMode_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Each click flips between a settled state and its pending opposite: Disabled with
        /// Enabling, Enabled with Disabling. Entering a pending state marks the page dirty so apply
        /// acts on it; returning to the settled state clears both flags. Unknown and Illegal have
        /// no branch, and updateStatii disables the button in those states.
        /// </summary>
        private void SEncButton_Click(object sender, EventArgs e)
        {
            if (sestatus == SEStatus.Disabled)
            {
                sestatus = SEStatus.Enabling;
                label7.Text = "Details: Press apply or ok to apply these changes...";
                dirty = true;
                page.Dirty = true;
            }
            else if (sestatus == SEStatus.Enabling)
            {
                sestatus = SEStatus.Disabled;
                label7.Text = "Details: None";
                dirty = false;
                page.Dirty = false;
            }
            else if (sestatus == SEStatus.Enabled)
            {
                sestatus = SEStatus.Disabling;
                label7.Text = "Details: Press apply or ok to apply these changes...";
                dirty = true;
                page.Dirty = true;
            }
            else if (sestatus == SEStatus.Disabling)
            {
                sestatus = SEStatus.Enabled;
                label7.Text = "Details: None";
                dirty = false;
                page.Dirty = false;
            }

            updateStatii();
        }

        private void SEncLabel_Click(object sender, EventArgs e)
        {

        }

        private void label7_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Sets only page.Dirty; apply writes the choice to the registry.
        /// </summary>
        private void cBoxUnassignDlg_SelectedIndexChanged(object sender, EventArgs e)
        {
            page.Dirty = true;
        }

        #region Temporary Tokens
        private void groupBox2_Enter(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Wired to ttCheck. The text box becomes read-only rather than disabled, so the number
        /// stays visible but can't be edited while the feature is off.
        /// </summary>
        private void checkBox6_CheckedChanged(object sender, EventArgs e)
        {
            validWindowTextBox.ReadOnly = !ttCheck.Checked;
            measureBox.Enabled = ttCheck.Checked;

            page.Dirty = true;
        }

        private void validWindowTextBox_TextChanged(object sender, EventArgs e)
        {
            page.Dirty = true;
        }

        private void label1_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The isInited guard keeps the selections made by MiscPage_Load and OnMMCInitialise from
        /// marking the page dirty, and from touching page before it is assigned.
        /// </summary>
        private void measureBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (isInited)
                page.Dirty = true;
        }
        #endregion

        /// <summary>
        /// Opens a modal dialog on configSet; whatever it saves lies outside this page's apply and
        /// dirty tracking.
        /// </summary>
        private void groupSettingsButton_Click(object sender, EventArgs e)
        {
            GUI.ApiGroupSettings settings = new GUI.ApiGroupSettings("RADIUS", configSet);
            settings.ShowDialog();
        }

        /// <summary>
        /// Replaces both the GUID and the displayed name with the dialog's result; apply encodes
        /// them into MutualAuthentication. This handler does not mark the page dirty.
        /// </summary>
        private void mutualGroupButton_Click(object sender, EventArgs e)
        {
            string groupName = null;
            mutualAuthGUID = Utils.ShowPickGroupDialog(this, ref groupName);
            mutualGroup.Text = groupName;
        }

        private void mutualRADIUSCombo_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        private void mutualTextBox_TextChanged(object sender, EventArgs e)
        {
            dirty = true;
            page.Dirty = true;
        }

        /// <summary>
        /// Keeps the three editors' Enabled state in step with the box. mutualGroup itself is
        /// read-only and is filled only through the Select button.
        /// </summary>
        private void mutualAuthCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (mutualAuthCheckBox.Checked)
            {
                mutualRADIUSCombo.Enabled = true;
                mutualTextBox.Enabled = true;
                mutualGroupButton.Enabled = true;
            }
            else
            {
                mutualRADIUSCombo.Enabled = false;
                mutualTextBox.Enabled = false;
                mutualGroupButton.Enabled = false;
            }
            dirty = true;
            page.Dirty = true;
        }

        #region Token Limits
        /// <summary>
        /// The limit boxes only flag the page dirty; their text is validated by coerce during
        /// apply.
        /// </summary>
        private void phoneTokenLimit_TextChanged(object sender, EventArgs e)
        {
            dirty = true;
            page.Dirty = true;
        }

        private void hardTokenLimit_TextChanged(object sender, EventArgs e)
        {
            dirty = true;
            page.Dirty = true;
        }        


        private void desktopTokenLimit_TextChanged(object sender, EventArgs e)
        {
            dirty = true;
            page.Dirty = true;
        }

        private void totalSoftTokenLimit_TextChanged(object sender, EventArgs e)
        {
            dirty = true;
            page.Dirty = true;
        }

        private void allTokenLimit_TextChanged(object sender, EventArgs e)
        {
            dirty = true;
            page.Dirty = true;
        }
        #endregion

        /// <summary>
        /// The selected item text is written to the directory during apply.
        /// </summary>
        private void cBxSoftTokenPassword_SelectedIndexChanged(object sender, EventArgs e)
        {
            dirty = true;
            page.Dirty = true;
        }

        private void label3_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Machine-wide raw-usernames switch, saved to the registry during apply.
        /// </summary>
        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            dirty = true;
            page.Dirty = true;
        }


        private void authUsingApi_CheckedChanged(object sender, EventArgs e)
        {
            dirty = true;
            page.Dirty = true;
        }

        private void checkPINsReversable_CheckedChanged(object sender, EventArgs e)
        {
            dirty = true;
            page.Dirty = true;
        }

        /// <summary>
        /// Modal dialog on configSet, outside this page's dirty tracking.
        /// </summary>
        private void butSoftTokenOtherSettings_Click(object sender, EventArgs e)
        {
            Misc_controls.SoftTokenConfig soft = new Misc_controls.SoftTokenConfig(configSet);
            soft.ShowDialog();
        }

        /// <summary>
        /// Sets only page.Dirty, not the local dirty field.
        /// </summary>
        private void checkPINRequiredAssignTokenByADUI_CheckedChanged(object sender, EventArgs e)
        {
            page.Dirty = true;
        }
    }
}
