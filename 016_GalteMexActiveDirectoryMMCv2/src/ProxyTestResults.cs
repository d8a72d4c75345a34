/*
 * Runs a RADIUS authentication test against the server, port and shared secret given to the
 * constructor, using the username and password typed into the form. Go starts doTest on a new
 * thread. doTest reads the text boxes and changes labels only through Invoke, so all UI work stays
 * on the form's thread while the network call runs off it. At the end of each test lastSuccess is
 * set for the caller; it stays null until a test finishes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Net.Radius;
using System.Net.Sockets;

namespace GalteMex.ActiveDirectory.MMCv2
{
    public partial class ProxyTestResults : Form
    {
        string server;
        int port;
        string sharedsecret;
        /// <summary>
        /// Set on the UI thread at the end of each test; true means a reply came back.
        /// </summary>
        public bool? lastSuccess = null;
        Thread t;

        public ProxyTestResults(string servera, int porta, string sharedsecreta)
        {
            InitializeComponent();
            server = servera;
            port = porta;
            sharedsecret = sharedsecreta;
        }

        private void ProxyTestResults_Load(object sender, EventArgs e)
        {
            this.ShowIcon = false;
        }

        private void Results_Click(object sender, EventArgs e)
        {

        }

        private void label2_Click(object sender, EventArgs e)
        {

        }

        private void button1_Click(object sender, EventArgs e)
        {
            Thread t = new Thread(doTest);
            t.Start();
        }

        private void textBox1_TextChanged(object sender, EventArgs e)
        {
            // Go is enabled only while both username and password are non-empty. textBox2's
            // handler reuses this check.
            if (textBox1.Text != null && textBox1.Text != "" && textBox2.Text != null && textBox2.Text != "")
            {
                button1.Enabled = true;
            }
            else
            {
                button1.Enabled = false;
            }
        }

        private void textBox2_TextChanged(object sender, EventArgs e)
        {
            textBox1_TextChanged(sender,e);
        }

        private void doTest()
        {
            try
            {
                string message = "";
                bool success = false;
                string user = null, pass = null;
                // Invoke blocks until the delegate has run, so user and pass are filled in before
                // the request below is built.
                this.Invoke((MethodInvoker)delegate
                {
                    button1.Enabled = false;
                    button1.Text = "[Testing]";
                    detailsText.Text = "Testing...";
                    resultsText.Text = "Testing...";
                    resultsText.ForeColor = Color.Black;
                    user = textBox1.Text;
                    pass = textBox2.Text;
                });
                try
                {
                    RadiusClient c;
                    // Port 1812 uses the two-argument constructor. Any other port is passed
                    // together with port + 1, for example 1645 and 1646.
                    if (port == 1812)
                    {
                        c = new RadiusClient(server, sharedsecret);
                    }
                    else
                    {
                        c = new RadiusClient(server, port, port + 1, sharedsecret, 1);
                    }
                    RadiusPacket access = c.Authenticate(user, pass);

                    RadiusPacket response = c.SendAndReceivePacket(access, 2);
                    // A null reply is turned into an exception, so it is reported through the same
                    // catch as network errors.
                    if (response == null)
                    {
                        throw new Exception("Can't contact remote radius server !");
                    }
                    message = message + response.Type.ToString() + "\n";

                    // Reached for any reply, whatever its Type, so an answer of any kind counts as
                    // success; detailsText shows only the Type name.
                    success = true;
                }
                catch (Exception eq1)
                {
                    try
                    {
                        SocketException sq1;
                        // Socket errors are sorted by code. TimedOut and AccessDenied get their
                        // own headings, other socket errors show only their message, and any other
                        // exception shows its full text.
                        if ((sq1 = eq1 as SocketException) != null && sq1.SocketErrorCode == SocketError.TimedOut)
                        {
                            message = message + "Timed out waiting for a RADIUS reply:\n";
                            message = message + sq1.Message;
                        }
                        else if ((sq1 = eq1 as SocketException) != null && sq1.SocketErrorCode == SocketError.AccessDenied)
                        {
                            message = message + "RADIUS request blocked:\n";
                            message = message + sq1.Message;
                        }
                        else if ((sq1 = eq1 as SocketException) != null)
                        {
                            message = message + "Miscellaneous socket error:\n";
                            message = message + sq1.Message + "\n";
                        }
                        else
                        {
                            message = message + "Other error:\n";
                            message = message + eq1.ToString() + "\n";
                        }
                    }
                    catch (Exception eq2)
                    {
                        // A failure while building the message is caught here, so the result still
                        // reaches the form.
                        message = message + "Error in error-handler:\n";
                        message = message + eq2.ToString() + "\n";
                    }
                }
                // Result labels, lastSuccess and the button are updated together on the UI thread.
                this.Invoke((MethodInvoker)delegate
                {
                    detailsText.Text = message;
                    if (success)
                    {
                        resultsText.Text = "Test Successful!";
                        resultsText.ForeColor = Color.Green;
                    }
                    else
                    {
                        resultsText.Text = "Test Failed.";
                        resultsText.ForeColor = Color.Red;
                    }
                    lastSuccess = success;
                    button1.Enabled = true;
                    button1.Text = "Go";
                });
            }
            catch (Exception)
            {
                // If an Invoke or anything else in the outer block fails, this still tries to
                // restore the Go button; any failure here is ignored.
                try
                {
                    this.Invoke((MethodInvoker)delegate
                    {
                        button1.Enabled = true;
                        button1.Text = "Go";
                    });
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
