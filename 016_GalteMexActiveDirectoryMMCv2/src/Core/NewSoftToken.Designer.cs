namespace GalteMex.ActiveDirectory.MMCv2.Core
{
    partial class NewSoftToken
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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tabProvisioning = new System.Windows.Forms.TabPage();
            this.lblError = new System.Windows.Forms.Label();
            this.btnSendViaSms = new System.Windows.Forms.Button();
            this.txtUser = new System.Windows.Forms.TextBox();
            this.lblUser = new System.Windows.Forms.Label();
            this.chkGenerateAnother = new System.Windows.Forms.CheckBox();
            this.chkCopyAutomatically = new System.Windows.Forms.CheckBox();
            this.lblExplanation = new System.Windows.Forms.Label();
            this.btnDiscard = new System.Windows.Forms.Button();
            this.btnAssign = new System.Windows.Forms.Button();
            this.btnSendViaEmail = new System.Windows.Forms.Button();
            this.btnCopyToClipboard = new System.Windows.Forms.Button();
            this.lblUrl = new System.Windows.Forms.Label();
            this.txtURL = new System.Windows.Forms.TextBox();
            this.tabEmail = new System.Windows.Forms.TabPage();
            this.label1 = new System.Windows.Forms.Label();
            this.btnDiscardText = new System.Windows.Forms.Button();
            this.btnSaveText = new System.Windows.Forms.Button();
            this.label4 = new System.Windows.Forms.Label();
            this.txtEmailSubject = new System.Windows.Forms.RichTextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.txtEmailTemplate = new System.Windows.Forms.RichTextBox();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.tabControl.SuspendLayout();
            this.tabProvisioning.SuspendLayout();
            this.tabEmail.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.tabProvisioning);
            this.tabControl.Controls.Add(this.tabEmail);
            this.tabControl.Location = new System.Drawing.Point(12, 12);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(604, 277);
            this.tabControl.TabIndex = 0;
            // 
            // tabProvisioning
            // 
            this.tabProvisioning.Controls.Add(this.lblError);
            this.tabProvisioning.Controls.Add(this.btnSendViaSms);
            this.tabProvisioning.Controls.Add(this.txtUser);
            this.tabProvisioning.Controls.Add(this.lblUser);
            this.tabProvisioning.Controls.Add(this.chkGenerateAnother);
            this.tabProvisioning.Controls.Add(this.chkCopyAutomatically);
            this.tabProvisioning.Controls.Add(this.lblExplanation);
            this.tabProvisioning.Controls.Add(this.btnDiscard);
            this.tabProvisioning.Controls.Add(this.btnAssign);
            this.tabProvisioning.Controls.Add(this.btnSendViaEmail);
            this.tabProvisioning.Controls.Add(this.btnCopyToClipboard);
            this.tabProvisioning.Controls.Add(this.lblUrl);
            this.tabProvisioning.Controls.Add(this.txtURL);
            this.tabProvisioning.Location = new System.Drawing.Point(4, 22);
            this.tabProvisioning.Name = "tabProvisioning";
            this.tabProvisioning.Padding = new System.Windows.Forms.Padding(3);
            this.tabProvisioning.Size = new System.Drawing.Size(596, 251);
            this.tabProvisioning.TabIndex = 0;
            this.tabProvisioning.Text = "Provisioning";
            this.tabProvisioning.UseVisualStyleBackColor = true;
            // 
            // lblError
            // 
            this.lblError.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.lblError.BackColor = System.Drawing.SystemColors.Control;
            this.lblError.ForeColor = System.Drawing.Color.Red;
            this.lblError.Location = new System.Drawing.Point(46, 172);
            this.lblError.Name = "lblError";
            this.lblError.Size = new System.Drawing.Size(380, 15);
            this.lblError.TabIndex = 32;
            this.lblError.Text = "Error goes here";
            this.lblError.Visible = false;
            // 
            // btnSendViaSms
            // 
            this.btnSendViaSms.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSendViaSms.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnSendViaSms.Location = new System.Drawing.Point(474, 145);
            this.btnSendViaSms.Margin = new System.Windows.Forms.Padding(2);
            this.btnSendViaSms.Name = "btnSendViaSms";
            this.btnSendViaSms.Size = new System.Drawing.Size(99, 24);
            this.btnSendViaSms.TabIndex = 2;
            this.btnSendViaSms.Text = "Send via SMS";
            this.btnSendViaSms.UseVisualStyleBackColor = true;
            this.btnSendViaSms.Visible = false;
            this.btnSendViaSms.Click += new System.EventHandler(this.btnSendViaSms_Click);
            // 
            // txtUser
            // 
            this.txtUser.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtUser.Location = new System.Drawing.Point(28, 32);
            this.txtUser.Name = "txtUser";
            this.txtUser.ReadOnly = true;
            this.txtUser.Size = new System.Drawing.Size(421, 20);
            this.txtUser.TabIndex = 31;
            // 
            // lblUser
            // 
            this.lblUser.AutoSize = true;
            this.lblUser.Location = new System.Drawing.Point(25, 15);
            this.lblUser.Name = "lblUser";
            this.lblUser.Size = new System.Drawing.Size(32, 13);
            this.lblUser.TabIndex = 30;
            this.lblUser.Text = "User:";
            // 
            // chkGenerateAnother
            // 
            this.chkGenerateAnother.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.chkGenerateAnother.AutoSize = true;
            this.chkGenerateAnother.Location = new System.Drawing.Point(334, 218);
            this.chkGenerateAnother.Name = "chkGenerateAnother";
            this.chkGenerateAnother.Size = new System.Drawing.Size(159, 17);
            this.chkGenerateAnother.TabIndex = 4;
            this.chkGenerateAnother.Text = "Generate another soft-token";
            this.chkGenerateAnother.UseVisualStyleBackColor = true;
            // 
            // chkCopyAutomatically
            // 
            this.chkCopyAutomatically.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right))); 
            this.chkCopyAutomatically.AutoSize = true;
            this.chkCopyAutomatically.Checked = true;
            this.chkCopyAutomatically.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkCopyAutomatically.Location = new System.Drawing.Point(335, 195);
            this.chkCopyAutomatically.Name = "chkCopyAutomatically";
            this.chkCopyAutomatically.Size = new System.Drawing.Size(243, 17);
            this.chkCopyAutomatically.TabIndex = 3;
            this.chkCopyAutomatically.Text = "Automatically copy to clipboard after assigning"; 
            this.chkCopyAutomatically.UseVisualStyleBackColor = true;
            // 
            // lblExplanation
            // 
            this.lblExplanation.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.lblExplanation.Location = new System.Drawing.Point(45, 152);
            this.lblExplanation.Name = "lblExplanation";
            this.lblExplanation.Size = new System.Drawing.Size(400, 15);
            this.lblExplanation.TabIndex = 27;
            this.lblExplanation.Text = "Explanation goes here";
            // 
            // btnDiscard
            // 
            this.btnDiscard.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)); 
            this.btnDiscard.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnDiscard.Location = new System.Drawing.Point(220, 200);
            this.btnDiscard.Name = "btnDiscard";
            this.btnDiscard.Size = new System.Drawing.Size(83, 25);
            this.btnDiscard.TabIndex = 6;
            this.btnDiscard.Text = "Discard";
            this.btnDiscard.UseVisualStyleBackColor = true;
            // 
            // btnAssign
            // 
            this.btnAssign.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
            this.btnAssign.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnAssign.Location = new System.Drawing.Point(100, 200);
            this.btnAssign.Name = "btnAssign";
            this.btnAssign.Size = new System.Drawing.Size(83, 25);
            this.btnAssign.TabIndex = 5;
            this.btnAssign.Text = "Assign";
            this.btnAssign.UseVisualStyleBackColor = true;
            // 
            // btnSendViaEmail
            // 
            this.btnSendViaEmail.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSendViaEmail.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnSendViaEmail.Location = new System.Drawing.Point(475, 116);
            this.btnSendViaEmail.Margin = new System.Windows.Forms.Padding(2);
            this.btnSendViaEmail.Name = "btnSendViaEmail";
            this.btnSendViaEmail.Size = new System.Drawing.Size(99, 24);
            this.btnSendViaEmail.TabIndex = 1;
            this.btnSendViaEmail.Text = "Send via e-mail";
            this.btnSendViaEmail.UseVisualStyleBackColor = true;
            this.btnSendViaEmail.Click += new System.EventHandler(this.btnSendViaEmail_Click);
            // 
            // btnCopyToClipboard
            // 
            this.btnCopyToClipboard.Anchor = (System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)); 
            this.btnCopyToClipboard.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnCopyToClipboard.Location = new System.Drawing.Point(475, 87);
            this.btnCopyToClipboard.Margin = new System.Windows.Forms.Padding(2);
            this.btnCopyToClipboard.Name = "btnCopyToClipboard";
            this.btnCopyToClipboard.Size = new System.Drawing.Size(99, 24);
            this.btnCopyToClipboard.TabIndex = 0;
            this.btnCopyToClipboard.Text = "Copy to clipboard";
            this.btnCopyToClipboard.UseVisualStyleBackColor = true;
            this.btnCopyToClipboard.Click += new System.EventHandler(this.btnCopyToClipboard_Click);
            // 
            // lblUrl
            // 
            this.lblUrl.AutoSize = true;
            this.lblUrl.Location = new System.Drawing.Point(27, 70);
            this.lblUrl.Name = "lblUrl";
            this.lblUrl.Size = new System.Drawing.Size(95, 13);
            this.lblUrl.TabIndex = 22;
            this.lblUrl.Text = "Provisioning URL :";
            // 
            // txtURL
            // 
            this.txtURL.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtURL.Location = new System.Drawing.Point(28, 88);
            this.txtURL.Multiline = true;
            this.txtURL.Name = "txtURL";
            this.txtURL.ReadOnly = true;
            this.txtURL.Size = new System.Drawing.Size(421, 57);
            this.txtURL.TabIndex = 21;
            this.txtURL.Text = "https://provisioning.example/4/a/demo/TOKEN_PLACEHOLDER";
            // 
            // tabEmail
            // 
            this.tabEmail.Controls.Add(this.label1);
            this.tabEmail.Controls.Add(this.btnDiscardText);
            this.tabEmail.Controls.Add(this.btnSaveText);
            this.tabEmail.Controls.Add(this.label4);
            this.tabEmail.Controls.Add(this.txtEmailSubject);
            this.tabEmail.Controls.Add(this.label3);
            this.tabEmail.Controls.Add(this.txtEmailTemplate);
            this.tabEmail.Location = new System.Drawing.Point(4, 22);
            this.tabEmail.Name = "tabEmail";
            this.tabEmail.Padding = new System.Windows.Forms.Padding(3);
            this.tabEmail.Size = new System.Drawing.Size(596, 251);
            this.tabEmail.TabIndex = 1;
            this.tabEmail.Text = "Email Settings";
            this.tabEmail.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.label1.Location = new System.Drawing.Point(45, 152);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(400, 15);
            this.label1.TabIndex = 43;
            this.label1.Text = "The placeholder [URL] is required. It will be replaced by the Provisioning URL.";
            // 
            // btnDiscardText
            // 
            this.btnDiscardText.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right))); 
            this.btnDiscardText.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnDiscardText.Location = new System.Drawing.Point(323, 200);
            this.btnDiscardText.Margin = new System.Windows.Forms.Padding(2);
            this.btnDiscardText.Name = "btnDiscardText";
            this.btnDiscardText.Size = new System.Drawing.Size(105, 25);
            this.btnDiscardText.TabIndex = 3;
            this.btnDiscardText.Text = "Discard changes";
            this.btnDiscardText.UseVisualStyleBackColor = true;
            this.btnDiscardText.Click += new System.EventHandler(this.btnDiscardText_Click);
            // 
            // btnSaveText
            // 
            this.btnSaveText.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right))); 
            this.btnSaveText.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnSaveText.Location = new System.Drawing.Point(179, 200);
            this.btnSaveText.Margin = new System.Windows.Forms.Padding(2);
            this.btnSaveText.Name = "btnSaveText";
            this.btnSaveText.Size = new System.Drawing.Size(105, 25);
            this.btnSaveText.TabIndex = 2;
            this.btnSaveText.Text = "Save changes";
            this.btnSaveText.UseVisualStyleBackColor = true;
            this.btnSaveText.Click += new System.EventHandler(this.btnSaveText_Click);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(25, 15);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(72, 13);
            this.label4.TabIndex = 42;
            this.label4.Text = "Email subject:";
            // 
            // txtEmailSubject
            // 
            this.txtEmailSubject.Location = new System.Drawing.Point(28, 32);
            this.txtEmailSubject.Name = "txtEmailSubject";
            this.txtEmailSubject.Size = new System.Drawing.Size(532, 24);
            this.txtEmailSubject.TabIndex = 0;
            this.txtEmailSubject.Text = "GalteMex Setup - open on your smartphone or other device";
            this.txtEmailSubject.TextChanged += new System.EventHandler(this.txtEmailSubject_TextChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(27, 70);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(78, 13);
            this.label3.TabIndex = 40;
            this.label3.Text = "Email template:";
            // 
            // txtEmailTemplate
            // 
            this.txtEmailTemplate.Location = new System.Drawing.Point(28, 88);
            this.txtEmailTemplate.Name = "txtEmailTemplate";
            this.txtEmailTemplate.Size = new System.Drawing.Size(533, 55);
            this.txtEmailTemplate.TabIndex = 1;
            this.txtEmailTemplate.Text = "Please install GalteMex app and then tap on the link: [URL]";
            this.txtEmailTemplate.TextChanged += new System.EventHandler(this.txtEmailTemplate_TextChanged);
            // 
            // toolTip1
            // 
            this.toolTip1.AutoPopDelay = 7000;
            // 
            // NewSoftToken
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(631, 307);
            this.Controls.Add(this.tabControl);
            this.MaximizeBox = false;
            this.Name = "NewSoftToken";
            this.ShowIcon = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Generate a new soft-token";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.NewSoftToken_FormClosing);
            this.Load += new System.EventHandler(this.NewSoftToken_Load);
            this.tabControl.ResumeLayout(false);
            this.tabProvisioning.ResumeLayout(false);
            this.tabProvisioning.PerformLayout();
            this.tabEmail.ResumeLayout(false);
            this.tabEmail.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.TabPage tabProvisioning;
        private System.Windows.Forms.Button btnSendViaSms;
        private System.Windows.Forms.TextBox txtUser;
        private System.Windows.Forms.Label lblUser;
        private System.Windows.Forms.CheckBox chkGenerateAnother;
        private System.Windows.Forms.CheckBox chkCopyAutomatically;
        private System.Windows.Forms.Label lblExplanation;
        private System.Windows.Forms.Button btnDiscard;
        private System.Windows.Forms.Button btnAssign;
        private System.Windows.Forms.Button btnSendViaEmail;
        private System.Windows.Forms.Button btnCopyToClipboard;
        private System.Windows.Forms.Label lblUrl;
        private System.Windows.Forms.TextBox txtURL;
        private System.Windows.Forms.TabPage tabEmail;
        private System.Windows.Forms.Button btnDiscardText;
        private System.Windows.Forms.Button btnSaveText;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.RichTextBox txtEmailSubject;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.RichTextBox txtEmailTemplate;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label lblError;
        private System.Windows.Forms.ToolTip toolTip1;
    }
}
