namespace GalteMex.ActiveDirectory.MMCv2
{
    partial class SecurityGroupsPage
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
            this.btnAddMember = new System.Windows.Forms.Button();
            this.lstVwRoleMembers = new System.Windows.Forms.ListView();
            this.colHdrFace = new System.Windows.Forms.ColumnHeader();
            this.colHdrMember = new System.Windows.Forms.ColumnHeader();
            this.colHdrDomain = new System.Windows.Forms.ColumnHeader();
            this.btnRemoveMember = new System.Windows.Forms.Button();
            this.lstBxRoles = new System.Windows.Forms.ListBox();
            this.lblRoles = new System.Windows.Forms.Label();
            this.lblMembers = new System.Windows.Forms.Label();
            this.btnAddRoles = new System.Windows.Forms.Button();
            this.btnRemoveRoles = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // btnAddMember
            // 
            this.btnAddMember.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.btnAddMember.Location = new System.Drawing.Point(440, 247);
            this.btnAddMember.Margin = new System.Windows.Forms.Padding(2);
            this.btnAddMember.Name = "btnAddMember";
            this.btnAddMember.Size = new System.Drawing.Size(75, 22);
            this.btnAddMember.TabIndex = 6;
            this.btnAddMember.Text = "A&dd...";
            this.btnAddMember.UseVisualStyleBackColor = true;
            this.btnAddMember.Click += new System.EventHandler(this.btnAddMember_Click);
            // 
            // lstVwRoleMembers
            // 
            this.lstVwRoleMembers.AllowColumnReorder = true;
            this.lstVwRoleMembers.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lstVwRoleMembers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colHdrFace,
            this.colHdrMember,
            this.colHdrDomain});
            this.lstVwRoleMembers.FullRowSelect = true;
            this.lstVwRoleMembers.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lstVwRoleMembers.Location = new System.Drawing.Point(362, 44);
            this.lstVwRoleMembers.Margin = new System.Windows.Forms.Padding(2);
            this.lstVwRoleMembers.MultiSelect = false;
            this.lstVwRoleMembers.Name = "lstVwRoleMembers";
            this.lstVwRoleMembers.ShowGroups = false;
            this.lstVwRoleMembers.Size = new System.Drawing.Size(325, 199);
            this.lstVwRoleMembers.TabIndex = 5;
            this.lstVwRoleMembers.UseCompatibleStateImageBehavior = false;
            this.lstVwRoleMembers.View = System.Windows.Forms.View.Details;
            this.lstVwRoleMembers.SelectedIndexChanged += new System.EventHandler(this.lstVwRoleMembers_SelectedIndexChanged);
            // 
            // colHdrFace
            // 
            this.colHdrFace.Text = "Icon";
            this.colHdrFace.Width = 40;
            // 
            // colHdrMember
            // 
            this.colHdrMember.Text = "Name";
            this.colHdrMember.Width = 80;
            // 
            // colHdrDomain
            // 
            this.colHdrDomain.Text = "Domain";
            this.colHdrDomain.Width = 200;
            // 
            // btnRemoveMember
            // 
            this.btnRemoveMember.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.btnRemoveMember.Enabled = false;
            this.btnRemoveMember.Location = new System.Drawing.Point(530, 247);
            this.btnRemoveMember.Margin = new System.Windows.Forms.Padding(2);
            this.btnRemoveMember.Name = "btnRemoveMember";
            this.btnRemoveMember.Size = new System.Drawing.Size(75, 22);
            this.btnRemoveMember.TabIndex = 7;
            this.btnRemoveMember.Text = "&Remove";
            this.btnRemoveMember.UseVisualStyleBackColor = true;
            this.btnRemoveMember.Click += new System.EventHandler(this.btnRemoveMember_Click);
            // 
            // lstBxRoles
            // 
            this.lstBxRoles.FormattingEnabled = true;
            this.lstBxRoles.Location = new System.Drawing.Point(12, 44);
            this.lstBxRoles.Name = "lstBxRoles";
            this.lstBxRoles.Size = new System.Drawing.Size(325, 199);
            this.lstBxRoles.TabIndex = 1;
            this.lstBxRoles.SelectedIndexChanged += new System.EventHandler(this.lstBxRoles_SelectedIndexChanged);
            // 
            // lblRoles
            // 
            this.lblRoles.AutoSize = true;
            this.lblRoles.Location = new System.Drawing.Point(9, 28);
            this.lblRoles.Name = "lblRoles";
            this.lblRoles.Size = new System.Drawing.Size(34, 13);
            this.lblRoles.TabIndex = 0;
            this.lblRoles.Text = "Roles";
            // 
            // lblMembers
            // 
            this.lblMembers.AutoSize = true;
            this.lblMembers.Location = new System.Drawing.Point(360, 29);
            this.lblMembers.Name = "lblMembers";
            this.lblMembers.Size = new System.Drawing.Size(65, 13);
            this.lblMembers.TabIndex = 4;
            this.lblMembers.Text = "Members of ";
            // 
            // btnAddRoles
            // 
            this.btnAddRoles.Location = new System.Drawing.Point(62, 247);
            this.btnAddRoles.Name = "btnAddRoles";
            this.btnAddRoles.Size = new System.Drawing.Size(75, 22);
            this.btnAddRoles.TabIndex = 2;
            this.btnAddRoles.Text = "Add...";
            this.btnAddRoles.UseVisualStyleBackColor = true;
            this.btnAddRoles.Click += new System.EventHandler(this.btnAddRoles_Click);
            // 
            // btnRemoveRoles
            // 
            this.btnRemoveRoles.Location = new System.Drawing.Point(161, 247);
            this.btnRemoveRoles.Name = "btnRemoveRoles";
            this.btnRemoveRoles.Size = new System.Drawing.Size(75, 22);
            this.btnRemoveRoles.TabIndex = 3;
            this.btnRemoveRoles.Text = "Remove";
            this.btnRemoveRoles.UseVisualStyleBackColor = true;
            this.btnRemoveRoles.Click += new System.EventHandler(this.btnRemoveRoles_Click);
            // 
            // SecurityGroupsPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnRemoveRoles);
            this.Controls.Add(this.btnAddRoles);
            this.Controls.Add(this.lblMembers);
            this.Controls.Add(this.lblRoles);
            this.Controls.Add(this.lstBxRoles);
            this.Controls.Add(this.btnAddMember);
            this.Controls.Add(this.lstVwRoleMembers);
            this.Controls.Add(this.btnRemoveMember);
            this.Name = "SecurityGroupsPage";
            this.Size = new System.Drawing.Size(700, 300);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btnAddMember;
        private System.Windows.Forms.Button btnRemoveMember;
        private System.Windows.Forms.ListView lstVwRoleMembers;
        private System.Windows.Forms.ColumnHeader colHdrFace;
        private System.Windows.Forms.ColumnHeader colHdrMember;
        private System.Windows.Forms.ColumnHeader colHdrDomain;
        private System.Windows.Forms.ListBox lstBxRoles;
        private System.Windows.Forms.Label lblRoles;
        private System.Windows.Forms.Label lblMembers;
        private System.Windows.Forms.Button btnAddRoles;
        private System.Windows.Forms.Button btnRemoveRoles;
    }
}
