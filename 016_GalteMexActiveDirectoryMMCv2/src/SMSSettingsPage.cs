/*
 * Edits the two-phase SMS settings as lines of "key|value" text. OnMMCInitialise reads them from
 * the partition's config set, or from a fixed file when that setting is absent, and fills the
 * controls and the SMPPSettings dictionary. OnMMCApply writes the same text through writeData to
 * both the config set and the file, then restarts the "GalteMex SMS" service on a background
 * thread. Every change handler sets both the local dirty flag and page.Dirty, so page must be
 * assigned before any of them run. Keys the form has no control for pass through SMPPSettings, so
 * they survive a load and save round trip.
 */
using System;
using System.Windows.Forms;
using System.IO;
using log4net;
using GalteMex.ActiveDirectory.Library;
using System.Collections.Generic;
using System.Threading;
using System.ServiceProcess;
using GalteMex.ActiveDirectory.GUI;

namespace GalteMex.ActiveDirectory.MMCv2
{
    public partial class SMSSettingsPage : UserControl, IPropertyPageControl
    {
        private bool dirty = false;
        /// <summary>
        /// Supplies Partition.ConfigSet, the store read on load and written on apply.
        /// </summary>
        public TokensContainer tokensContainer { get; set; }
        /// <summary>
        /// Hosting property page; the constructor does not set it, so the owner must assign it
        /// before OnMMCInitialise or any edit, because those paths write page.Dirty.
        /// </summary>
        public TokenPropertyPage page { get; set; }
        #region Interface Implementation
        /// <summary>
        /// Holds every key the load loop does not recognise, plus the pre-seeded SMPP, HTTP, SMTP
        /// and SendFlags keys; shared by reference with NamedPipeDialog and written back verbatim
        /// by writeData.
        /// </summary>
        private Dictionary<String, String> SMPPSettings;

        //Restarter ends up and a race condition where the service restarts multiple times. This fixes that.
        AutoResetEvent smsRestarter = new AutoResetEvent(true);

        public SMSSettingsPage(TokensContainer container)
        {
            tokensContainer = container;
            InitializeComponent();
        }

        string IPropertyPageControl.MMCGetTitle()
        {
            return "Two-Phase";
        }

        private void label1_Click(object sender, EventArgs e)
        {

        }

        private void textBox1_TextChanged(object sender, EventArgs e)
        {
            dirty = true;
            page.Dirty = true;
        }

