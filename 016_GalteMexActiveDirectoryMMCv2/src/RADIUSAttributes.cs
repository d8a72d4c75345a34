/*
 * Lets an MMC property page edit a list of RADIUS attribute rules, each an attribute number, a
 * condition and a content string. OnMMCInitialise reads tab-separated lines from the "RAConf"
 * public setting, or from a file on disk when that setting is null. OnMMCApply writes the rows
 * back in list order, but only when the page is dirty. Each list item's Tag is an int key into
 * backingValues, which holds the rule's stored form, while the item's text is only for display.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalteMex.ActiveDirectory.Library;
using System.Text;

namespace GalteMex.ActiveDirectory.MMCv2
{
    using ContentType = Dictionary<string, object>;
    public partial class RADIUSAttributes : UserControl, IPropertyPageControl
    {


        /// <summary>
        /// Next key for backingValues. It only increases, so a key is never reused after a removal.
        /// </summary>
        int curTag = 0;
        /// <summary>
        /// Stored form of each rule, keyed by the list item's Tag: "attr" is an int, and "cond" and
        /// "content" are strings.
        /// </summary>
        Dictionary<int, ContentType> backingValues = new Dictionary<int, ContentType>();
        private GalteMexConfigurationSet confSet;


        public TokenPropertyPage page { get; set; }

        public RADIUSAttributes(GalteMexConfigurationSet aconfSet)
        {
            InitializeComponent();
            confSet = aconfSet;
        }

        #region IPropertyPageControl Members

        string IPropertyPageControl.MMCGetTitle()
        {
            return "RADIUS Attributes";
        }

        void IPropertyPageControl.OnMMCInitialise()
        {
            string confPath = @"C:\Program Files\GalteMex\RADIUS Plugin\RAConf.txt";
            string[] lines;
            try
            {

                byte[] oldConf = confSet.GetPublicSetting("RAConf");
                if (oldConf != null)
                {
                    // Trailing zero bytes are trimmed because OnMMCApply stores
                    // MemoryStream.GetBuffer, whose array can run past the written data with
                    // zeros.
                    lines = System.Text.Encoding.UTF8.GetString(oldConf).TrimEnd('\0').Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                }
                else
                {
                    lines = System.IO.File.ReadAllLines(confPath, Encoding.ASCII);
                }
            }
            catch
            {
                // Any exception from reading the setting or the file leaves the list empty instead
                // of failing the page.
                lines = new string[0];
            }
            foreach (string line in lines)
            {
                // Each line must hold attr, condition and content separated by tabs. A non-numeric
                // first field or fewer than three fields throws here, outside the try. Loaded rows
                // show the raw number and strings, not the dialog text that added rows show.
                string[] split = line.Split('\t');
                ContentType entry = new ContentType();
                entry["attr"] = Convert.ToInt32(split[0]);
                entry["cond"] = split[1];
                entry["content"] = split[2];
                string[] items = new string[] { entry["attr"].ToString(), (string)entry["cond"], (string)entry["content"] };
                ListViewItem lvi = new ListViewItem(items);
                lvi.Tag = curTag;
                backingValues[curTag] = entry;
                curTag++;
                listAttrs.Items.Add(lvi);
            }

            page.Dirty = false;
        }

        bool IPropertyPageControl.OnMMCApply()
        {
            // Nothing is written unless the page changed, so an untouched page leaves the stored
            // setting as it is.
            if (page.Dirty)
            {
                string[] lines = new string[listAttrs.Items.Count];
                foreach (int i in Enumerable.Range(0, listAttrs.Items.Count)) { // for loop
                    // Lines follow the list's current order, and each item's Tag maps it back to
                    // its stored entry.
                    ContentType entry = backingValues[(int)listAttrs.Items[i].Tag];
                    lines[i] = String.Concat(entry["attr"].ToString(), "\t", entry["cond"], "\t", entry["content"]);
                }
                MemoryStream x = new MemoryStream();
                // StreamWriter encodes as UTF-8 by default, which matches the UTF-8 decode in
                // OnMMCInitialise.
                StreamWriter y = new StreamWriter(x);
                foreach (string aLine in lines.Where(p => !String.IsNullOrEmpty(p)))
                {
                    y.WriteLine(aLine);
                }

                // Closing the writer flushes its buffered text into the MemoryStream before the
                // buffer is read.
                y.Close();
                confSet.SetPublicSetting("RAConf", x.GetBuffer());
                x.Close();
            }
            page.Dirty = false;

            return true;
        }


        #endregion

        private void groupBox1_Enter(object sender, EventArgs e)
        {

        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            RADIUSAttributeDialog r = new RADIUSAttributeDialog();
            r.ShowDialog();
            if (r.doUse)
            {
                ContentType ctype = new ContentType();
                // The stored attribute number is the dialog's list index plus 3; for example,
                // index 0 stores 3 and index 2 stores 5.
                ctype["attr"] = r.attrComboBox.SelectedIndex + 3;
                string visualAttr = (string)r.attrComboBox.SelectedItem;
                string visualCond = (string)r.conditionComboBox.SelectedItem;
                // Condition indices map as follows: 0 is ALWAYS, 1 is NEVER, 2 and 3 are GROUP,
                // and 4 and 5 are TT. Indices 3 and 5 are the negated forms.
                if (r.conditionComboBox.SelectedIndex == 0)
                {
                    ctype["cond"] = "ALWAYS";
                }
                else if (r.conditionComboBox.SelectedIndex == 1)
                {
                    ctype["cond"] = "NEVER";
                }
                else if (r.conditionComboBox.SelectedIndex == 2 || r.conditionComboBox.SelectedIndex == 3)
                {
                    visualCond += " " + r.groupText.Text;
                    if (r.particularGroup != null)
                    {
                        ctype["cond"] = "GROUP " + r.particularGroup.ToString();
                    }
                    else
                    {
                        // Without a chosen group object, the condition is stored as "GROUP !".
                        ctype["cond"] = "GROUP !";
                    }
                }
                else if (r.conditionComboBox.SelectedIndex == 4 || r.conditionComboBox.SelectedIndex == 5)
                {
                    visualCond += " " + (string)r.tokenTypeComboBox.SelectedItem;
                    ctype["cond"] = "TT " + (string)r.tokenTypeComboBox.SelectedItem;
                }
                if (r.conditionComboBox.SelectedIndex == 3 || r.conditionComboBox.SelectedIndex == 5)
                {
                    // Example: index 5 with token type T stores "NOT TT T".
                    ctype["cond"] = "NOT " + ctype["cond"];
                }


                string visualContent = (string)r.contentComboBox.SelectedItem;
                if (r.contentComboBox.SelectedIndex == 0)
                {
                    visualContent += " with separator " + r.contentSeparatorTextBox.Text;
                    // The separator is appended directly, so "," is stored as "ALL,".
                    ctype["content"] = "ALL" + r.contentSeparatorTextBox.Text;
                }
                else if (r.contentComboBox.SelectedIndex == 1)
                {
                    ctype["content"] = "GROUP";
                }
                else
                {
                    // Any content index other than 0 or 1 stores "TT".
                    ctype["content"] = "TT";
                }

                string[] items = new string[] { visualAttr, visualCond, visualContent };

                ListViewItem lvi = new ListViewItem(items);
                lvi.Tag = curTag;
                backingValues[curTag] = ctype;
                curTag++;
                listAttrs.Items.Add(lvi);
                page.Dirty = true;
            }
        }

        private void btnRemove_Click(object sender, EventArgs e)
        {
            if (listAttrs.SelectedItems.Count > 0)
            {
                ListViewItem lvi = listAttrs.SelectedItems[0];
                // MultiSelect is off, so at most one item is selected. Its backing entry is
                // removed together with the list item, so OnMMCApply never looks it up.
                backingValues.Remove((int)lvi.Tag);
                listAttrs.Items.Remove(lvi);
                page.Dirty = true;
            }
        }


    }
}
