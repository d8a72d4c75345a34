/*
 * Drives the directory-users extension through the MmcHost console by scripted commands such as
 * select, action, set and click, then checks the results in the directory, the registry and the
 * console's printed output. Each test instance sets the store and user environment variables, and
 * the first instance runs the installer against one store file that all later instances share.
 * Load publishes the domain node's object names and loads the extension, and Run executes further
 * commands. Both fail with the full console output whenever the console counts an error. Dispose
 * shuts the console, disposes the open forms and restores the environment variables.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.Library;
using GalteMex.ActiveDirectory.Library.Licensing;
using GalteMex.ActiveDirectory.MMCv2;
using Microsoft.ManagementConsole;
using Microsoft.Win32;
using MmcHost;
using Xunit;

namespace Security.Tests.AdSnapIn
{
    /// <summary>
    /// 016 AD snap-in loaded by MmcHost's console under the AD Users and Computers domain node, on a
    /// directory stand-in store of its own where the installer stand-in set up the product.
    /// </summary>
    [Collection("Serial")]
    public class AdSnapInTests : IDisposable
    {
        /// <summary>
        /// Instance is the host and port of the server under test; Root is the scope path of the
        /// instance's node beneath the domain node.
        /// </summary>
        private const string Instance = "localhost:50000";
        private const string DomainUrl = "LDAP://localhost:389/DC=galtemex,DC=test";
        private const string Root = "galtemex.test/Tokens [localhost:50000]";
        /// <summary>
        /// Guards the static store path, so that only one instance installs even if constructors
        /// overlap.
        /// </summary>
        private static readonly object sync = new object();
        /// <summary>
        /// Null until the first instance installs; after that, every later instance points the
        /// environment at the same file without installing again.
        /// </summary>
        private static string store;

        /// <summary>
        /// Eight hex characters that make the names of created containers, roles and files unique
        /// to this test, so leftovers in the shared store do not clash.
        /// </summary>
        private readonly string id = Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly StringWriter output = new StringWriter();
        private readonly MmcConsole console = new MmcConsole();
        private readonly GalteMexConfigurationSet configSet;
        private readonly string previousStore, previousUser;

        /// <summary>
        /// Environment variables are process-wide, so the previous values are saved here and
        /// restored in Dispose; the "Serial" collection keeps xUnit from running these tests in
        /// parallel with others in that collection.
        /// </summary>
        public AdSnapInTests()
        {
            TestEnvironment.Init();
            previousStore = Environment.GetEnvironmentVariable("DIRECTORY_STANDIN_STORE");
            previousUser = Environment.GetEnvironmentVariable("DIRECTORY_STANDIN_USER");
            lock (sync)
            {
                // Configures log4net once per process with a ForwardingAppender that has no
                // appenders attached, so log events are accepted and go nowhere.
                if (!log4net.LogManager.GetRepository().Configured)
                    log4net.Config.BasicConfigurator.Configure(new log4net.Appender.ForwardingAppender());
                // The check and the assignment happen under the lock, so exactly one caller sees a
                // null store and runs the installer.
                bool install = store == null;
                if (install)
                    store = Path.Combine(TestEnvironment.Root, "adsnapin-directory.ldif");
                Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_STORE", store);
                Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_USER", @"GALTEMEX\Administrator");
                if (install)
                    InstallerStandIn.Installer.Install(Instance, TextWriter.Null);
            }
            // Everything the console prints goes into output, which the assertions search and
            // which the failure messages show.
            console.Out = output;
            configSet = new GalteMexConfigurationSet(Instance);
        }

        /// <summary>
        /// The order matters: the console shuts down before its forms are disposed, and the config
        /// set is disposed before the environment is restored.
        /// </summary>
        public void Dispose()
        {
            console.Shutdown();
            // The open forms are copied into a list first, because disposing a form removes it
            // from Application.OpenForms while it is being enumerated.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                f.Dispose();
            configSet.Dispose();
            Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_STORE", previousStore);
            Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_USER", previousUser);
        }

        /// <summary>Loads the snap-in as AD Users and Computers would, answering the licensing warning (unlicensed) a load shows.</summary>
        private void Load(string domainUrl = DomainUrl, bool loads = true)
        {
            // Publishes the object names the domain node hands to the extension; their domain URL
            // decides which server the extension tries to reach.
            console.Publish("DsObjectNames", MmcConsole.DsObjectNames(domainUrl));
            // When a load is expected to succeed, an OK click is queued ahead of time to answer
            // the unlicensed warning; tests that expect an error view pass loads: false and queue
            // nothing.
            if (loads)
                console.Enqueue(new[] { "click:btnOK" });
            console.Load(typeof(GalteMexADUCExtension));
            // Fails with the whole console transcript as the message, so a failing load shows what
            // the console printed.
            Assert.True(console.Errors == 0, output.ToString());
        }

        private void Run(params string[] commands)
        {
            // Commands run in order, and queued answers such as click:Yes are taken by the dialog
            // the previous command opened.
            console.RunScript(commands);
            Assert.True(console.Errors == 0, output.ToString());
        }

        private static readonly string[] PickAlice = { "set:txtName=alice", "click:btnFind", "click:btnOK" };

        /// <summary>
        /// Flattens strings and string arrays into one command list, for example Script("a",
        /// PickAlice) gives "a" followed by the three picker commands; any other part type throws
        /// InvalidCastException.
        /// </summary>
        private static string[] Script(params object[] parts)
        {
            return parts.SelectMany(p => p as string[] ?? new[] { (string)p }).ToArray();
        }

        private TokensContainer RootContainer
        {
            // Each access opens a new DomainContext and looks up the first partition mapped to the
            // domain, so assertions read the directory's current containers rather than a cached
            // object.
            get { using (var domain = new DomainContext()) return configSet.GetFirstPartitionForDomain(domain).GetRootTokensContainer(); }
        }

        /// <summary>
        /// Turns the string the grabber returns for the alice account into a Guid, which tests
        /// compare with a token's AssignedUserId.
        /// </summary>
        private static Guid Alice { get { return new Guid(userGrabber.GetGUID("alice")); } }

        /// <summary>An unassigned HOTP token named serial in the container (default: the root).</summary>
        private string AddToken(TokensContainer container = null)
        {
            // The serial is "ads" plus nine hex characters, twelve characters in all, and is
            // unique per call.
            string serial = "ads" + Guid.NewGuid().ToString("N").Substring(0, 9);
            var record = new NewTokenImportRecord(serial, ObjectClass.galtemexHOTPToken)
                .AddAttribute("galtemexSerialNumber", serial)
                .AddAttribute("galtemexBlob", new byte[20]);
            // Sets rawData as well as the blob attribute, both 20 bytes, before the record is
            // imported into the given container or the root.
            record.rawData = new byte[20];
            (container ?? RootContainer).Import(record);
            return serial;
        }

        private IToken Token(string serial)
        {
            // Searches the whole subtree by serial; it returns null once the token is deleted and
            // throws if two tokens share the serial.
            return RootContainer.GetTokensInSubtree("(galtemexSerialNumber=" + serial + ")").SingleOrDefault();
        }

        /// <summary>
        /// The display names of the result pane's current rows.
        /// </summary>
        private string[] RowNames { get { return console.Rows.Select(r => r.DisplayName).ToArray(); } }

        /// <summary>The root node is named after the instance and shows the token list; the load warns that the installation is unlicensed.</summary>
        [Fact]
        public void LoadsUnderTheDomainNodeAsTheInstancesTokens()
        {
            Load();
            // The top scope node is the domain itself, and the instance's node is its single
            // child.
            Assert.Equal("galtemex.test", console.Top.DisplayName);
            Assert.Equal("Tokens [localhost:50000]", console.Top.Children.Single().DisplayName);
            // The warning window's title and class appear in the transcript, which shows that the
            // load raised the unlicensed warning that Load answered.
            Assert.Contains("window: \"GalteMex\" (NagMessageBox)", output.ToString());
            Run("select:" + Root);
            Assert.Equal("TokensListView", console.View.GetType().Name);
        }

        /// <summary>A domain controller that cannot be reached gives the error view; its Retry reloads.</summary>
        [Fact]
        public void AnUnreachableDomainControllerShowsTheErrorViewWhoseRetryReloads()
        {
            try
            {
                // The host in this URL is not resolvable, so the root cannot connect and shows the
                // error view; loads: false queues no licensing answer.
                Load("LDAP://dc9.example:389/DC=galtemex,DC=test", loads: false);
                // While in error, the node is named plain "Tokens" without the instance suffix, so
                // it is selected by that name.
                Run("select:galtemex.test/Tokens");
                Assert.Equal("RootErrorView", ((FormView)console.View).Control.GetType().Name);
                Assert.Equal("Retry", Driver.Find(((FormView)console.View).Control, "btnAction").Text);

                // Adding the host to the resolvable list lets the Retry reach the directory; the
                // OK then answers the licensing warning of the reload.
                Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_HOSTS", "localhost,127.0.0.1,dc9.example");
                Run("click:btnAction", "click:btnOK");
                // After the retry, the node has the instance's name and the token list view.
                Assert.Equal("Tokens [localhost:50000]", console.Selected.DisplayName);
                Assert.Equal("TokensListView", console.View.GetType().Name);
            }
            finally
            {
                // Cleared in finally, since the variable is process-wide and would let later tests
                // reach the host.
                Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_HOSTS", null);
            }
        }

        /// <summary>A domain without a GalteMex server offers "Connect manually..."; the chosen server becomes the domain's.</summary>
        [Fact]
        public void ADomainWithoutServerIsConnectedManuallyAndKeepsTheChoice()
        {
            // Clearing the domain's admin instance leaves no server for the domain, which produces
            // the "Connect manually..." error view.
            using (var domain = new DomainContext())
                domain.AdminInstance = null;
            try
            {
                Load(loads: false);
                Run("select:galtemex.test/Tokens");
                Assert.Equal("Connect manually...", Driver.Find(((FormView)console.View).Control, "btnAction").Text);

                // The chosen instance with chkDefault set is stored as the domain's server; the
                // first OK closes the connect dialog and the second answers the licensing warning.
                Run("click:btnAction", "set:cmbInstance=" + Instance, "set:chkDefault=true", "click:btnOK", "click:btnOK");
                Assert.Equal("Tokens [localhost:50000]", console.Selected.DisplayName);
                using (var domain = new DomainContext())
                    Assert.Equal(Instance, domain.AdminInstance.HostAndPort);
            }
            finally
            {
                // Restores the domain's server to this configuration set's server, so later tests
                // load normally.
                using (var domain = new DomainContext())
                    domain.AdminInstance = configSet.ThisServer;
            }
        }

        /// <summary>The root lists Licensing, Search and Mobile Soft Tokens, then its containers by name.</summary>
        [Fact]
        public void ExpandListsLicensingSearchMobileSoftTokensThenContainersByName()
        {
            // The containers are created in reverse alphabetical order before the load, so the
            // sorted order shown can only come from sorting.
            RootContainer.NewSubcontainer("Zulu " + id);
            RootContainer.NewSubcontainer("Alpha " + id);
            Load();
            Run("expand:" + Root);
            string[] names = console.Find(Root).Children.Select(c => c.DisplayName).ToArray();
            // Position 0 is Licensing, whose name carries a status suffix, so only its prefix is
            // checked.
            Assert.StartsWith("Licensing - ", names[0]);
            Assert.Equal(new[] { "Search", "Mobile Soft Tokens" }, names.Skip(1).Take(2));
            // Everything after the first three nodes must already be in OrderBy order, for example
            // Alpha before Zulu.
            Assert.Equal(names.Skip(3).OrderBy(n => n), names.Skip(3));
            Assert.Contains("Alpha " + id, names);
            Assert.Contains("Zulu " + id, names);
        }

        /// <summary>A container made, renamed and deleted in the console is made, renamed and deleted in the directory.</summary>
        [Fact]
        public void NewRenameAndDeleteContainer()
        {
            Load();
            // The New/Container action opens a name dialog; its OK creates the container both in
            // the directory and under the selected node.
            Run("select:" + Root, "action:New/Container", "set:txtName=New " + id, "click:btnOK");
            Assert.Contains("New " + id, RootContainer.GetSubcontainers().Select(c => c.DisplayName));

            // Renaming the selected node must rename the directory container too; the delete that
            // follows acts on that same selected node.
            Run("select:" + Root + "/New " + id, "rename:Renamed " + id);
            Assert.Equal("Renamed " + id, console.Selected.DisplayName);
            Assert.Contains("Renamed " + id, RootContainer.GetSubcontainers().Select(c => c.DisplayName));

            Run("delete");
            // Suffix checks on id show that neither the new name nor the renamed one is left in
            // the directory or in the scope tree.
            Assert.DoesNotContain(RootContainer.GetSubcontainers(), c => c.DisplayName.EndsWith(id));
            Assert.DoesNotContain(console.Find(Root).Children, c => c.DisplayName.EndsWith(id));
        }

        /// <summary>Each action on a selected token is written to the directory.</summary>
        [Fact]
        public void TokenListActionsAreWrittenToTheDirectory()
        {
            string serial = AddToken();
            Load();
            // rows: selects the token's row in the list before the action, and PickAlice answers
            // the user picker that Assign opens.
            Run(Script("select:" + Root, "rows:" + serial, "action:Assign...", PickAlice));
            Assert.Equal(Alice, new Guid(Token(serial).AssignedUserId));
            // Sub-item 1 of the row shows the assigned user, so the list is refreshed after the
            // write.
            Assert.Contains("Alice Smith", console.Rows.Single(r => r.DisplayName == serial).SubItemDisplayNames[1]);

            // The PIN and its confirmation must match for OK to write it; Clear PIN then resets
            // IsPinSet without a dialog.
            Run("rows:" + serial, "action:Set PIN...", "set:txtPIN=2468", "set:txtConfirm=2468", "click:btnOK");
            Assert.True(Token(serial).IsPinSet);
            Run("rows:" + serial, "action:Clear PIN");
            Assert.False(Token(serial).IsPinSet);

            // The reason typed into the disable dialog is stored and read back as ReasonDisabled.
            Run("rows:" + serial, "action:Disable...", "set:txtReason=lost", "click:btnOK");
            Assert.True(Token(serial).IsDisabled);
            Assert.Equal("lost", Token(serial).ReasonDisabled);
            Run("rows:" + serial, "action:Enable");
            Assert.False(Token(serial).IsDisabled);

            // Unassign and Delete both ask for confirmation, which is answered with Yes.
            Run("rows:" + serial, "action:Unassign", "click:Yes");
            Assert.False(Token(serial).IsAssigned);

            Run("rows:" + serial, "action:Delete", "click:Yes");
            // After the delete, the directory search finds nothing and the row is gone from the
            // list.
            Assert.Null(Token(serial));
            Assert.DoesNotContain(serial, RowNames);
        }

        /// <summary>Import... runs the import wizard on the container; the list shows the result.</summary>
        [Fact]
        public void ImportThroughTheWizardAssignsFromAnAssignmentList()
        {
            string serial = AddToken();
            string file = Path.Combine(TestEnvironment.Root, id + "-assign.csv");
            // A one-line assignment list in the form serial,user.
            File.WriteAllText(file, serial + ",alice\r\n");
            Load();
            // The import runs in the background: once the wizard shows its results, a timer answers it (wait:60 bounds the wait).
            var poll = new System.Windows.Forms.Timer { Interval = 50 };
            // The timer ticks on the UI thread while the script's wait runs, finds lblSummary in
            // any open import wizard and acts once it is visible.
            poll.Tick += delegate
            {
                Control summary = Application.OpenForms.OfType<GalteMex.ActiveDirectory.GUI.Import.ImportTokensWizard>().SelectMany(f => f.Controls.Find("lblSummary", true)).FirstOrDefault();
                if (summary == null || !summary.Visible)
                    return;
                // Stopped before the clicks, so a later tick cannot click again.
                poll.Stop();
                // Next moves past the results page and Cancel closes the wizard, which ends the
                // script's wait.
                console.Execute("click:btnNext");
                console.Execute("click:btnCancel");
            };
            poll.Start();
            try
            {
                Run("select:" + Root, "action:Import...", "set:txtFileName=" + file, "click:btnNext", "wait:60");
            }
            finally
            {
                // Disposed in finally, so a failed script does not leave a timer ticking into
                // later tests.
                poll.Dispose();
            }
            // The assignment and the refreshed row prove that the import wrote the token and that
            // the list reloaded.
            Assert.Equal(Alice, new Guid(Token(serial).AssignedUserId));
            Assert.Contains("Alice Smith", console.Rows.Single(r => r.DisplayName == serial).SubItemDisplayNames[1]);
        }

        /// <summary>Tokens move by cut and paste, containers by drag and drop.</summary>
        [Fact]
        public void CutAndPasteMovesTokensAndDropMovesContainers()
        {
            TokensContainer target = RootContainer.NewSubcontainer("Target " + id);
            RootContainer.NewSubcontainer("Moved " + id);
            string serial = AddToken();
            Load();
            // The token is cut from the root's list, pasted into Target and the move confirmed;
            // the paste leaves Target selected.
            Run("select:" + Root, "rows:" + serial, "cut", "select:" + Root + "/Target " + id, "paste", "click:Yes");
            // A moved token's distinguished name ends with the target container's DN; the
            // comparison ignores case, since directory DNs may differ in case.
            Assert.EndsWith("," + target.BaseDN, Token(serial).DistinguishedName, StringComparison.OrdinalIgnoreCase);
            Assert.Contains(serial, RowNames);

            // Dropping the Moved node onto Target, after confirmation, makes it Target's only
            // subcontainer and removes it from the root.
            Run("select:" + Root + "/Moved " + id, "drop:" + Root + "/Target " + id, "click:Yes");
            Assert.Equal(new[] { "Moved " + id }, target.GetSubcontainers().Select(c => c.DisplayName));
            Assert.DoesNotContain(RootContainer.GetSubcontainers(), c => c.DisplayName == "Moved " + id);
        }

        /// <summary>Every property page opens and applies; what the pages write reads back; a shared-key API client shows its own
        /// rights and key. A missing certificate's error box blocks until its OK; removing an Administrators member works, unless it is the one you are an admin through;
        /// a member added before another role is added and removed is saved; a proxy secret with '|' reads back whole.</summary>
        [Fact]
        public void PropertyPagesOpenApplyAndReadBack()
        {
            string cert = Path.Combine(TestEnvironment.Root, id + ".cer");
            // The installation certificate written to a .cer file gives the API Clients page a
            // real certificate to add.
            File.WriteAllBytes(cert, configSet.InstallationCertificate);
            // The SMS setting is seeded with one line, so the check below can show that applying
            // keeps it next to what the page adds.
            configSet.SetPublicSetting("SMS-settings", Encoding.UTF8.GetBytes("ResponseCode|AccessReject\r\n"));
            // The proxy line has six '|' fields, but the secret "se|cret" itself contains a '|'.
            configSet.SetPublicSetting("Proxy-settings", Encoding.Default.GetBytes("10.0.0.5|1812|se|cret|True|10.0.0.9\r\n"));
            Load();
            Run("select:" + Root, "properties");
            // Takes the first transcript line starting with "sheet ", keeps the text after "pages:
            // " and splits it on " | " into the thirteen page titles, which must appear in this
            // order.
            Assert.Equal(new[] { "General", "Installation Info", "Security Roles", "Security Permissions", "Domain Settings", "API Clients", "Miscellaneous",
                "Desktop Login", "Rate Limiting", "Configuration Set", "Two-Phase", "Proxy Settings", "RADIUS Attributes" },
                output.ToString().Split('\n').First(l => l.StartsWith("sheet ")).Split(new[] { "pages: " }, StringSplitOptions.None)[1].Trim().Split(new[] { " | " }, StringSplitOptions.None));
            // A certificate path that does not exist brings up an error box that needs its OK
            // before the real certificate can be added; the shared-key client is then added with
            // btnAddKey, and the page is printed again.
            Run(Script("page:Miscellaneous", "set:checkPINsReversable=true", "apply",
                "page:Desktop Login", "set:checkDynamicPasswords=true", "apply",
                "page:API Clients", "set:txtCertificate=" + cert + ".missing", "click:btnAdd", "click:btnOK",
                "set:txtCertificate=" + cert, "click:btnAdd", "set:chkMgmt=true", "set:txtClientName=crm" + id, "click:btnAddKey", "page:API Clients"));
            // Keeps the transcript from the last print of the API Clients page onward, so the
            // later checks look only at its latest state.
            string apiClients = output.ToString().Substring(output.ToString().LastIndexOf("page: API Clients"));
            // Removing Domain Admins is refused with a message box answered by OK; the picked user
            // is added and removed before any apply; Auditors is created and applied, then gets
            // the picked user; Temp is created and removed before the final apply.
            Run(Script("apply", "page:Security Roles", "set:lstVwRoleMembers=Domain Admins", "click:btnRemoveMember", "click:OK",
                "click:btnAddMember", PickAlice, "set:lstVwRoleMembers=Alice Smith", "click:btnRemoveMember",
                "click:btnAddRoles", "set:txtRole=Auditors" + id, "click:btnOK", "apply",
                "set:lstBxRoles=Auditors" + id, "click:btnAddMember", PickAlice, "click:btnAddRoles", "set:txtRole=Temp" + id, "click:btnOK",
                "set:lstBxRoles=Temp" + id, "click:btnRemoveRoles", "apply",
                "page:Rate Limiting", "click:AddButton", "apply", "page:Two-Phase", "click:namedPipeSettingsButton", "click:btnOK", "apply", "page:RADIUS Attributes", "apply"));
            // The remaining pages are only opened and applied, which checks that none of them
            // refuses to apply.
            foreach (string page in new[] { "General", "Installation Info", "Security Permissions", "Domain Settings", "Configuration Set" })
                Run("page:" + page, "apply");
            // Proxy Settings' Apply asks for an NPS restart from a worker thread: opened only.
            Run("page:Proxy Settings", "ok");
            // The console prints "apply refused" when a page rejects Apply, so its absence means
            // every apply went through.
            Assert.DoesNotContain("apply refused", output.ToString());
            Assert.Contains("You cannot remove your own administrative permissions.", output.ToString());
            // Domain Admins and the provisioning sites' role stay; alice, added and removed, is not saved.
            Assert.Equal(2, configSet.GetAllRoles().Single(r => r.name == "Administrators").MemberSids.Count());

            // Both check boxes are stored as the single byte 1.
            Assert.Equal(new byte[] { 1 }, configSet.GetPublicSetting("ReversableEncryptionPINs"));
            Assert.Equal(new byte[] { 1 }, configSet.GetPublicSetting("AuthWithDynamicPassword"));
            // The certificate client was added with management calls checked, so at least one
            // client allows both kinds of call.
            Assert.Contains(configSet.ApiClients, c => c.AllowManagementCalls && c.AllowAuthenticationCalls);
            ApiClient crm = configSet.ApiClients.Single(c => c.SymmetricCert && c.SymmetricName == "crm" + id);
            // The shared-key client allows authentication only and has a 32-byte key, which the
            // reprinted page shows in Base64.
            Assert.True(crm.AllowAuthenticationCalls && !crm.AllowManagementCalls && crm.SymmetricKey.Length == 32);
            Assert.Contains("chkMgmt (CheckBox): [ ] Management calls", apiClients);
            Assert.Contains("txtKey (TextBox): " + Convert.ToBase64String(crm.SymmetricKey), apiClients);
            Assert.Equal(new[] { Gui.GuiFixture.AliceSid }, configSet.GetAllRoles().Single(r => r.name == "Auditors" + id).MemberSids.Select(m => m.Value));
            Assert.DoesNotContain(configSet.GetAllRoles(), r => r.name == "Temp" + id);
            // The secret "se|cret" has seven characters and is shown as seven asterisks, which
            // means it was read back whole and did not shift the later fields.
            Assert.Contains("dataGridView1 (DataGridView): 10.0.0.5, 1812, *******, True, Test, 10.0.0.9", output.ToString());
            // The Rate Limiting row that was added is written to the registry as Limit4, Time4 and
            // Lockout4, with the values 10, 600 and 3600.
            using (RegistryKey limits = Registry.LocalMachine.OpenSubKey(@"Software\GalteMex\Rate Limits"))
                Assert.Equal(new object[] { 10, 600, 3600 }, new[] { "Limit4", "Time4", "Lockout4" }.Select(n => limits.GetValue(n)));
            // Deleting the key tree without throwing if it is missing keeps the registry clean for
            // later tests.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\GalteMex\Rate Limits", false);
            string sms = Encoding.UTF8.GetString(configSet.GetPublicSetting("SMS-settings"));
            Assert.Contains("DestPhoneADSource|[mobile]", sms);
            Assert.Contains("ResponseCode|AccessReject", sms);
            // The clients are copied into a list before removal, since removing from ApiClients
            // while enumerating it would break the loop.
            foreach (ApiClient c in configSet.ApiClients.ToList())
                configSet.ApiClients.Remove(c);
            configSet.SetPublicSetting("ReversableEncryptionPINs", null);
            configSet.SetPublicSetting("AuthWithDynamicPassword", null);
        }

        /// <summary>With temporary tokens enabled, the root makes a temporary access code for a picked user.</summary>
        [Fact]
        public void TemporaryTokenIsMadeForThePickedUser()
        {
            // The setting is four bytes from BitConverter, and the confirmation text reports it as
            // 30 minutes.
            configSet.SetPublicSetting("TemporaryTokens", BitConverter.GetBytes(30));
            try
            {
                Load();
                Run(Script("select:" + Root, "action:Generate temp-token...", PickAlice, "click:OK"));
                Assert.Contains("Created temporary access code for Alice Smith (alice), valid for 30 minutes.", output.ToString());
                // The temporary token assigned to the user is stored under the "Temporary Tokens"
                // container.
                Assert.Contains(RootContainer.GetTokensInSubtree("(galtemexUserID=" + Alice.ToString("D") + ")"),
                    t => t.DistinguishedName.Contains("CN=Temporary Tokens,"));
            }
            finally
            {
                configSet.SetPublicSetting("TemporaryTokens", null);
            }
        }

        /// <summary>
        /// Generate soft-token picks the user, shows the link in the NewSoftToken dialog, sends it by SMS
        /// through the gateway (a listener here) and on Assign stores the user's mobile soft token. A link expiry
        /// over 24 hours (1441 minutes) is refused.
        /// </summary>
        [Fact]
        public void MobileSoftTokenShowsTheLinkSendsItBySmsAndIsStoredOnAssign()
        {
            // The mobile soft tokens container is found by its flag rather than its name, and must
            // be unique.
            TokensContainer mobile = RootContainer.GetSubcontainers().Single(c => c.IsMobileSoftTokensContainer);
            // Imports a 24-byte key whose bytes are i*7 for i from 1 to 24, that is 7, 14, ...
            // 168, all below 256.
            mobile.Import(new HostedSoftTokensKeyImportRecord(Enumerable.Range(1, 24).Select(i => (byte)(i * 7)).ToArray()));
            mobile.Import(new HostedSoftTokensKeyImportRecord("customer-" + id));
            configSet.SetPublicSetting("SoftTokenLinkBase", Encoding.ASCII.GetBytes("https://127.0.0.1/4/"));
            // 1441 minutes is one more than 24 hours (1440), so the dialog reports the expiry as
            // too long.
            configSet.SetPublicSetting("SoftTokenLinkExpiry", BitConverter.GetBytes(1441u));
            string template = Path.Combine(TestEnvironment.Root, id + "-sms.xml");
            // The template's to and text elements are the targets of the two XPath values set in
            // the registry below.
            File.WriteAllText(template, "<sms><to/><text/></sms>");
            // A free port is taken for the HTTP listener, and the registry points the SMS server
            // address at it.
            int port = TestNet.FreePort();
            using (var listener = new HttpListener())
            using (RegistryKey sms = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GalteMex\Hosted SMS"))
            {
                sms.SetValue("ServerAddress", "http://127.0.0.1:" + port + "/sms/");
                sms.SetValue("XmlTemplateFile", template);
                sms.SetValue("PhoneNumberXPath", "/sms/to");
                sms.SetValue("MessageXPath", "/sms/text");
                sms.SetValue("XmlMessage", "Your token: [URL]");
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/sms/");
                listener.Start();
                // The listener accepts one request on a worker task and returns its body, so the
                // console can keep running while the message is sent.
                Task<string> received = Task.Run(() =>
                {
                    HttpListenerContext ctx = listener.GetContext();
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    ctx.Response.Close();
                    return body;
                });
                try
                {
                    Load();
                    Run(Script("select:" + Root + "/Mobile Soft Tokens", "action:Generate soft-token...", PickAlice, "show", "click:btnSendViaSms", "click:btnAssign"));
                    string shown = output.ToString();
                    Assert.Contains("Link expiry cannot be longer than 24 hours", shown);
                    // The link is read from the printed txtURL line, splitting only at the first
                    // ": ", since the URL itself contains a colon.
                    string url = shown.Split('\n').Single(l => l.Contains("txtURL (TextBox)")).Split(new[] { ": " }, 2, StringSplitOptions.None)[1].Trim();
                    Assert.StartsWith("https://127.0.0.1/4/", url);
                    // Waits up to 30 seconds for the gateway request; the XML body's to element
                    // carries the user's phone number.
                    Assert.True(received.Wait(TimeSpan.FromSeconds(30)));
                    var sent = System.Xml.Linq.XElement.Parse(received.Result);
                    Assert.Equal("+1 555 0101", sent.Element("to").Value);
                    // The [URL] placeholder in the message setting is replaced by the link the
                    // dialog showed.
                    Assert.Equal("Your token: " + url, sent.Element("text").Value);
                    Assert.Contains(mobile.GetTokens(), t => t is MobileSoftToken && t.AssignedUserId == Alice.ToString("D"));
                }
                finally
                {
                    // The registry key and both settings are removed in finally, while the
                    // listener is disposed by its using block.
                    Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\GalteMex\Hosted SMS", false);
                    configSet.SetPublicSetting("SoftTokenLinkExpiry", null);
                    configSet.SetPublicSetting("SoftTokenLinkBase", null);
                }
            }
        }

        /// <summary>Searches by serial (started from the root, which then shows the Search node) and by user.</summary>
        [Fact]
        public void SearchFindsTokensBySerialAndByUser()
        {
            // The token sits in a subcontainer, so the serial search has to look below the root.
            string serial = AddToken(RootContainer.NewSubcontainer("Search " + id));
            Token(serial).AssignTo(Alice);
            Load();
            Run("select:" + Root, "action:Search/Tokens by serial or YubiKey...", "set:txtSerial=" + serial, "click:btnOK");
            // A search started from the root switches the selection to the Search node, and its
            // list holds exactly the found token.
            Assert.Equal("Search", console.Selected.DisplayName);
            Assert.Equal(new[] { serial }, RowNames);

            // Clear empties the results before the by-user search, so the row found again comes
            // from that search.
            Run(Script("action:Clear", "action:Tokens by users...", PickAlice));
            Assert.Contains(serial, RowNames);
        }

        /// <summary>The Licensing node shows the stored status: the installation is unlicensed.</summary>
        [Fact]
        public void LicensingNodeShowsUnlicensed()
        {
            Load();
            // The trailing * matches the Licensing node's name whatever its status suffix is.
            Run("select:" + Root + "/Licensing*");
            // The status is read from the stored settings directly, so the node's title is
            // compared with what is stored.
            LicensingStatus status = new Licensing(configSet).GetStoredLicensingStatus();
            Assert.Equal(LicensingStatus.States.UNLICENSED, status.State);
            Assert.Equal("Licensing - " + status.ShortMessage, console.Selected.DisplayName);
            Assert.Equal("LicenseFormView", ((FormView)console.View).Control.GetType().Name);
        }

        /// <summary>New object names from the domain node reload the root as it was, with its actions once.</summary>
        [Fact]
        public void NewObjectNamesReloadTheRootWithItsActionsOnce()
        {
            configSet.SetPublicSetting("TemporaryTokens", BitConverter.GetBytes(30));
            try
            {
                Load();
                Run("expand:" + Root);
                // Republishing object names reloads the root, which raises the licensing warning
                // again, so an answer is queued first.
                console.Enqueue(new[] { "click:btnOK" });
                console.Publish("DsObjectNames", MmcConsole.DsObjectNames("LDAP://127.0.0.1:389/DC=galtemex,DC=test"));
                ScopeNode root = console.Top.Children.Single();
                Assert.Equal("Tokens [localhost:50000]", root.DisplayName);
                // After the reload, the root has one view description and a single temp-token
                // action, not copies added by each load.
                Assert.Single(root.ViewDescriptions);
                Assert.Single(root.ActionsPaneItems.OfType<SyncAction>(), a => a.DisplayName == "Generate temp-token...");
            }
            finally
            {
                configSet.SetPublicSetting("TemporaryTokens", null);
            }
        }

        /// <summary>With raw user names, "Tokens by users..." searches for the typed name.</summary>
        [Fact]
        public void SearchByUserFindsTokensOfARawUserName()
        {
            string serial = AddToken();
            string raw = @"GALTEMEX\raw" + id;
            // A raw account string is stored on the token in place of a directory user's GUID.
            Token(serial).AssignTo(raw);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\GalteMex"))
                key.SetValue("RawUsernames", 1, RegistryValueKind.DWord);
            try
            {
                Load();
                // With raw names on, the by-user search takes a typed txtUsername instead of a
                // picker.
                Run("select:" + Root + "/Search", "action:Tokens by users...", "set:txtUsername=" + raw, "click:btnOK");
                Assert.Equal(new[] { serial }, RowNames);
            }
            finally
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\GalteMex"))
                    key.DeleteValue("RawUsernames", false);
            }
        }

        /// <summary>P13: the proxy test sends an Access-Request (PAP) and reports the reply; a reply not signed with the shared secret is no reply.</summary>
        [Fact]
        public void ProxyTestReportsTheRadiusReply()
        {
            // Binding to port 0 lets the OS pick a free loopback port, which the test then reads
            // back.
            using (var server = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int port = ((IPEndPoint)server.Client.LocalEndPoint).Port;
                // Answers requests on a background task with the right secret; the second Test
                // call uses another secret.
                Task.Run(() => { while (true) Answer(server, "s3cret"); });
                // The matching secret yields a reply the form accepts.
                Assert.True(Test(port, "s3cret").Item1);
                Tuple<bool, string> wrong = Test(port, "other");
                Assert.False(wrong.Item1);
                // With a different secret, the form reports that the server cannot be contacted.
                Assert.Contains("Can't contact remote radius server", wrong.Item2);
            }
        }

        /// <summary>
        /// Shows the proxy test form, fills in the user name and password, starts the test, and
        /// pumps messages every 20 ms until lastSuccess is set or 30 seconds pass. It returns
        /// whether lastSuccess is true, which is false on a timeout, together with the details
        /// text.
        /// </summary>
        private static Tuple<bool, string> Test(int port, string secret)
        {
            using (var form = new ProxyTestResults("127.0.0.1", port, secret))
            {
                form.Show();
                Driver.Set(Driver.Find(form, "textBox1"), "alice");
                Driver.Set(Driver.Find(form, "textBox2"), "Alice#2024");
                Driver.Click(Driver.Find(form, "button1"));
                var until = DateTime.Now.AddSeconds(30);
                while (form.lastSuccess == null && DateTime.Now < until)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(20);
                }
                return Tuple.Create(form.lastSuccess == true, Driver.Find(form, "detailsText").Text);
            }
        }

        /// <summary>A RADIUS server: Access-Accept when the PAP password, unhidden with the secret, is right.</summary>
        private static void Answer(System.Net.Sockets.UdpClient server, string secret)
        {
            IPEndPoint from = null;
            // A RADIUS packet begins with code, identifier and a two-byte length, followed by the
            // 16-byte request authenticator at offset 4.
            byte[] req = server.Receive(ref from);
            byte[] s = Encoding.ASCII.GetBytes(secret), auth = req.Skip(4).Take(16).ToArray();
            string password = null;
            // Attributes begin at byte 20; each one holds a type, a length counting those two
            // bytes and a value, so an attribute with a 5-byte value has length 7 and the next one
            // begins 7 bytes later.
            for (int i = 20; i < req.Length; i += req[i + 1])
                if (req[i] == 2)
                {
                    byte[] hidden = req.Skip(i + 2).Take(req[i + 1] - 2).ToArray(), plain = new byte[hidden.Length];
                    for (int k = 0; k < hidden.Length; k += 16)
                    {
                        // The first block is XORed with MD5(secret + request authenticator) and
                        // each later block with MD5(secret + previous hidden block); a 32-byte
                        // value therefore takes two rounds, the second keyed on hidden bytes 0 to
                        // 15.
                        byte[] b = System.Security.Cryptography.MD5.Create().ComputeHash(s.Concat(k == 0 ? auth : hidden.Skip(k - 16).Take(16)).ToArray());
                        for (int j = 0; j < 16; j++) plain[k + j] = (byte)(hidden[k + j] ^ b[j]);
                    }
                    // The password is padded with zero bytes to a multiple of 16, and TrimEnd
                    // strips that padding.
                    password = Encoding.UTF8.GetString(plain).TrimEnd('\0');
                }
            // Code 2 is Access-Accept and 3 is Access-Reject; the identifier is copied from the
            // request, and the length bytes 0, 20 give a 20-byte reply with no attributes.
            byte[] reply = { (byte)(password == "Alice#2024" ? 2 : 3), req[1], 0, 20 };
            // The response authenticator is MD5 over the reply header, the request authenticator
            // and the secret; a client that checks it with another secret does not get a match.
            byte[] sign = System.Security.Cryptography.MD5.Create().ComputeHash(reply.Concat(auth).Concat(s).ToArray());
            server.Send(reply.Concat(sign).ToArray(), 20, from);
        }
    }
}
