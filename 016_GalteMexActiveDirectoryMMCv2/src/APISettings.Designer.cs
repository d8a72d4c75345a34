namespace GalteMex.ActiveDirectory.MMCv2
{
    partial class APISettings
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
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.checkDynamicPasswords = new System.Windows.Forms.CheckBox();
            this.checkCentralBypass = new System.Windows.Forms.CheckBox();
            this.button1 = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.groupTokenCache = new System.Windows.Forms.GroupBox();
            this.txtHOTPCount = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.txtTOTPCount = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.checkTokenCaching = new System.Windows.Forms.CheckBox();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupTokenCache.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.checkDynamicPasswords);
            this.groupBox1.Location = new System.Drawing.Point(3, 4);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(342, 293);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "AD Passwords";
            // 
            // checkDynamicPasswords
            // 
            this.checkDynamicPasswords.AutoSize = true;
            this.checkDynamicPasswords.Location = new System.Drawing.Point(6, 19);
            this.checkDynamicPasswords.Name = "checkDynamicPasswords";
            this.checkDynamicPasswords.Size = new System.Drawing.Size(143, 17);
            this.checkDynamicPasswords.TabIndex = 13;
            this.checkDynamicPasswords.Text = "Use Dynamic Passwords";
            this.checkDynamicPasswords.UseVisualStyleBackColor = true;
            this.checkDynamicPasswords.CheckedChanged += new System.EventHandler(this.checkDynamicPasswords_CheckedChanged);
            // 
            // checkCentralBypass
            // 
            this.checkCentralBypass.AutoSize = true;
            this.checkCentralBypass.Location = new System.Drawing.Point(6, 25);
            this.checkCentralBypass.Name = "checkCentralBypass";
            this.checkCentralBypass.Size = new System.Drawing.Size(184, 17);
            this.checkCentralBypass.TabIndex = 1;
            this.checkCentralBypass.Text = "Centrally Managed Bypass Codes";
            this.checkCentralBypass.UseVisualStyleBackColor = true;
            this.checkCentralBypass.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(196, 21);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(143, 23);
            this.button1.TabIndex = 0;
            this.button1.Text = "Configure Bypass Codes";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.groupTokenCache);
            this.groupBox2.Controls.Add(this.checkTokenCaching);
            this.groupBox2.Controls.Add(this.checkCentralBypass);
            this.groupBox2.Controls.Add(this.button1);
            this.groupBox2.Location = new System.Drawing.Point(352, 4);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(345, 293);
            this.groupBox2.TabIndex = 5;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Desktop Login";
            // 
            // groupTokenCache
            // 
            this.groupTokenCache.Controls.Add(this.txtHOTPCount);
            this.groupTokenCache.Controls.Add(this.label2);
            this.groupTokenCache.Controls.Add(this.txtTOTPCount);
            this.groupTokenCache.Controls.Add(this.label1);
            this.groupTokenCache.Enabled = false;
            this.groupTokenCache.Location = new System.Drawing.Point(6, 71);
            this.groupTokenCache.Name = "groupTokenCache";
            this.groupTokenCache.Size = new System.Drawing.Size(333, 73);
            this.groupTokenCache.TabIndex = 3;
            this.groupTokenCache.TabStop = false;
            this.groupTokenCache.Text = "Token Cache Settings";
            // 
            // txtHOTPCount
            // 
            this.txtHOTPCount.Location = new System.Drawing.Point(119, 45);
            this.txtHOTPCount.Name = "txtHOTPCount";
            this.txtHOTPCount.Size = new System.Drawing.Size(84, 20);
            this.txtHOTPCount.TabIndex = 3;
            this.txtHOTPCount.Text = "0";
            this.txtHOTPCount.TextChanged += new System.EventHandler(this.txtHOTPCount_TextChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 48);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(107, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Event Based Tokens";
            // 
            // txtTOTPCount
            // 
            this.txtTOTPCount.Location = new System.Drawing.Point(119, 19);
            this.txtTOTPCount.Name = "txtTOTPCount";
            this.txtTOTPCount.Size = new System.Drawing.Size(84, 20);
            this.txtTOTPCount.TabIndex = 1;
            this.txtTOTPCount.Text = "0";
            this.txtTOTPCount.TextChanged += new System.EventHandler(this.txtTOTPCount_TextChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 22);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(102, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Time Based Tokens";
            // 
            // checkTokenCaching
            // 
            this.checkTokenCaching.AutoSize = true;
            this.checkTokenCaching.Location = new System.Drawing.Point(6, 48);
            this.checkTokenCaching.Name = "checkTokenCaching";
            this.checkTokenCaching.Size = new System.Drawing.Size(160, 17);
            this.checkTokenCaching.TabIndex = 2;
            this.checkTokenCaching.Text = "Allow Offline Token Caching";
            this.checkTokenCaching.UseVisualStyleBackColor = true;
            this.checkTokenCaching.CheckedChanged += new System.EventHandler(this.checkTokenCaching_CheckedChanged);
            // 
            // APISettings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Name = "APISettings";
            this.Size = new System.Drawing.Size(700, 300);
            this.Load += new System.EventHandler(this.APISettings_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupTokenCache.ResumeLayout(false);
            this.groupTokenCache.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.CheckBox checkDynamicPasswords;
        private System.Windows.Forms.CheckBox checkCentralBypass;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.CheckBox checkTokenCaching;
        private System.Windows.Forms.GroupBox groupTokenCache;
        private System.Windows.Forms.TextBox txtHOTPCount;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox txtTOTPCount;
        private System.Windows.Forms.Label label1;
    }
}