        void IPropertyPageControl.OnMMCInitialise()
        {
            // Pre-seeding with empty strings makes writeData always emit these keys, as "NULL",
            // even when the stored settings lack them.
            SMPPSettings = new Dictionary<String, String>();
            SMPPSettings["SMPPUsername"] = "";
            SMPPSettings["SMPPPassword"] = "";
            SMPPSettings["SMPPDestIP"] = "";
            SMPPSettings["SMPPPort"] = "";
            SMPPSettings["SMPPTimeoutMin"] = "";
            SMPPSettings["SMPPSourcePhone"] = "";


            SMPPSettings["HTTPUser"] = "";
            SMPPSettings["HTTPPass"] = "";
            SMPPSettings["HTTPAPI"] = "";

            SMPPSettings["SMTPServer"] = "";
            SMPPSettings["SMTPPort"] = "";
            SMPPSettings["SMTPFromAdd"] = "";
            SMPPSettings["SMTPFromName"] = "";

            SMPPSettings["SendFlags"] = "";


            bool actualEnabledSetting = false;
            try
            {
                String[] data;
                // A null result means no setting in the config set, so the fixed text file is read
                // instead; splitting on both CR and LF with empty entries removed drops the blank
                // lines that CRLF endings would leave.
                byte[] settings = tokensContainer.Partition.ConfigSet.GetPublicSetting("SMS-settings");
                if (settings != null)
                    data = System.Text.Encoding.UTF8.GetString(settings).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                else
                    data = File.ReadAllLines(@"C:\Program Files\GalteMex\RADIUS Plugin\SMS-settings.txt");


                foreach (String inputString in data)
                {
                    String[] line = inputString.Split(new char[] { '|' });
                    // Lines with no value field, such as a bare "EndpointData" or "ADVals" written
                    // for an empty value, are skipped here.
                    if (line.Length < 2)
                    {
                        continue;
                    }

                    if(line[0] == "Enabled")
                    {
                        if (line[1] == "True")
                        {
                            actualEnabledSetting = true;
                            // Setting Checked to true raises checkBox1_CheckedChanged, which
                            // probes for the service and may uncheck the box again;
                            // actualEnabledSetting keeps the stored value for the comparison at
                            // the end.
                            checkBox1.Checked = true;
                        }
                        else
                        {
                            actualEnabledSetting = false;
                            checkBox1.Checked = false;
                        }
                    }
                    else if (line[0] == "EndpointData")
                        fileName.Text = line[1];
                    else if (line[0] == "ResponseCode")
                    {
                        // IndexOf returns -1 for an unknown name, leaving no selection; the
                        // default is applied after the loop.
                        responseType.SelectedIndex = responseType.Items.IndexOf(line[1]);
                    }
                    else if (line[0] == "SMSFormat")
                    {
                        // Only the first field is shown; the phone and email source fields that
                        // writeData appends after it are not read back here.
                        SMSFormat.Text = line[1];
                    }
                    else if (line[0] == "ADVals")
                    {
                        // For "ADVals|mail|mobile" the list receives mail and mobile; the key
                        // itself is skipped.
                        foreach (String l in line)
                        {
                            if (l == "ADVals")
                                continue;
                            ADPropertyList.Items.Add(l);
                        }
                    }
                    else if (line[0] == "Limits")
                    {
                        // For "Limits|60:5|300:10|3600:20|86400:0" each field is split on ':' and
                        // the count after it is taken, giving 5, 10, 20 and 0. These controls keep
                        // the NumericUpDown default range of 0 to 100, so a larger value throws
                        // and ends loading through the catch below.
                        minuteRate.Value = Convert.ToDecimal(line[1].Split(new char[] { ':' })[1]);
                        fiveMinuteRate.Value = Convert.ToDecimal(line[2].Split(new char[] { ':' })[1]);
                        hourRate.Value = Convert.ToDecimal(line[3].Split(new char[] { ':' })[1]);
                        dayRate.Value = Convert.ToDecimal(line[4].Split(new char[] { ':' })[1]);
                    }
                    else if (line[0] == "Timeout")
                        timeoutBox.Text = line[1];
                    else if (line[0] == "Endpoint") //Must come after all SMPP/HTTP local option reads
                    {
                        //Changing a combobox's SelectedIndex will automatically cause its SelectedIndexChanged to fire, even if its the same
                        endpointType.SelectedIndex = 1;
                        // The line above selects index 1, NamedPipe, whatever follows "Endpoint|",
                        // and the combo stays disabled so the type cannot be changed here. The
                        // explicit handler call lays out the endpoint controls.
                        endpointType.Enabled = false;
                        endpointType_SelectedIndexChanged(null, null);
                    }
                    else
                    {
						// A stored "NULL" maps back to an empty string, matching writeData, which
						// writes "NULL" for empty values.
						if(line[1] == "NULL")
							SMPPSettings[line[0]] = "";
						else
							SMPPSettings[line[0]] = line[1];
                    }
                }
            }
            catch (Exception)
            {
            }

            // Called directly because assigning the same Checked value raises no event, and the
            // enable or disable state of the controls must still be applied.
            checkBox1_CheckedChanged(null, null);
            // Clears the dirty marks that the loading assignments and handler calls set above.
            dirty = false;
            page.Dirty = false;
            // Index 2 is "AccessChallenge", which is selected only when ResponseCode left no
            // selection. Changing it also raises
            // responseType_SelectedIndexChanged, which marks the page dirty again after the reset
            // just above.
            if (responseType.SelectedIndex < 0)
                responseType.SelectedIndex = 2;
            // If the stored setting was True but the service probe unchecked the box, the page
            // stays dirty so an apply will store False.
            if (actualEnabledSetting != checkBox1.Checked)
            {
                dirty = true;
                page.Dirty = true;
            }
        }

        /// <summary>
        /// Returns the default only when the key is absent; a present key with an empty value
        /// returns "". For example, with no DestPhoneADSource key the result is "[mobile]".
        /// </summary>
        private String getSettingString(String settingKey, String defaultValue)
        {
            if (SMPPSettings.ContainsKey(settingKey))
                return SMPPSettings[settingKey];
            return defaultValue;
        }

