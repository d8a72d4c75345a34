/*
 * Edits an ordered list of rules that map directory groups to one of three authentication modes
 * for the API client named by the constructor's string. Load reads a byte-packed setting from the
 * configuration set, resolves each stored GUID to a group name through the domain, and fills the
 * grid. Save packs the grid back into the same layout under the same key. Each row's Tag holds its
 * group GUID. Two fixed rows, Default (Tag null) and No Tokens Assigned, are recognised by name
 * and cannot be removed or moved by the buttons, and validateList moves Default to the end and
 * re-adds either fixed row when it is missing. Edits enable Apply, and a successful save disables
 * it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices.AccountManagement;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Text;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.Library;

namespace GalteMex.ActiveDirectory.GUI
{
    public class ApiGroupSettings : Form
    {
        private enum eDirection
        {
            Down,
            Up
        }

        /// <summary>
        /// Identifies the client: it is shown in the title and appended to "API-Groups-" to form
        /// the setting key that Load and Save share.
        /// </summary>
        private readonly string clientPrint;
        private readonly GalteMexConfigurationSet confSet;
        private static readonly string strDefault = "Default";
        private static readonly string strNoTokens = "No Tokens Assigned";
        /// <summary>
        /// Set after a successful Apply so that closing the form shows the restart notice; it is
        /// never cleared.
        /// </summary>
        private bool wasDirty;
        /// <summary>
        /// True while Load fills the grid, so CellValueChanged does not enable Apply for values
        /// that Load itself sets.
        /// </summary>
        private bool initializing;

        private IContainer components;
        private DataGridView groupActionGrid;
        private Label label1;
        private Button addButton;
        private Button removeButton;
        private Button UpB;
        private Button downB;
        private DataGridViewTextBoxColumn Group;
        private DataGridViewComboBoxColumn AuthType;
        private Button butApply;
        private Button butCancel;

        /// <summary>
        /// InitializeComponent must run first, because Load writes into the grid and combo cells it
        /// creates.
        /// </summary>
        public ApiGroupSettings(string def, GalteMexConfigurationSet aconfSet )
        {
            InitializeComponent();
            Text = "Group settings for " + def;
            clientPrint = def;
            confSet = aconfSet;
            Load();
        }

        private void addButton_Click(object sender, EventArgs e)
        {
            // New rows go on top with the first mode; column 0 is read-only, so the name can only
            // come from the group picker.
            groupActionGrid.Rows.Insert(0, 1);
            groupActionGrid.Rows[0].Cells[1].Value = "GalteMex Auth (default)";
            groupActionGrid.Rows[0].Cells[0].ReadOnly = true;
            groupActionGrid.CurrentCell = groupActionGrid.Rows[0].Cells[0];
            // force the group selector to pop
            var simulatedDoubleClick = new DataGridViewCellMouseEventArgs(0, 0, 0, 0, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0));
            // The fake event points at column 0, row 0, whose name is still empty, so the
            // handler's checks pass and it opens the picker. If nothing is picked, the row keeps a
            // null Tag, and validateList, which the handler calls, drops null-Tag rows other than
            // the last.
            groupActionGrid_CellMouseDoubleClick(sender, simulatedDoubleClick);
        }

        private void removeButton_Click(object sender, EventArgs e)
        {
            // The dictionary serves as a set of rows, since several selected cells can share one
            // row.
            var rows = new Dictionary<DataGridViewRow, int>();
            foreach (DataGridViewCell cell in groupActionGrid.SelectedCells)
            {
                rows[cell.OwningRow] = 0;
            }
            foreach (var row in rows.Keys)
            {
                var name = row.Cells[0].Value as string;
                // Fixed rows are found by name and kept with a message; every other selected row
                // is removed.
                if (!IsPseudoGroup(name))
                {
                    groupActionGrid.Rows.Remove(row);
                    continue;
                }
                if (name == strDefault)
                    MessageBox.Show("The 'Default' group cannot be deleted");
                else if (name == strNoTokens)
                    MessageBox.Show("The 'No Tokens Assigned' group cannot be deleted");
            }
            // Apply is enabled even when only fixed rows were selected and nothing was removed.
            butApply.Enabled = true;
        }

        /// <summary>
        /// Restores the layout the rest of the form relies on: the Default row (null Tag) last, no
        /// other null-Tag rows, and a No Tokens Assigned row. Runs after Load and after each picker
        /// use.
        /// </summary>
        private void validateList()
        {
            // Does the list have the "default" group
            if (groupActionGrid.Rows[groupActionGrid.RowCount - 1].Tag != null)
            {
                // move the default to the end of the list
                bool foundDefault = false;
                // Scans upward, so the lowest null-Tag row is the one taken as Default and moved
                // to the end.
                for (int i = groupActionGrid.RowCount - 1; i >= 0; i--)
                {
                    if (groupActionGrid.Rows[i].Tag == null)
                    {
                        // found the default.  Let's move it to the end of the list
                        var tmpRow = groupActionGrid.Rows[i];
                        groupActionGrid.Rows.Remove(tmpRow);
                        // Remove then Add re-attaches the same row object at the end, keeping its
                        // name and mode.
                        groupActionGrid.Rows.Add(tmpRow);

                        foundDefault = true;
                        break;
                    }
                }
                if (!foundDefault)
                {
                    // Somehow we lost the default group.  We need it back
                    int newAt = groupActionGrid.Rows.Count;
                    // Appended at the end with a null Tag, which is what marks a row as Default
                    // elsewhere.
                    groupActionGrid.Rows.Insert(newAt, 1);
                    groupActionGrid.Rows[newAt].Cells[1].Value = "GalteMex Auth (default)";
                    groupActionGrid.Rows[newAt].Cells[0].ReadOnly = true;
                    groupActionGrid.Rows[newAt].Cells[0].Value = strDefault;
                    groupActionGrid.RefreshEdit();
                }
            }
            // remove any null group ids
            for (int i = 0; i < groupActionGrid.RowCount - 1; i++)
            {
                // The loop bound skips the last row, so Default survives, while a new row left
                // without a group is dropped.
                if (groupActionGrid.Rows[i].Tag == null)
                {
                    groupActionGrid.Rows.Remove(groupActionGrid.Rows[i]);
                    // Removal shifts the next row into index i, so i steps back to check it.
                    i--;
                }
            }
            // Makes sure the "No Token Assigned" group is in the list
            var gI = false;

            // Tag value that marks the No Tokens Assigned row; Load compares against the same
            // value.
            var nullGuid = new Guid("00000000000000000000000000000001");

            for (var i = 0; i < groupActionGrid.RowCount; i++)
            {
                // Only the Tag is compared here, not the shown name.
                if (groupActionGrid.Rows[i].Tag != null && (Guid)groupActionGrid.Rows[i].Tag == nullGuid)
                {
                    gI = true;
                }
            }
            if (!gI)
            {
                // Inserted just above the last row: with 3 rows, rbI is 2, the new row takes index
                // 2 and Default moves to index 3.
                var rbI = groupActionGrid.Rows.Count - 1;
                groupActionGrid.Rows.Insert(rbI, 1);
                groupActionGrid.Rows[rbI].Cells[1].Value = "GalteMex Auth (default)";
                groupActionGrid.Rows[rbI].Cells[0].ReadOnly = true;
                groupActionGrid.Rows[rbI].Cells[0].Value = strNoTokens;
                groupActionGrid.Rows[rbI].Tag = nullGuid;
            }

        }

        /// <summary>
        /// Moves each row one step by removing it and inserting it at the adjacent index, in list
        /// order; a row already at index 0 is left in place for Up.
        /// </summary>
        private void MoveRows(List<DataGridViewRow> rows, eDirection direction)
        {
            try
            {
                rows.ForEach(delegate(DataGridViewRow r)
                {
                    var oldIndex = r.Index;
                    if (oldIndex == 0 && direction == eDirection.Up)
                        return;

                    groupActionGrid.Rows.Remove(r);
                    groupActionGrid.Rows.Insert(direction == eDirection.Up ? oldIndex - 1 : oldIndex + 1, r);
                });
            }
            catch (Exception ex)
            {
                // Shows the inner exception's message when there is one.
                Exception exToUse = ex.InnerException == null ? ex : ex.InnerException;
                MessageBox.Show("Error: " + exToUse.Message);
            }
        }

        /// <summary>
        /// Selects again, by object reference, the rows that were selected before the move, since
        /// their indexes have changed; fixed rows stay unselected.
        /// </summary>
        private void ReselectRows(List<DataGridViewRow> lst)
        {
            groupActionGrid.ClearSelection();
            groupActionGrid.Rows.Cast<DataGridViewRow>()
                .ToList()
                .ForEach(delegate(DataGridViewRow r)
                {
                    r.Selected = lst.Contains(r) && !IsPseudoGroup(r.Cells[0].Value as string);
                });

        }

        private void UpB_Click(object sender, EventArgs e)
        {
            MoveRows(eDirection.Up);
        }

        private void downB_Click(object sender, EventArgs e)
        {
            MoveRows(eDirection.Down);
        }

        private void MoveRows(eDirection direction)
        {
            // Distinct because several selected cells can belong to one row.
            var gridCells = groupActionGrid.SelectedCells.Cast<DataGridViewCell>()
                .Select(c => c.OwningRow).Distinct();
            // Going down, only rows with index below RowCount - 3 move, so a row never lands in
            // the last two places. With 5 rows, only rows 0 and 1 can move down.
            // Rows move one at a time: top-down for Up and bottom-up for Down, so adjacent
            // selected rows do not swap back with each other.
            var rows = gridCells.Where(r => !IsPseudoGroup((r.Cells[0].Value as string)) && (direction == eDirection.Up || r.Index < groupActionGrid.RowCount - 3))
                .OrderBy(r => direction == eDirection.Up ? r.Index : -r.Index)
                .ToList();
            MoveRows(rows, direction);
            // Uses the whole earlier selection, not the filtered list, so rows that could not move
            // stay selected.
            ReselectRows(gridCells.ToList());
            butApply.Enabled = true;
        }

        /// <summary>
        /// Only column 0 of a real group row opens the picker, not its header. A new row has no
        /// name yet, so it passes the check.
        /// </summary>
        private void groupActionGrid_CellMouseDoubleClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.ColumnIndex == 0 && e.RowIndex >= 0 && !IsPseudoGroup(groupActionGrid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value as string))
            {
                string fullname = null;
                string shortname = null;
                // The picker fills fullname through the ref. A null result skips the update, but
                // validateList below still runs.
                var gId = Utils.ShowPickGroupDialog(this, ref fullname);
                if (gId != null)
                {
                    // Make sure it isn't in the list more than once
                    var totalCount = groupActionGrid.Rows.Count;
                    bool foundGID = false;
                    var foundAt = 0;

                    // Compares the picked GUID with every other row's Tag; foundAt ends on the
                    // last match.
                    for (var i = 0; i < totalCount; i++)
                    {
                        // Don't look at the row being edited
                        if (i != e.RowIndex)
                        {
                            Guid? tmp = (Guid?)groupActionGrid.Rows[i].Tag;
                            if (tmp != null && gId != null)
                                if (tmp.Value == gId.Value)
                                {
                                    foundGID = true;
                                    foundAt = i;
                                }
                        }
                    }
                    // we found it already in the list, don't allow the user to put this new group
                    if (foundGID)
                    {
                        groupActionGrid.CurrentCell = groupActionGrid.Rows[foundAt].Cells[0];
                        // A new row (null Tag) that would duplicate a rule is deleted, while an
                        // existing row keeps its old group; fixed rows never reach here because of
                        // the check above.
                        if (groupActionGrid.Rows[e.RowIndex].Tag == null)
                            groupActionGrid.Rows.Remove(groupActionGrid.Rows[e.RowIndex]);
                        MessageBox.Show("There is already a rule for this group");
                    }
                    else
                    {
                        groupActionGrid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = string.IsNullOrEmpty(fullname) ? shortname : fullname;
                        // The Tag, not the shown name, is what Save writes and what later
                        // duplicate checks compare.
                        groupActionGrid.Rows[e.RowIndex].Tag = gId;
                        groupActionGrid.RefreshEdit();
                    }
                }
                // Runs even when nothing was picked, which removes a new row left without a group.
                validateList();
                butApply.Enabled = true;

            }
        }

        /// <summary>
        /// Serialises the grid as one count byte followed by 17 bytes per row: the 16-byte group
        /// GUID (16 zero bytes for the Default row, whose Tag is null) and the index of the chosen
        /// mode. Three rows give 1 + 3*17 = 52 bytes. Returns SetPublicSetting's result (1 when the
        /// setting could not be created), or 1 on an exception, which leaves the setting unchanged.
        /// </summary>
        private int Save()
        {
            if (groupActionGrid.Rows.Count > 0)
            {
                try
                {
                    var bS = new MemoryStream();
                    var count = (byte)groupActionGrid.Rows.Count;
                    bS.WriteByte(count);
                    foreach (DataGridViewRow r in groupActionGrid.Rows)
                    {
                        Guid? rowID = (Guid?)r.Tag;
                        if (rowID != null)
                            bS.Write(rowID.Value.ToByteArray(), 0, 16);
                        else
                            bS.Write(new byte[16], 0, 16);
                        DataGridViewComboBoxCell r2 = (DataGridViewComboBoxCell)r.Cells[1];
                        // The stored mode is the value's position in AuthType.Items.
                        var tmp = (byte)r2.Items.IndexOf(r2.Value);
                        bS.WriteByte(tmp);
                    }
                    var bArray = new byte[bS.Length];
                    // GetBuffer returns the whole internal buffer, which can be longer than the
                    // data, so only Length bytes are copied.
                    Array.Copy(bS.GetBuffer(), bArray, bS.Length);
                    return confSet.SetPublicSetting("API-Groups-" + clientPrint, bArray);
                }
                catch (Exception)
                {
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Rebuilds the grid from the stored setting. Without a setting it creates both fixed rows
        /// in the first mode; otherwise it reads val[0] records of 17 bytes after the count byte.
        /// Always returns 0.
        /// </summary>
        private int Load()
        {
            initializing = true;
            groupActionGrid.Rows.Clear();
            var val = confSet.GetPublicSetting("API-Groups-" + clientPrint);
            // Default is added first here, so the last row has a non-null Tag, and validateList at
            // the end moves Default below No Tokens Assigned.
            if (val == null)
            {
                groupActionGrid.Rows.Add();
                groupActionGrid.Rows[0].Cells[0].Value = strDefault;
                groupActionGrid.Rows[0].Cells[1].Value = "GalteMex Auth (default)";
                groupActionGrid.Rows[0].Tag = null;
                groupActionGrid.Rows.Add();
                groupActionGrid.Rows[1].Cells[0].Value = strNoTokens;
                groupActionGrid.Rows[1].Cells[1].Value = "GalteMex Auth (default)";
                groupActionGrid.Rows[1].Tag = new Guid("00000000000000000000000000000001");
            }
            else
            {
                // Stored groups are resolved by GUID against the current domain to get the names
                // shown.
                var pctx = new PrincipalContext(ContextType.Domain);
                uint cnt = val[0];
                for (uint i = 0; i < cnt; i++)
                {
                    var sGUID = new byte[16];
                    // Record i starts at i*17 + 1: for i = 1 the GUID fills bytes 18 to 33, and
                    // the mode byte is at 34 (i*17 + 17).
                    Array.Copy(val, i*17 + 1, sGUID, 0, 16);
                    var stringBuilder = new StringBuilder(sGUID.Length*2);
                    foreach (var b in sGUID)
                    {
                        stringBuilder.AppendFormat("{0:x2}", b);
                    }
                    var gidStr = stringBuilder.ToString();

                    bool allZeros = true;
                    foreach (var c in gidStr)
                        if (c != '0')
                        {
                            allZeros = false;
                            break;
                        }
                    Guid? gid;
                    // A block that Save wrote for the null-Tag Default row is read back as null,
                    // so Default keeps its null Tag across the round trip.
                    if (allZeros)
                        gid = null;
                    else
                        gid = new Guid(sGUID);
                    if (gid == null)
                    {
                        groupActionGrid.Rows.Add();
                        groupActionGrid.Rows[groupActionGrid.Rows.Count - 1].Cells[0].Value = strDefault;
                        groupActionGrid.Rows[groupActionGrid.Rows.Count - 1].Cells[0].ReadOnly = true;
                        // The mode byte indexes AuthType.Items, reversing the IndexOf in Save.
                        groupActionGrid.Rows[groupActionGrid.Rows.Count - 1].Cells[1].Value = ((DataGridViewComboBoxCell)groupActionGrid.Rows[groupActionGrid.Rows.Count - 1].Cells[1]).Items[val[i * 17 + 17]];
                        groupActionGrid.Rows[groupActionGrid.Rows.Count - 1].Tag = null;
                        continue;
                    } else if (gid == new Guid("00000000000000000000000000000001"))
                    {
                        groupActionGrid.Rows.Add();
                        groupActionGrid.Rows[groupActionGrid.Rows.Count - 1].Cells[0].Value = strNoTokens;
                        groupActionGrid.Rows[groupActionGrid.Rows.Count - 1].Cells[0].ReadOnly = true;
                        groupActionGrid.Rows[groupActionGrid.Rows.Count - 1].Cells[1].Value = ((DataGridViewComboBoxCell)groupActionGrid.Rows[groupActionGrid.Rows.Count - 1].Cells[1]).Items[val[i * 17 + 17]];
                        groupActionGrid.Rows[groupActionGrid.Rows.Count - 1].Tag = gid;
                        continue;
                    }

                    var didStr = gid.Value.ToString();
                    // Other GUIDs must still name a group in the domain to get a row, shown under
                    // the group's current name.
                    var gp = GroupPrincipal.FindByIdentity(pctx, IdentityType.Guid, didStr);
                    if (gp != null)
                    {
                        groupActionGrid.Rows.Add();
                        groupActionGrid.Rows[groupActionGrid.Rows.Count - 1].Cells[0].Value = gp.Name;
                        groupActionGrid.Rows[groupActionGrid.Rows.Count - 1].Cells[0].ReadOnly = true;
                        groupActionGrid.Rows[groupActionGrid.Rows.Count - 1].Cells[1].Value = ((DataGridViewComboBoxCell)groupActionGrid.Rows[groupActionGrid.Rows.Count - 1].Cells[1]).Items[val[i*17 + 17]];
                        groupActionGrid.Rows[groupActionGrid.Rows.Count - 1].Tag = gid;
                    }
                    else
                    {
                        // A GUID with no matching group only produces a message: the rule gets no
                        // row, so the next Apply no longer stores it.
                        try
                        {
                            if (gp == null)
                                MessageBox.Show("Null group found x2 with GUID : " + didStr);
                            else
                                MessageBox.Show("Null group found x1 with GUID : " + didStr + " now found with GN " + gp.Name);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Exception raised : " + ex.Message);
                        }
                    }
                }
            }
            // Runs before initializing is cleared, so the cells it changes do not enable Apply.
            validateList();
            initializing = false;
            return 0;
        }

        private void groupActionGrid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // Any finished cell edit, such as a mode change, enables Apply.
            butApply.Enabled = true;
        }

        private void groupActionGrid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (!initializing)
            {
                butApply.Enabled = true;
            }
        }

        private void butApply_Click(object sender, EventArgs e)
        {
            // Save returns 0 on success; on failure Apply stays enabled and wasDirty is left as it
            // was.
            if (Save() != 0)
            {
                MessageBox.Show("The group settings could not be stored");
                return;
            }
            butApply.Enabled = false;
            // Only a successful Apply leads to the restart notice on close.
            wasDirty = true;
        }

        private void butCancel_Click(object sender, EventArgs e)
        {
            // Closes without saving, so changes that were not applied are lost.
            Close();
        }

        private bool IsPseudoGroup(string s)
        {
            // Fixed rows are recognised by the text in column 0 alone; a null or blank name, as in
            // a new row, is not fixed.
            return !string.IsNullOrWhiteSpace(s) && (s == strDefault || s == strNoTokens);
        }

        private void OnSelectionChanged(object sender, EventArgs e)
        {
            // Row buttons are enabled only if no selected row is fixed; with nothing selected, All
            // returns true and they stay enabled.
            var enableButtons = groupActionGrid.SelectedCells.Cast<DataGridViewCell>()
                .Select(c => c.OwningRow).Distinct()
                .All(r => !IsPseudoGroup(r.Cells[0].Value as string));
            UpB.Enabled = downB.Enabled = removeButton.Enabled = enableButtons;
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (wasDirty)
                MessageBox.Show("Please restart NPS to effect the changes", "Restart required",
                                MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The order of AuthType.Items sets the stored mode bytes: 0 for GalteMex Auth (default), 1
        /// for Always Allow and 2 for Always Deny. AllowUserToAddRows is off, so rows come only
        /// from Add, Load and validateList.
        /// </summary>
        private void InitializeComponent()
        {
            groupActionGrid = new DataGridView();
            Group = new DataGridViewTextBoxColumn();
            AuthType = new DataGridViewComboBoxColumn();
            label1 = new Label();
            addButton = new Button();
            removeButton = new Button();
            UpB = new Button();
            downB = new Button();
            butApply = new Button();
            butCancel = new Button();
            ((ISupportInitialize)groupActionGrid).BeginInit();
            SuspendLayout();
            // 
            // groupActionGrid
            // 
            groupActionGrid.AllowUserToAddRows = false;
            groupActionGrid.AllowUserToDeleteRows = false;
            groupActionGrid.AllowUserToResizeRows = false;
            groupActionGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            groupActionGrid.Columns.AddRange(new DataGridViewColumn[] { Group, AuthType });
            groupActionGrid.Location = new Point(13, 29);
            groupActionGrid.Name = "groupActionGrid";
            groupActionGrid.RowHeadersVisible = false;
            groupActionGrid.ShowEditingIcon = false;
            groupActionGrid.Size = new Size(447, 345);
            groupActionGrid.TabIndex = 0;
            groupActionGrid.CellEndEdit += groupActionGrid_CellEndEdit;
            groupActionGrid.CellMouseDoubleClick += groupActionGrid_CellMouseDoubleClick;
            groupActionGrid.CellValueChanged += groupActionGrid_CellValueChanged;
            groupActionGrid.SelectionChanged += OnSelectionChanged;
            // 
            // Group
            // 
            Group.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            Group.HeaderText = "Group";
            Group.Name = "Group";
            Group.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // AuthType
            // 
            AuthType.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            AuthType.HeaderText = "Authentication Mode";
            AuthType.Items.AddRange(new object[] { "GalteMex Auth (default)", "Always Allow", "Always Deny" });
            AuthType.Name = "AuthType";
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(13, 13);
            label1.Name = "label1";
            label1.Size = new Size(416, 13);
            label1.TabIndex = 1;
            label1.Text = "Groups are processed in order. The Default and No Token groups cannot be removed.";
            // 
            // addButton
            // 
            addButton.Location = new Point(13, 380);
            addButton.Name = "addButton";
            addButton.Size = new Size(56, 23);
            addButton.TabIndex = 2;
            addButton.Text = "Add";
            addButton.UseVisualStyleBackColor = true;
            addButton.Click += addButton_Click;
            // 
            // removeButton
            // 
            removeButton.Location = new Point(75, 380);
            removeButton.Name = "removeButton";
            removeButton.Size = new Size(56, 23);
            removeButton.TabIndex = 3;
            removeButton.Text = "Remove";
            removeButton.UseVisualStyleBackColor = true;
            removeButton.Click += removeButton_Click;
            // 
            // UpB
            // 
            UpB.Location = new Point(179, 380);
            UpB.Name = "UpB";
            UpB.Size = new Size(46, 23);
            UpB.TabIndex = 4;
            UpB.Text = "Up";
            UpB.UseVisualStyleBackColor = true;
            UpB.Click += UpB_Click;
            // 
            // downB
            // 
            downB.Location = new Point(231, 380);
            downB.Name = "downB";
            downB.Size = new Size(46, 23);
            downB.TabIndex = 5;
            downB.Text = "Down";
            downB.UseVisualStyleBackColor = true;
            downB.Click += downB_Click;
            // 
            // butApply
            // 
            butApply.Enabled = false;
            butApply.Location = new Point(395, 380);
            butApply.Name = "butApply";
            butApply.Size = new Size(65, 23);
            butApply.TabIndex = 6;
            butApply.Text = "Apply";
            butApply.UseVisualStyleBackColor = true;
            butApply.Click += butApply_Click;
            // 
            // butCancel
            // 
            butCancel.Location = new Point(324, 380);
            butCancel.Name = "butCancel";
            butCancel.Size = new Size(65, 23);
            butCancel.TabIndex = 7;
            butCancel.Text = "Close";
            butCancel.UseVisualStyleBackColor = true;
            butCancel.Click += butCancel_Click;
            // 
            // ApiGroupSettings
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(472, 409);
            Controls.Add(butCancel);
            Controls.Add(butApply);
            Controls.Add(downB);
            Controls.Add(UpB);
            Controls.Add(removeButton);
            Controls.Add(addButton);
            Controls.Add(label1);
            Controls.Add(groupActionGrid);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ApiGroupSettings";
            ShowIcon = false;
            SizeGripStyle = SizeGripStyle.Hide;
            Text = "API Client - Group Settings";
            TopMost = true;
            FormClosing += OnFormClosing;
            ((ISupportInitialize)groupActionGrid).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
