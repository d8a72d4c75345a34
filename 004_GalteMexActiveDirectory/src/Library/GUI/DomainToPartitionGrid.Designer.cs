namespace GalteMex.ActiveDirectory.Library.GUI
{
    partial class DomainToPartitionGrid
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            this.domainsGrid = new System.Windows.Forms.DataGridView();
            this.colDomain = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colStatus = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colTokensIn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.PrimaryServer = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.gridMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.configureGalteMexToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.showErrorDetailsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.domainContextBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.lblLoading = new System.Windows.Forms.Label();
            this.backgroundLoading = new System.ComponentModel.BackgroundWorker();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.lblTop = new System.Windows.Forms.Label();
            this.btnError = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.domainsGrid)).BeginInit();
            this.gridMenuStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.domainContextBindingSource)).BeginInit();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // domainsGrid
            // 
            this.domainsGrid.AllowUserToAddRows = false;
            this.domainsGrid.AllowUserToDeleteRows = false;
            this.domainsGrid.AllowUserToOrderColumns = true;
            this.domainsGrid.AutoGenerateColumns = false;
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.domainsGrid.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.domainsGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.domainsGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colDomain,
            this.colStatus,
            this.colTokensIn,
            this.PrimaryServer});
            this.domainsGrid.ContextMenuStrip = this.gridMenuStrip;
            this.domainsGrid.DataSource = this.domainContextBindingSource;
            this.domainsGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.domainsGrid.Location = new System.Drawing.Point(3, 21);
            this.domainsGrid.MultiSelect = false;
            this.domainsGrid.Name = "domainsGrid";
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.domainsGrid.RowHeadersDefaultCellStyle = dataGridViewCellStyle2;
            this.domainsGrid.RowTemplate.Height = 24;
            this.domainsGrid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.domainsGrid.Size = new System.Drawing.Size(375, 183);
            this.domainsGrid.TabIndex = 0;
            this.domainsGrid.CellMouseDown += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.domainsGrid_CellMouseDown);
            this.domainsGrid.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(this.domainsGrid_DataError);
            // 
            // colDomain
            // 
            this.colDomain.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.colDomain.DataPropertyName = "NetbiosName";
            this.colDomain.HeaderText = "Domain";
            this.colDomain.Name = "colDomain";
            this.colDomain.ReadOnly = true;
            this.colDomain.Width = 68;
            // 
            // colStatus
            // 
            this.colStatus.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.colStatus.DataPropertyName = "Status";
            this.colStatus.HeaderText = "Status";
            this.colStatus.Name = "colStatus";
            this.colStatus.ReadOnly = true;
            this.colStatus.Width = 62;
            // 
            // colTokensIn
            // 
            this.colTokensIn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.colTokensIn.DataPropertyName = "LinkedPartitionForTokens";
            this.colTokensIn.HeaderText = "Tokens In";
            this.colTokensIn.Name = "colTokensIn";
            this.colTokensIn.ReadOnly = true;
            this.colTokensIn.Width = 80;
            // 
            // PrimaryServer
            // 
            this.PrimaryServer.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.PrimaryServer.DataPropertyName = "AdminInstanceDisplayName";
            this.PrimaryServer.HeaderText = "Primary Server";
            this.PrimaryServer.Name = "PrimaryServer";
            this.PrimaryServer.ReadOnly = true;
            // 
            // gridMenuStrip
            // 
            this.gridMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.configureGalteMexToolStripMenuItem,
            this.showErrorDetailsToolStripMenuItem});
            this.gridMenuStrip.Name = "gridMenuStrip";
            this.gridMenuStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.gridMenuStrip.Size = new System.Drawing.Size(180, 48);
            this.gridMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.gridMenuStrip_Opening);
            // 
            // configureGalteMexToolStripMenuItem
            // 
            this.configureGalteMexToolStripMenuItem.Name = "configureGalteMexToolStripMenuItem";
            this.configureGalteMexToolStripMenuItem.Size = new System.Drawing.Size(179, 22);
            this.configureGalteMexToolStripMenuItem.Text = "Configure GalteMex...";
            this.configureGalteMexToolStripMenuItem.Click += new System.EventHandler(this.configureGalteMexToolStripMenuItem_Click);
            // 
            // showErrorDetailsToolStripMenuItem
            // 
            this.showErrorDetailsToolStripMenuItem.Name = "showErrorDetailsToolStripMenuItem";
            this.showErrorDetailsToolStripMenuItem.Size = new System.Drawing.Size(179, 22);
            this.showErrorDetailsToolStripMenuItem.Text = "Show error details...";
            this.showErrorDetailsToolStripMenuItem.Click += new System.EventHandler(this.showErrorDetailsToolStripMenuItem_Click);
            // 
            // domainContextBindingSource
            // 
            this.domainContextBindingSource.DataSource = typeof(GalteMex.ActiveDirectory.Library.GUI.DomainToPartitionGrid.DomainContextView);
            this.domainContextBindingSource.BindingComplete += new System.Windows.Forms.BindingCompleteEventHandler(this.domainContextBindingSource_BindingComplete);
            this.domainContextBindingSource.DataError += new System.Windows.Forms.BindingManagerDataErrorEventHandler(this.domainContextBindingSource_DataError);
            // 
            // lblLoading
            // 
            this.lblLoading.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblLoading.Location = new System.Drawing.Point(0, 0);
            this.lblLoading.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lblLoading.Name = "lblLoading";
            this.lblLoading.Size = new System.Drawing.Size(381, 203);
            this.lblLoading.TabIndex = 1;
            this.lblLoading.Text = "Loading domains list...";
            this.lblLoading.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // backgroundLoading
            // 
            this.backgroundLoading.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundLoading_DoWork);
            this.backgroundLoading.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundLoading_RunWorkerCompleted);
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.Controls.Add(this.domainsGrid, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.lblTop, 0, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Margin = new System.Windows.Forms.Padding(2, 8, 2, 2);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 18F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(381, 203);
            this.tableLayoutPanel1.TabIndex = 2;
            // 
            // lblTop
            // 
            this.lblTop.AutoSize = true;
            this.lblTop.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblTop.Location = new System.Drawing.Point(2, 0);
            this.lblTop.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lblTop.Name = "lblTop";
            this.lblTop.Size = new System.Drawing.Size(377, 18);
            this.lblTop.TabIndex = 1;
            this.lblTop.Text = "Right-click on a domain to configure its GalteMex settings";
            this.lblTop.Click += new System.EventHandler(this.lblTop_Click);
            // 
            // btnError
            // 
            this.btnError.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.btnError.AutoSize = true;
            this.btnError.Location = new System.Drawing.Point(117, 90);
            this.btnError.Name = "btnError";
            this.btnError.Size = new System.Drawing.Size(147, 23);
            this.btnError.TabIndex = 3;
            this.btnError.Text = "Error. Click to view details...";
            this.btnError.UseVisualStyleBackColor = true;
            this.btnError.Visible = false;
            this.btnError.Click += new System.EventHandler(this.btnError_Click);
            // 
            // DomainToPartitionGrid
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.btnError);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this.lblLoading);
            this.Name = "DomainToPartitionGrid";
            this.Size = new System.Drawing.Size(381, 203);
            this.Load += new System.EventHandler(this.DomainToPartitionGrid_Load);
            ((System.ComponentModel.ISupportInitialize)(this.domainsGrid)).EndInit();
            this.gridMenuStrip.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.domainContextBindingSource)).EndInit();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.DataGridView domainsGrid;
        private System.Windows.Forms.ContextMenuStrip gridMenuStrip;
        private System.Windows.Forms.Label lblLoading;
        private System.ComponentModel.BackgroundWorker backgroundLoading;
        private System.Windows.Forms.BindingSource domainContextBindingSource;
        private System.Windows.Forms.ToolStripMenuItem configureGalteMexToolStripMenuItem;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Label lblTop;
        private System.Windows.Forms.ToolStripMenuItem showErrorDetailsToolStripMenuItem;
        private System.Windows.Forms.DataGridViewTextBoxColumn colDomain;
        private System.Windows.Forms.DataGridViewTextBoxColumn colStatus;
        private System.Windows.Forms.DataGridViewTextBoxColumn colTokensIn;
        private System.Windows.Forms.DataGridViewTextBoxColumn PrimaryServer;
        private System.Windows.Forms.Button btnError;

    }

}
