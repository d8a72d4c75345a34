namespace GalteMex.ActiveDirectory.MMCv2
{
    partial class SMSSettingsPage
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
            this.SMSFormat = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.timeoutBox = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.label11 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.dayRate = new System.Windows.Forms.NumericUpDown();
            this.hourRate = new System.Windows.Forms.NumericUpDown();
            this.label9 = new System.Windows.Forms.Label();
            this.fiveMinuteRate = new System.Windows.Forms.NumericUpDown();
            this.label8 = new System.Windows.Forms.Label();
            this.minuteRate = new System.Windows.Forms.NumericUpDown();
            this.AddButton = new System.Windows.Forms.Button();
            this.comboADAdd = new System.Windows.Forms.ComboBox();
            this.ADPropertyList = new System.Windows.Forms.ListBox();
            this.RemoveButton = new System.Windows.Forms.Button();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.namedPipeSettingsButton = new System.Windows.Forms.Button();
            this.fileName = new System.Windows.Forms.TextBox();
            this.fileNameLabel = new System.Windows.Forms.Label();
            this.endpointType = new System.Windows.Forms.ComboBox();
            this.label5 = new System.Windows.Forms.Label();
            this.fileSelectionButton = new System.Windows.Forms.Button();
            this.endpointUnavailableLabel = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.responseType = new System.Windows.Forms.ComboBox();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.groupBox1.SuspendLayout();
            this.panel1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox4.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dayRate)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.hourRate)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.fiveMinuteRate)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.minuteRate)).BeginInit();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // SMSFormat
            // 
            this.SMSFormat.Location = new System.Drawing.Point(9, 16);
            this.SMSFormat.Name = "SMSFormat";
            this.SMSFormat.Size = new System.Drawing.Size(678, 20);
            this.SMSFormat.TabIndex = 1;
            this.SMSFormat.Text = "Good day [givenName] [sn], your OTP is {OTP}.";
            this.SMSFormat.TextChanged += new System.EventHandler(this.textBox1_TextChanged);
            // 
            // label2
            // 
            this.label2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(0, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(678, 15);
            this.label2.TabIndex = 0;
            this.label2.Text = "Place {OTP} where you wish the token code to be; if you wish to use an AD user property, simply enclose it in brackets e.g. [givenName]";
            this.label2.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.label2.Click += new System.EventHandler(this.label2_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.SMSFormat);
            this.groupBox1.Controls.Add(this.panel1);
            this.groupBox1.Location = new System.Drawing.Point(7, 20);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(690, 66);
            this.groupBox1.TabIndex = 3;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Formatting";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.label2);
            this.panel1.Location = new System.Drawing.Point(9, 45);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(678, 15);
            this.panel1.TabIndex = 2;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.timeoutBox);
            this.groupBox2.Controls.Add(this.label1);
            this.groupBox2.Controls.Add(this.groupBox4);
            this.groupBox2.Controls.Add(this.AddButton);
            this.groupBox2.Controls.Add(this.comboADAdd);
            this.groupBox2.Controls.Add(this.ADPropertyList);
            this.groupBox2.Controls.Add(this.RemoveButton);
            this.groupBox2.Controls.Add(this.groupBox3);
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Controls.Add(this.responseType);
            this.groupBox2.Location = new System.Drawing.Point(7, 90);
            this.groupBox2.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Padding = new System.Windows.Forms.Padding(3, 3, 3, 10);
            this.groupBox2.Size = new System.Drawing.Size(690, 207);
            this.groupBox2.TabIndex = 4;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Operation Configuration";
            this.groupBox2.Enter += new System.EventHandler(this.groupBox2_Enter);
            // 
            // timeoutBox
            // 
            this.timeoutBox.Location = new System.Drawing.Point(142, 127);
            this.timeoutBox.Name = "timeoutBox";
            this.timeoutBox.Size = new System.Drawing.Size(39, 20);
            this.timeoutBox.TabIndex = 13;
            this.timeoutBox.Text = "120";
            this.timeoutBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.timeoutBox.TextChanged += new System.EventHandler(this.timeoutBox_TextChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(37, 130);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(99, 13);
            this.label1.TabIndex = 12;
            this.label1.Text = "OTP Timeout (sec.)";
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.label11);
            this.groupBox4.Controls.Add(this.label10);
            this.groupBox4.Controls.Add(this.dayRate);
            this.groupBox4.Controls.Add(this.hourRate);
            this.groupBox4.Controls.Add(this.label9);
            this.groupBox4.Controls.Add(this.fiveMinuteRate);
            this.groupBox4.Controls.Add(this.label8);
            this.groupBox4.Controls.Add(this.minuteRate);
            this.groupBox4.Location = new System.Drawing.Point(187, 122);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(274, 79);
            this.groupBox4.TabIndex = 11;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Rate Limits (Per-user; 0 is unlimited)";
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(217, 56);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(43, 13);
            this.label11.TabIndex = 7;
            this.label11.Text = "Per day";
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(217, 21);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(47, 13);
            this.label10.TabIndex = 6;
            this.label10.Text = "Per hour";
            this.label10.Click += new System.EventHandler(this.label10_Click);
            // 
            // dayRate
            // 
            this.dayRate.Location = new System.Drawing.Point(155, 52);
            this.dayRate.Name = "dayRate";
            this.dayRate.Size = new System.Drawing.Size(56, 20);
            this.dayRate.TabIndex = 5;
            this.dayRate.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.dayRate.ValueChanged += new System.EventHandler(this.dayRate_ValueChanged);
            // 
            // hourRate
            // 
            this.hourRate.Location = new System.Drawing.Point(155, 19);
            this.hourRate.Name = "hourRate";
            this.hourRate.Size = new System.Drawing.Size(56, 20);
            this.hourRate.TabIndex = 4;
            this.hourRate.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.hourRate.ValueChanged += new System.EventHandler(this.hourRate_ValueChanged);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(68, 56);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(71, 13);
            this.label9.TabIndex = 3;
            this.label9.Text = "Per 5 minutes";
            // 
            // fiveMinuteRate
            // 
            this.fiveMinuteRate.Location = new System.Drawing.Point(6, 53);
            this.fiveMinuteRate.Name = "fiveMinuteRate";
            this.fiveMinuteRate.Size = new System.Drawing.Size(56, 20);
            this.fiveMinuteRate.TabIndex = 2;
            this.fiveMinuteRate.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.fiveMinuteRate.ValueChanged += new System.EventHandler(this.fiveMinuteRate_ValueChanged);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(68, 21);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(57, 13);
            this.label8.TabIndex = 1;
            this.label8.Text = "Per minute";
            // 
            // minuteRate
            // 
            this.minuteRate.Location = new System.Drawing.Point(6, 19);
            this.minuteRate.Name = "minuteRate";
            this.minuteRate.Size = new System.Drawing.Size(56, 20);
            this.minuteRate.TabIndex = 0;
            this.minuteRate.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.minuteRate.ValueChanged += new System.EventHandler(this.minuteRate_ValueChanged);
            // 
            // AddButton
            // 
            this.AddButton.Location = new System.Drawing.Point(528, 175);
            this.AddButton.Name = "AddButton";
            this.AddButton.Size = new System.Drawing.Size(75, 23);
            this.AddButton.TabIndex = 10;
            this.AddButton.Text = "Add";
            this.AddButton.UseVisualStyleBackColor = true;
            this.AddButton.Click += new System.EventHandler(this.AddButton_Click);
            // 
            // comboADAdd
            // 
            this.comboADAdd.FormattingEnabled = true;
            this.comboADAdd.Items.AddRange(new object[] {
            "cn",
            "instanceType",
            "nTSecurityDescriptor",
            "objectCategory",
            "objectClass",
            "objectSid",
            "sAMAccountName",
            "accountExpires",
            "accountNameHistory",
            "aCSPolicyName",
            "adminCount",
            "adminDescription",
            "adminDisplayName",
            "allowedAttributes",
            "allowedAttributesEffective",
            "allowedChildClasses",
            "allowedChildClassesEffective",
            "altSecurityIdentities",
            "assistant",
            "attributeCertificateAttribute",
            "audio",
            "badPasswordTime",
            "badPwdCount",
            "bridgeheadServerListBL",
            "businessCategory",
            "c",
            "canonicalName",
            "carLicense",
            "co",
            "codePage",
            "comment",
            "company",
            "controlAccessRights",
            "countryCode",
            "createTimeStamp",
            "dBCSPwd",
            "defaultClassStore",
            "department",
            "departmentNumber",
            "description",
            "desktopProfile",
            "destinationIndicator",
            "directReports",
            "displayName",
            "displayNamePrintable",
            "distinguishedName",
            "division",
            "dSASignature",
            "dSCorePropagationData",
            "dynamicLDAPServer",
            "employeeID",
            "employeeNumber",
            "employeeType",
            "extensionName",
            "facsimileTelephoneNumber",
            "flags",
            "fromEntry",
            "frsComputerReferenceBL",
            "fRSMemberReferenceBL",
            "fSMORoleOwner",
            "garbageCollPeriod",
            "gecos",
            "generationQualifier",
            "gidNumber",
            "givenName",
            "groupMembershipSAM",
            "groupPriority",
            "groupsToIgnore",
            "homeDirectory",
            "homeDrive",
            "homePhone",
            "homePostalAddress",
            "houseIdentifier",
            "info",
            "initials",
            "internationalISDNNumber",
            "ipPhone",
            "isCriticalSystemObject",
            "isDeleted",
            "isPrivilegeHolder",
            "isRecycled",
            "jpegPhoto",
            "l",
            "labeledURI",
            "lastKnownParent",
            "lastLogoff",
            "lastLogon",
            "lastLogonTimestamp",
            "legacyExchangeDN",
            "lmPwdHistory",
            "localeID",
            "lockoutTime",
            "loginShell",
            "logonCount",
            "logonHours",
            "logonWorkstation",
            "mail",
            "managedObjects",
            "manager",
            "masteredBy",
            "maxStorage",
            "memberOf",
            "mhsORAddress",
            "middleName",
            "mobile",
            "modifyTimeStamp",
            "msCOM-PartitionSetLink",
            "msCOM-UserLink",
            "msCOM-UserPartitionSetLink",
            "msDFSR-ComputerReferenceBL",
            "msDFSR-MemberReferenceBL",
            "msDRM-IdentityCertificate",
            "msDS-AllowedToDelegateTo",
            "msDS-Approx-Immed-Subordinates",
            "msDS-AuthenticatedAtDC",
            "msDS-AuthenticatedToAccountlist",
            "msDS-Cached-Membership",
            "msDS-Cached-Membership-Time-Stamp",
            "mS-DS-ConsistencyChildCount",
            "mS-DS-ConsistencyGuid",
            "mS-DS-CreatorSID",
            "msDS-EnabledFeatureBL",
            "msDS-FailedInteractiveLogonCount",
            "msDS-FailedInteractiveLogonCountAtLastSuccessfulLogon",
            "msDS-HABSeniorityIndex",
            "msDS-HostServiceAccountBL",
            "msDS-IsDomainFor",
            "msDS-IsFullReplicaFor",
            "msDS-IsPartialReplicaFor",
            "msDS-KeyVersionNumber",
            "msDS-KrbTgtLinkBl",
            "msDS-LastFailedInteractiveLogonTime",
            "msDS-LastKnownRDN",
            "msDS-LastSuccessfulInteractiveLogonTime",
            "msDS-LocalEffectiveDeletionTime",
            "msDS-LocalEffectiveRecycleTime",
            "msDs-masteredBy",
            "msDS-MembersForAzRoleBL",
            "msDS-NCReplCursors",
            "msDS-NCReplInboundNeighbors",
            "msDS-NCReplOutboundNeighbors",
            "msDS-NC-RO-Replica-Locations-BL",
            "msDS-NcType",
            "msDS-NonMembersBL",
            "msDS-ObjectReferenceBL",
            "msDS-OIDToGroupLinkBl",
            "msDS-OperationsForAzRoleBL",
            "msDS-OperationsForAzTaskBL",
            "msDS-PhoneticCompanyName",
            "msDS-PhoneticDepartment",
            "msDS-PhoneticDisplayName",
            "msDS-PhoneticFirstName",
            "msDS-PhoneticLastName",
            "msDS-PrincipalName",
            "msDS-PSOApplied",
            "msDS-ReplAttributeMetaData",
            "msDS-ReplValueMetaData",
            "msDS-ResultantPSO",
            "msDS-RevealedDSAs",
            "msDS-RevealedListBL",
            "msDS-SecondaryKrbTgtNumber",
            "msDS-Site-Affinity",
            "msDS-SourceObjectDN",
            "msDS-SupportedEncryptionTypes",
            "msDS-TasksForAzRoleBL",
            "msDS-TasksForAzTaskBL",
            "msDS-User-Account-Control-Computed",
            "msDS-UserPasswordExpiryTimeComputed",
            "msExchAssistantName",
            "msExchHouseIdentifier",
            "msExchLabeledURI",
            "msIIS-FTPDir",
            "msIIS-FTPRoot",
            "mSMQDigests",
            "mSMQDigestsMig",
            "mSMQSignCertificates",
            "mSMQSignCertificatesMig",
            "msNPAllowDialin",
            "msNPCallingStationID",
            "msNPSavedCallingStationID",
            "msPKIAccountCredentials",
            "msPKI-CredentialRoamingTokens",
            "msPKIDPAPIMasterKeys",
            "msPKIRoamingTimeStamp",
            "msRADIUSCallbackNumber",
            "msRADIUS-FramedInterfaceId",
            "msRADIUSFramedIPAddress",
            "msRADIUS-FramedIpv6Prefix",
            "msRADIUS-FramedIpv6Route",
            "msRADIUSFramedRoute",
            "msRADIUS-SavedFramedInterfaceId",
            "msRADIUS-SavedFramedIpv6Prefix",
            "msRADIUS-SavedFramedIpv6Route",
            "msRADIUSServiceType",
            "msRASSavedCallbackNumber",
            "msRASSavedFramedIPAddress",
            "msRASSavedFramedRoute",
            "msSFU30Name",
            "msSFU30NisDomain",
            "msSFU30PosixMemberOf",
            "msTSAllowLogon",
            "msTSBrokenConnectionAction",
            "msTSConnectClientDrives",
            "msTSConnectPrinterDrives",
            "msTSDefaultToMainPrinter",
            "msTSExpireDate",
            "msTSExpireDate2",
            "msTSExpireDate3",
            "msTSExpireDate4",
            "msTSHomeDirectory",
            "msTSHomeDrive",
            "msTSInitialProgram",
            "msTSLicenseVersion",
            "msTSLicenseVersion2",
            "msTSLicenseVersion3",
            "msTSLicenseVersion4",
            "msTSLSProperty01",
            "msTSLSProperty02",
            "msTSManagingLS",
            "msTSManagingLS2",
            "msTSManagingLS3",
            "msTSManagingLS4",
            "msTSMaxConnectionTime",
            "msTSMaxDisconnectionTime",
            "msTSMaxIdleTime",
            "msTSPrimaryDesktop",
            "msTSProfilePath",
            "msTSProperty01",
            "msTSProperty02",
            "msTSReconnectionAction",
            "msTSRemoteControl",
            "msTSSecondaryDesktops",
            "msTSWorkDirectory",
            "name",
            "netbootSCPBL",
            "networkAddress",
            "nonSecurityMemberBL",
            "ntPwdHistory",
            "o",
            "objectGUID",
            "objectVersion",
            "operatorCount",
            "otherFacsimileTelephoneNumber",
            "otherHomePhone",
            "otherIpPhone",
            "otherLoginWorkstations",
            "otherMailbox",
            "otherMobile",
            "otherPager",
            "otherTelephone",
            "otherWellKnownObjects",
            "ou",
            "ownerBL",
            "pager",
            "partialAttributeDeletionList",
            "partialAttributeSet",
            "personalTitle",
            "photo",
            "physicalDeliveryOfficeName",
            "possibleInferiors",
            "postalAddress",
            "postalCode",
            "postOfficeBox",
            "preferredDeliveryMethod",
            "preferredLanguage",
            "preferredOU",
            "primaryGroupID",
            "primaryInternationalISDNNumber",
            "primaryTelexNumber",
            "profilePath",
            "proxiedObjectName",
            "proxyAddresses",
            "pwdLastSet",
            "queryPolicyBL",
            "registeredAddress",
            "replPropertyMetaData",
            "replUpToDateVector",
            "repsFrom",
            "repsTo",
            "revision",
            "rid",
            "roomNumber",
            "sAMAccountType",
            "scriptPath",
            "sDRightsEffective",
            "secretary",
            "securityIdentifier",
            "seeAlso",
            "serialNumber",
            "serverReferenceBL",
            "servicePrincipalName",
            "shadowExpire",
            "shadowFlag",
            "shadowInactive",
            "shadowLastChange",
            "shadowMax",
            "shadowMin",
            "shadowWarning",
            "showInAddressBook",
            "showInAdvancedViewOnly",
            "sIDHistory",
            "siteObjectBL",
            "sn",
            "st",
            "street",
            "streetAddress",
            "structuralObjectClass",
            "subRefs",
            "subSchemaSubEntry",
            "supplementalCredentials",
            "systemFlags",
            "telephoneNumber",
            "teletexTerminalIdentifier",
            "telexNumber",
            "terminalServer",
            "textEncodedORAddress",
            "thumbnailLogo",
            "thumbnailPhoto",
            "title",
            "tokenGroups",
            "tokenGroupsGlobalAndUniversal",
            "tokenGroupsNoGCAcceptable",
            "uid",
            "uidNumber",
            "unicodePwd",
            "unixHomeDirectory",
            "unixUserPassword",
            "url",
            "userAccountControl",
            "userCert",
            "userCertificate",
            "userParameters",
            "userPassword",
            "userPKCS12",
            "userPrincipalName",
            "userSharedFolder",
            "userSharedFolderOther",
            "userSMIMECertificate",
            "userWorkstations",
            "uSNChanged",
            "uSNCreated",
            "uSNDSALastObjRemoved",
            "USNIntersite",
            "uSNLastObjRem",
            "uSNSource",
            "wbemPath",
            "wellKnownObjects",
            "whenChanged",
            "whenCreated",
            "wWWHomePage",
            "x121Address",
            "x500uniqueIdentifier"});
            this.comboADAdd.Location = new System.Drawing.Point(480, 148);
            this.comboADAdd.Name = "comboADAdd";
            this.comboADAdd.Size = new System.Drawing.Size(204, 21);
            this.comboADAdd.TabIndex = 9;
            this.comboADAdd.Text = "Select an Attribute...";
            // 
            // ADPropertyList
            // 
            this.ADPropertyList.FormattingEnabled = true;
            this.ADPropertyList.Location = new System.Drawing.Point(480, 32);
            this.ADPropertyList.Name = "ADPropertyList";
            this.ADPropertyList.Size = new System.Drawing.Size(204, 108);
            this.ADPropertyList.TabIndex = 8;
            // 
            // RemoveButton
            // 
            this.RemoveButton.Location = new System.Drawing.Point(609, 175);
            this.RemoveButton.Name = "RemoveButton";
            this.RemoveButton.Size = new System.Drawing.Size(75, 23);
            this.RemoveButton.TabIndex = 6;
            this.RemoveButton.Text = "Remove";
            this.RemoveButton.UseVisualStyleBackColor = true;
            this.RemoveButton.Click += new System.EventHandler(this.RemoveButton_Click);
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.namedPipeSettingsButton);
            this.groupBox3.Controls.Add(this.fileName);
            this.groupBox3.Controls.Add(this.fileNameLabel);
            this.groupBox3.Controls.Add(this.endpointType);
            this.groupBox3.Controls.Add(this.label5);
            this.groupBox3.Controls.Add(this.fileSelectionButton);
            this.groupBox3.Controls.Add(this.endpointUnavailableLabel);
            this.groupBox3.Location = new System.Drawing.Point(19, 46);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(442, 73);
            this.groupBox3.TabIndex = 5;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Endpoint Configuration";
            this.groupBox3.Enter += new System.EventHandler(this.groupBox3_Enter);
            // 
            // namedPipeSettingsButton
            // 
            this.namedPipeSettingsButton.Location = new System.Drawing.Point(297, 15);
            this.namedPipeSettingsButton.Name = "namedPipeSettingsButton";
            this.namedPipeSettingsButton.Size = new System.Drawing.Size(139, 21);
            this.namedPipeSettingsButton.TabIndex = 6;
            this.namedPipeSettingsButton.Text = "Named Pipe Settings";
            this.namedPipeSettingsButton.UseVisualStyleBackColor = true;
            this.namedPipeSettingsButton.Click += new System.EventHandler(this.namedPipeSettingsButton_Click);
            // 
            // fileName
            // 
            this.fileName.Location = new System.Drawing.Point(70, 47);
            this.fileName.Name = "fileName";
            this.fileName.Size = new System.Drawing.Size(301, 20);
            this.fileName.TabIndex = 3;
            this.fileName.Visible = false;
            // 
            // fileNameLabel
            // 
            this.fileNameLabel.AutoSize = true;
            this.fileNameLabel.Location = new System.Drawing.Point(6, 50);
            this.fileNameLabel.Name = "fileNameLabel";
            this.fileNameLabel.Size = new System.Drawing.Size(58, 13);
            this.fileNameLabel.TabIndex = 2;
            this.fileNameLabel.Text = "Output File";
            this.fileNameLabel.Visible = false;
            // 
            // endpointType
            // 
            this.endpointType.Enabled = false;
            this.endpointType.FormattingEnabled = true;
            this.endpointType.Items.AddRange(new object[] {
            "FileOutput",
            "NamedPipe",
            "Port"});
            this.endpointType.Location = new System.Drawing.Point(90, 20);
            this.endpointType.Name = "endpointType";
            this.endpointType.Size = new System.Drawing.Size(121, 21);
            this.endpointType.TabIndex = 1;
            this.endpointType.SelectedIndexChanged += new System.EventHandler(this.endpointType_SelectedIndexChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(6, 23);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(76, 13);
            this.label5.TabIndex = 0;
            this.label5.Text = "Endpoint Type";
            // 
            // fileSelectionButton
            // 
            this.fileSelectionButton.Location = new System.Drawing.Point(377, 45);
            this.fileSelectionButton.Name = "fileSelectionButton";
            this.fileSelectionButton.Size = new System.Drawing.Size(59, 23);
            this.fileSelectionButton.TabIndex = 4;
            this.fileSelectionButton.Text = "Browse...";
            this.fileSelectionButton.UseVisualStyleBackColor = true;
            this.fileSelectionButton.Visible = false;
            this.fileSelectionButton.Click += new System.EventHandler(this.fileSelectionButton_Click);
            // 
            // endpointUnavailableLabel
            // 
            this.endpointUnavailableLabel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.endpointUnavailableLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.endpointUnavailableLabel.Location = new System.Drawing.Point(3, 44);
            this.endpointUnavailableLabel.Margin = new System.Windows.Forms.Padding(3, 0, 3, 3);
            this.endpointUnavailableLabel.Name = "endpointUnavailableLabel";
            this.endpointUnavailableLabel.Size = new System.Drawing.Size(436, 26);
            this.endpointUnavailableLabel.TabIndex = 5;
            this.endpointUnavailableLabel.Text = "Sorry, that endpoint cannot be used.";
            this.endpointUnavailableLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.endpointUnavailableLabel.Visible = false;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(478, 16);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(155, 13);
            this.label4.TabIndex = 4;
            this.label4.Text = "Properties to match for Phase 1";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(6, 22);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(82, 13);
            this.label3.TabIndex = 2;
            this.label3.Text = "Response Type";
            // 
            // responseType
            // 
            this.responseType.FormattingEnabled = true;
            this.responseType.Items.AddRange(new object[] {
            "AccessAccept",
            "AccessReject",
            "AccessChallenge"});
            this.responseType.Location = new System.Drawing.Point(94, 19);
            this.responseType.Name = "responseType";
            this.responseType.Size = new System.Drawing.Size(121, 21);
            this.responseType.TabIndex = 1;
            this.responseType.SelectedIndexChanged += new System.EventHandler(this.responseType_SelectedIndexChanged);
            // 
            // checkBox1
            // 
            this.checkBox1.AutoSize = true;
            this.checkBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.checkBox1.Location = new System.Drawing.Point(7, 3);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(72, 17);
            this.checkBox1.TabIndex = 0;
            this.checkBox1.Text = "Enabled";
            this.checkBox1.UseVisualStyleBackColor = true;
            this.checkBox1.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
            // 
            // SMSSettingsPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.checkBox1);
            this.Name = "SMSSettingsPage";
            this.Size = new System.Drawing.Size(700, 300);
            this.Load += new System.EventHandler(this.SMSSettingsPage_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dayRate)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.hourRate)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.fiveMinuteRate)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.minuteRate)).EndInit();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TextBox SMSFormat;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.CheckBox checkBox1;
        private System.Windows.Forms.ComboBox responseType;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.ComboBox endpointType;
        private System.Windows.Forms.Button fileSelectionButton;
        private System.Windows.Forms.TextBox fileName;
        private System.Windows.Forms.Label fileNameLabel;
        private System.Windows.Forms.Label endpointUnavailableLabel;
        private System.Windows.Forms.Button RemoveButton;
        private System.Windows.Forms.ListBox ADPropertyList;
        private System.Windows.Forms.ComboBox comboADAdd;
        private System.Windows.Forms.Button AddButton;
        private System.Windows.Forms.TextBox timeoutBox;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.GroupBox groupBox4;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.NumericUpDown fiveMinuteRate;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.NumericUpDown minuteRate;
        private System.Windows.Forms.NumericUpDown hourRate;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.NumericUpDown dayRate;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button namedPipeSettingsButton;
    }
}
