/*
 * Opens the dialogs, wizards and grids of the management GUI directly through their constructors
 * and drives their controls with the Ui helpers. Ui.Run wraps each test body, and
 * Ui.WhenModalOpens registers, ahead of time, the answer for a modal window of a given title, to
 * be used when the next action opens it. The tests check results through control text and through
 * the settings and directory entries read back from configuration sets that the shared GuiFixture
 * opens. ImportThroughWizard is the common path for the import tests: file name, Next, then
 * pumping until the results page shows.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.GUI;
using GalteMex.ActiveDirectory.GUI.Import;
using GalteMex.ActiveDirectory.Library;
using GalteMex.ActiveDirectory.Library.GUI;
using Xunit;

namespace Security.Tests.Gui
{
    /// <summary>
    /// 004's windows opened through their own constructors under Xvfb, on the installed
    /// directory stand-in, and driven through their controls.
    /// </summary>
    [Collection("Serial")]
    public class GuiTests : IClassFixture<GuiFixture>
    {
        /// <summary>
        /// Shared by all tests in the class through IClassFixture; it supplies the partition, the
        /// account identifiers, the file helpers and the token helpers.
        /// </summary>
        private readonly GuiFixture fixture;

        public GuiTests(GuiFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>Answers the object picker: searches for the text and picks the first match.</summary>
        private static void Pick(Form picker, string name)
        {
            // Selects the first item of lvResults, which throws if the search found nothing.
            Ui.Find<TextBox>(picker, "txtName").Text = name;
            Ui.Click(picker, "btnFind");
            Ui.Find<ListView>(picker, "lvResults").Items[0].Selected = true;
            Ui.Click(picker, "btnOK");
        }

        /// <summary>Presses the first button of a message box.</summary>
        private static void Acknowledge(Form box)
        {
            // Clicks the first Button in the box's control collection, whichever its caption is.
            box.Controls.OfType<Button>().First().PerformClick();
        }

        private static string[] GroupNames(DataGridView grid)
        {
            // Reads the first cell of each row as a string, which gives the group names in display
            // order.
            return grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value).ToArray();
        }

        [Fact]
        public void ObjectPickerReturnsAUserAndAGroupWithTheirSids()
        {
            Ui.Run(() =>
            {
                // With both arguments true the picker finds the user account; the getters then
                // return its SID, GUID, account name and mail.
                using (var picker = new CObjectPickerDlg(true, true))
                {
                    Ui.WhenModalOpens("CObjectPickerDlg", f => Pick(f, "ali"));
                    Assert.Equal(DialogResult.OK, picker.ShowDialog());
                    Assert.Equal(GuiFixture.AliceSid, picker.GetObjectSID().Value);
                    Assert.Equal(GuiFixture.AliceGuid, picker.GetObjectGuid());
                    Assert.Equal("alice", picker.GetObjectAccountName());
                    Assert.Equal("alice@galtemex.test", picker.GetObjectEmail());
                }
                // With the second argument false, searching for a group still works, as the
                // Helpdesk pick shows.
                using (var picker = new CObjectPickerDlg(true, false))
                {
                    Ui.WhenModalOpens("CObjectPickerDlg", f => Pick(f, "Helpdesk"));
                    Assert.Equal(DialogResult.OK, picker.ShowDialog());
                    Assert.Equal(GuiFixture.HelpdeskSid, picker.GetObjectSID().Value);
                    Assert.Equal("Helpdesk", picker.GetObjectAccountName());
                }
                // A groups-only picker finds no user; cancelled, it has picked nothing.
                using (var picker = new CObjectPickerDlg(true, false))
                {
                    Ui.WhenModalOpens("CObjectPickerDlg", f =>
                    {
                        Ui.Find<TextBox>(f, "txtName").Text = "alice";
                        Ui.Click(f, "btnFind");
                        Assert.Empty(Ui.Find<ListView>(f, "lvResults").Items);
                        Ui.Click(f, "btnCancel");
                    });
                    Assert.Equal(DialogResult.Cancel, picker.ShowDialog());
                    // A cancelled picker returns an empty path.
                    Assert.Equal("", picker.GetObjectPath());
                }
            });
        }

        /// <summary>Add opens the picker, Apply stores API-Groups-RADIUS, reopening shows the group; a double click on the
        /// name column's header (row -1) opens nothing.</summary>
        [Fact]
        public void ApiGroupSettingsAddsAGroupAndShowsItWhenReopened()
        {
            using (var configSet = fixture.OpenConfigSet())
            {
                Ui.Run(() =>
                {
                    // A new settings form starts with two rows before any group is added.
                    var form = new ApiGroupSettings("RADIUS", configSet);
                    form.Show();
                    var grid = Ui.Find<DataGridView>(form, "groupActionGrid");
                    Assert.Equal(new[] { "No Tokens Assigned", "Default" }, GroupNames(grid));
                    // Windows raises CellMouseDoubleClick for a header with row -1, Mono does not: the handler is called as the event would.
                    typeof(ApiGroupSettings).GetMethod("groupActionGrid_CellMouseDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        .Invoke(form, new object[] { grid, new DataGridViewCellMouseEventArgs(0, -1, 5, 5, new MouseEventArgs(MouseButtons.Left, 2, 5, 5, 0)) });
                    Assert.Equal(new[] { "No Tokens Assigned", "Default" }, GroupNames(grid));

                    Ui.WhenModalOpens("CObjectPickerDlg", f => Pick(f, "Helpdesk"));
                    // Add opens the picker, and the picked group is inserted as the first row,
                    // above the two rows that were already there.
                    Ui.Click(form, "addButton");
                    Assert.Equal(new[] { "Helpdesk", "No Tokens Assigned", "Default" }, GroupNames(grid));
                    Ui.Click(form, "butApply");

                    // The restart notice appears once the form closes, so its answer is registered
                    // before Close, and Pump processes it.
                    Ui.WhenModalOpens("Restart required", Acknowledge);
                    form.Close();
                    Ui.Pump();

                    // A new form instance reads the stored setting again, which shows that Apply
                    // persisted the group.
                    form = new ApiGroupSettings("RADIUS", configSet);
                    form.Show();
                    Assert.Equal(new[] { "Helpdesk", "No Tokens Assigned", "Default" }, GroupNames(Ui.Find<DataGridView>(form, "groupActionGrid")));
                    form.Close();
                });

                byte[] stored = configSet.GetPublicSetting("API-Groups-RADIUS");
                // 1 + 3 * 17 = 52 bytes: one leading byte, then three entries of a 16-byte GUID
                // followed by one byte.
                Assert.Equal(1 + 3 * 17, stored.Length);
                // The first entry's GUID, at bytes 1 to 16, is the added group's, which matches
                // its first place in the grid.
                Assert.Equal(GuiFixture.HelpdeskGuid, new Guid(stored.Skip(1).Take(16).ToArray()));
            }
        }

        /// <summary>Slip 4: Up and Down move several selected rows together.</summary>
        [Fact]
        public void ApiGroupSettingsMovesSeveralRowsTogether()
        {
            using (var configSet = fixture.OpenConfigSet())
            {
                // The setting is built in the same layout, a leading byte followed by five
                // GUID-plus-byte entries, which the form shows as five rows.
                var setting = new byte[] { 5 }
                    .Concat(GuiFixture.HelpdeskGuid.ToByteArray()).Concat(new byte[] { 0 })
                    .Concat(GuiFixture.SalesGuid.ToByteArray()).Concat(new byte[] { 0 })
                    .Concat(GuiFixture.DomainUsersGuid.ToByteArray()).Concat(new byte[] { 0 })
                    .Concat(new Guid("00000000000000000000000000000001").ToByteArray()).Concat(new byte[] { 0 })
                    .Concat(new byte[16]).Concat(new byte[] { 0 }).ToArray();
                configSet.SetPublicSetting("API-Groups-Moves", setting);

                Ui.Run(() =>
                {
                    var form = new ApiGroupSettings("Moves", configSet);
                    form.Show();
                    var grid = Ui.Find<DataGridView>(form, "groupActionGrid");
                    Assert.Equal(new[] { "Helpdesk", "Sales", "Domain Users", "No Tokens Assigned", "Default" }, GroupNames(grid));

                    grid.ClearSelection();
                    // Rows 0 and 1 move down together past row 2: Helpdesk, Sales, Domain Users
                    // becomes Domain Users, Helpdesk, Sales.
                    grid.Rows[0].Selected = grid.Rows[1].Selected = true;
                    Ui.Click(form, "downB");
                    Assert.Equal(new[] { "Domain Users", "Helpdesk", "Sales", "No Tokens Assigned", "Default" }, GroupNames(grid));

                    grid.ClearSelection();
                    // Rows 1 and 2 (Helpdesk, Sales) move up together, which restores the first
                    // order; the last two rows are not moved in either step.
                    grid.Rows[1].Selected = grid.Rows[2].Selected = true;
                    Ui.Click(form, "UpB");
                    Assert.Equal(new[] { "Helpdesk", "Sales", "Domain Users", "No Tokens Assigned", "Default" }, GroupNames(grid));
                    form.Close();
                });
            }
        }

        /// <summary>
        /// Opens the import wizard on the partition's root container, chooses the file and runs the
        /// import; returns on the results page.
        /// </summary>
        private ImportTokensWizard ImportThroughWizard(GalteMexConfigurationSet configSet, string file)
        {
            // The wizard works on the root tokens container of the fixture's partition.
            var wizard = new ImportTokensWizard(configSet.GetPartition(fixture.PartitionDN).GetRootTokensContainer());
            wizard.Show();
            Ui.Find<TextBox>(wizard, "txtFileName").Text = file;
            Ui.Click(wizard, "btnNext");
            var summary = Ui.Find<Label>(wizard, "lblSummary");
            // The import runs before the results page appears, so messages are pumped until
            // lblSummary is visible; the label's name is used in the failure message.
            Ui.PumpUntil(() => summary.Visible, "the results page");
            return wizard;
        }

        /// <summary>A batch assignment list assigns the listed tokens to the listed users.</summary>
        [Fact]
        public void ImportWizardAssignsTokensFromABatchAssignmentList()
        {
            string serial = "gui-" + fixture.Id + "-1", other = "gui-" + fixture.Id + "-2";
            using (var configSet = fixture.OpenConfigSet())
            {
                fixture.AddToken(configSet, serial);
                fixture.AddToken(configSet, other);
                // The second line names a user that does not exist, so only the first token is
                // imported and assigned.
                string file = fixture.WriteFile("assign.csv", serial + ",alice\r\n" + other + ",\"nosuchuser\"\r\n");

                Ui.Run(() =>
                {
                    var wizard = ImportThroughWizard(configSet, file);
                    // The summary counts 1 imported, and the log records the assignment of the
                    // first token.
                    Assert.StartsWith("Imported: 1 ", Ui.Find<Label>(wizard, "lblSummary").Text);
                    Assert.Contains("assigning token " + serial + " to user alice", Ui.Find<TextBox>(wizard, "txtLog").Text);
                    Assert.Null(wizard.Importer.ImportException);

                    // Next leaves the results page for the last page, where Cancel has become
                    // Close.
                    Ui.Click(wizard, "btnNext");
                    Assert.Equal("Close", Ui.Find<Button>(wizard, "btnCancel").Text);
                    wizard.Close();
                });

                Assert.Equal(GuiFixture.AliceGuid, new Guid(fixture.GetToken(configSet, serial).AssignedUserId));
                // The token on the unknown user's line stays unassigned.
                Assert.False(fixture.GetToken(configSet, other).IsAssigned);
            }
        }

        /// <summary>
        /// A PKCS#7 signed licence text, signed by a self-made certificate instead of the vendor's
        /// (made once with openssl cms -sign).
        /// </summary>
        private const string ForeignSignedLicense = "-----BEGIN PKCS7-----\r\n"
            + "MIIDNgYJKoZIhvcNAQcCoIIDJzCCAyMCAQExDTALBglghkgBZQMEAgEwJAYJKoZI\r\n"
            + "hvcNAQcBoBcEFWxpY2VuY2UgZm9yIDEwMCB1c2Vyc6CCAg4wggIKMIIBc6ADAgEC\r\n"
            + "AhQaye2khJL9wEMvILbqB+ck5hf5mjANBgkqhkiG9w0BAQsFADAXMRUwEwYDVQQD\r\n"
            + "DAxTb21lb25lIEVsc2UwHhcNMjYxMjEzMTQ1ODA1WhcNMzYxMjEwMTQ1ODA1WjAX\r\n"
            + "MRUwEwYDVQQDDAxTb21lb25lIEVsc2UwgZ8wDQYJKoZIhvcNAQEBBQADgY0AMIGJ\r\n"
            + "AoGBAN35t7+0XryIALZAwan+76qV8XhRt0IfjKhoyas/dM4WRC5qMqAjYIF/3zoX\r\n"
            + "BcK8JZFmrWjxY/W5whBk6cmCYCs7XgUurci4eC04fVRqRaLswtlcQUJ97k1oCKVe\r\n"
            + "+dwvLB6vcA549xfQ4+lKMmeJ5avE0pAJ3bTN/fglwSaajXcnAgMBAAGjUzBRMB0G\r\n"
            + "A1UdDgQWBBRv8VZLujRPh+2oImBTbNtbYwhW7zAfBgNVHSMEGDAWgBRv8VZLujRP\r\n"
            + "h+2oImBTbNtbYwhW7zAPBgNVHRMBAf8EBTADAQH/MA0GCSqGSIb3DQEBCwUAA4GB\r\n"
            + "AMvbR5EX8d/UtrlgRcVcrDFPAs21FWhwbu6RgJLSi2wZXhBeMcRpguFOdjQeK8bC\r\n"
            + "u7tEVFVzizhe5+zbA/cNtBhCJSPBgxRYp90COKI5v6/54Jy1v/rAIv09wPTwVX4+\r\n"
            + "5BItYjq7uUU8Kq8sSxbW6Sol+5m+asCb1l69SHr9lPgNMYHWMIHTAgEBMC8wFzEV\r\n"
            + "MBMGA1UEAwwMU29tZW9uZSBFbHNlAhQaye2khJL9wEMvILbqB+ck5hf5mjALBglg\r\n"
            + "hkgBZQMEAgEwDQYJKoZIhvcNAQEBBQAEgYDbJNO+tXcIgVvTErg8ZUApL2sn1t1J\r\n"
            + "8w34UUoo8sSiDSiGKww52bA8aiVDE1AYPw71VyMrAszvQq+9Zv4XAVb6ry5g7U69\r\n"
            + "Gwrjojuc0tC7yFPfmT2aIkzJP1+WlBlLe1LvB9QEcQUGcYtIt0hG7QWJLdt9vgEt\r\n"
            + "muotsRPJThHYsw==\r\n"
            + "-----END PKCS7-----\r\n";

        /// <summary>A licence that the vendor did not sign is refused and nothing is stored.</summary>
        [Fact]
        public void ImportWizardRefusesALicenseThatIsNotVendorSigned()
        {
            using (var configSet = fixture.OpenConfigSet())
            {
                string file = fixture.WriteFile("license.pem", ForeignSignedLicense);
                // LicenseData is read before the import, so the comparison after it can show that
                // nothing was added.
                byte[][] before = configSet.LicenseData;

                Ui.Run(() =>
                {
                    var wizard = ImportThroughWizard(configSet, file);
                    // The import records a LicenseValidationException whose message says the
                    // signature is not the vendor's, and at least one error is counted.
                    Assert.IsType<LicenseValidationException>(wizard.Importer.ImportException);
                    Assert.Contains("not signed by the vendor", wizard.Importer.ImportException.Message);
                    Assert.StartsWith("Imported: 0 ", Ui.Find<Label>(wizard, "lblSummary").Text);
                    Assert.True(wizard.Importer.NumErrors >= 1);

                    Ui.Click(wizard, "btnNext");
                    // On the last page, lblThanks reports the error instead of thanks.
                    Assert.StartsWith("There was an error importing", Ui.Find<TextBox>(wizard, "lblThanks").Text);
                    wizard.Close();
                });

                // Null licence data counts as zero entries on both sides of the comparison.
                Assert.Equal((before ?? new byte[0][]).Length, (configSet.LicenseData ?? new byte[0][]).Length);
            }
        }

        /// <summary>
        /// ImportFromFile's rules: no file keeps the wizard on its first page, a file of no known
        /// form is refused, and the CPK key (Base64 JSON of RSA parameters) is stored as a CSP blob.
        /// </summary>
        [Fact]
        public void ImportFromFileRefusesMissingAndUnknownFilesAndStoresTheCpkKey()
        {
            using (var configSet = fixture.OpenConfigSet())
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                Ui.Run(() =>
                {
                    var wizard = new ImportTokensWizard(configSet.GetPartition(fixture.PartitionDN).GetRootTokensContainer());
                    wizard.Show();
                    // WriteFile gives a path in the fixture's folder, and appending ".missing"
                    // names a file that does not exist.
                    Ui.Find<TextBox>(wizard, "txtFileName").Text = fixture.WriteFile("x", "") + ".missing";
                    string message = null;
                    // Captures the first Label text of the validation box, or its title if it has
                    // no label, then presses its first button.
                    Ui.WhenModalOpens("Validation error", box => { message = box.Controls.OfType<Label>().Select(l => l.Text).FirstOrDefault() ?? box.Text; Acknowledge(box); });
                    Ui.Click(wizard, "btnNext");
                    Assert.NotNull(message);
                    // The file name box is still visible, so the wizard stayed on its first page.
                    Assert.True(Ui.Find<TextBox>(wizard, "txtFileName").Visible);
                    wizard.Close();

                    // A plain text file matches no known import format, so the importer records an
                    // ImportFromFileException.
                    wizard = ImportThroughWizard(configSet, fixture.WriteFile("notes.txt", "just some notes\r\n"));
                    Assert.IsType<ImportFromFileException>(wizard.Importer.ImportException);
                    wizard.Close();
                });

                RSAParameters key = rsa.ExportParameters(true);
                // Writes a byte array as a JSON array of decimal numbers, for example an Exponent
                // of 01 00 01 becomes "Exponent":[1,0,1].
                Func<string, byte[], string> member = (name, value) => "\"" + name + "\":[" + string.Join(",", value) + "]";
                string json = "{" + string.Join(",", member("D", key.D), member("DP", key.DP), member("DQ", key.DQ), member("Exponent", key.Exponent),
                    member("InverseQ", key.InverseQ), member("Modulus", key.Modulus), member("P", key.P), member("Q", key.Q)) + "}";
                // The file holds the Base64 of the UTF-8 JSON, with all eight RSA parameters of
                // the 1024-bit key.
                string file = fixture.WriteFile("cpk.txt", Convert.ToBase64String(Encoding.UTF8.GetBytes(json)));
                Ui.Run(() =>
                {
                    var wizard = ImportThroughWizard(configSet, file);
                    Assert.Null(wizard.Importer.ImportException);
                    Assert.Equal(1, wizard.Importer.NumImported);
                    wizard.Close();
                });

                // The key is stored at the soft-token CIK DN under the configuration DN, in the
                // galtemexBlob attribute.
                string cikDN = Constants.SoftTokenCikDn + configSet.ConfigurationDN;
                byte[] blob = DirectoryUtils.GetSingleBinaryAttribute(cikDN, configSet.Connection, "galtemexBlob");
                using (var stored = new RSACryptoServiceProvider())
                {
                    stored.ImportCspBlob(blob);
                    // Importing the stored CSP blob and comparing moduli shows that the saved key
                    // is the generated one.
                    Assert.Equal(key.Modulus, stored.ExportParameters(true).Modulus);
                }
            }
        }

        /// <summary>The grid lists the domain; "Configure GalteMex..." maps it to the partition.</summary>
        [Fact]
        public void DomainGridListsTheDomainAndDomainSettingsMapsItToThePartition()
        {
            using (var configSet = fixture.OpenConfigSet())
            using (var domain = new DomainContext())
            {
                // Clearing the domain's partition makes the grid show the domain as disabled
                // before it is configured.
                configSet.SetFirstPartitionForDomain(domain, null);

                Ui.Run(() =>
                {
                    var form = new Form { Size = new System.Drawing.Size(700, 300) };
                    form.Controls.Add(new DomainToPartitionGrid { ConfigurationSet = configSet, Dock = DockStyle.Fill, Name = "grid" });
                    form.Show();
                    var rows = Ui.Find<DataGridView>(form, "domainsGrid");
                    // The grid fills its rows after being shown, so messages are pumped until at
                    // least one row is visible.
                    Ui.PumpUntil(() => rows.Visible && rows.Rows.Count > 0, "the domain rows");
                    Assert.Equal(1, rows.Rows.Count);
                    Assert.Equal("GALTEMEX", rows.Rows[0].Cells[0].FormattedValue);
                    Assert.Equal("GalteMex disabled (partition for tokens not selected).", rows.Rows[0].Cells[1].FormattedValue);

                    // The context menu acts on the current cell, so row 0 is made current first.
                    rows.CurrentCell = rows.Rows[0].Cells[0];
                    Ui.WhenModalOpens("DomainSettings", dialog =>
                    {
                        // Picks the first partition in the list; the final assertion expects it to
                        // be the fixture's partition.
                        Ui.Find<ComboBox>(dialog, "cbPartition").SelectedIndex = 0;
                        Ui.Click(dialog, "btnOK");
                    });
                    rows.ContextMenuStrip.Items["configureGalteMexToolStripMenuItem"].PerformClick();
                    // The row's status changes to enabled after the dialog's OK, without reopening
                    // the grid.
                    Assert.Equal("GalteMex enabled.", rows.Rows[0].Cells[1].FormattedValue);
                    form.Close();
                });

                Assert.Equal(fixture.PartitionDN, configSet.GetFirstPartitionForDomain(domain).DN);
            }
        }

        /// <summary>The dialog shows the installation certificate the setup made.</summary>
        [Fact]
        public void InstallationCertificateDialogShowsTheInstallationCertificate()
        {
            using (var configSet = fixture.OpenConfigSet())
            {
                byte[] certificate = configSet.InstallationCertificate;
                Ui.Run(() =>
                {
                    var dialog = new InstallationCertificateDlg(certificate);
                    dialog.Show();
                    // lblSubject shows the certificate's Subject exactly as X509Certificate2
                    // formats it.
                    Assert.Equal(new X509Certificate2(certificate).Subject, Ui.Find<Label>(dialog, "lblSubject").Text);
                    dialog.Close();
                });
            }
        }

        /// <summary>The message box shows the messages of an exception and its details.</summary>
        [Fact]
        public void ExceptionMessageBoxShowsTheExceptionAndItsDetails()
        {
            Exception error;
            try
            {
                // Thrown and caught so that the exception has a stack trace and an inner exception
                // when the box shows it.
                throw new InvalidOperationException("outer failure", new ArgumentException("inner cause"));
            }
            catch (Exception e)
            {
                error = e;
            }
            Ui.Run(() =>
            {
                var box = new GalteMex.ExceptionMessageBox.ExceptionMessageBox(error);
                box.Show();
                // The message label joins the outer and inner messages with Environment.NewLine,
                // and the details include the inner exception's type and message.
                Assert.Equal("outer failure" + Environment.NewLine + "inner cause", Ui.Find<Label>(box, "lblMessage").Text);
                Assert.Contains("System.ArgumentException: inner cause", Ui.Find<TextBox>(box, "txtDetails").Text);
                box.Close();
            });
        }
    }
}
