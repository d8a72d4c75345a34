/*
 * Lets an MMC property page edit a list of proxy servers, one grid row each: address, port, masked
 * shared secret, enabled flag, test button and origin IP. OnMMCInitialise fills the grid from the
 * "Proxy-settings" public setting, or from a file on disk when that setting is empty. OnMMCApply
 * writes every row back as one '|'-separated line and deletes that file. The real secret is kept
 * in the secret cell's Tag while its Value shows only asterisks, so load, save and test all read
 * the Tag. The button and selection handlers keep Remove, Move Up and Move Down enabled to match
 * the rows, and edits mark the page dirty unless isLoading is set.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using GalteMex.ActiveDirectory.Library;
using System.Drawing;
using System.Threading;

namespace GalteMex.ActiveDirectory.MMCv2
{
    public partial class ProxySettingsPage : UserControl, IPropertyPageControl
    {

        /// <summary>
        /// Supplies the partition whose ConfigSet holds the stored "Proxy-settings" value that load
        /// and apply read and write.
        /// </summary>
        public TokensContainer tokensContainer {get;set;}
        /// <summary>
        /// Owning property page whose Dirty flag this control sets. OnMMCInitialise, OnMMCApply and
        /// the button handlers use it without a null check, so it must be assigned before they run;
        /// only CellValueChanged tolerates null.
        /// </summary>
        public TokenPropertyPage page { get; set; }

        /// <summary>
        /// True while code is building rows, so CellValueChanged does not count those value changes
        /// as user edits.
        /// </summary>
        private bool isLoading; 

        public ProxySettingsPage(TokensContainer container)
        {
            // Guards InitializeComponent, so grid events raised while the designer code runs do
            // not mark the page dirty.
            isLoading = true;
            tokensContainer = container;
            InitializeComponent();
            isLoading = false;
        }


        #region IPropertyPageControl Members

        string IPropertyPageControl.MMCGetTitle()
        {
            return "Proxy Settings";
        }

        void IPropertyPageControl.OnMMCInitialise()
        {
            isLoading = true;
            string[] lines = null;
            // Uses the stored setting unless it is missing, exactly one byte long or starts with a
            // zero byte. OnMMCApply stores a single zero byte for an empty grid, so that case
            // takes the fallback branch below.
            byte[] oldConf = tokensContainer.Partition.ConfigSet.GetPublicSetting("Proxy-settings");
            if (oldConf != null && oldConf.Length != 1 && oldConf[0] != '\0')
            {
                string s = System.Text.Encoding.Default.GetString(oldConf);
                // Cuts the text at the first zero byte, so nothing after it is parsed as rows.
                int ix = s.IndexOf('\0');
                if (ix > -1)
                {
                    s = s.Substring(0, ix);
                }
                // Splitting on both '\r' and '\n' with empty entries removed makes each "\r\n" one
                // break and skips blank lines.
                lines = s.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                // let's see if we can extract it from a legacy location
                try
                {
                    // If the file is absent or unreadable the exception is swallowed, lines stays
                    // null and the grid starts empty.
                    lines = System.IO.File.ReadAllLines(@"C:\Program Files\GalteMex\RADIUS Plugin\Proxy-settings.txt");
                }
                catch (Exception) { }
            }
            if (lines != null)
            {
                foreach (string line in lines)
                {
                    // Starts from a default row so that all six cells, including the Test button,
                    // exist before the stored fields overwrite them.
                    DataGridViewRow row = newDefaultRow();
                    // A line with fewer than five '|' fields throws an IndexOutOfRangeException
                    // here. A secret that contains '|' spans several fields, which are joined
                    // back so that the last two stay the enabled flag and the origin IP.
                    string[] splittedLine = line.Split('|');
                    if (splittedLine.Length > 5)
                        splittedLine = new[] { splittedLine[0], splittedLine[1], string.Join("|", splittedLine, 2, splittedLine.Length - 4), splittedLine[splittedLine.Length - 2], splittedLine[splittedLine.Length - 1] };
                    row.Cells[0].Value = splittedLine[0];
                    row.Cells[1].Value = splittedLine[1];
                    row.Cells[2].Tag = splittedLine[2];
                    row.Cells[2].Value = new string('*', ((string)row.Cells[2].Tag).Length);
                    // Any text other than exactly "True" loads as unchecked. OnMMCApply writes
                    // bool values, which format as "True" or "False".
                    row.Cells[3].Value = splittedLine[3] == "True";
                    // The fifth field goes to column 5 because column 4 is the Test button, which
                    // is never stored.
                    row.Cells[5].Value = splittedLine[4];
                    dataGridView1.Rows.Add(row);
                    RemoveButton.Enabled = true;
                }
                // This code selects no row, so the first row counts as current: Move Up stays off,
                // and Move Down is enabled only when a second line exists.
                if (lines.Length > 1)
                {
                    upButton.Enabled = false;
                    downButton.Enabled = true;
                }
            }

            // A freshly loaded grid counts as the saved state, so the page starts clean.
            page.Dirty = false;
            isLoading = false;
        }

        bool IPropertyPageControl.OnMMCApply()
        {
            string proxyS = string.Empty;
            foreach (DataGridViewRow r in dataGridView1.Rows)
            {
                // EditedFormattedValue is read so that a check box toggled but not yet committed
                // is saved as shown. The secret comes from the Tag, not from the masked Value.
                proxyS += String.Format("{0}|{1}|{2}|{3}|{4}\r\n", r.Cells[0].Value, r.Cells[1].Value, (string)r.Cells[2].Tag, (bool)r.Cells[3].EditedFormattedValue, r.Cells[5].Value);
            }
            // An empty grid is stored as one zero byte, which OnMMCInitialise treats as no stored
            // setting.
            tokensContainer.Partition.ConfigSet.SetPublicSetting("Proxy-settings", string.IsNullOrEmpty(proxyS) ? new byte[] { 0 } : System.Text.Encoding.Default.GetBytes(proxyS));
            // Shows the restart notice on a separate thread, so OnMMCApply returns without waiting
            // for the user to close it.
            Thread t = new Thread(new ThreadStart(CustomizedDialog));
            t.Start();
            
            // Once the setting is stored, the fallback file is removed so that a later load with
            // an empty setting does not bring back its rows.
            if (System.IO.File.Exists(@"C:\Program Files\GalteMex\RADIUS Plugin\Proxy-settings.txt"))
            {
                System.IO.File.Delete(@"C:\Program Files\GalteMex\RADIUS Plugin\Proxy-settings.txt");
            }

            page.Dirty = false;
            return true;
        }


        #endregion


        public void CustomizedDialog()
        {
            MessageBox.Show(this, "Please restart NPS to apply proxy changes","GalteMex Proxy Settings",MessageBoxButtons.OK,MessageBoxIcon.Information);
        }


        private void ProxySettingsPage_Load(object sender, EventArgs e)
        {

        }


        /// <summary>
        /// Builds a six-cell row in the grid's column order. The secret cell is read-only, so it
        /// changes only through the dialog in the cell click handler, which keeps the Tag and the
        /// asterisk mask in step.
        /// </summary>
        private DataGridViewRow newDefaultRow()
        {
            DataGridViewRow row = new DataGridViewRow();
            DataGridViewTextBoxCell hostCell = new DataGridViewTextBoxCell(); 
            DataGridViewTextBoxCell portCell = new DataGridViewTextBoxCell(); 
            DataGridViewTextBoxCell sharedSecretCell = new DataGridViewTextBoxCell(); 
            DataGridViewCheckBoxCell enabledCell = new DataGridViewCheckBoxCell();
            DataGridViewButtonCell testCell = new DataGridViewButtonCell();
            DataGridViewTextBoxCell originIPCell = new DataGridViewTextBoxCell();
            hostCell.Value = "127.0.0.1";
            portCell.Value = "1812";
            enabledCell.Value = false;
            sharedSecretCell.Tag = "notsecure";
            sharedSecretCell.Value = new string('*', ((string)sharedSecretCell.Tag).Length);
            testCell.Value = "Test";
            originIPCell.Value = "127.0.0.1";
            row.Cells.Add(hostCell);
            row.Cells.Add(portCell);
            row.Cells.Add(sharedSecretCell);
            row.Cells.Add(enabledCell);
            row.Cells.Add(testCell);
            row.Cells.Add(originIPCell);


            sharedSecretCell.ReadOnly = true;
            enabledCell.Style.BackColor = Color.FromName("LightGray");
            return row;
        }

        private void AddButton_Click(object sender, EventArgs e)
        {
            dataGridView1.Rows.Add(newDefaultRow());
            RemoveButton.Enabled = true;
            // The Move buttons matter only with two or more rows. Move Up also needs the first
            // selected cell to be below row 0, because the new row is not selected here.
            if (dataGridView1.RowCount > 1) // if there are rows
            {
                if (dataGridView1.SelectedCells[0].RowIndex > 0) // ..and we're not at the first row..
                {
                    upButton.Enabled = true;
                }
                downButton.Enabled = true;
            }
            page.Dirty = true;
        }

        private void RemoveButton_Click(object sender, EventArgs e)
        {
            // Several selected cells can share a row, so each row index is kept only once.
            HashSet<int> rows = new HashSet<int>();
            foreach (DataGridViewCell r2 in dataGridView1.SelectedCells)
            {
                rows.Add(r2.RowIndex); // HashSet ignores dupes
            }
            // Removing from the highest index down keeps the lower indices valid. With rows 1 and
            // 3 selected, row 3 is removed first, then row 1.
            foreach (int ix in rows.OrderByDescending(i => i))
            {
                dataGridView1.Rows.RemoveAt(ix);
            }
            if (dataGridView1.RowCount == 0)
            {
                RemoveButton.Enabled = false;
            }
            if (dataGridView1.RowCount < 2)
            {
                upButton.Enabled = false;
                downButton.Enabled = false;
            }
            else if (dataGridView1.SelectedCells[0].RowIndex >= dataGridView1.Rows.Count - 1)
            {
                downButton.Enabled = false;
            }
            page.Dirty = true;
        }

        private void upButton_Click(object sender, EventArgs e)
        {
            // Needs a selection that is not on row 0. The row object is detached and reinserted
            // one place higher; for example, index 2 moves to index 1.
            if (dataGridView1.SelectedCells.Count > 0 && dataGridView1.SelectedCells[0].RowIndex > 0)
            {
                int ix = dataGridView1.SelectedCells[0].RowIndex;
                DataGridViewRow r = dataGridView1.Rows[ix];
                dataGridView1.Rows.RemoveAt(ix);
                dataGridView1.Rows.Insert(ix - 1, r);
                dataGridView1.ClearSelection();
                // Selecting the moved row raises SelectionChanged, which sets the Move buttons for
                // its new position.
                dataGridView1.Rows[ix - 1].Selected = true;
            }
            page.Dirty = true;
        }

        private void downButton_Click(object sender, EventArgs e)
        {
            // Mirror of upButton_Click: only a selection above the last row moves. For example,
            // index 1 of three rows moves to index 2.
            if (dataGridView1.SelectedCells.Count > 0 && dataGridView1.SelectedCells[0].RowIndex < dataGridView1.Rows.Count - 1)
            {
                int ix = dataGridView1.SelectedCells[0].RowIndex;
                DataGridViewRow r = dataGridView1.Rows[ix];
                dataGridView1.Rows.RemoveAt(ix);
                dataGridView1.Rows.Insert(ix + 1, r);
                dataGridView1.ClearSelection();
                dataGridView1.Rows[ix + 1].Selected = true;
            }
            page.Dirty = true;
        }

        /// <summary>
        /// Attached to CellClick, so it runs for any click inside a cell, not only a click on its
        /// content.
        /// </summary>
        private void dataGridView1_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            DataGridViewRow r = null; DataGridViewCell c = null;
            // A header click passes a row index of -1, so the indexer throws; r or c then stays
            // null and the handler returns.
            try
            {
                r = dataGridView1.Rows[e.RowIndex];
                c = dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex];
            }
            catch (Exception) { }
            if (r == null || c == null) return;

            
            // Column 4 is the Test button. It runs ProxyTestResults with the row's address, parsed
            // port and the unmasked secret from the Tag, then colours the Enabled cell green or
            // red from lastSuccess.
            if (e.ColumnIndex == 4)
            {
                // The port cell holds a string, so a non-numeric port is reported and no test runs.
                int port;
                if (!int.TryParse((string)r.Cells[1].Value, out port))
                {
                    MessageBox.Show(this, "The port must be a number.", "GalteMex Proxy Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                ProxyTestResults ptr = new ProxyTestResults((string)r.Cells[0].Value, port, (string)r.Cells[2].Tag);
                ptr.ShowDialog();
                if (ptr.lastSuccess == true)
                {
                    r.Cells[3].Style.BackColor = Color.Green;
                }
                else if (ptr.lastSuccess == false)
                {
                    r.Cells[3].Style.BackColor = Color.Red;
                }
            }
            else if (e.ColumnIndex == 2)
            {
                // Column 2 opens the secret editor, filled with the current secret. When the
                // dialog closes, the box text becomes the new Tag whatever the dialog result, the
                // mask is rebuilt to its length, and the page is marked dirty.
                PasswordEditDialog ped = new PasswordEditDialog();
                ped.secretBox.Text = (string)c.Tag;
                ped.ShowDialog();
                c.Tag = ped.secretBox.Text;
                c.Value = new string('*', ((string)c.Tag).Length);
                page.Dirty = true;
            }
        }

        private void dataGridView1_SelectionChanged(object sender, EventArgs e)
        {
            // Works from the first selected cell's row: Move Up is off at row 0, Move Down is off
            // at the last row, and both are on in between. With no selection the buttons keep
            // their state.
            if (dataGridView1.SelectedCells.Count > 0)
            {
                if (dataGridView1.SelectedCells[0].RowIndex <= 0)
                {
                    upButton.Enabled = false;
                }
                else
                {
                    upButton.Enabled = true;
                }
                if (dataGridView1.SelectedCells[0].RowIndex >= dataGridView1.Rows.Count-1)
                {
                    downButton.Enabled = false;
                }
                else
                {
                    downButton.Enabled = true;
                }
            }
        }

        private void dataGridView1_CellContentClick_1(object sender, DataGridViewCellEventArgs e)
        {

        }

        private void dataGridView1_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Only user edits mark the page dirty. Changes made by code during construction or
            // loading are skipped, and so is any change made before page is assigned.
            if (page != null && !isLoading) page.Dirty = true;
        }


    }
}