        /// <summary>
        /// Writes in the order the loader expects and closes the writer, which flushes it; callers
        /// must not write to it afterwards.
        /// </summary>
        private void writeData(ref StreamWriter sw)
        {
            sw.WriteLine("Enabled|{0}", checkBox1.Checked);
            sw.WriteLine("Endpoint|{0}", (String)endpointType.SelectedItem);
            // FileOutput with a path writes it; NamedPipe with no text writes the default pipe
            // path; any other case writes a bare "EndpointData", which the loader skips.
            if (fileName.Text != "" && endpointType.SelectedIndex == 0)
                sw.WriteLine("EndpointData|{0}", fileName.Text);
            else if (endpointType.SelectedIndex == 1)
            {
                if (fileName.Text == "")
                    sw.WriteLine(@"EndpointData|\\.\pipe\galtemex-sms");
                else
                    sw.WriteLine("EndpointData|{0}", fileName.Text);
            }
            else
                sw.WriteLine("EndpointData");
            sw.WriteLine("ResponseCode|{0}", (String)responseType.SelectedItem);
            // The two trailing fields carry the AD sources for the destination phone and email,
            // defaulting to [mobile] and [email].
            sw.WriteLine("SMSFormat|{0}|{1}|{2}", SMSFormat.Text, getSettingString("DestPhoneADSource", "[mobile]"), getSettingString("DestEmailADSource", "[email]"));
            // The prefixes are window lengths in seconds; on load only the part after each ':' is
            // read.
            sw.WriteLine("Limits|60:{0}|300:{1}|3600:{2}|86400:{3}", minuteRate.Value, fiveMinuteRate.Value, hourRate.Value, dayRate.Value);
            sw.WriteLine("Timeout|{0}", timeoutBox.Text);

            foreach (String key in SMPPSettings.Keys) {
                // Writes every pass-through key, turning empty values into "NULL" so that the
                // field is never empty.
                sw.WriteLine(key + "|" + ((SMPPSettings[key] == "") ? "NULL" : SMPPSettings[key]));
            }

            // With an empty list only "ADVals" is written, which the loader skips as having no
            // value.
            sw.Write("ADVals");
            foreach (String x in ADPropertyList.Items)
                sw.Write("|" + x);
            sw.WriteLine();
            sw.Close();

        }

        bool IPropertyPageControl.OnMMCApply()
        {
         
            // The same text is produced twice, once into memory for the config set and once into
            // the file, because writeData closes its writer.
            MemoryStream ms = new MemoryStream();
            StreamWriter sw = new StreamWriter(ms);

            writeData(ref sw);

            tokensContainer.Partition.ConfigSet.SetPublicSetting("SMS-settings", ms.GetBuffer());
            ms.Close();

            sw = File.CreateText(@"C:\Program Files\GalteMex\RADIUS Plugin\SMS-settings.txt");
            writeData(ref sw);

            page.Dirty = false;
            dirty = false;
            #region Restart SMS Service
            //Have to wait for 'one' synchronisation mechanism inside this thread in case multiple adapter instances have the configured online.

            if (smsRestarter.WaitOne(0))
            {
                // WaitOne(0) takes the initially signalled event without blocking, so a second
                // apply during a running restart skips the restart; the finally block signals it
                // again, including after the early return.
                Thread restartThread = new Thread(() =>
                {
                    ServiceController smsService = new ServiceController("GalteMex SMS");
                    try
                    {
                        try
                        {
                            // Reading Status throws when the service is not installed, in which
                            // case the restart is abandoned quietly.
                            var throwaway = smsService.Status;
                        }
                        catch
                        {
                            return;
                        }
                        if (smsService.Status == ServiceControllerStatus.Running)
                        {
                            smsService.Stop();
                            smsService.WaitForStatus(ServiceControllerStatus.Stopped);
                        }
                        smsService.Start();
                        smsService.WaitForStatus(ServiceControllerStatus.Running);
                    }
                    catch (Exception e)
                    {
                        // Shown from the worker thread.
                        MessageBox.Show("Attempted to restart GalteMex SMS Service however an exception was thrown\r\n" +
                            "Exception : " + e.Message + "\r\nStack Trace : " + e.StackTrace);
                    }
                    finally
                    {
                        smsRestarter.Set();
                    }
                });
                restartThread.Start();
            }
            #endregion
            return true;
        }

        #endregion

        private void listView1_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        private void groupBox3_Enter(object sender, EventArgs e)
        {

        }

        private void endpointType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The default branch covers "Port" and no selection, hiding the path controls and
            // showing the unavailable notice.
            switch ((String)endpointType.SelectedItem)
            {
                case "FileOutput":
                    fileName.Visible = true;
                    fileSelectionButton.Visible = true;
                    fileNameLabel.Visible = true;
                    fileNameLabel.Text = "Output File";
                    namedPipeSettingsButton.Visible = false;
                    endpointUnavailableLabel.Visible = false;
                    break;
                case "NamedPipe":
                    fileName.Visible = true;
                    fileSelectionButton.Visible = false;
                    fileNameLabel.Visible = true;
                    fileNameLabel.Text = "Output Pipe";
                    namedPipeSettingsButton.Visible = true;
                    endpointUnavailableLabel.Visible = false;
                    break;



                default:
                    fileName.Visible = false;
                    fileSelectionButton.Visible = false;
                    fileNameLabel.Visible = false;
                    namedPipeSettingsButton.Visible = false;
                    endpointUnavailableLabel.Visible = true;
                    break;
            }
            dirty = true;
            page.Dirty = true;
        }

