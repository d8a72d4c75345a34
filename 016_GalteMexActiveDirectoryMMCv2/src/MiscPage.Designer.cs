namespace GalteMex.ActiveDirectory.MMCv2
{
    partial class MiscPage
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
            this.label7 = new System.Windows.Forms.Label();
            this.SEncButton = new System.Windows.Forms.Button();
            this.SEncLabel = new System.Windows.Forms.Label();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.lblUnassignConfirmDlg = new System.Windows.Forms.Label();
            this.cBoxUnassignDlg = new System.Windows.Forms.ComboBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.measureBox = new System.Windows.Forms.ComboBox();
            this.validWindowTextBox = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.ttCheck = new System.Windows.Forms.CheckBox();
            this.groupSettingsButton = new System.Windows.Forms.Button();
            this.groupBox5 = new System.Windows.Forms.GroupBox();
            this.mutualGroupButton = new System.Windows.Forms.Button();
            this.mutualGroup = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.mutualTextBox = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.mutualRADIUSCombo = new System.Windows.Forms.ComboBox();
            this.mutualAuthCheckBox = new System.Windows.Forms.CheckBox();
            this.groupBox6 = new System.Windows.Forms.GroupBox();
            this.label16 = new System.Windows.Forms.Label();
            this.HOTPLimit = new System.Windows.Forms.TextBox();
            this.label15 = new System.Windows.Forms.Label();
            this.TOTPLimit = new System.Windows.Forms.TextBox();
            this.label14 = new System.Windows.Forms.Label();
            this.YubikeyLimit = new System.Windows.Forms.TextBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.softLimitReplace = new System.Windows.Forms.ComboBox();
            this.label13 = new System.Windows.Forms.Label();
            this.hardLimitReplace = new System.Windows.Forms.ComboBox();
            this.label12 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.allTokenLimit = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.totalSoftTokenLimit = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.hardTokenLimit = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.desktopTokenLimit = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.phoneTokenLimit = new System.Windows.Forms.TextBox();
            this.lblSoftTokenPassword = new System.Windows.Forms.Label();
            this.cBxSoftTokenPassword = new System.Windows.Forms.ComboBox();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.authUsingApi = new System.Windows.Forms.CheckBox();
            this.checkPINsReversable = new System.Windows.Forms.CheckBox();
            this.butSoftTokenOtherSettings = new System.Windows.Forms.Button();
            this.checkPINRequiredAssignTokenByADUI = new System.Windows.Forms.CheckBox();
            this.groupBox1.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox5.SuspendLayout();
            this.groupBox6.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label7);
            this.groupBox1.Controls.Add(this.SEncButton);
            this.groupBox1.Controls.Add(this.SEncLabel);
            this.groupBox1.Location = new System.Drawing.Point(3, 4);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(342, 66);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Software Encryption";
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(6, 41);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(330, 22);
            this.label7.TabIndex = 3;
            this.label7.Text = "Details: None";
            this.label7.Click += new System.EventHandler(this.label7_Click);
            // 
            // SEncButton
            // 
            this.SEncButton.Enabled = false;
            this.SEncButton.Location = new System.Drawing.Point(250, 15);
            this.SEncButton.Name = "SEncButton";
            this.SEncButton.Size = new System.Drawing.Size(86, 23);
            this.SEncButton.TabIndex = 1;
            this.SEncButton.Text = "Turn On";
            this.SEncButton.UseVisualStyleBackColor = true;
            this.SEncButton.Click += new System.EventHandler(this.SEncButton_Click);
            // 
            // SEncLabel
            // 
            this.SEncLabel.AutoSize = true;
            this.SEncLabel.Location = new System.Drawing.Point(6, 20);
            this.SEncLabel.Name = "SEncLabel";
            this.SEncLabel.Size = new System.Drawing.Size(57, 13);
            this.SEncLabel.TabIndex = 0;
            this.SEncLabel.Text = "Status: Off";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.lblUnassignConfirmDlg);
            this.groupBox3.Controls.Add(this.cBoxUnassignDlg);
            this.groupBox3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox3.Location = new System.Drawing.Point(351, 76);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(346, 55);
            this.groupBox3.TabIndex = 3;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Default Settings for Tokens";
            // 
            // lblUnassignConfirmDlg
            // 
            this.lblUnassignConfirmDlg.AutoSize = true;
            this.lblUnassignConfirmDlg.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblUnassignConfirmDlg.Location = new System.Drawing.Point(6, 22);
            this.lblUnassignConfirmDlg.Name = "lblUnassignConfirmDlg";
            this.lblUnassignConfirmDlg.Size = new System.Drawing.Size(178, 13);
            this.lblUnassignConfirmDlg.TabIndex = 1;
            this.lblUnassignConfirmDlg.Text = "Show Unassign Confirmation Dialog:";
            // 
            // cBoxUnassignDlg
            // 
            this.cBoxUnassignDlg.DropDownWidth = 61;
            this.cBoxUnassignDlg.FormattingEnabled = true;
            this.cBoxUnassignDlg.Items.AddRange(new object[] {
            "No",
            "Yes"});
            this.cBoxUnassignDlg.Location = new System.Drawing.Point(192, 19);
            this.cBoxUnassignDlg.Name = "cBoxUnassignDlg";
            this.cBoxUnassignDlg.Size = new System.Drawing.Size(61, 21);
            this.cBoxUnassignDlg.TabIndex = 0;
            this.cBoxUnassignDlg.SelectedIndexChanged += new System.EventHandler(this.cBoxUnassignDlg_SelectedIndexChanged);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.measureBox);
            this.groupBox2.Controls.Add(this.validWindowTextBox);
            this.groupBox2.Controls.Add(this.label1);
            this.groupBox2.Controls.Add(this.ttCheck);
            this.groupBox2.Location = new System.Drawing.Point(352, 4);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(345, 66);
            this.groupBox2.TabIndex = 5;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Temporary Tokens";
            this.groupBox2.Enter += new System.EventHandler(this.groupBox2_Enter);
            // 
            // measureBox
            // 
            this.measureBox.FormattingEnabled = true;
            this.measureBox.Items.AddRange(new object[] {
            "Minutes",
            "Hours",
            "Days"});
            this.measureBox.Location = new System.Drawing.Point(152, 35);
            this.measureBox.Name = "measureBox";
            this.measureBox.Size = new System.Drawing.Size(121, 21);
            this.measureBox.TabIndex = 3;
            this.measureBox.SelectedIndexChanged += new System.EventHandler(this.measureBox_SelectedIndexChanged);
            // 
            // validWindowTextBox
            // 
            this.validWindowTextBox.Location = new System.Drawing.Point(100, 36);
            this.validWindowTextBox.Name = "validWindowTextBox";
            this.validWindowTextBox.Size = new System.Drawing.Size(46, 20);
            this.validWindowTextBox.TabIndex = 2;
            this.validWindowTextBox.Text = "5";
            this.validWindowTextBox.TextChanged += new System.EventHandler(this.validWindowTextBox_TextChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 39);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(82, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Validity Window";
            this.label1.Click += new System.EventHandler(this.label1_Click);
            // 
            // ttCheck
            // 
            this.ttCheck.AutoSize = true;
            this.ttCheck.Location = new System.Drawing.Point(7, 15);
            this.ttCheck.Name = "ttCheck";
            this.ttCheck.Size = new System.Drawing.Size(65, 17);
            this.ttCheck.TabIndex = 0;
            this.ttCheck.Text = "Enabled";
            this.ttCheck.UseVisualStyleBackColor = true;
            this.ttCheck.CheckedChanged += new System.EventHandler(this.checkBox6_CheckedChanged);
            // 
            // groupSettingsButton
            // 
            this.groupSettingsButton.Location = new System.Drawing.Point(595, 269);
            this.groupSettingsButton.Name = "groupSettingsButton";
            this.groupSettingsButton.Size = new System.Drawing.Size(99, 23);
            this.groupSettingsButton.TabIndex = 6;
            this.groupSettingsButton.Text = "Group Settings...";
            this.groupSettingsButton.UseVisualStyleBackColor = true;
            this.groupSettingsButton.Click += new System.EventHandler(this.groupSettingsButton_Click);
            // 
            // groupBox5
            // 
            this.groupBox5.Controls.Add(this.mutualGroupButton);
            this.groupBox5.Controls.Add(this.mutualGroup);
            this.groupBox5.Controls.Add(this.label4);
            this.groupBox5.Controls.Add(this.mutualTextBox);
            this.groupBox5.Controls.Add(this.label2);
            this.groupBox5.Controls.Add(this.mutualRADIUSCombo);
            this.groupBox5.Controls.Add(this.mutualAuthCheckBox);
            this.groupBox5.Location = new System.Drawing.Point(352, 138);
            this.groupBox5.Name = "groupBox5";
            this.groupBox5.Size = new System.Drawing.Size(342, 99);
            this.groupBox5.TabIndex = 7;
            this.groupBox5.TabStop = false;
            this.groupBox5.Text = "Mutual Authentication";
            // 
            // mutualGroupButton
            // 
            this.mutualGroupButton.Location = new System.Drawing.Point(275, 69);
            this.mutualGroupButton.Name = "mutualGroupButton";
            this.mutualGroupButton.Size = new System.Drawing.Size(61, 23);
            this.mutualGroupButton.TabIndex = 6;
            this.mutualGroupButton.Text = "Select...";
            this.mutualGroupButton.UseVisualStyleBackColor = true;
            this.mutualGroupButton.Click += new System.EventHandler(this.mutualGroupButton_Click);
            // 
            // mutualGroup
            // 
            this.mutualGroup.Location = new System.Drawing.Point(152, 72);
            this.mutualGroup.Name = "mutualGroup";
            this.mutualGroup.ReadOnly = true;
            this.mutualGroup.Size = new System.Drawing.Size(117, 20);
            this.mutualGroup.TabIndex = 5;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(9, 74);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(115, 13);
            this.label4.TabIndex = 4;
            this.label4.Text = "Users must be in group";
            // 
            // mutualTextBox
            // 
            this.mutualTextBox.Location = new System.Drawing.Point(216, 43);
            this.mutualTextBox.Name = "mutualTextBox";
            this.mutualTextBox.Size = new System.Drawing.Size(120, 20);
            this.mutualTextBox.TabIndex = 3;
            this.mutualTextBox.Text = "unlock";
            this.mutualTextBox.TextChanged += new System.EventHandler(this.mutualTextBox_TextChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(166, 46);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(44, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "must be";
            // 
            // mutualRADIUSCombo
            // 
            this.mutualRADIUSCombo.FormattingEnabled = true;
            this.mutualRADIUSCombo.Items.AddRange(new object[] {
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
            this.mutualRADIUSCombo.Location = new System.Drawing.Point(7, 43);
            this.mutualRADIUSCombo.Name = "mutualRADIUSCombo";
            this.mutualRADIUSCombo.Size = new System.Drawing.Size(153, 21);
            this.mutualRADIUSCombo.TabIndex = 1;
            this.mutualRADIUSCombo.SelectedIndexChanged += new System.EventHandler(this.mutualRADIUSCombo_SelectedIndexChanged);
            // 
            // mutualAuthCheckBox
            // 
            this.mutualAuthCheckBox.AutoSize = true;
            this.mutualAuthCheckBox.Location = new System.Drawing.Point(7, 20);
            this.mutualAuthCheckBox.Name = "mutualAuthCheckBox";
            this.mutualAuthCheckBox.Size = new System.Drawing.Size(65, 17);
            this.mutualAuthCheckBox.TabIndex = 0;
            this.mutualAuthCheckBox.Text = "Enabled";
            this.mutualAuthCheckBox.UseVisualStyleBackColor = true;
            this.mutualAuthCheckBox.CheckedChanged += new System.EventHandler(this.mutualAuthCheckBox_CheckedChanged);
            // 
            // groupBox6
            // 
            this.groupBox6.Controls.Add(this.label16);
            this.groupBox6.Controls.Add(this.HOTPLimit);
            this.groupBox6.Controls.Add(this.label15);
            this.groupBox6.Controls.Add(this.TOTPLimit);
            this.groupBox6.Controls.Add(this.label14);
            this.groupBox6.Controls.Add(this.YubikeyLimit);
            this.groupBox6.Controls.Add(this.panel1);
            this.groupBox6.Controls.Add(this.label3);
            this.groupBox6.Controls.Add(this.allTokenLimit);
            this.groupBox6.Controls.Add(this.label11);
            this.groupBox6.Controls.Add(this.totalSoftTokenLimit);
            this.groupBox6.Controls.Add(this.label10);
            this.groupBox6.Controls.Add(this.label9);
            this.groupBox6.Controls.Add(this.hardTokenLimit);
            this.groupBox6.Controls.Add(this.label8);
            this.groupBox6.Controls.Add(this.desktopTokenLimit);
            this.groupBox6.Controls.Add(this.label6);
            this.groupBox6.Controls.Add(this.label5);
            this.groupBox6.Controls.Add(this.phoneTokenLimit);
            this.groupBox6.Location = new System.Drawing.Point(4, 76);
            this.groupBox6.Name = "groupBox6";
            this.groupBox6.Size = new System.Drawing.Size(341, 185);
            this.groupBox6.TabIndex = 8;
            this.groupBox6.TabStop = false;
            this.groupBox6.Text = "Token Limits";
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(243, 68);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(42, 13);
            this.label16.TabIndex = 22;
            this.label16.Text = "HOTPs";
            // 
            // HOTPLimit
            // 
            this.HOTPLimit.Enabled = false;
            this.HOTPLimit.Location = new System.Drawing.Point(290, 65);
            this.HOTPLimit.Name = "HOTPLimit";
            this.HOTPLimit.Size = new System.Drawing.Size(40, 20);
            this.HOTPLimit.TabIndex = 21;
            this.HOTPLimit.Text = "-1";
            this.HOTPLimit.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(243, 42);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(41, 13);
            this.label15.TabIndex = 20;
            this.label15.Text = "TOTPs";
            // 
            // TOTPLimit
            // 
            this.TOTPLimit.Enabled = false;
            this.TOTPLimit.Location = new System.Drawing.Point(290, 39);
            this.TOTPLimit.Name = "TOTPLimit";
            this.TOTPLimit.Size = new System.Drawing.Size(40, 20);
            this.TOTPLimit.TabIndex = 19;
            this.TOTPLimit.Text = "-1";
            this.TOTPLimit.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(234, 16);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(50, 13);
            this.label14.TabIndex = 18;
            this.label14.Text = "Yubikeys";
            // 
            // YubikeyLimit
            // 
            this.YubikeyLimit.Enabled = false;
            this.YubikeyLimit.Location = new System.Drawing.Point(290, 13);
            this.YubikeyLimit.Name = "YubikeyLimit";
            this.YubikeyLimit.Size = new System.Drawing.Size(40, 20);
            this.YubikeyLimit.TabIndex = 17;
            this.YubikeyLimit.Text = "-1";
            this.YubikeyLimit.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.softLimitReplace);
            this.panel1.Controls.Add(this.label13);
            this.panel1.Controls.Add(this.hardLimitReplace);
            this.panel1.Controls.Add(this.label12);
            this.panel1.Location = new System.Drawing.Point(6, 118);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(162, 63);
            this.panel1.TabIndex = 16;
            // 
            // softLimitReplace
            // 
            this.softLimitReplace.Enabled = false;
            this.softLimitReplace.FormattingEnabled = true;
            this.softLimitReplace.Items.AddRange(new object[] {
            "Do nothing",
            "Replace oldest token",
            "Replace least recently used token"});
            this.softLimitReplace.Location = new System.Drawing.Point(35, 4);
            this.softLimitReplace.Name = "softLimitReplace";
            this.softLimitReplace.Size = new System.Drawing.Size(121, 21);
            this.softLimitReplace.TabIndex = 11;
            this.softLimitReplace.Text = "Do nothing";
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(3, 33);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(30, 13);
            this.label13.TabIndex = 14;
            this.label13.Text = "Hard";
            // 
            // hardLimitReplace
            // 
            this.hardLimitReplace.Enabled = false;
            this.hardLimitReplace.FormattingEnabled = true;
            this.hardLimitReplace.Items.AddRange(new object[] {
            "Do nothing",
            "Replace oldest token",
            "Replace least recently used token"});
            this.hardLimitReplace.Location = new System.Drawing.Point(35, 30);
            this.hardLimitReplace.Name = "hardLimitReplace";
            this.hardLimitReplace.Size = new System.Drawing.Size(121, 21);
            this.hardLimitReplace.TabIndex = 15;
            this.hardLimitReplace.Text = "Do nothing";
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(3, 7);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(26, 13);
            this.label12.TabIndex = 13;
            this.label12.Text = "Soft";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(38, 102);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(98, 13);
            this.label3.TabIndex = 12;
            this.label3.Text = "When limit reached";
            this.label3.Click += new System.EventHandler(this.label3_Click);
            // 
            // allTokenLimit
            // 
            this.allTokenLimit.Location = new System.Drawing.Point(290, 141);
            this.allTokenLimit.Name = "allTokenLimit";
            this.allTokenLimit.Size = new System.Drawing.Size(40, 20);
            this.allTokenLimit.TabIndex = 10;
            this.allTokenLimit.Text = "-1";
            this.allTokenLimit.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.allTokenLimit.TextChanged += new System.EventHandler(this.allTokenLimit_TextChanged);
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(227, 144);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(57, 13);
            this.label11.TabIndex = 9;
            this.label11.Text = "All Tokens";
            // 
            // totalSoftTokenLimit
            // 
            this.totalSoftTokenLimit.Location = new System.Drawing.Point(125, 65);
            this.totalSoftTokenLimit.Name = "totalSoftTokenLimit";
            this.totalSoftTokenLimit.Size = new System.Drawing.Size(40, 20);
            this.totalSoftTokenLimit.TabIndex = 8;
            this.totalSoftTokenLimit.Text = "-1";
            this.totalSoftTokenLimit.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.totalSoftTokenLimit.TextChanged += new System.EventHandler(this.totalSoftTokenLimit_TextChanged);
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(27, 68);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(92, 13);
            this.label10.TabIndex = 7;
            this.label10.Text = "Total Soft-Tokens";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label9.Location = new System.Drawing.Point(254, 169);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(81, 13);
            this.label9.TabIndex = 6;
            this.label9.Text = "(-1 for unlimited)";
            // 
            // hardTokenLimit
            // 
            this.hardTokenLimit.Enabled = false;
            this.hardTokenLimit.Location = new System.Drawing.Point(290, 91);
            this.hardTokenLimit.Name = "hardTokenLimit";
            this.hardTokenLimit.Size = new System.Drawing.Size(40, 20);
            this.hardTokenLimit.TabIndex = 5;
            this.hardTokenLimit.Text = "-1";
            this.hardTokenLimit.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.hardTokenLimit.TextChanged += new System.EventHandler(this.hardTokenLimit_TextChanged);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(188, 94);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(96, 13);
            this.label8.TabIndex = 4;
            this.label8.Text = "Total Hard-Tokens";
            // 
            // desktopTokenLimit
            // 
            this.desktopTokenLimit.Location = new System.Drawing.Point(125, 39);
            this.desktopTokenLimit.Name = "desktopTokenLimit";
            this.desktopTokenLimit.Size = new System.Drawing.Size(40, 20);
            this.desktopTokenLimit.TabIndex = 3;
            this.desktopTokenLimit.Text = "-1";
            this.desktopTokenLimit.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.desktopTokenLimit.TextChanged += new System.EventHandler(this.desktopTokenLimit_TextChanged);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(11, 42);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(108, 13);
            this.label6.TabIndex = 2;
            this.label6.Text = "Desktop Soft-Tokens";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(42, 16);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(77, 13);
            this.label5.TabIndex = 1;
            this.label5.Text = "Phone Tokens";
            // 
            // phoneTokenLimit
            // 
            this.phoneTokenLimit.Location = new System.Drawing.Point(125, 13);
            this.phoneTokenLimit.Name = "phoneTokenLimit";
            this.phoneTokenLimit.Size = new System.Drawing.Size(40, 20);
            this.phoneTokenLimit.TabIndex = 0;
            this.phoneTokenLimit.Text = "-1";
            this.phoneTokenLimit.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.phoneTokenLimit.TextChanged += new System.EventHandler(this.phoneTokenLimit_TextChanged);
            // 
            // lblSoftTokenPassword
            // 
            this.lblSoftTokenPassword.AutoSize = true;
            this.lblSoftTokenPassword.Location = new System.Drawing.Point(356, 273);
            this.lblSoftTokenPassword.Name = "lblSoftTokenPassword";
            this.lblSoftTokenPassword.Size = new System.Drawing.Size(112, 13);
            this.lblSoftTokenPassword.TabIndex = 9;
            this.lblSoftTokenPassword.Text = "Soft Token Password:";
            // 
            // cBxSoftTokenPassword
            // 
            this.cBxSoftTokenPassword.FormattingEnabled = true;
            this.cBxSoftTokenPassword.Items.AddRange(new object[] {
            "required",
            "optional",
            "disabled"});
            this.cBxSoftTokenPassword.Location = new System.Drawing.Point(474, 271);
            this.cBxSoftTokenPassword.Name = "cBxSoftTokenPassword";
            this.cBxSoftTokenPassword.Size = new System.Drawing.Size(107, 21);
            this.cBxSoftTokenPassword.TabIndex = 10;
            this.cBxSoftTokenPassword.Text = "required";
            this.cBxSoftTokenPassword.SelectedIndexChanged += new System.EventHandler(this.cBxSoftTokenPassword_SelectedIndexChanged);
            // 
            // checkBox1
            // 
            this.checkBox1.AutoSize = true;
            this.checkBox1.Location = new System.Drawing.Point(4, 269);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(126, 17);
            this.checkBox1.TabIndex = 11;
            this.checkBox1.Text = "Use Raw Usernames";
            this.checkBox1.UseVisualStyleBackColor = true;
            this.checkBox1.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
            // 
            // authUsingApi
            // 
            this.authUsingApi.AutoSize = true;
            this.authUsingApi.Location = new System.Drawing.Point(136, 269);
            this.authUsingApi.Name = "authUsingApi";
            this.authUsingApi.Size = new System.Drawing.Size(134, 17);
            this.authUsingApi.TabIndex = 12;
            this.authUsingApi.Text = "Authenticate using API";
            this.authUsingApi.UseVisualStyleBackColor = true;
            this.authUsingApi.CheckedChanged += new System.EventHandler(this.authUsingApi_CheckedChanged);
            // 
            // checkPINsReversable
            // 
            this.checkPINsReversable.AutoSize = true;
            this.checkPINsReversable.Location = new System.Drawing.Point(351, 243);
            this.checkPINsReversable.Name = "checkPINsReversable";
            this.checkPINsReversable.Size = new System.Drawing.Size(209, 17);
            this.checkPINsReversable.TabIndex = 13;
            this.checkPINsReversable.Text = "Store PINs with Reversable Encryption";
            this.checkPINsReversable.UseVisualStyleBackColor = true;
            this.checkPINsReversable.CheckedChanged += new System.EventHandler(this.checkPINsReversable_CheckedChanged);
            // 
            // butSoftTokenOtherSettings
            // 
            this.butSoftTokenOtherSettings.Location = new System.Drawing.Point(276, 267);
            this.butSoftTokenOtherSettings.Name = "butSoftTokenOtherSettings";
            this.butSoftTokenOtherSettings.Size = new System.Drawing.Size(75, 23);
            this.butSoftTokenOtherSettings.TabIndex = 14;
            this.butSoftTokenOtherSettings.Text = "Soft Tokens";
            this.butSoftTokenOtherSettings.UseVisualStyleBackColor = true;
            this.butSoftTokenOtherSettings.Click += new System.EventHandler(this.butSoftTokenOtherSettings_Click);
            // 
            // checkPINRequiredAssignTokenByADUI
            // 
            this.checkPINRequiredAssignTokenByADUI.AutoSize = true;
            this.checkPINRequiredAssignTokenByADUI.Location = new System.Drawing.Point(3, 303);
            this.checkPINRequiredAssignTokenByADUI.Name = "checkPINRequiredAssignTokenByADUI";
            this.checkPINRequiredAssignTokenByADUI.Size = new System.Drawing.Size(234, 17);
            this.checkPINRequiredAssignTokenByADUI.TabIndex = 15;
            this.checkPINRequiredAssignTokenByADUI.Text = "PIN required when assigning token by ADUI";
            this.checkPINRequiredAssignTokenByADUI.UseVisualStyleBackColor = true;
            this.checkPINRequiredAssignTokenByADUI.CheckedChanged += new System.EventHandler(this.checkPINRequiredAssignTokenByADUI_CheckedChanged);
            // 
            // MiscPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.checkPINRequiredAssignTokenByADUI);
            this.Controls.Add(this.butSoftTokenOtherSettings);
            this.Controls.Add(this.checkPINsReversable);
            this.Controls.Add(this.authUsingApi);
            this.Controls.Add(this.checkBox1);
            this.Controls.Add(this.cBxSoftTokenPassword);
            this.Controls.Add(this.lblSoftTokenPassword);
            this.Controls.Add(this.groupBox6);
            this.Controls.Add(this.groupBox5);
            this.Controls.Add(this.groupSettingsButton);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox1);
            this.Name = "MiscPage";
            this.Size = new System.Drawing.Size(700, 333);
            this.Load += new System.EventHandler(this.MiscPage_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox5.ResumeLayout(false);
            this.groupBox5.PerformLayout();
            this.groupBox6.ResumeLayout(false);
            this.groupBox6.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label SEncLabel;
        private System.Windows.Forms.Button SEncButton;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.ComboBox cBoxUnassignDlg;
        private System.Windows.Forms.Label lblUnassignConfirmDlg;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.CheckBox ttCheck;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox validWindowTextBox;
        private System.Windows.Forms.ComboBox measureBox;
        private System.Windows.Forms.Button groupSettingsButton;
        private System.Windows.Forms.GroupBox groupBox5;
        private System.Windows.Forms.CheckBox mutualAuthCheckBox;
        private System.Windows.Forms.ComboBox mutualRADIUSCombo;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox mutualTextBox;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox mutualGroup;
        private System.Windows.Forms.Button mutualGroupButton;
        private System.Windows.Forms.GroupBox groupBox6;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox phoneTokenLimit;
        private System.Windows.Forms.TextBox desktopTokenLimit;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TextBox hardTokenLimit;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.TextBox totalSoftTokenLimit;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.TextBox allTokenLimit;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label lblSoftTokenPassword;
        private System.Windows.Forms.ComboBox cBxSoftTokenPassword;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox softLimitReplace;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.ComboBox hardLimitReplace;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.TextBox HOTPLimit;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.TextBox TOTPLimit;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.TextBox YubikeyLimit;
        private System.Windows.Forms.CheckBox checkBox1;
        private System.Windows.Forms.CheckBox authUsingApi;
        private System.Windows.Forms.CheckBox checkPINsReversable;
        private System.Windows.Forms.Button butSoftTokenOtherSettings;
        private System.Windows.Forms.CheckBox checkPINRequiredAssignTokenByADUI;
    }
}
