namespace GalteMex.ActiveDirectory.MMCv2
{
    partial class RADIUSAttributeDialog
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
            this.label1 = new System.Windows.Forms.Label();
            this.attrComboBox = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.conditionComboBox = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.contentComboBox = new System.Windows.Forms.ComboBox();
            this.groupLabel = new System.Windows.Forms.Label();
            this.groupText = new System.Windows.Forms.TextBox();
            this.groupButton = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.tokenTypeComboBox = new System.Windows.Forms.ComboBox();
            this.ttLabel = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.contentSeparatorTextBox = new System.Windows.Forms.TextBox();
            this.contentSeparatorLabel = new System.Windows.Forms.Label();
            this.OKButton = new System.Windows.Forms.Button();
            this.CancelButton = new System.Windows.Forms.Button();
            this.rawAttrId = new System.Windows.Forms.TextBox();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(93, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "RADIUS Attribute:";
            // 
            // attrComboBox
            // 
            this.attrComboBox.FormattingEnabled = true;
            this.attrComboBox.Items.AddRange(new object[] {
            "CHAP-Password",
            "NAS-IP-Address",
            "NAS-Port",
            "Service-Type",
            "Framed-Protocol",
            "Framed-IP-Address",
            "Framed-IP-Netmask",
            "Framed-Routing",
            "Filter-Id",
            "Framed-MTU",
            "Framed-Compression",
            "Login-IP-Host",
            "Login-Service",
            "Login-TCP-Port",
            "Unassigned",
            "Reply-Message",
            "Callback-Number",
            "Callback-Id",
            "Unassigned",
            "Framed-Route",
            "Framed-IPX-Network",
            "State",
            "Class",
            "Vendor-Specific",
            "Session-Timeout",
            "Idle-Timeout",
            "Termination-Action",
            "Called-Station-Id",
            "Calling-Station-Id",
            "NAS-Identifier",
            "Proxy-State",
            "Login-LAT-Service",
            "Login-LAT-Node",
            "Login-LAT-Group",
            "Framed-AppleTalk-Link",
            "Framed-AppleTalk-Network",
            "Framed-AppleTalk-Zone",
            "Acct-Status-Type",
            "Acct-Delay-Time",
            "Acct-Input-Octets",
            "Acct-Output-Octets",
            "Acct-Session-Id",
            "Acct-Authentic",
            "Acct-Session-Time",
            "Acct-Input-Packets",
            "Acct-Output-Packets",
            "Acct-Terminate-Cause",
            "Acct-Multi-Session-Id",
            "Acct-Link-Count",
            "Acct-Input-Gigawords",
            "Acct-Output-Gigawords",
            "Unassigned",
            "Event-Timestamp",
            "Egress-VLANID",
            "Ingress-Filters",
            "Egress-VLAN-Name",
            "User-Priority-Table",
            "CHAP-Challenge",
            "NAS-Port-Type",
            "Port-Limit",
            "Login-LAT-Port",
            "Tunnel-Type",
            "Tunnel-Medium-Type",
            "Tunnel-Client-Endpoint",
            "Tunnel-Server-Endpoint",
            "Acct-Tunnel-Connection",
            "Tunnel-Password",
            "ARAP-Password",
            "ARAP-Features",
            "ARAP-Zone-Access",
            "ARAP-Security",
            "ARAP-Security-Data",
            "Password-Retry",
            "Prompt",
            "Connect-Info",
            "Configuration-Token",
            "EAP-Message",
            "Message-Authenticator",
            "Tunnel-Private-Group-ID",
            "Tunnel-Assignment-ID",
            "Tunnel-Preference",
            "ARAP-Challenge-Response",
            "Acct-Interim-Interval",
            "Acct-Tunnel-Packets-Lost",
            "NAS-Port-Id",
            "Framed-Pool",
            "CUI",
            "Tunnel-Client-Auth-ID",
            "Tunnel-Server-Auth-ID",
            "NAS-Filter-Rule",
            "Unassigned",
            "Originating-Line-Info",
            "NAS-IPv6-Address",
            "Framed-Interface-Id",
            "Framed-IPv6-Prefix",
            "Login-IPv6-Host",
            "Framed-IPv6-Route",
            "Framed-IPv6-Pool",
            "Error-Cause Attribute",
            "EAP-Key-Name",
            "Digest-Response",
            "Digest-Realm",
            "Digest-Nonce",
            "Digest-Response-Auth",
            "Digest-Nextnonce",
            "Digest-Method",
            "Digest-URI",
            "Digest-Qop",
            "Digest-Algorithm",
            "Digest-Entity-Body-Hash",
            "Digest-CNonce",
            "Digest-Nonce-Count",
            "Digest-Username",
            "Digest-Opaque",
            "Digest-Auth-Param",
            "Digest-AKA-Auts",
            "Digest-Domain",
            "Digest-Stale",
            "Digest-HA1",
            "SIP-AOR",
            "Delegated-IPv6-Prefix",
            "MIP6-Feature-Vector",
            "MIP6-Home-Link-Prefix",
            "Operator-Name",
            "Location-Information",
            "Location-Data",
            "Basic-Location-Policy-Rules",
            "Extended-Location-Policy-Rules",
            "Location-Capable",
            "Requested-Location-Info",
            "Framed-Management-Protocol",
            "Management-Transport-Protection",
            "Management-Policy-Id",
            "Management-Privilege-Level",
            "PKM-SS-Cert",
            "PKM-CA-Cert",
            "PKM-Config-Settings",
            "PKM-Cryptosuite-List",
            "PKM-SAID",
            "PKM-SA-Descriptor",
            "PKM-Auth-Key"});
            this.attrComboBox.Location = new System.Drawing.Point(111, 12);
            this.attrComboBox.Name = "attrComboBox";
            this.attrComboBox.Size = new System.Drawing.Size(197, 21);
            this.attrComboBox.TabIndex = 1;
            this.attrComboBox.SelectedIndexChanged += new System.EventHandler(this.attrComboBox_SelectedIndexChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(39, 16);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(54, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Condition:";
            // 
            // conditionComboBox
            // 
            this.conditionComboBox.FormattingEnabled = true;
            this.conditionComboBox.Items.AddRange(new object[] {
            "Always",
            "Never",
            "Only if in group",
            "Only if not in group",
            "Only if token type is",
            "Only if token type is not"});
            this.conditionComboBox.Location = new System.Drawing.Point(99, 13);
            this.conditionComboBox.Name = "conditionComboBox";
            this.conditionComboBox.Size = new System.Drawing.Size(227, 21);
            this.conditionComboBox.TabIndex = 3;
            this.conditionComboBox.SelectedIndexChanged += new System.EventHandler(this.conditionComboBox_SelectedIndexChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(46, 16);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(47, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "Content:";
            // 
            // contentComboBox
            // 
            this.contentComboBox.FormattingEnabled = true;
            this.contentComboBox.Items.AddRange(new object[] {
            "All group names",
            "Group Name (from condition)",
            "Token Type"});
            this.contentComboBox.Location = new System.Drawing.Point(99, 13);
            this.contentComboBox.Name = "contentComboBox";
            this.contentComboBox.Size = new System.Drawing.Size(227, 21);
            this.contentComboBox.TabIndex = 5;
            this.contentComboBox.SelectedIndexChanged += new System.EventHandler(this.contentComboBox_SelectedIndexChanged);
            // 
            // groupLabel
            // 
            this.groupLabel.AutoSize = true;
            this.groupLabel.Location = new System.Drawing.Point(54, 45);
            this.groupLabel.Name = "groupLabel";
            this.groupLabel.Size = new System.Drawing.Size(39, 13);
            this.groupLabel.TabIndex = 6;
            this.groupLabel.Text = "Group:";
            // 
            // groupText
            // 
            this.groupText.Location = new System.Drawing.Point(99, 42);
            this.groupText.Name = "groupText";
            this.groupText.ReadOnly = true;
            this.groupText.Size = new System.Drawing.Size(197, 20);
            this.groupText.TabIndex = 7;
            // 
            // groupButton
            // 
            this.groupButton.Location = new System.Drawing.Point(302, 40);
            this.groupButton.Name = "groupButton";
            this.groupButton.Size = new System.Drawing.Size(24, 23);
            this.groupButton.TabIndex = 8;
            this.groupButton.Text = "...";
            this.groupButton.UseVisualStyleBackColor = true;
            this.groupButton.Click += new System.EventHandler(this.groupButton_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.tokenTypeComboBox);
            this.groupBox1.Controls.Add(this.ttLabel);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.groupButton);
            this.groupBox1.Controls.Add(this.conditionComboBox);
            this.groupBox1.Controls.Add(this.groupText);
            this.groupBox1.Controls.Add(this.groupLabel);
            this.groupBox1.Location = new System.Drawing.Point(12, 39);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(339, 100);
            this.groupBox1.TabIndex = 9;
            this.groupBox1.TabStop = false;
            // 
            // tokenTypeComboBox
            // 
            this.tokenTypeComboBox.FormattingEnabled = true;
            this.tokenTypeComboBox.Items.AddRange(new object[] {
            "Soft-HOTP",
            "Soft-TOTP",
            "Hard-HOTP",
            "Hard-TOTP",
            "Yubikey"});
            this.tokenTypeComboBox.Location = new System.Drawing.Point(99, 69);
            this.tokenTypeComboBox.Name = "tokenTypeComboBox";
            this.tokenTypeComboBox.Size = new System.Drawing.Size(227, 21);
            this.tokenTypeComboBox.TabIndex = 10;
            // 
            // ttLabel
            // 
            this.ttLabel.AutoSize = true;
            this.ttLabel.Location = new System.Drawing.Point(29, 72);
            this.ttLabel.Name = "ttLabel";
            this.ttLabel.Size = new System.Drawing.Size(64, 13);
            this.ttLabel.TabIndex = 9;
            this.ttLabel.Text = "Token-type:";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.contentSeparatorTextBox);
            this.groupBox2.Controls.Add(this.contentSeparatorLabel);
            this.groupBox2.Controls.Add(this.contentComboBox);
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Location = new System.Drawing.Point(12, 145);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(339, 69);
            this.groupBox2.TabIndex = 10;
            this.groupBox2.TabStop = false;
            // 
            // contentSeparatorTextBox
            // 
            this.contentSeparatorTextBox.Location = new System.Drawing.Point(99, 40);
            this.contentSeparatorTextBox.Name = "contentSeparatorTextBox";
            this.contentSeparatorTextBox.Size = new System.Drawing.Size(46, 20);
            this.contentSeparatorTextBox.TabIndex = 7;
            // 
            // contentSeparatorLabel
            // 
            this.contentSeparatorLabel.AutoSize = true;
            this.contentSeparatorLabel.Location = new System.Drawing.Point(37, 43);
            this.contentSeparatorLabel.Name = "contentSeparatorLabel";
            this.contentSeparatorLabel.Size = new System.Drawing.Size(56, 13);
            this.contentSeparatorLabel.TabIndex = 6;
            this.contentSeparatorLabel.Text = "Separator:";
            // 
            // OKButton
            // 
            this.OKButton.Location = new System.Drawing.Point(276, 220);
            this.OKButton.Name = "OKButton";
            this.OKButton.Size = new System.Drawing.Size(75, 23);
            this.OKButton.TabIndex = 11;
            this.OKButton.Text = "OK";
            this.OKButton.UseVisualStyleBackColor = true;
            this.OKButton.Click += new System.EventHandler(this.OKButton_Click);
            // 
            // CancelButton
            // 
            this.CancelButton.Location = new System.Drawing.Point(12, 220);
            this.CancelButton.Name = "CancelButton";
            this.CancelButton.Size = new System.Drawing.Size(75, 23);
            this.CancelButton.TabIndex = 12;
            this.CancelButton.Text = "Cancel";
            this.CancelButton.UseVisualStyleBackColor = true;
            this.CancelButton.Click += new System.EventHandler(this.CancelButton_Click);
            // 
            // rawAttrId
            // 
            this.rawAttrId.Location = new System.Drawing.Point(315, 12);
            this.rawAttrId.Name = "rawAttrId";
            this.rawAttrId.Size = new System.Drawing.Size(36, 20);
            this.rawAttrId.TabIndex = 13;
            this.rawAttrId.TextChanged += new System.EventHandler(this.rawAttrId_TextChanged);
            // 
            // RADIUSAttributeDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(363, 248);
            this.Controls.Add(this.rawAttrId);
            this.Controls.Add(this.CancelButton);
            this.Controls.Add(this.OKButton);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.attrComboBox);
            this.Controls.Add(this.label1);
            this.Name = "RADIUSAttributeDialog";
            this.Text = "New RADIUS Attribute Mapping...";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.RADIUSAttributeDialog_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label1;
        public System.Windows.Forms.ComboBox attrComboBox;
        private System.Windows.Forms.Label label2;
        public System.Windows.Forms.ComboBox conditionComboBox;
        private System.Windows.Forms.Label label3;
        public System.Windows.Forms.ComboBox contentComboBox;
        private System.Windows.Forms.Label groupLabel;
        public System.Windows.Forms.TextBox groupText;
        private System.Windows.Forms.Button groupButton;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        public System.Windows.Forms.TextBox contentSeparatorTextBox;
        private System.Windows.Forms.Label contentSeparatorLabel;
        private System.Windows.Forms.Button OKButton;
        private System.Windows.Forms.Button CancelButton;
        private System.Windows.Forms.Label ttLabel;
        public System.Windows.Forms.ComboBox tokenTypeComboBox;
        private System.Windows.Forms.TextBox rawAttrId;

    }
}
