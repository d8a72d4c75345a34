/*
 * Shows a certificate given as raw bytes. Setting the property stores the bytes and refills the
 * labels and the PEM box at once, or clears them all for null. The caption and value label rows
 * are built in code by AddRow during InitializeComponent.
 */
using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.Library;

namespace GalteMex.ActiveDirectory.GUI
{
    /// <summary>
    /// Shows the installation certificate: subject, issuer, validity, thumbprint and the PEM text.
    /// Empty when no certificate is set.
    /// </summary>
    public class InstallationCertificateControl : UserControl
    {
        private byte[] certificate;

        private TableLayoutPanel table;
        private Label lblSubject;
        private Label lblIssuer;
        private Label lblValidFrom;
        private Label lblValidTo;
        private Label lblThumbprint;
        private TextBox txtPem;

        public InstallationCertificateControl()
        {
            InitializeComponent();
        }

        public byte[] InstalationCertificate
        {
            get { return certificate; }
            set
            {
                certificate = value;
                ShowCertificate();
            }
        }

        private void ShowCertificate()
        {
            if (certificate == null)
            {
                // Null clears every field, so setting the property to null resets the control.
                lblSubject.Text = lblIssuer.Text = lblValidFrom.Text = lblValidTo.Text = lblThumbprint.Text = "";
                txtPem.Text = "";
                return;
            }

            // The bytes are parsed again on every set. Bytes that X509Certificate2 cannot parse
            // make it throw out of the property setter.
            var cert = new X509Certificate2(certificate);
            lblSubject.Text = cert.Subject;
            lblIssuer.Text = cert.Issuer;
            lblValidFrom.Text = cert.NotBefore.ToString();
            lblValidTo.Text = cert.NotAfter.ToString();
            lblThumbprint.Text = cert.ThumbprintSha1WithSpaces();
            // The PEM line ends are turned into platform newlines, so the multiline box shows one
            // line per PEM line.
            txtPem.Text = certificate.CertificateToPEM().Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
        }

        /// <summary>
        /// Puts the caption in column 0 and an empty auto-sized label in column 1 of the given row,
        /// and returns that label so it can be filled later.
        /// </summary>
        private Label AddRow(int row, string caption)
        {
            table.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
            var value = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
            table.Controls.Add(value, 1, row);
            return value;
        }

        /// <summary>
        /// The table has to exist before the AddRow calls. txtPem is added before the table, so the
        /// top-docked table is laid out first and the box that fills the control gets the remaining
        /// space.
        /// </summary>
        private void InitializeComponent()
        {
            this.table = new TableLayoutPanel();
            this.txtPem = new TextBox();
            this.SuspendLayout();
            // 
            // table
            // 
            this.table.AutoSize = true;
            this.table.ColumnCount = 2;
            this.table.Dock = DockStyle.Top;
            this.table.Name = "table";
            this.table.Padding = new Padding(6);
            this.lblSubject = AddRow(0, "Subject:");
            this.lblIssuer = AddRow(1, "Issuer:");
            this.lblValidFrom = AddRow(2, "Valid from:");
            this.lblValidTo = AddRow(3, "Valid to:");
            this.lblThumbprint = AddRow(4, "Thumbprint:");
            this.lblSubject.Name = "lblSubject";
            // 
            // txtPem
            // 
            this.txtPem.Dock = DockStyle.Fill;
            this.txtPem.Font = new Font(FontFamily.GenericMonospace, 8F);
            this.txtPem.Multiline = true;
            this.txtPem.Name = "txtPem";
            this.txtPem.ReadOnly = true;
            this.txtPem.ScrollBars = ScrollBars.Vertical;
            // 
            // InstallationCertificateControl
            // 
            this.Controls.Add(this.txtPem);
            this.Controls.Add(this.table);
            this.Name = "InstallationCertificateControl";
            this.Size = new Size(367, 365);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
