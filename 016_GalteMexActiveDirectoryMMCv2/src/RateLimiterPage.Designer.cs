namespace GalteMex.ActiveDirectory.MMCv2
{
    partial class RateLimiterPage
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.rateLimitView = new System.Windows.Forms.DataGridView();
            this.Action = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.Failures = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Timespan = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.LockoutSpan = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.TimeUnit = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.label1 = new System.Windows.Forms.Label();
            this.RemoveButton = new System.Windows.Forms.Button();
            this.AddButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.rateLimitView)).BeginInit();
            this.SuspendLayout();
            // 
            // checkBox1
            // 
            this.checkBox1.AutoSize = true;
            this.checkBox1.Checked = true;
            this.checkBox1.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBox1.Location = new System.Drawing.Point(632, 4);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(65, 17);
            this.checkBox1.TabIndex = 0;
            this.checkBox1.Text = "Enabled";
            this.checkBox1.UseVisualStyleBackColor = true;
            this.checkBox1.Visible = false;
            this.checkBox1.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
            // 
            // rateLimitView
            // 
            this.rateLimitView.AllowUserToAddRows = false;
            this.rateLimitView.AllowUserToDeleteRows = false;
            this.rateLimitView.AllowUserToResizeColumns = false;
            this.rateLimitView.AllowUserToResizeRows = false;
            this.rateLimitView.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.rateLimitView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.rateLimitView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Action,
            this.Failures,
            this.Timespan,
            this.LockoutSpan,
            this.TimeUnit});
            this.rateLimitView.Location = new System.Drawing.Point(4, 27);
            this.rateLimitView.Name = "rateLimitView";
            this.rateLimitView.RowHeadersVisible = false;
            this.rateLimitView.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders;
            this.rateLimitView.ShowEditingIcon = false;
            this.rateLimitView.Size = new System.Drawing.Size(693, 241);
            this.rateLimitView.TabIndex = 1;
            this.rateLimitView.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.rateLimitView_CellContentClick);
            this.rateLimitView.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(this.rateLimitView_CellValueChanged);
            this.rateLimitView.EditingControlShowing += new System.Windows.Forms.DataGridViewEditingControlShowingEventHandler(this.rateLimitView_EditingControlShowing);
            // 
            // Action
            // 
            this.Action.HeaderText = "Action";
            this.Action.Items.AddRange(new object[] {
            "Temporary",
            "Permanent"});
            this.Action.Name = "Action";
            // 
            // Failures
            // 
            this.Failures.HeaderText = "Failure Count";
            this.Failures.Name = "Failures";
            // 
            // Timespan
            // 
            this.Timespan.HeaderText = "Time Span";
            this.Timespan.Name = "Timespan";
            // 
            // LockoutSpan
            // 
            this.LockoutSpan.HeaderText = "Lockout Span";
            this.LockoutSpan.Name = "LockoutSpan";
            // 
            // TimeUnit
            // 
            this.TimeUnit.HeaderText = "Time Unit";
            this.TimeUnit.Items.AddRange(new object[] {
            "Seconds",
            "Minutes",
            "Hours",
            "Days",
            "Weeks"});
            this.TimeUnit.Name = "TimeUnit";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(3, 5);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(608, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Fractional units can be used. The lockout time-unit is the same as the time-span unit. A count of 0 represents an unlimited value.";
            // 
            // RemoveButton
            // 
            this.RemoveButton.Location = new System.Drawing.Point(629, 274);
            this.RemoveButton.Name = "RemoveButton";
            this.RemoveButton.Size = new System.Drawing.Size(68, 23);
            this.RemoveButton.TabIndex = 3;
            this.RemoveButton.Text = "Remove";
            this.RemoveButton.UseVisualStyleBackColor = true;
            this.RemoveButton.Click += new System.EventHandler(this.RemoveButton_Click);
            // 
            // AddButton
            // 
            this.AddButton.Location = new System.Drawing.Point(548, 274);
            this.AddButton.Name = "AddButton";
            this.AddButton.Size = new System.Drawing.Size(75, 23);
            this.AddButton.TabIndex = 4;
            this.AddButton.Text = "Add";
            this.AddButton.UseVisualStyleBackColor = true;
            this.AddButton.Click += new System.EventHandler(this.AddButton_Click);
            // 
            // RateLimiterPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.AddButton);
            this.Controls.Add(this.RemoveButton);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.rateLimitView);
            this.Controls.Add(this.checkBox1);
            this.Name = "RateLimiterPage";
            this.Size = new System.Drawing.Size(700, 300);
            ((System.ComponentModel.ISupportInitialize)(this.rateLimitView)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.CheckBox checkBox1;
        private System.Windows.Forms.DataGridView rateLimitView;
        private System.Windows.Forms.DataGridViewComboBoxColumn ActionColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn Column1;
        private System.Windows.Forms.DataGridViewComboBoxColumn TimeU;
        private System.Windows.Forms.DataGridViewTextBoxColumn LockoutTimeColumn;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button RemoveButton;
        private System.Windows.Forms.Button AddButton;
        private System.Windows.Forms.DataGridViewComboBoxColumn Action;
        private System.Windows.Forms.DataGridViewTextBoxColumn Failures;
        private System.Windows.Forms.DataGridViewTextBoxColumn Timespan;
        private System.Windows.Forms.DataGridViewTextBoxColumn LockoutSpan;
        private System.Windows.Forms.DataGridViewComboBoxColumn TimeUnit;
    }
}
