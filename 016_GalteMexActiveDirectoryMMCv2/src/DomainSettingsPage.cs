/*
 * Hosts a domain-to-partition grid as an MMC property page: the constructor hands the grid the
 * configuration set, and the grid fills the whole page. The page keeps no editable state of its
 * own, so initialising only clears the dirty flag and applying always succeeds without writing
 * anything.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.ManagementConsole;
using log4net;
using GalteMex.ActiveDirectory.Library.GUI;
using GalteMex.ActiveDirectory.Library;

namespace GalteMex.ActiveDirectory.MMCv2
{
    public class DomainSettingsPage : System.Windows.Forms.UserControl, IPropertyPageControl
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DomainSettingsPage));

        public TokenPropertyPage page { get; set; }
        private System.ComponentModel.IContainer components;

        private DomainToPartitionGrid domainToPartitionGrid1;

        public DomainSettingsPage(GalteMexConfigurationSet instance)
        {
            InitializeComponent();
            // Set after InitializeComponent, because the grid object is only created there.
            domainToPartitionGrid1.ConfigurationSet = instance;
        }

        #region IPropertyPageControl Members

        string IPropertyPageControl.MMCGetTitle()
        {
            return "Domain Settings";
        }

        void IPropertyPageControl.OnMMCInitialise()
        {
            log.Debug("OnMMCInitialise");
            // The page property is set by the TokenPropertyPage constructor, so this runs only
            // after the page wrapper exists.
            page.Dirty = false;
        }

        bool IPropertyPageControl.OnMMCApply()
        {
            // Returning true lets the sheet apply or close; nothing is saved from this page.
            return true;
        }

        #endregion

        private void domainToPartitionGrid1_Load(object sender, EventArgs e)
        {

        }
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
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
            this.domainToPartitionGrid1 = new GalteMex.ActiveDirectory.Library.GUI.DomainToPartitionGrid();
            this.SuspendLayout();
            // 
            // domainToPartitionGrid1
            // 
            this.domainToPartitionGrid1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.domainToPartitionGrid1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.domainToPartitionGrid1.Location = new System.Drawing.Point(0, 0);
            this.domainToPartitionGrid1.Name = "domainToPartitionGrid1";
            this.domainToPartitionGrid1.Padding = new System.Windows.Forms.Padding(0, 10, 0, 0);
            this.domainToPartitionGrid1.Size = new System.Drawing.Size(700, 300);
            this.domainToPartitionGrid1.TabIndex = 0;
            this.domainToPartitionGrid1.Load += new System.EventHandler(this.domainToPartitionGrid1_Load);
            // 
            // DomainSettingsPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.domainToPartitionGrid1);
            this.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.Name = "DomainSettingsPage";
            this.Size = new System.Drawing.Size(700, 300);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
