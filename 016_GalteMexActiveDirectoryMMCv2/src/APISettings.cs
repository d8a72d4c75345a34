/*
 * Property page that loads desktop-login options from the configuration set's public settings into
 * its controls and writes them back when MMC applies the page. Flags are stored as one-byte
 * arrays, the two cache counts as four-byte integers, and the bypass codes as one binary blob
 * under "BypassHashTable". On initialisation that blob is decoded into the in-memory HashTable.
 * The bypass dialog edits the same table, and on apply it is encoded again from it. Control
 * handlers mark both this control and its page dirty, except while inInit is set, and failures are
 * reported through ShowExceptionSync.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.Library;
using System.DirectoryServices.Protocols;
using API_setup;
using Microsoft.ManagementConsole;
using Microsoft.ManagementConsole.Advanced;
using GalteMex.ExceptionMessageBox;
using log4net;

namespace GalteMex.ActiveDirectory.MMCv2
{
    /// <summary>
    /// Contains settings for the API operation,<br/>
    /// such as token caching, and bypass mode.<br/>
    /// </summary>
    public partial class APISettings : UserControl, IPropertyPageControl
    {
        private static readonly ILog log = LogManager.GetLogger( typeof (APISettings) );
        /// <summary>
        /// Supplies the partition whose ConfigSet is read at construction, so the container's
        /// Partition must already be set.
        /// </summary>
        public TokensContainer tokensContainer;
        public LdapConnection conn;
        public GalteMexConfigurationSet configSet;

        /// <summary>
        /// Set by every edit and cleared after a successful apply. The page's own Dirty flag is
        /// what MMC sees.
        /// </summary>
        bool dirty = false;
        /// <summary>
        /// True only inside OnMMCInitialise, so that filling in the checkboxes from stored values
        /// does not count as a user edit.
        /// </summary>
        bool inInit = false;

        Microsoft.ManagementConsole.Advanced.Console console;

        public TokenPropertyPage page { get; set; }

        /// <summary>
        /// Working copy of the bypass codes: filled by decodeBypassConfig, edited by the bypass
        /// dialog, and read by encodeBypassConfig on apply.
        /// </summary>
        API_setup.BypassFromMemory HashTable = new BypassFromMemory();

        /// <summary>
        /// Resolves the config set and connection from the container before InitializeComponent, so
        /// every later read and write goes to that container's partition.
        /// </summary>
        public APISettings(TokensContainer container, Microsoft.ManagementConsole.Advanced.Console console)
        {
            tokensContainer = container;
            configSet = tokensContainer.Partition.ConfigSet;
            conn = configSet.Connection;
            this.console = console;
            InitializeComponent();
        }

        private void APISettings_Load(object sender, EventArgs e) {}

        string IPropertyPageControl.MMCGetTitle()
        {
            return "Desktop Login";
        }

        /// <summary>
        /// A missing setting reads as false. Otherwise only the first byte counts, and only the
        /// value 1 means true.
        /// </summary>
        private bool GetPublicSettingAsBool(string PublicSettingName)
        {
            byte[] value = configSet.GetPublicSetting(PublicSettingName);
            return (value != null) && (value[0] == 1);
        }

        /// <summary>
        /// Writes the single-byte form that GetPublicSettingAsBool reads back: 1 for true, 0 for
        /// false.
        /// </summary>
        private void SetPublicSettingFromBool(string PublicSettingName, bool value)
        {
            byte[] arr = new byte[1];
            arr[0] = (value ? (byte)1 : (byte)0);
            configSet.SetPublicSetting(PublicSettingName, arr);
        }
        /// <summary>
        /// Runs before the page is shown and copies stored values into the controls. The inInit
        /// guard makes the CheckedChanged handlers return before they mark the page dirty.
        /// </summary>
        void IPropertyPageControl.OnMMCInitialise()
        {
            inInit = true;
            checkDynamicPasswords.Checked = GetPublicSettingAsBool("AuthWithDynamicPassword");
            checkCentralBypass.Checked = GetPublicSettingAsBool("UseCentralBypass");
            checkTokenCaching.Checked = GetPublicSettingAsBool("AllowTokenCaching");
            // Called directly so that groupTokenCache.Enabled matches the stored flag even when
            // Checked did not change and no event fired.
            checkTokenCaching_CheckedChanged(null, new EventArgs());

            // If there is no value in the reg to find the token cache count
            // we will use the default zero.
            int temp;
            byte[] cacheCount = configSet.GetPublicSetting("TokenCachingTOTPCount");
            byte[] hotpCacheCount = configSet.GetPublicSetting("TokenCachingHOTPCount");

            // Counts shorter than four bytes, or absent, leave the designer default of "0" in
            // place.
            if ((cacheCount != null) && (cacheCount.Length >= 4))
            {
                temp = System.BitConverter.ToInt32(cacheCount, 0);
                txtTOTPCount.Text = temp.ToString();
            }
            if ((hotpCacheCount != null) && (hotpCacheCount.Length >= 4))
            {
                temp = System.BitConverter.ToInt32(hotpCacheCount, 0);
                txtHOTPCount.Text = temp.ToString();
            }

            byte[] data = configSet.GetPublicSetting("BypassHashTable");

            // A blob of 12 bytes or fewer holds at most the header with no users, so decoding is
            // skipped and HashTable stays as it is.
            if ((data != null) && (data.Length > 12))
            {
                decodeBypassConfig(data);
            }

            inInit =false;
        }

        /// <summary>
        /// Writes every setting back. A count box whose text does not parse as an Int32 is skipped,
        /// so its earlier stored value stays. Any exception is shown, false is returned and dirty
        /// stays set.
        /// </summary>
        bool IPropertyPageControl.OnMMCApply()
        {
            try
            {
                SetPublicSettingFromBool("AuthWithDynamicPassword", checkDynamicPasswords.Checked);
                SetPublicSettingFromBool("UseCentralBypass", checkCentralBypass.Checked);
                SetPublicSettingFromBool("AllowTokenCaching", checkTokenCaching.Checked);

                int temp;
                byte[] arr;

                // Time Based Token Cache
                if (Int32.TryParse(txtTOTPCount.Text, out temp))
                {
                    arr = BitConverter.GetBytes(temp);
                    configSet.SetPublicSetting("TokenCachingTOTPCount", arr);
                }
                // Event Based Token Cache
                if (Int32.TryParse(txtHOTPCount.Text, out temp))
                {
                    arr = BitConverter.GetBytes(temp);
                    configSet.SetPublicSetting("TokenCachingHOTPCount", arr);
                }

                // Rebuilt from HashTable each time, so entries removed in the dialog are dropped
                // from storage.
                byte[] data = encodeBypassConfig();
                configSet.SetPublicSetting("BypassHashTable", data);

                this.dirty = false;

                return true;
            }
            catch (Exception e)
            {
                ShowExceptionSync(e, "Desktop Logging - OnApply");
            }
            return false;
        }

        /// <summary>
        /// Only marks the page dirty; the value itself is read in OnMMCApply.
        /// </summary>
        private void checkDynamicPasswords_CheckedChanged(object sender, EventArgs e)
        {
            if (inInit)
                return;
            dirty = true;
            page.Dirty = true;
        }

        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            if (inInit)
                return;
            dirty = true;
            page.Dirty = true;
        }

        /// <summary>
        /// Writes the value least significant byte first. For example, 300 (0x12C) becomes 2C 01 00
        /// 00 at offset, offset+1, offset+2 and offset+3.
        /// </summary>
        private void CopyIntToByteArray(int value, ref byte[] array, int offset)
        {
            for (int i = 0; i < 4; ++i)
            {
                array[offset + i] = (byte)value;
                value >>= 8;
            }
        }

        /// <summary>
        /// Reads four bytes in the order CopyIntToByteArray wrote them, starting from offset+3 and
        /// shifting left each time, so 2C 01 00 00 gives back 300.
        /// </summary>
        private int GetIntFromByteArray(byte[] array, int offset)
        {
            int rv = 0;
            for (int i = 0; i < 4; ++i)
            {
                rv <<= 8;
                rv += array[offset + 3 - i];
            }
            return rv;
        }

        /// <summary>
        /// Builds one user record: a four-byte name length, the ASCII name, a four-byte hash count,
        /// then the raw bytes from HashTable.getHashes. On failure the error is shown and null is
        /// returned.
        /// </summary>
        private byte[] encodeUserData(string username)
        {
            try
            {
                string temp = username;
                int ulen = username.Length;
                byte[] data = Encoding.ASCII.GetBytes(temp);
                int expentries = HashTable.getHashCount(username);
                byte[] hashes = HashTable.getHashes(username);
                // Eight covers the two four-byte integer fields. For a user "ab" whose hashes take
                // 41 bytes, the record is 8 + 2 + 41 = 51 bytes.
                int len = 8 + ulen + hashes.Length;
                byte[] rv = new byte[len];
                CopyIntToByteArray(ulen, ref rv, 0);
                Array.Copy(data, 0, rv, 4, ulen);
                CopyIntToByteArray(expentries, ref rv, 4 + ulen);
                Array.Copy(hashes, 0, rv, 8 + ulen, hashes.Length);
                return rv;

            }
            catch (Exception e)
            {
                ShowExceptionSync(e, "Desktop Logging - Error encoding user data");
            }
            return null;
        }

        /// <summary>
        /// Layout is a 12-byte header (header value, total length, user count) followed by each
        /// user record in the order getUsernames returns them.
        /// </summary>
        private byte[] encodeBypassConfig()
        {
            try
            {
                string[] usernames = HashTable.getUsernames();
                // The total length must be known before the buffer is allocated, so the records
                // are encoded first and their sizes added to the 12 header bytes.
                int length = 12;
                List<byte[]> users = new List<byte[]>();
                foreach (string user in usernames)
                {
                    byte[] encodedUser = encodeUserData(user);
                    length += encodedUser.Length;
                    users.Add(encodedUser);
                }

                byte[] data = new byte[length];
                CopyIntToByteArray(1398100034, ref data, 0);
                CopyIntToByteArray(length, ref data, 4);
                CopyIntToByteArray(usernames.Length, ref data, 8);
                int offset = 12;
                foreach (byte[] cur in users)
                {
                    Array.Copy(cur, 0, data, offset, cur.Length);
                    offset += cur.Length;
                }
                return data;
            }
            catch (Exception e)
            {
                ShowExceptionSync(e, "Desktop Logging - Error encoding bypass configuration");
            }
            return null;
        }

        /// <summary>
        /// Reverses encodeBypassConfig into HashTable, rejecting the blob if the header value, the
        /// stored length or the final offset does not match. A rejection shows a message box and
        /// returns false, but users already added stay in HashTable.
        /// </summary>
        private bool decodeBypassConfig(byte[] data)
        {
            try
            {

                int magic = GetIntFromByteArray(data, 0);
                if (magic != 1398100034)
                {
                    MessageBox.Show("Decode Bypass Config : Invalid Header (" + string.Format("{0:X8}", magic) + ")");
                    return false;
                }

                int length = GetIntFromByteArray(data, 4);
                // The stored length must equal the actual array size, so a truncated or padded
                // blob is rejected before any records are read.
                if(length != data.Length)
                {
                    MessageBox.Show("Decode Bypass Config : Invalid Length (" + length + " vs " + data.Length + ")");
                    return false;
                }

                int hashTableSize = GetIntFromByteArray(data, 8);
                int index = 12;
                for (int i = 0; i < hashTableSize; ++i)
                {
                    // get user length and username
                    int ulen = GetIntFromByteArray(data, index);
                    byte[] u = new byte[ulen];
                    index += 4;
                    Array.Copy(data, index, u, 0, ulen);
                    index += ulen;
                    // get the number of hashes
                    int hashcount = GetIntFromByteArray(data, index);
                    // Each user's hash block is expected to be a 21-byte leading part followed by
                    // 20 bytes per hash. One hash gives 41 bytes, so the user "ab" takes 4 + 2 + 4
                    // + 41 = 51 bytes and the whole blob 63.
                    int datalen = 20 * hashcount + 21;
                    index += 4;
                    // get the hash bytes
                    byte[] hashes = new byte[datalen];
                    Array.Copy(data, index, hashes, 0, datalen);
                    index += datalen;

                    string username = Encoding.ASCII.GetString(u);
                    // The whole block, leading 21 bytes included, is passed to setBypassTime. The
                    // individual hashes are then appended one by one.
                    HashTable.setBypassTime(username, hashes);
                    for (int hash_index = 0; hash_index < hashcount; ++hash_index)
                    {
                        byte[] h = new byte[20];
                        // Hash n starts at 21 + 20n within the block, so the second hash (n = 1)
                        // occupies bytes 41 to 60.
                        Array.Copy(hashes, 21 + hash_index * 20, h, 0, 20);
                        HashTable.appendHash(username, h);
                    }
                }
                // After all records the offset must land exactly on the stored length, so trailing
                // bytes make the blob invalid.
                if (index != length)
                {
                    MessageBox.Show("Decode Bypass Config : Current Offset != Length (" + length + " vs " + index + ")");
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                ShowExceptionSync(e, "Desktop Logging - Error decoding bypass configuration");
            }
            return false;
        }

        /// <summary>
        /// The dialog edits HashTable in place. The page is marked dirty however the dialog closes,
        /// so the next apply re-encodes the table.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            try
            {
                bypass dialog = new bypass(HashTable);
                dialog.ShowDialog();

                page.Dirty = true;
                dirty = true;
            }
            catch (Exception x)
            {
                ShowExceptionSync(x, "Desktop Logging - Error processing bypass configuration");
            }
        }

        /// <summary>
        /// Enables the cache-count boxes only while caching is allowed. This runs even during
        /// initialisation, before the inInit check.
        /// </summary>
        private void checkTokenCaching_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                groupTokenCache.Enabled = checkTokenCaching.Checked;
                // During OnMMCInitialise only the enabled state is synced; page may not be needed
                // yet.
                if (inInit)
                    return;
                dirty = true;
                page.Dirty = true;
            }
            catch (Exception x)
            {
                ShowExceptionSync(x, "Desktop Logging - CheckedChanged");
            }
        }

        /// <summary>
        /// Red text shows a value that OnMMCApply will skip because Int32.TryParse fails on it, for
        /// example an empty box or "12a". The page is marked dirty either way.
        /// </summary>
        private void txtHOTPCount_TextChanged(object sender, EventArgs e)
        {
            try
            {
                int temp = 0;
                if (!Int32.TryParse(txtHOTPCount.Text, out temp))
                {
                    txtHOTPCount.ForeColor = Color.Red;
                }
                else
                {
                    txtHOTPCount.ForeColor = SystemColors.WindowText;
                }

                dirty = true;
                page.Dirty = true;
            }
            catch (Exception x)
            {
                ShowExceptionSync(x, "Desktop Logging - HOTP TextChanged");
            }
        }

        /// <summary>
        /// Same check for the time-based count. The page is marked dirty whether or not the text
        /// parses.
        /// </summary>
        private void txtTOTPCount_TextChanged(object sender, EventArgs e)
        {
            try
            {
                int temp = 0;
                if (!Int32.TryParse(txtTOTPCount.Text, out temp))
                {
                    txtTOTPCount.ForeColor = Color.Red;
                }
                else
                {
                    txtTOTPCount.ForeColor = SystemColors.WindowText;
                }

                dirty = true;
                page.Dirty = true;
            }
            catch (Exception x)
            {
                ShowExceptionSync(x, "Desktop Logging - TOTP TextChanged");
            }
        }


        /// <summary>
        /// Sends every error on this page through one wrapper with this class's logger and the MMC
        /// console.
        /// </summary>
        private void ShowExceptionSync(Exception e, string outerErrorMessage)
        {
            ExceptionMessageBoxWrapper.Show(e, outerErrorMessage, log, console);
        }
    }
}
