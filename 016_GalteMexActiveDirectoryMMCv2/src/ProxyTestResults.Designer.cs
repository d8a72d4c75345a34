namespace GalteMex.ActiveDirectory.MMCv2
{
    partial class ProxyTestResults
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
            this.resultsText = new System.Windows.Forms.Label();
            this.detailsText = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.textBox2 = new System.Windows.Forms.TextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // resultsText
            // 
            this.resultsText.Location = new System.Drawing.Point(12, 287);
            this.resultsText.Name = "resultsText";
            this.resultsText.Size = new System.Drawing.Size(268, 13);
            this.resultsText.TabIndex = 0;
            this.resultsText.Text = "No test has been run yet.";
            this.resultsText.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.resultsText.Click += new System.EventHandler(this.Results_Click);
            // 
            // detailsText
            // 
            this.detailsText.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.detailsText.Location = new System.Drawing.Point(9, 99);
            this.detailsText.Name = "detailsText";
            this.detailsText.Size = new System.Drawing.Size(268, 188);
            this.detailsText.TabIndex = 1;
            this.detailsText.Text = "No activity yet.";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(55, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Username";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 42);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(53, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "Password";
            this.label2.Click += new System.EventHandler(this.label2_Click);
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(75, 13);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(202, 20);
            this.textBox1.TabIndex = 4;
            this.textBox1.Text = "foo";
            this.textBox1.TextChanged += new System.EventHandler(this.textBox1_TextChanged);
            // 
            // textBox2
            // 
            this.textBox2.Location = new System.Drawing.Point(75, 39);
            this.textBox2.Name = "textBox2";
            this.textBox2.Size = new System.Drawing.Size(202, 20);
            this.textBox2.TabIndex = 5;
            this.textBox2.Text = "bar";
            this.textBox2.TextChanged += new System.EventHandler(this.textBox2_TextChanged);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(202, 65);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 6;
            this.button1.Text = "Go";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // ProxyTestResults
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 309);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.textBox2);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.detailsText);
            this.Controls.Add(this.resultsText);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProxyTestResults";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Proxy Test Results";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.ProxyTestResults_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label resultsText;
        private System.Windows.Forms.Label detailsText;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.TextBox textBox2;
        private System.Windows.Forms.Button button1;
    }
}
