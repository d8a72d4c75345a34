/*
 * Lets the user edit failure-count lockout rules on an MMC property page and stores them under
 * HKLM Software\GalteMex\Rate Limits as numbered DWord values LimitN, TimeN and LockoutN, with
 * both spans in seconds. OnMMCInitialise reads these values, or three defaults if none are found,
 * and turns each rule into a grid row through addNewRow, which picks a display unit. OnMMCApply
 * checks the rows with rowsAreNumeric, clears the key and writes every row back, multiplying each
 * span by its row's unit. Grid and button events set both the private dirty flag and page.Dirty,
 * and Apply writes only while dirty is set. A stored lockout of 0 is shown as the Permanent
 * action, and Permanent is saved as 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using Microsoft.ManagementConsole;
using GalteMex.ActiveDirectory.Library;
using Microsoft.Win32;

namespace GalteMex.ActiveDirectory.MMCv2
{
    public partial class RateLimiterPage : UserControl, IPropertyPageControl
    {
        /// <summary>
        /// Seconds per unit, in the same order as the TimeUnit column items (Seconds, Minutes,
        /// Hours, Days, Weeks), so an item's index also picks its multiplier here.
        /// </summary>
        private static int[] secondCount = new int[] { 1, 60, 3600, 86400, 604800 };
        public GalteMexConfigurationSet configSet;
        /// <summary>
        /// Set by every edit handler and cleared only by OnMMCInitialise; OnMMCApply skips all
        /// registry writes while it is false.
        /// </summary>
        private bool dirty;

        /// <summary>
        /// Must be assigned before the MMC calls OnMMCInitialise, because that method and most
        /// event handlers use it without a null check.
        /// </summary>
        public TokenPropertyPage page { get; set; }

        public RateLimiterPage(GalteMexConfigurationSet instance){
            this.InitializeComponent();
            this.configSet = instance;
        }

        #region TokenPage Stuff
        string IPropertyPageControl.MMCGetTitle()
        {
            return "Rate Limiting";
        }
        void IPropertyPageControl.OnMMCInitialise()
        {
            // Becomes true as soon as any value name starts with "Limit", even if its Time or
            // Lockout partner is missing; in that case no defaults are added and that rule is
            // skipped.
            bool found = false;
            List<RateLimit> limits = new List<RateLimit>();

            try
            {
                using (RegistryKey rateKey = Registry.LocalMachine.OpenSubKey(@"Software\GalteMex\Rate Limits", RegistryKeyPermissionCheck.Default))
                {
                    if (rateKey != null)
                    {
                        string[] values = rateKey.GetValueNames();
                        foreach (string item in values)
                        {
                            if (item.StartsWith("Limit"))
                            {
                                // The suffix after "Limit" pairs the three values of one rule, so
                                // "Limit2" is read together with "Time2" and "Lockout2".
                                string which = item.Substring(5);
                                // A value that is not stored as an int makes this cast throw; the
                                // catch below then sets found to false, so the defaults are
                                // appended after any rules already read.
                                int? loSpan = (int?)rateKey.GetValue("Lockout" + which);
                                int? limitTime = (int?)rateKey.GetValue("Time" + which);
                                int? limitAtt = (int?)rateKey.GetValue("Limit" + which);

                                if (loSpan.HasValue && limitTime.HasValue && limitAtt.HasValue)
                                {
                                    RateLimit atomicLimit = new RateLimit();

                                    atomicLimit.limitFailures = limitAtt.Value;
                                    atomicLimit.lockoutSpan = loSpan.Value;
                                    atomicLimit.time = limitTime.Value;

                                    limits.Add(atomicLimit);
                                }

                                found = true;
                            }
                        }
                    }
                    else
                    {
                        found = false;
                    }
                }
            }
            catch (Exception)
            {
                found = false;
            }

            if (!found)
            {
                // Set up default limits
                RateLimit limit;
                // Default rule: 10 failures within 300 seconds (5 minutes) give a 900-second
                // (15-minute) lockout.
                limit = new RateLimit();
                limit.limitFailures = 10;
                limit.lockoutSpan = 15 * 60;
                limit.time = 5 * 60;

                limits.Add(limit);

                // Default rule: 25 failures within one hour give a one-day lockout.
                limit = new RateLimit();
                limit.limitFailures = 25;
                limit.lockoutSpan = 1 * 24 * 60 * 60;
                limit.time = 1 * 60 * 60;

                limits.Add(limit);

                // Default rule: 100 failures within one day give a one-week lockout.
                limit = new RateLimit();
                limit.limitFailures = 100;
                limit.lockoutSpan = 1 * 7 * 24 * 60 * 60;
                limit.time = 1 * 24 * 60 * 60;

                limits.Add(limit);
            }

            foreach (RateLimit item in limits)
            {
                addNewRow(item);
            }

            // Filling the rows fires CellValueChanged, which marks the page dirty; both flags are
            // reset here so that loading alone does not count as an edit.
            page.Dirty = false;
            dirty = false;
        }
        bool IPropertyPageControl.OnMMCApply()
        {
            if (this.dirty)
            {
                // Checked before the key is cleared, so bad input leaves the stored rules as they
                // were.
                if (!rowsAreNumeric())
                {
                    MessageBox.Show("Failures and spans must be numbers.");
                    return false;
                }
                using (RegistryKey rateKey = Registry.LocalMachine.CreateSubKey(@"Software\GalteMex\Rate Limits", RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (rateKey != null)
                    {
                        //Clear out all the keys.
                        String[] values = rateKey.GetValueNames();
                        // Every value under the key is removed first, so rules deleted from the
                        // grid do not remain as higher-numbered values.
                        foreach (string item in values)
                        {
                            rateKey.DeleteValue(item, false);
                        }

                        double? lockout, timeSpan;
                        int? limit;
                        // Rules are renumbered from 1 in grid order on each save, whatever
                        // suffixes they were loaded from.
                        int count = 1;
                        foreach (DataGridViewRow row in this.rateLimitView.Rows)
                        {
                            lockout = null;
                            timeSpan = null;
                            limit = null;

                            DataGridViewComboBoxCell secUnits = (DataGridViewComboBoxCell)row.Cells["TimeUnit"];
                            // The selected unit item's index picks its seconds multiplier; for
                            // example "Hours" is index 2, giving 3600.
                            int secondModifier = secondCount[secUnits.Items.IndexOf(secUnits.Value)];

                            if ((string)row.Cells["Action"].Value == "Permanent")
                            {
                                // Never Lockout
                                lockout = 0;
                            }
                            else
                            {
                                // convert to seconds
                                lockout = Convert.ToDouble((string)row.Cells["LockoutSpan"].Value) * secondModifier;
                            }
                            // A time span of 2.5 with unit Minutes becomes 150 seconds; the (int)
                            // casts below drop any fraction of a second.
                            timeSpan = Convert.ToDouble((string)row.Cells["TimeSpan"].Value) * secondModifier;

                            limit = Convert.ToInt32((string)row.Cells["Failures"].Value);

                            // If any of the three writes throws, the exception is caught and the
                            // loop carries on with the next row, so a rule may be stored only in
                            // part.
                            try
                            {
                                rateKey.SetValue("Limit" + count.ToString(), limit, RegistryValueKind.DWord);
                                rateKey.SetValue("Time" + count.ToString(), (int)timeSpan, RegistryValueKind.DWord);
                                rateKey.SetValue("Lockout" + count.ToString(), (int)lockout, RegistryValueKind.DWord);
                            }
                            catch (System.UnauthorizedAccessException)
                            {
                            }
                            catch (Exception)
                            {
                            }

                            count++;
                        }

                    }
                }
            }
            // Set dirty flag to false - for obvious reasons
            this.page.Dirty = false;
            return true;
        }
       
        #endregion

        /// <summary>
        /// Runs the same conversions OnMMCApply will run, and returns false on the first value that
        /// is not a number or is out of range. The lockout of a Permanent row is not checked,
        /// because it is saved as 0 without being read.
        /// </summary>
        private bool rowsAreNumeric()
        {
            try
            {
                foreach (DataGridViewRow row in this.rateLimitView.Rows)
                {
                    if ((string)row.Cells["Action"].Value != "Permanent")
                    {
                        Convert.ToDouble((string)row.Cells["LockoutSpan"].Value);
                    }
                    Convert.ToDouble((string)row.Cells["TimeSpan"].Value);
                    Convert.ToInt32((string)row.Cells["Failures"].Value);
                }
            }
            catch (FormatException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
            return true;
        }

        #region dataGridView events

        private void rateLimitView_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // Clicking a cell's content counts as an edit even when no value changes.
            this.dirty = true;
            this.page.Dirty = true;
        }
        private void rateLimitView_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // The check covers value changes fired while page has not yet been assigned.
            if (this.page != null)
            {
                this.dirty = true;
                this.page.Dirty = true;
            }
        }
        /// <summary>
        /// The grid reuses one combo box editing control for more than one cell, so both handlers
        /// are detached first to keep a single subscription. Index 0 is the Action column and index
        /// 4 is the TimeUnit column, following the order the columns were added.
        /// </summary>
        private void rateLimitView_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            if (e.Control is ComboBox)
            {
                ComboBox comboBox = e.Control as ComboBox;
                comboBox.SelectedIndexChanged -= new EventHandler(ActionColumnComboSelectionChanged);
                comboBox.SelectedIndexChanged -= new EventHandler(TimeUnitColumnComboSelectionChanged);
                if (this.rateLimitView.CurrentCell.ColumnIndex == 0)
                {
                    comboBox.SelectedIndexChanged += new EventHandler(ActionColumnComboSelectionChanged);
                }
                else if(this.rateLimitView.CurrentCell.ColumnIndex == 4)
                {
                    comboBox.SelectedIndexChanged += new EventHandler(TimeUnitColumnComboSelectionChanged);
                }
                this.dirty = true;
                this.page.Dirty = true;
            }
        }

        private void ActionColumnComboSelectionChanged(object sender, EventArgs e)
        {
            System.Drawing.Point selected = this.rateLimitView.CurrentCellAddress;
            DataGridViewComboBoxEditingControl cb = sender as DataGridViewComboBoxEditingControl;
            DataGridViewTextBoxCell lockoutCell = (DataGridViewTextBoxCell)this.rateLimitView.Rows[selected.Y].Cells["LockoutSpan"];

            // The lockout is kept in the cell's Tag only while the cell is still editable, so
            // picking Permanent a second time does not overwrite the saved value with "0".
            if (!lockoutCell.ReadOnly)
            {
                lockoutCell.Tag = lockoutCell.Value;
            }

            if (cb.EditingControlFormattedValue.ToString() == "Permanent")
            {
                // Lockout should be Never
                lockoutCell.Value = Convert.ToString(0);
                lockoutCell.ReadOnly = true;
            }
            else
            {
                // Switching back from Permanent restores the value saved in Tag and makes the cell
                // editable again.
                lockoutCell.Value = lockoutCell.Tag;
                lockoutCell.ReadOnly = false;
            }
        }
        private void TimeUnitColumnComboSelectionChanged(object sender, EventArgs e)
        {
            System.Drawing.Point selected = this.rateLimitView.CurrentCellAddress;

            DataGridViewComboBoxEditingControl cb = sender as DataGridViewComboBoxEditingControl;
            DataGridViewTextBoxCell timeCell = (DataGridViewTextBoxCell)this.rateLimitView.Rows[selected.Y].Cells["TimeSpan"];
            DataGridViewTextBoxCell lockoutCell = (DataGridViewTextBoxCell)this.rateLimitView.Rows[selected.Y].Cells["LockoutSpan"];
            DataGridViewComboBoxCell secUnits = (DataGridViewComboBoxCell)this.rateLimitView.Rows[selected.Y].Cells["TimeUnit"];
            //secundModifier is the "time unit" being used before
            //the combobox was changed
            int previoutSecondModifier = secUnits.Tag != null ? (int)secUnits.Tag : secondCount[secUnits.Items.IndexOf(secUnits.Value)];
            // The old unit is the one last applied to the spans, kept in the cell's Tag, or else
            // the cell's stored value, so both spans are first converted back to
            // seconds before being divided by the newly chosen unit.
            double oldTime = Convert.ToDouble((string)timeCell.Value) * previoutSecondModifier;
            //Taking into account Time Span and Lockout Span
            double oldLockout = String.IsNullOrEmpty((string)lockoutCell.Value) ? 0 : Convert.ToDouble((string)lockoutCell.Value) * previoutSecondModifier;

            // Example: time 5 and lockout 15 in Minutes give oldTime 300 and oldLockout 900;
            // choosing Hours then shows 0.0833… and 0.25. A Permanent row whose lockout cell is
            // empty is treated as 0.
            switch (cb.EditingControlFormattedValue.ToString())
            {
                case "Seconds":
                    //The value should be the same but based on second unit
                    timeCell.Value = Convert.ToString(oldTime);
                    lockoutCell.Value = Convert.ToString(oldLockout);
                    break;
                case "Minutes":
                    timeCell.Value = Convert.ToString(oldTime / secondCount[1]);
                    lockoutCell.Value = Convert.ToString(oldLockout / secondCount[1]);
                    break;
                case "Hours":
                    timeCell.Value = Convert.ToString(oldTime / secondCount[2]);
                    lockoutCell.Value = Convert.ToString(oldLockout / secondCount[2]);
                    break;
                case "Days":
                    timeCell.Value = Convert.ToString(oldTime / secondCount[3]);
                    lockoutCell.Value = Convert.ToString(oldLockout / secondCount[3]);
                    break;
                case "Weeks":
                    timeCell.Value = Convert.ToString(oldTime / secondCount[4]);
                    lockoutCell.Value = Convert.ToString(oldLockout / secondCount[4]);
                    break;
            }
            // The unit now applied to the spans, for the next change within this edit.
            secUnits.Tag = secondCount[secUnits.Items.IndexOf(cb.EditingControlFormattedValue)];
        }

        
        #endregion

        #region button events
        /// <summary>
        /// Disables the grid and both buttons and turns the cells dark gray when unchecked, and
        /// restores them with white cells when checked. Either change marks the page dirty.
        /// </summary>
        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            //Wonna look pretty dad
            if (!this.checkBox1.Checked)
            {
                //Grey out
                this.rateLimitView.Enabled = false;
                this.AddButton.Enabled = false;
                this.RemoveButton.Enabled = false;
                DataGridViewCellStyle cs = new DataGridViewCellStyle();
                    
                cs.BackColor= System.Drawing.Color.DarkGray;

                this.rateLimitView.DefaultCellStyle = cs;
            }
            else
            {
                //Ungrey
                this.rateLimitView.Enabled = true;
                this.AddButton.Enabled = true;
                this.RemoveButton.Enabled = true;
                DataGridViewCellStyle cs = new DataGridViewCellStyle();
                cs.BackColor= System.Drawing.Color.White;
                this.rateLimitView.DefaultCellStyle = cs;
            }
            this.dirty = true;
            this.page.Dirty = true;
        }
        #endregion

        #region add/remove action

        private void addNewDefaultRow()
        {
            this.rateLimitView.Rows.Add(1);
            // The index of the row just added, so the cells below are filled on that row.
            int n = this.rateLimitView.Rows.GetLastRow(DataGridViewElementStates.Visible);
            DataGridViewComboBoxCell cellA = (DataGridViewComboBoxCell)this.rateLimitView.Rows[n].Cells["Action"];
            DataGridViewComboBoxCell cellS = (DataGridViewComboBoxCell)this.rateLimitView.Rows[n].Cells["TimeUnit"];
            // A new row is a Temporary rule with 10 failures in 10 minutes and a 60-minute lockout
            // (Items[1] is Minutes).
            this.rateLimitView.Rows[n].Cells["Action"].Value = cellA.Items[0];
            this.rateLimitView.Rows[n].Cells["Failures"].Value = "10";
            this.rateLimitView.Rows[n].Cells["Timespan"].Value = "10";
            this.rateLimitView.Rows[n].Cells["TimeUnit"].Value = cellS.Items[1];
            this.rateLimitView.Rows[n].Cells["LockoutSpan"].Value = "60";

            this.dirty = true;
            this.page.Dirty = true;
        }

        private void addNewRow(RateLimit rl)
        {
            int timeSpan = rl.time;
            int? lockout = rl.lockoutSpan;
            // A stored lockout of 0 means Permanent, so it is turned into null here; this selects
            // Action item 1 and leaves the lockout cell empty.
            if (lockout.HasValue && lockout.Value == 0)
            {
                lockout = null;
            }
            int limit = rl.limitFailures;

            this.rateLimitView.Rows.Add(1);
            int n = this.rateLimitView.Rows.GetLastRow(DataGridViewElementStates.Visible);
            DataGridViewComboBoxCell cellA = (DataGridViewComboBoxCell)this.rateLimitView.Rows[n].Cells["Action"];
            DataGridViewComboBoxCell cellS = (DataGridViewComboBoxCell)this.rateLimitView.Rows[n].Cells["TimeUnit"];
            
            // The unit is chosen from the larger of the two spans, so both values can be shown in
            // the single unit shared by the row.
            int biggestNum = (lockout.HasValue ? (timeSpan > lockout.Value ? timeSpan : lockout.Value) : timeSpan);
            int bestMatch = 0;

            // Picks the largest unit that the span is strictly greater than. For example, with
            // time 300 and lockout 900, 900 first exceeds 60, so Minutes is chosen and the row
            // shows 5 and 15. With time 86400 and lockout 604800, Weeks is not chosen because
            // 604800 is not greater than itself, so Days is chosen and the row shows 1 and 7.
            // Spans of 1 or less stay in Seconds.
            for (int i = secondCount.Length-1; i >= 0; i--)
            {
                if (biggestNum > secondCount[i])
                {
                    bestMatch = i;
                    break;
                }
            }

            Double? bestTime = (double)timeSpan / secondCount[bestMatch];
            Double? bestLockout = null;

            if (lockout.HasValue)
            {
                bestLockout = (double)lockout.Value / secondCount[bestMatch];
            }

            this.rateLimitView.Rows[n].Cells["Action"].Value = cellA.Items[lockout.HasValue ? 0 : 1];
            this.rateLimitView.Rows[n].Cells["Failures"].Value = Convert.ToString(limit);
            this.rateLimitView.Rows[n].Cells["Timespan"].Value = Convert.ToString(bestTime);
            this.rateLimitView.Rows[n].Cells["TimeUnit"].Value = cellS.Items[bestMatch];
            // For a Permanent rule bestLockout is null, and the cell is given an empty string.
            this.rateLimitView.Rows[n].Cells["LockoutSpan"].Value = Convert.ToString(bestLockout);
        }

        private void AddButton_Click(object sender, EventArgs e)
        {
            // addNewDefaultRow already marks the page dirty, so the two lines below only repeat
            // that.
            this.addNewDefaultRow();
            this.dirty = true;
            this.page.Dirty = true;
        }

        private void RemoveButton_Click(object sender, EventArgs e)
        {
            // A set holds each row once, however many of its cells are selected.
            HashSet<int> rows = new HashSet<int>();
            foreach (DataGridViewCell item in this.rateLimitView.SelectedCells)
            {
                rows.Add(item.RowIndex);
            }
            // Rows are removed from the highest index down, so each removal leaves the indices of
            // rows still to be removed unchanged.
            foreach (int item in rows.OrderByDescending(r => r))
            {
                this.rateLimitView.Rows.RemoveAt(item);
            }
            if (this.rateLimitView.RowCount == 0)
            {
                this.RemoveButton.Enabled = false;
            }
            this.dirty = true;
            this.page.Dirty = true;
        }

        #endregion


    }
}
