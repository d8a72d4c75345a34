namespace GalteMex.ActiveDirectory.MMCv2
{
    partial class PasswordEditDialog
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.secretBox = new System.Windows.Forms.TextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // secretBox
            // 
            this.secretBox.Location = new System.Drawing.Point(12, 10);
            this.secretBox.Name = "secretBox";
            this.secretBox.Size = new System.Drawing.Size(238, 20);
            this.secretBox.TabIndex = 0;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(256, 8);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 1;
            this.button1.Text = "Done";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // PasswordEditDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(343, 38);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.secretBox);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PasswordEditDialog";
            this.ShowIcon = false;
            this.Text = "Edit Shared Secret...";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.PasswordEditDialog_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        public System.Windows.Forms.TextBox secretBox;
        private System.Windows.Forms.Button button1;
    }
}
