/*
 * Shows the installation certificate of a configuration set as an MMC property page. The
 * constructor only stores the set. The certificate is handed to the embedded certificate control
 * in OnMMCInitialise, which the TokenPropertyPage wrapper calls after it has set the page
 * property. Applying always succeeds without saving anything.
 */
using System.ComponentModel;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using log4net;
using GalteMex.ActiveDirectory.Library;
using GalteMex.ActiveDirectory.GUI;

namespace GalteMex.ActiveDirectory.MMCv2
{
    public class InstallationInfoPage : UserControl, IPropertyPageControl
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(InstallationInfoPage));
        private readonly Library.GalteMexConfigurationSet instance;
        public TokenPropertyPage page { get; set; }            
        private System.ComponentModel.IContainer components;
        private InstallationCertificateControl installationCertificateControl;

        internal InstallationInfoPage(GalteMexConfigurationSet instance)
        {
            InitializeComponent();
            this.instance = instance;
        }

        #region IPropertyPageControl Members

        void IPropertyPageControl.OnMMCInitialise()
        {
            // Read here rather than in the constructor; until then the control shows no
            // certificate, because InitializeComponent sets it to null.
            installationCertificateControl.InstalationCertificate = instance.InstallationCertificate;
            // Loading the certificate is not a user change, so the page starts clean.
            page.Dirty = false;
        }

        bool IPropertyPageControl.OnMMCApply()
        {
            // Nothing is written back, so apply never blocks the sheet.
            return true;
        }

        string IPropertyPageControl.MMCGetTitle()
        {
            return "Installation Info";
        }

        #endregion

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
            this.installationCertificateControl = new GalteMex.ActiveDirectory.GUI.InstallationCertificateControl();
            this.SuspendLayout();
            // 
            // installationCertificateControl
            // 
            this.installationCertificateControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.installationCertificateControl.InstalationCertificate = null;
            this.installationCertificateControl.Location = new System.Drawing.Point(0, 0);
            this.installationCertificateControl.Name = "installationCertificateControl";
            this.installationCertificateControl.Size = new System.Drawing.Size(700, 300);
            this.installationCertificateControl.TabIndex = 0;
            // 
            // InstallationInfoPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.installationCertificateControl);
            this.Margin = new System.Windows.Forms.Padding(2);
            this.Name = "InstallationInfoPage";
            this.Size = new System.Drawing.Size(700, 300);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
