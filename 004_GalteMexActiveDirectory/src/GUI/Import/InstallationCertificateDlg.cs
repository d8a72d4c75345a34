/*
 * A dialog filled entirely by an InstallationCertificateControl, which shows the certificate bytes
 * given to its constructor.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GalteMex.ActiveDirectory.GUI.Import
{
    public class InstallationCertificateDlg : Form
    {
        private IContainer components;
        private InstallationCertificateControl installationCertificateControl1;

        public InstallationCertificateDlg( byte[] certBytes )
        {
            InitializeComponent();
            // This must come after InitializeComponent, which sets the certificate to null and
            // would otherwise clear these bytes.
            installationCertificateControl1.InstalationCertificate = certBytes;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.installationCertificateControl1 = new InstallationCertificateControl();
            this.SuspendLayout();
            // 
            // installationCertificateControl1
            // 
            this.installationCertificateControl1.Dock = DockStyle.Fill;
            this.installationCertificateControl1.InstalationCertificate = null;
            this.installationCertificateControl1.Location = new Point(0, 0);
            this.installationCertificateControl1.Name = "installationCertificateControl1";
            this.installationCertificateControl1.Size = new Size(367, 365);
            this.installationCertificateControl1.TabIndex = 0;
            // 
            // InstallationCertificateDlg
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(367, 365);
            this.Controls.Add(this.installationCertificateControl1);
            this.Icon = GUIResources.galtemex_logo;
            this.Margin = new Padding(2, 2, 2, 2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "InstallationCertificateDlg";
            this.ShowInTaskbar = false;
            this.Text = "Installation Certificate";
            this.ResumeLayout(false);
        }
    }
}