        private void fileSelectionButton_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog f = new FolderBrowserDialog();
            if (f.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // A chosen folder such as C:\Out becomes C:\Out\smsdemo.txt; cancelling leaves the
                // path and dirty state unchanged.
                fileName.Text = f.SelectedPath + @"\smsdemo.txt";
                dirty = true;
                page.Dirty = true;
            }
        }

        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            dirty = true;
            page.Dirty = true;
            if (checkBox1.Checked)
            {
                
                // The service is probed by reading Status, which throws if no service of that name
                // exists.
                ServiceController controller = new ServiceController("GalteMex SMS");
                try
                {
                    var throwaway = controller.Status;
                }
                catch
                {
                    controller = null;
                }
                if (controller == null)
                {
                    MessageBox.Show("Cannot find GalteMex SMS Service on this machine. You will need to install it first before activating Two-Phase Authentication", "Warning - Cannot find GalteMex SMS Service", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Unchecking raises this handler again, which runs the else branch and
                    // disables the controls.
                    checkBox1.Checked = false;
                    return;
                }
                
                // The label is regular when enabled and bold when disabled.
                checkBox1.Font = new System.Drawing.Font(checkBox1.Font, System.Drawing.FontStyle.Regular);
                SMSFormat.Enabled = true;
                responseType.Enabled = true;
                
                timeoutBox.Enabled = true;
                
                minuteRate.Enabled = true;
                fiveMinuteRate.Enabled = true;
                hourRate.Enabled = true;
                dayRate.Enabled = true;
                ADPropertyList.Enabled = true;
                ADPropertyList.BackColor = System.Drawing.Color.White;
                fileName.Enabled = true;
                fileSelectionButton.Enabled = true;
                comboADAdd.Enabled = true;
                AddButton.Enabled = true;
                RemoveButton.Enabled = true;
            }
            else
            {
                checkBox1.Font = new System.Drawing.Font(checkBox1.Font, System.Drawing.FontStyle.Bold);
                SMSFormat.Enabled = false;
                responseType.Enabled = false;
              
                timeoutBox.Enabled = false;
               
                minuteRate.Enabled = false;
                fiveMinuteRate.Enabled = false;
                hourRate.Enabled = false;
                dayRate.Enabled = false;
                ADPropertyList.Enabled = false;
                ADPropertyList.BackColor = System.Drawing.Color.LightGray;
                fileName.Enabled = false;
                fileSelectionButton.Enabled = false;
                comboADAdd.Enabled = false;
                AddButton.Enabled = false;
                RemoveButton.Enabled = false;
            }

        }

        private void RemoveButton_Click(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, so the click does nothing.
            if (ADPropertyList.SelectedIndex < 0 || ADPropertyList.SelectedIndex >= ADPropertyList.Items.Count)
                return;
            ADPropertyList.Items.RemoveAt(ADPropertyList.SelectedIndex);
            dirty = true;
            page.Dirty = true;
        }

        private void AddButton_Click(object sender, EventArgs e)
        {
            // SelectedItem is null while the combo still shows only its placeholder text. Adding
            // the same attribute twice lists it twice.
            if (comboADAdd.SelectedItem == null)
                return;
            ADPropertyList.Items.Add((String)comboADAdd.SelectedItem);
            dirty = true;
            page.Dirty = true;
        }

        private void responseType_SelectedIndexChanged(object sender, EventArgs e)
        {
            dirty = true;
            page.Dirty = true;
        }

        private void hourRate_ValueChanged(object sender, EventArgs e)
        {
            dirty = true;
            page.Dirty = true;
        }

        private void label10_Click(object sender, EventArgs e)
        {

        }

        private void groupBox2_Enter(object sender, EventArgs e)
        {

        }

        private void timeoutBox_TextChanged(object sender, EventArgs e)
        {
            dirty = true;
            page.Dirty = true;
        }

        private void minuteRate_ValueChanged(object sender, EventArgs e)
        {
            dirty = true;
            page.Dirty = true;
        }

        private void fiveMinuteRate_ValueChanged(object sender, EventArgs e)
        {
            dirty = true;
            page.Dirty = true;
        }

        private void dayRate_ValueChanged(object sender, EventArgs e)
        {
            dirty = true;
            page.Dirty = true;
        }

        private void label2_Click(object sender, EventArgs e)
        {

        }

        private void namedPipeSettingsButton_Click(object sender, EventArgs e)
        {
            // The dialog receives SMPPSettings by reference and may change its entries; the page
            // is marked dirty whatever the dialog result.
            NamedPipeDialog npDialog = new NamedPipeDialog(ref SMPPSettings);
            npDialog.ShowDialog();
            dirty = true;
            page.Dirty = true;
        }

        private void SMSSettingsPage_Load(object sender, EventArgs e)
        {

        }
    }
}
