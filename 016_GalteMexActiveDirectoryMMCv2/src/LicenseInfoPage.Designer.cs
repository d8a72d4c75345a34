namespace GalteMex.ActiveDirectory.MMCv2
{
    partial class LicenseInfoPage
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
            this.licenseInfoControl1 = new GalteMex.ActiveDirectory.GUI.LicenseInfoControl();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // licenseInfoControl1
            // 
            this.licenseInfoControl1.Location = new System.Drawing.Point(2, 0);
            this.licenseInfoControl1.Margin = new System.Windows.Forms.Padding(2);
            this.licenseInfoControl1.Name = "licenseInfoControl1";
            this.licenseInfoControl1.Padding = new System.Windows.Forms.Padding(20);
            this.licenseInfoControl1.RootTokensContainer = null;
            this.licenseInfoControl1.Size = new System.Drawing.Size(594, 182);
            this.licenseInfoControl1.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(3, 285);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(233, 15);
            this.label1.TabIndex = 1;
            this.label1.Text = "Version 4.3.5, Build 4314 (fec6009d194a)";
            this.label1.Click += new System.EventHandler(this.label1_Click);
            // 
            // LicenseInfoPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.licenseInfoControl1);
            this.Name = "LicenseInfoPage";
            this.Size = new System.Drawing.Size(700, 300);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private GalteMex.ActiveDirectory.GUI.LicenseInfoControl licenseInfoControl1;
        private System.Windows.Forms.Label label1;
    }
}
