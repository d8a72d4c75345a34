/*
 * Shows the licensing status stored for the configuration set of the root container's partition.
 * Setting RootTokensContainer clears the labels and the link, then reads the status and fills them
 * in. Clicking the link opens the status's action URL.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.Library;
using GalteMex.ActiveDirectory.Library.Licensing;

namespace GalteMex.ActiveDirectory.GUI
{
    /// <summary>
    /// Shows the stored licensing status of the configuration set that holds the given root
    /// tokens container, with the action link the status names.
    /// </summary>
    public class LicenseInfoControl : UserControl
    {
        private TokensContainer rootTokensContainer;
        private string actionUrl;

        protected Label lblShortMessage;
        protected Label lblMesssage;
        private LinkLabel lnkAction;

        public LicenseInfoControl()
        {
            InitializeComponent();
        }

        public TokensContainer RootTokensContainer
        {
            get { return rootTokensContainer; }
            set
            {
                rootTokensContainer = value;
                ShowStatus();
            }
        }

        private void ShowStatus()
        {
            // Everything is reset first, so a null container or a failed read never leaves the
            // previous status on screen.
            lblShortMessage.Text = "";
            lblMesssage.Text = "";
            lnkAction.Visible = false;
            if (rootTokensContainer == null)
                return;

            try
            {
                // A new Licensing object is built from the partition's configuration set on each
                // call, and only the stored status is read.
                LicensingStatus status = new GalteMex.ActiveDirectory.Library.Licensing.Licensing(rootTokensContainer.Partition.ConfigSet).GetStoredLicensingStatus();
                lblShortMessage.Text = "Licensing status: " + status.ShortMessage;
                lblMesssage.Text = status.Message;
                actionUrl = status.ActionUrl;
                lnkAction.Text = status.ActionText ?? "";
                // The link is shown only when both its text and its URL are non-empty.
                lnkAction.Visible = !string.IsNullOrEmpty(status.ActionText) && !string.IsNullOrEmpty(actionUrl);
            }
            catch (Exception ex)
            {
                // Any failure is shown in the control instead of being passed up, and the full
                // exception text goes into the message label.
                lblShortMessage.Text = "Licensing status: Error";
                lblMesssage.Text = ex.ToString();
            }
        }

        private void lnkAction_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Process.Start passes the URL to the shell, which opens it with the default handler,
            // for example a browser.
            Process.Start(actionUrl);
        }

        private void InitializeComponent()
        {
            this.lblShortMessage = new Label();
            this.lblMesssage = new Label();
            this.lnkAction = new LinkLabel();
            this.SuspendLayout();
            // 
            // lblShortMessage
            // 
            this.lblShortMessage.AutoSize = true;
            this.lblShortMessage.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblShortMessage.Location = new Point(20, 20);
            this.lblShortMessage.Name = "lblShortMessage";
            // 
            // lblMesssage
            // 
            this.lblMesssage.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.lblMesssage.Location = new Point(20, 46);
            this.lblMesssage.Name = "lblMesssage";
            this.lblMesssage.Size = new Size(554, 80);
            // 
            // lnkAction
            // 
            this.lnkAction.AutoSize = true;
            this.lnkAction.Location = new Point(20, 134);
            this.lnkAction.Name = "lnkAction";
            this.lnkAction.Visible = false;
            this.lnkAction.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lnkAction_LinkClicked);
            // 
            // LicenseInfoControl
            // 
            this.Controls.Add(this.lblShortMessage);
            this.Controls.Add(this.lblMesssage);
            this.Controls.Add(this.lnkAction);
            this.Name = "LicenseInfoControl";
            this.Size = new Size(594, 182);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
