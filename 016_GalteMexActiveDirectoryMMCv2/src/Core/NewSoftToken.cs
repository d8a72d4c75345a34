/*
 * Shows a newly issued soft-token provisioning URL for one picked user and lets the operator copy
 * it, send it by mail or SMS, and then accept it with Assign or drop it with Discard. The
 * constructor reads the email subject, body template and link lifetime from the container's
 * configuration set as public settings. It also starts a one-second timer that counts down to the
 * link's expiry, and when the link expires the timer stops and Assign is disabled. The Email
 * Settings tab edits the subject and template; saving writes them back to the same settings and
 * refreshes the cached values that the mail sender uses.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using GalteMex.ActiveDirectory.GUI;
using GalteMex.ActiveDirectory.Library;
using GalteMex.SoftTokens.Hosted.Sms;

namespace GalteMex.ActiveDirectory.MMCv2.Core
{
    internal partial class NewSoftToken : Form
    {
        private readonly string _tokenUrl;
        private readonly PickedUser _user;
        private readonly TokensContainer _container;

        /// <summary>
        /// Last loaded or saved subject and template text. Sending mail uses these values, not
        /// unsaved edits still sitting in the text boxes.
        /// </summary>
        private string _emailBody;
        private string _emailSubject;

        /// <summary>
        /// Names of public settings in the partition's config set. All three are read in the
        /// constructor, and the body and subject are written back when Save is clicked.
        /// </summary>
        private readonly string _emailBodySettingName = "SoftTokenEmailBody";
        private readonly string _emailSubjectSettingName = "SoftTokenEmailSubject";
        private readonly string _linkExpirySettingName = "SoftTokenLinkExpiry";

        /// <summary>
        /// Absolute UTC moment at which the URL stops being accepted, fixed once in the
        /// constructor.
        /// </summary>
        private readonly DateTime _linkExpiry;
        private readonly string _explanation = "The URL above needs to be opened on user's device. It expires in ";
        
        /// <summary>
        /// Set while Discard restores the saved text, so the TextChanged handlers fired by those
        /// Text setters do not re-enable the buttons.
        /// </summary>
        private bool _bDiscarding = false;
                    
        public NewSoftToken(PickedUser user, string tokenUrl, TokensContainer container)
        {
            InitializeComponent();

            txtURL.Text = tokenUrl;

            _tokenUrl = tokenUrl;
            _user = user;
            _container = container;

            // A missing email or mobile number is shown as "<not set>" instead of being left
            // blank.
            txtUser.Text = "{0}, email:{1}, mobile:{2}".F(_user.DisplayName, _user.Email ?? "<not set>", _user.Mobile ?? "<not set>");

            // Mail sending is enabled only if a mailto key exists under HKEY_CLASSES_ROOT, because
            // the send button hands a mailto URI to the shell.
            using (var hkMailto = Registry.ClassesRoot.OpenSubKey("mailto"))
                btnSendViaEmail.Enabled = (hkMailto != null);

            timer1.Enabled = true;
            timer1.Interval = 1000;
            timer1.Tick += timer1_Tick;

            try
            {
                // The SMS button appears only when settings exist and the SMS configuration is
                // valid. It is enabled only when the user has a mobile number, and any exception
                // while reading the settings hides it.
                btnSendViaSms.Visible = Utility.HasSettings() && Utility.SmsConfig.Valid;
                btnSendViaSms.Enabled = !String.IsNullOrWhiteSpace(_user.Mobile);
            }
            catch (Exception)
            {
                btnSendViaSms.Visible = false;
            }

            var configSet = _container.Partition.ConfigSet;
            MTPermissions mtParams = MTPerms.get(configSet);
            // Only users holding the modify-container permission may edit the subject and
            // template.
            txtEmailSubject.Enabled = txtEmailTemplate.Enabled = mtParams.hasModifyContainerPermission;

            // Stored values are UTF-8 bytes. When a setting is absent, the designer's default text
            // stays in place.
            var bytes = configSet.GetPublicSetting(_emailBodySettingName);
            if (bytes != null)
            {
                txtEmailTemplate.Text = Encoding.UTF8.GetString(bytes);
                txtEmailTemplate.Invalidate();
            }

            bytes = configSet.GetPublicSetting(_emailSubjectSettingName);
            if (bytes != null)
            {
                txtEmailSubject.Text = Encoding.UTF8.GetString(bytes);
                txtEmailSubject.Invalidate();
            }

            // Default lifetime of 20 minutes, kept unless a valid stored value replaces it.
            TimeSpan expiry = new TimeSpan(0, 20, 0);
            bytes = configSet.GetPublicSetting(_linkExpirySettingName);
            if (bytes != null)
            {
                // Resizing to exactly four bytes lets BitConverter read a uint: a shorter value is
                // zero-padded and a longer one is cut. For example, a single stored byte 30
                // becomes 30,0,0,0, which reads as 30 minutes on a little-endian machine.
                Array.Resize(ref bytes, 4);
                uint minutes = BitConverter.ToUInt32(bytes, 0);

                // A value above 1440 (24 hours) shows an error and keeps the 20-minute default.
                // Zero also keeps the default.
                if (minutes > 1440)
                    ShowError("Link expiry cannot be longer than 24 hours");
                else if (minutes > 0)
                    expiry = TimeSpan.FromMinutes(minutes);
            }

            _linkExpiry = DateTime.UtcNow + expiry;
            SetExplanationText(DateTime.UtcNow);

            // Assigning Text above fires the TextChanged handlers, which enable these buttons, so
            // they are switched off again once loading is done.
            btnSaveText.Enabled = false;
            btnDiscardText.Enabled = false;

            // Baseline that Discard restores and that the mail sender uses until the next save.
            _emailBody = txtEmailTemplate.Text;
            _emailSubject = txtEmailSubject.Text;
        }

        private void ShowError(string str)
        {
            lblError.Text = str;
            lblError.Visible = true;
        }

        /// <summary>
        /// Runs every second to refresh the countdown. Once the current time reaches the expiry, it
        /// disables Assign and stops the timer, so an expired URL cannot be accepted.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            DateTime now = DateTime.UtcNow;
          
            SetExplanationText(now);

            if (now >= _linkExpiry)
            {
                // stop counting
                btnAssign.Enabled = false;
                timer1.Enabled = false;
            }
        }

        /// <summary>
        /// Chooses the shortest format that still shows every part of the remaining time. For
        /// example, 20 minutes left gives "20:00", 65 minutes gives "01:05:00", and a day or more
        /// adds a days field.
        /// </summary>
        private void SetExplanationText(DateTime dtUtc)
        {
            if (dtUtc < _linkExpiry)
            {
                TimeSpan html = _linkExpiry - dtUtc;

                string str;   
                if (html.TotalDays >= 1)
                    str = html.ToString(@"dd\.hh\:mm\:ss"); // dd.hh:mm:ss
                else if (html.TotalHours >= 1)
                    str = html.ToString(@"hh\:mm\:ss"); // hh:mm:ss
                else
                    str = html.ToString(@"mm\:ss"); // mm:ss

                lblExplanation.Text = _explanation + str;
            }
            else
            {
                lblExplanation.Text = "This URL has expired. Please generate a new soft-token.";
            }

            lblExplanation.Invalidate();
        }

        /// <summary>
        /// Expose the checkbox states so the caller can preset or read them around showing the
        /// dialog.
        /// </summary>
        public bool GenerateAnother { 
            get { return chkGenerateAnother.Checked;  } 
            set { chkGenerateAnother.Checked = value; }
        }

        public bool CopyAutomatically {
            get { return chkCopyAutomatically.Checked; }
            set { chkCopyAutomatically.Checked = value; }
        }

        private void btnCopyToClipboard_Click(object sender, EventArgs e)
        {
            CopyToClipboard();            
        }

        /// <summary>
        /// Replaces each [URL] in the saved template with the token URL, and percent-escapes
        /// subject and body with Uri.EscapeDataString. It then opens the resulting mailto URI
        /// through the shell, which starts the registered mail client.
        /// </summary>
        private void btnSendViaEmail_Click(object sender, EventArgs e)
        {
            // if not set, the email will be empty
            var toAddress = _user.Email ?? "";
            var subject = _emailSubject ?? "";
            var body = Regex.Replace(_emailBody, @"\[URL\]", _tokenUrl); // replace the template placeholder with the token URL
            var uri = "mailto:{0}?subject={1}&body={2}".F(toAddress, Uri.EscapeDataString(subject), Uri.EscapeDataString(body));
                       
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                using (var proc = new Process())
                {
                    proc.StartInfo.UseShellExecute = true;
                    proc.StartInfo.FileName = uri;
                    proc.Start();
                }
            }
            catch (Exception ex)
            {
                // Prefers the inner exception's message when one exists, and falls back to "no
                // description" when the message is null.
                var exc = ex.InnerException == null ? ex : ex.InnerException;
                var str = exc.Message ?? "no description";
                Utility.Log(Utility.LogLevel.Error, "NewSoftToken", "btnSendViaEmail_Click", "Exception: " + str);

                MessageBox.Show("Failed to start email client. Error details: " + str, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Assign carries DialogResult OK, so accepting with the box ticked copies the URL as the
        /// form closes. Discard carries Cancel and never copies.
        /// </summary>
        private void NewSoftToken_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (DialogResult == DialogResult.OK && chkCopyAutomatically.Checked)
            {
                CopyToClipboard();
            }            
        }

        private void CopyToClipboard()
        {
            Clipboard.SetText(_tokenUrl);
        }

        /// <summary>
        /// True when the literal text [URL] appears anywhere in the template box.
        /// </summary>
        private bool EmailTemplateValid
        {
            get { return txtEmailTemplate.Text.IndexOf("[URL]") != -1; }
        }

        /// <summary>
        /// Copies the SMS settings into a Config, overriding the timeout only when it is non-zero
        /// and the host header only when it is non-blank. It then loads the XML template file and
        /// sends the URL to the user's mobile; a false result or any exception shows the same error
        /// box.
        /// </summary>
        private void btnSendViaSms_Click(object sender, EventArgs e)
        {
            var config = new Config();
            config.address_m = Utility.SmsConfig.ServerAddress;
            config.headers_m = Utility.SmsConfig.Headers;
            config.namespaces_m = Utility.SmsConfig.Namespaces;
            config.messageXPath_m = Utility.SmsConfig.MessageXPath;
            config.phoneNumberXPath_m = Utility.SmsConfig.PhoneNumberXPath;
            config.contentType_m = Utility.SmsConfig.ContentType;
            config.keepAlive_m = Utility.SmsConfig.KeepAlive;
            if (Utility.SmsConfig.Timeout != 0)
                config.timeout_m = Utility.SmsConfig.Timeout;
            if (!String.IsNullOrWhiteSpace(Utility.SmsConfig.HostHeader))
                config.hostHeader_m = Utility.SmsConfig.HostHeader;

            var xmlTemplateFile = Utility.SmsConfig.XmlTemplateFile;
            var xmlMessage = Utility.SmsConfig.XmlMessage;

            // Log messages from the SMS sender are routed back through LogWrapper.
            HostedSoftTokenSms.LogDelegate ld = this.LogWrapper;

            try
            {
                var xmlTemplate = System.Xml.Linq.XDocument.Load(xmlTemplateFile);
                var obj = new HostedSoftTokenSms(xmlTemplate, config, ld);

                Cursor.Current = Cursors.WaitCursor;
                bool bSent = obj.Send(_user.Mobile, _tokenUrl, xmlMessage);
                if (!bSent)
                    MessageBox.Show("Failed to send SMS.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                var exc = ex.InnerException == null ? ex : ex.InnerException;
                var str = exc.Message ?? "no description";
                Utility.Log(Utility.LogLevel.Error, "NewSoftToken", "btnSendViaSms_Click", "Exception: " + str);

                MessageBox.Show("Failed to send SMS.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Maps the SMS component's three log levels onto the application's own levels. Any other
        /// value throws ArgumentException.
        /// </summary>
        private void LogWrapper(HostedSoftTokenSms.LogLevel level, string component, string fun, string msg)
        {
            Utility.LogLevel llevel;

            switch(level)
            {
                case(HostedSoftTokenSms.LogLevel.Info):
                    llevel = Utility.LogLevel.Info;
                    break;
                case(HostedSoftTokenSms.LogLevel.Warning):
                    llevel = Utility.LogLevel.Warning;
                    break;
                case(HostedSoftTokenSms.LogLevel.Error):
                    llevel = Utility.LogLevel.Error;
                    break;
                default:
                    throw new ArgumentException("Unexpected LogLevel");
            }   

            Utility.Log(llevel, component, fun, msg);
        }

        /// <summary>
        /// Checks run in order: non-blank template, then non-blank subject, then presence of [URL];
        /// the first failure shows a warning and nothing is saved. On success, both texts are
        /// stored as UTF-8 bytes and become the new cached values.
        /// </summary>
        private void btnSaveText_Click(object sender, EventArgs e)
        {
            if (String.IsNullOrWhiteSpace(txtEmailTemplate.Text))
            {
                MessageBox.Show("The template cannot be empty.", "Invalid template", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }            
            if (String.IsNullOrWhiteSpace(txtEmailSubject.Text))
            {
                MessageBox.Show("The subject cannot be empty.", "Invalid subject", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!EmailTemplateValid)
            {
                MessageBox.Show("The placeholder [URL] is missing.", "Invalid template", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var ms = _container.Partition.ConfigSet;
            ms.SetPublicSetting(_emailBodySettingName, Encoding.UTF8.GetBytes(txtEmailTemplate.Text));
            ms.SetPublicSetting(_emailSubjectSettingName, Encoding.UTF8.GetBytes(txtEmailSubject.Text));

            _emailBody = txtEmailTemplate.Text;
            _emailSubject = txtEmailSubject.Text;

            btnSaveText.Enabled = false;
            btnDiscardText.Enabled = false;
        }

        /// <summary>
        /// The flag stays set while the Text setters run, so the resulting TextChanged events leave
        /// the buttons and background alone.
        /// </summary>
        private void btnDiscardText_Click(object sender, EventArgs e)
        {
            _bDiscarding = true;

            txtEmailTemplate.Text = _emailBody;
            txtEmailSubject.Text = _emailSubject;
            txtEmailSubject.Invalidate();
            txtEmailTemplate.Invalidate();

            btnSaveText.Enabled = false;
            btnDiscardText.Enabled = false;
            // Clears the pink warning background, which the TextChanged handler skipped because
            // the flag was set.
            txtEmailTemplate.BackColor = Color.White;

            _bDiscarding = false;
        }

        private void txtEmailSubject_TextChanged(object sender, EventArgs e)
        {
            if (_bDiscarding)
                return;

            btnSaveText.Enabled = true;
            btnDiscardText.Enabled = true;            
        }

        private void txtEmailTemplate_TextChanged(object sender, EventArgs e)
        {
            if (_bDiscarding)
                return;

            btnSaveText.Enabled = true;
            btnDiscardText.Enabled = true;
            // A pink background flags a template that lacks [URL] while the user is still editing.
            txtEmailTemplate.BackColor = EmailTemplateValid ? Color.White : Color.LightPink;
        }

        private void NewSoftToken_Load(object sender, EventArgs e)
        {

        }
    }
}
