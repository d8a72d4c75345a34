/*
 * Modal error dialog for one exception. The constructor fills the label with the message chain and
 * the read-only box with the full ToString. Show opens the dialog over an owner until OK, Enter or
 * Escape closes it.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace GalteMex.ExceptionMessageBox
{
    /// <summary>
    /// Shows an exception: the messages of the exception and its inner exceptions, and the full
    /// details (ToString) below, with a button that copies the details to the clipboard.
    /// </summary>
    public class ExceptionMessageBox : Form
    {
        private PictureBox picIcon;
        private Label lblMessage;
        private TextBox txtDetails;
        private Button btnCopy;
        private Button btnOK;

        public ExceptionMessageBox(Exception exception)
        {
            InitializeComponent();
            lblMessage.Text = MessageChain(exception);
            // ToString may mix CRLF and lone LF. Folding both to LF and then to
            // Environment.NewLine makes every break show in the multiline TextBox; for example
            // "a\nb" becomes "a\r\nb" on Windows. A null exception gives empty details.
            txtDetails.Text = exception == null ? "" : exception.ToString().Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
        }

        /// <summary>
        /// Shows the box modally over the owner, as the exception message box its callers name does.
        /// </summary>
        public new DialogResult Show(IWin32Window owner)
        {
            // Hides Form.Show(owner), which would open the form modeless, so callers get the
            // DialogResult back.
            return ShowDialog(owner);
        }

        /// <summary>
        /// The message of the exception, then each inner exception's message on its own line.
        /// </summary>
        private static string MessageChain(Exception exception)
        {
            var sb = new StringBuilder();
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                if (sb.Length > 0)
                    sb.AppendLine();
                sb.Append(e.Message);
            }
            return sb.ToString();
        }

        private void btnCopy_Click(object sender, EventArgs e)
        {
            // Clipboard.SetText rejects an empty string, so empty details are copied as a single
            // space.
            Clipboard.SetText(txtDetails.Text.Length > 0 ? txtDetails.Text : " ");
        }

        private void InitializeComponent()
        {
            picIcon = new PictureBox();
            lblMessage = new Label();
            txtDetails = new TextBox();
            btnCopy = new Button();
            btnOK = new Button();
            SuspendLayout();
            // 
            // picIcon
            // 
            picIcon.Image = SystemIcons.Error.ToBitmap();
            picIcon.Location = new Point(12, 12);
            picIcon.Size = new Size(32, 32);
            picIcon.SizeMode = PictureBoxSizeMode.StretchImage;
            // 
            // lblMessage
            // 
            lblMessage.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblMessage.Location = new Point(56, 12);
            lblMessage.Name = "lblMessage";
            lblMessage.Size = new Size(416, 80);
            // 
            // txtDetails
            // 
            txtDetails.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            txtDetails.Location = new Point(12, 100);
            txtDetails.Multiline = true;
            txtDetails.Name = "txtDetails";
            txtDetails.ReadOnly = true;
            txtDetails.ScrollBars = ScrollBars.Both;
            txtDetails.Size = new Size(460, 200);
            txtDetails.TabIndex = 2;
            txtDetails.WordWrap = false;
            // 
            // btnCopy
            // 
            btnCopy.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnCopy.Location = new Point(12, 310);
            btnCopy.Name = "btnCopy";
            btnCopy.Size = new Size(120, 23);
            btnCopy.TabIndex = 1;
            btnCopy.Text = "Copy to clipboard";
            btnCopy.Click += btnCopy_Click;
            // 
            // btnOK
            // 
            btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnOK.DialogResult = DialogResult.OK;
            btnOK.Location = new Point(397, 310);
            btnOK.Name = "btnOK";
            btnOK.Size = new Size(75, 23);
            btnOK.TabIndex = 0;
            btnOK.Text = "OK";
            // 
            // ExceptionMessageBox
            // 
            AcceptButton = btnOK;
            CancelButton = btnOK;
            ClientSize = new Size(484, 345);
            Controls.Add(picIcon);
            Controls.Add(lblMessage);
            Controls.Add(txtDetails);
            Controls.Add(btnCopy);
            Controls.Add(btnOK);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ExceptionMessageBox";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Error";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
