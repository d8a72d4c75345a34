/*
 * Edits the GalteMex settings of one Active Directory domain, or lists every domain when none is
 * given. The constructor picks one of two layouts: with a domain, InitializeComponent builds the
 * editor and LoadDomain fills it; without one, InitializeGrid shows only a DomainToPartitionGrid
 * and a Close button. The editing controls and btnOK are created only in the domain layout, so
 * LoadDomain and btnOK_Click rely on that layout. OK writes the selected admin instance and
 * partition back through the domain and the configuration set.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.Library.GUI;

namespace GalteMex.ActiveDirectory.Library
{
    /// <summary>
    /// GalteMex settings of a domain: its primary GalteMex server (the domain's admin instance) and
    /// the partition its tokens are in. Opened without a domain, it shows every domain of the
    /// forest in a DomainToPartitionGrid, whose "Configure GalteMex..." opens it for one domain.
    /// </summary>
    public class DomainSettings : Form
    {
        private readonly GalteMexConfigurationSet configSet;
        private readonly IDomainContext domain;
        /// <summary>
        /// The admin instance that LoadDomain read. It stays null when the domain has no service
        /// connection point, so btnOK_Click then always writes the selection.
        /// </summary>
        private GalteMexInstance currentInstance;

        private Label lblDomain;
        private Label lblInstance;
        private ComboBox cbInstance;
        private Label lblPartition;
        private ComboBox cbPartition;
        private DomainToPartitionGrid domainGrid;
        private Button btnOK;
        private Button btnCancel;

        public DomainSettings(GalteMexConfigurationSet configSet) : this(configSet, null)
        {
        }

        public DomainSettings(GalteMexConfigurationSet configSet, IDomainContext domain)
        {
            this.configSet = configSet;
            this.domain = domain;
            // A null domain leaves the labels and combo boxes unset, so LoadDomain must not run in
            // this case.
            if (domain == null)
                InitializeGrid();
            else
            {
                InitializeComponent();
                LoadDomain();
            }
        }

        /// <summary>
        /// Fills the lists and selects the domain's present settings; a domain without a primary
        /// server or partition keeps the selection empty.
        /// </summary>
        private void LoadDomain()
        {
            lblDomain.Text = "Domain: " + domain.NetbiosName + " (" + domain.DnsName + ")";

            cbInstance.Items.AddRange(configSet.Instances.Cast<object>().ToArray());
            try
            {
                currentInstance = domain.AdminInstance;
                cbInstance.SelectedItem = currentInstance;
            }
            catch (DomainWithoutSCP)
            {
            }

            cbPartition.Items.AddRange(configSet.Partitions.Cast<object>().ToArray());
            try
            {
                cbPartition.SelectedItem = configSet.GetFirstPartitionForDomain(domain);
            }
            catch (DomainNotMappedToPartition)
            {
            }
            // Preselects the only partition when the domain has no mapping yet. For example, with
            // one partition and no mapping, index 0 is selected.
            if (cbPartition.SelectedItem == null && cbPartition.Items.Count == 1)
                cbPartition.SelectedIndex = 0;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            var instance = cbInstance.SelectedItem as GalteMexInstance;
            var partition = cbPartition.SelectedItem as GalteMexPartition;
            // Both lists need a selection. The warning returns early, so the dialog stays open.
            if (instance == null || partition == null)
            {
                MessageBox.Show(this, "Please select the primary GalteMex server and the partition for tokens.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // Writes AdminInstance only when the choice differs from the loaded value. When
                // currentInstance is null, Equals is false, so the instance is written.
                if (!instance.Equals(currentInstance))
                    domain.AdminInstance = instance;
                // The partition is written every time, even when it is unchanged.
                configSet.SetFirstPartitionForDomain(domain, partition);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                using (var emb = new GalteMex.ExceptionMessageBox.ExceptionMessageBox(ex))
                {
                    emb.ShowDialog(this);
                }
            }
        }

        /// <summary>
        /// Items that implement IHaveDisplayName are shown by DisplayName. For any other item,
        /// e.Value keeps its default text.
        /// </summary>
        private static void FormatDisplayName(object sender, ListControlConvertEventArgs e)
        {
            var named = e.ListItem as IHaveDisplayName;
            if (named != null)
                e.Value = named.DisplayName;
        }

        private void InitializeGrid()
        {
            domainGrid = new DomainToPartitionGrid();
            btnCancel = new Button();
            SuspendLayout();
            // 
            // domainGrid
            // 
            domainGrid.ConfigurationSet = configSet;
            domainGrid.Dock = DockStyle.Fill;
            domainGrid.Name = "domainGrid";
            // 
            // btnCancel
            // 
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Dock = DockStyle.Bottom;
            btnCancel.Name = "btnCancel";
            btnCancel.Text = "Close";
            // 
            // DomainSettings
            // 
            CancelButton = btnCancel;
            ClientSize = new Size(640, 320);
            Controls.Add(domainGrid);
            Controls.Add(btnCancel);
            Name = "DomainSettings";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Domain settings";
            ResumeLayout(false);
        }

        private void InitializeComponent()
        {
            lblDomain = new Label();
            lblInstance = new Label();
            cbInstance = new ComboBox();
            lblPartition = new Label();
            cbPartition = new ComboBox();
            btnOK = new Button();
            btnCancel = new Button();
            SuspendLayout();
            // 
            // lblDomain
            // 
            lblDomain.AutoSize = true;
            lblDomain.Location = new Point(12, 12);
            lblDomain.Name = "lblDomain";
            // 
            // lblInstance
            // 
            lblInstance.AutoSize = true;
            lblInstance.Location = new Point(12, 42);
            lblInstance.Text = "Primary GalteMex server:";
            // 
            // cbInstance
            // 
            cbInstance.DropDownStyle = ComboBoxStyle.DropDownList;
            cbInstance.FormattingEnabled = true;
            cbInstance.Location = new Point(160, 39);
            cbInstance.Name = "cbInstance";
            cbInstance.Size = new Size(260, 21);
            cbInstance.Format += FormatDisplayName;
            // 
            // lblPartition
            // 
            lblPartition.AutoSize = true;
            lblPartition.Location = new Point(12, 72);
            lblPartition.Text = "Partition for tokens:";
            // 
            // cbPartition
            // 
            cbPartition.DropDownStyle = ComboBoxStyle.DropDownList;
            cbPartition.FormattingEnabled = true;
            cbPartition.Location = new Point(160, 69);
            cbPartition.Name = "cbPartition";
            cbPartition.Size = new Size(260, 21);
            cbPartition.Format += FormatDisplayName;
            // 
            // btnOK
            // 
            btnOK.Location = new Point(264, 106);
            btnOK.Name = "btnOK";
            btnOK.Size = new Size(75, 23);
            btnOK.Text = "OK";
            btnOK.Click += btnOK_Click;
            // 
            // btnCancel
            // 
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(345, 106);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(75, 23);
            btnCancel.Text = "Cancel";
            // 
            // DomainSettings
            // 
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            ClientSize = new Size(432, 141);
            Controls.Add(lblDomain);
            Controls.Add(lblInstance);
            Controls.Add(cbInstance);
            Controls.Add(lblPartition);
            Controls.Add(cbPartition);
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DomainSettings";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Domain settings";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
