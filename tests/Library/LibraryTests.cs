/*
 * Runs the library's directory operations against the test directory installed by
 * InstalledDirectory, then checks the error paths those operations rely on. Each test opens its
 * own configuration set or domain context. Most tests work in a fresh uniquely named container or
 * under a random name, so they don't depend on what earlier tests left behind. Tests that change
 * shared entries, such as the domain mapping, the licence entry, the keypair or the logged-on
 * user, restore them in a finally block. The constructor points the process environment at the
 * installed store, and Dispose puts the previous settings back.
 */
using System;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using GalteMex.ActiveDirectory.Library;
using GalteMex.ActiveDirectory.Library.Licensing;
using GalteMex.SoftTokens.Hosted.Request;
using log4net;
using Xunit;

namespace Security.Tests.Library
{
    /// <summary>
    /// The jobs of 005 (GalteMex.ActiveDirectory.Library) on the directory stand-in, installed by
    /// the installer start; then the error paths they rest on.
    /// </summary>
    [Collection("Serial")]
    public class LibraryTests : IDisposable
    {
        /// <summary>
        /// The same instance address InstalledDirectory installs on, so every configuration set
        /// opened here reaches the installed store.
        /// </summary>
        private const string Instance = InstalledDirectory.Instance;
        /// <summary>
        /// SID of a domain account that the global catalog can resolve to a name and container;
        /// used as the role member in the role test.
        /// </summary>
        private static readonly SecurityIdentifier AliceSid = new SecurityIdentifier("S-1-5-21-1004336348-1177238915-682003330-1104");
        private static readonly ILog log = LogManager.GetLogger(typeof(LibraryTests));

        /// <summary>
        /// Environment values that were set before Use() ran. Dispose hands them back to Restore in
        /// the same order as the settings list.
        /// </summary>
        private readonly string[] previousSettings;

        /// <summary>
        /// xUnit creates a new instance for each test, so Use() runs before every test. The
        /// "Serial" collection runs these tests one after another, which is needed because the
        /// settings are process-wide environment variables.
        /// </summary>
        public LibraryTests()
        {
            previousSettings = InstalledDirectory.Use();
        }

        /// <summary>
        /// Runs after each test so that other test classes get their own environment settings back.
        /// </summary>
        public void Dispose()
        {
            InstalledDirectory.Restore(previousSettings);
        }

        /// <summary>
        /// A GUID in "N" format is 32 hex digits; keeping the first 12 gives a serial such as
        /// "3f9a0c1b7d2e" that is unique enough for one test run.
        /// </summary>
        private static string NewSerial()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>
        /// Single() makes the test fail if the serial matches no token, or more than one. Reloading
        /// through this helper reads the token back from the directory instead of reusing an object
        /// already in memory.
        /// </summary>
        private static IToken Load(TokensContainer container, string serial)
        {
            return container.GetTokens("(galtemexSerialNumber=" + serial + ")").Single();
        }

        [Fact]
        public void ConfigurationSetOpensTheInstanceWithTheInstallationKeypair()
        {
            using (var configSet = new GalteMexConfigurationSet(Instance))
            {
                // The configuration DN is fixed by the install, so a second install must produce
                // the same value.
                Assert.Equal("CN=Configuration,CN={7E2A1C3B-5D4F-4A8E-9B61-2C0D3E4F5A6B}", configSet.ConfigurationDN);
                Assert.Equal(50000, configSet.ThisServer.Port);

                var certificate = new X509Certificate2(configSet.InstallationCertificate);
                Assert.Equal("CN=Installation Keypair", certificate.Subject);
                // The stored hash is SHA-1 over the certificate's DER bytes (RawData), not over
                // the PEM text or the subject.
                Assert.Equal(SHA1.Create().ComputeHash(certificate.RawData), configSet.InstallationCertificateHash);
                // The using block disposes the key provider. Matching public moduli show that the
                // stored private key belongs to the stored certificate.
                using (RSACryptoServiceProvider privateKey = configSet.InstallationPrivateKey)
                    Assert.Equal(((RSA)certificate.PublicKey.Key).ExportParameters(false).Modulus, privateKey.ExportParameters(false).Modulus);
            }
        }

        [Fact]
        public void InstallingAgainKeepsTheKeypairAndThePartition()
        {
            byte[] certificate;
            using (var configSet = new GalteMexConfigurationSet(Instance))
                certificate = configSet.InstallationCertificate;

            // A second install on an instance that is already set up must reuse the existing
            // keypair and must not add a partition; both checks follow.
            InstallerStandIn.Installer.Install(Instance, TextWriter.Null);

            using (var configSet = new GalteMexConfigurationSet(Instance))
            {
                Assert.Equal(certificate, configSet.InstallationCertificate);
                Assert.Single(configSet.Partitions);
            }
        }

        [Fact]
        public void DomainPointsAtTheInstanceAndIsEnabled()
        {
            using (var domain = new DomainContext())
            {
                Assert.Equal(new GalteMexInstance("localhost", 50000), domain.AdminInstance);
                Assert.True(domain.IsEnabledForGalteMex);
                Assert.True(domain.AmDomainAdmin);
                Assert.Equal("GALTEMEX", domain.NetbiosName);
            }
        }

        [Fact]
        public void PartitionIsListedAndMappedToTheDomain()
        {
            using (var configSet = new GalteMexConfigurationSet(Instance))
            using (var domain = new DomainContext())
            {
                GalteMexPartition partition = configSet.Partitions.Single();
                Assert.Equal("Partition 1", partition.DisplayName);
                Assert.Equal(partition, configSet.GetFirstPartitionForDomain(domain));
                Assert.Equal("Partition 2", configSet.NameForNextPartition);

                // Passing null removes the domain's mapping, and with it the domain's enabled
                // state. The finally block maps it back, because later tests find their partition
                // through this mapping.
                configSet.SetFirstPartitionForDomain(domain, null);
                try
                {
                    // GetFirstPartitionForDomain throws instead of returning null when no
                    // partition is mapped.
                    Assert.Throws<DomainNotMappedToPartition>(() => configSet.GetFirstPartitionForDomain(domain));
                    Assert.False(domain.IsEnabledForGalteMex);
                }
                finally
                {
                    configSet.SetFirstPartitionForDomain(domain, partition);
                }
                Assert.True(domain.IsEnabledForGalteMex);
            }
        }

        [Fact]
        public void RoleMembersAreSavedAndResolvedThroughTheGlobalCatalog()
        {
            using (var configSet = new GalteMexConfigurationSet(Instance))
            {
                GalteMexPartition partition = InstalledDirectory.Partition(configSet);
                GalteMexRole role = partition.GetRole("Token Operators");
                Assert.True(role.CanModify);

                // Adding a member has no effect in the directory until SaveChanges; the role is
                // then re-read so the check sees stored data.
                role.AddMember(AliceSid);
                role.SaveChanges();
                // Name and container come from the global catalog lookup of the SID, not from the
                // role entry itself.
                GalteMexRole.Member alice = partition.GetRole("Token Operators").Members.Single(m => m.SID == AliceSid);
                Assert.True(alice.IsFromDomain);
                Assert.Equal("Alice Smith", alice.Name);
                Assert.Equal("galtemex.test/Users", alice.Container);

                role.RemoveMember(AliceSid);
                role.SaveChanges();
                // After removal the SID is gone from a freshly loaded role, so later runs start
                // from the same membership.
                Assert.DoesNotContain(AliceSid, partition.GetRole("Token Operators").MemberSids);
            }
        }

        [Fact]
        public void ContainersAreCreatedRenamedMovedAndDeletedOnlyWhenEmpty()
        {
            using (var configSet = new GalteMexConfigurationSet(Instance))
            {
                TokensContainer root = InstalledDirectory.Partition(configSet).GetRootTokensContainer();
                // The installed root already holds the container flagged for mobile soft tokens;
                // the soft-token test later relies on that.
                Assert.Contains(root.GetSubcontainers(), c => c.IsMobileSoftTokensContainer);

                TokensContainer first = InstalledDirectory.NewContainer(configSet);
                TokensContainer second = InstalledDirectory.NewContainer(configSet);
                first.Rename(first.DisplayName + " renamed");
                // MoveSubcontainerHere returns a new object with the new base DN, and the old
                // reference to the first container keeps its old DN. The steps that follow
                // therefore use the returned object.
                TokensContainer moved = second.MoveSubcontainerHere(first.BaseDN);
                Assert.Equal(moved.BaseDN, second.GetSubcontainers().Single().BaseDN);

                // Delete throws on a non-empty container, while DeleteIfEmpty reports the same
                // case by returning false. Once the child is deleted, it returns true.
                Assert.Throws<CannotDeleteNonEmptyContainer>(() => second.Delete());
                Assert.False(second.DeleteIfEmpty());
                moved.Delete();
                Assert.True(second.DeleteIfEmpty());
                Assert.DoesNotContain(root.GetSubcontainers(), c => c.BaseDN == second.BaseDN);
            }
        }

        [Fact]
        public void ImportedTokenIsListedWithItsAssigneeResolvedThroughTheGlobalCatalog()
        {
            using (var configSet = new GalteMexConfigurationSet(Instance))
            {
                TokensContainer container = InstalledDirectory.NewContainer(configSet);
                string serial = NewSerial();
                // A factory rather than one record object, so each Import call gets a freshly
                // built record carrying the same serial.
                Func<NewTokenImportRecord> record = () => new NewTokenImportRecord("Token " + serial, ObjectClass.galtemexHOTPToken)
                    .AddAttribute("galtemexSerialNumber", serial);
                Assert.Equal(TokensContainer.ImportResult.IMPORTED, container.Import(record()));
                // The second import finds the serial already present and reports ALREADY_EXISTS
                // instead of adding a duplicate.
                Assert.Equal(TokensContainer.ImportResult.ALREADY_EXISTS, container.Import(record()));

                string aliceGuid = userGrabber.GetGUID(@"GALTEMEX\alice");
                // Assert.IsType both checks the token type and returns it as HOTPToken, so the
                // assignment is made on the typed object.
                Assert.IsType<HOTPToken>(container.GetTokens().Single()).AssignTo(new Guid(aliceGuid));

                // Searching through the partition rather than the container shows that the token
                // is visible across the whole partition.
                IToken listed = InstalledDirectory.Partition(configSet).GetTokens("(galtemexSerialNumber=" + serial + ")").Single();
                Assert.Equal(aliceGuid, listed.AssignedUserId);
                // FullText combines the display name and the account name in parentheses, resolved
                // from the stored user GUID.
                Assert.Equal("Alice Smith (alice)", listed.AssignedUser.FullText);
                // whenCreated is UTC generalized time; Created is that moment in local time.
                Assert.Equal(DateTimeKind.Local, listed.Created.Value.Kind);
                Assert.InRange(listed.Created.Value, DateTime.Now.AddMinutes(-10), DateTime.Now.AddMinutes(10));
            }
        }

        [Fact]
        public void UserNamesResolveToTheirObjectGuid()
        {
            // All three forms (domain\name, user principal name and bare account name) must
            // resolve to the same object GUID. An unknown account or an unknown domain prefix
            // gives null rather than an exception.
            string guid = userGrabber.GetGUID(@"GALTEMEX\bob");
            Assert.NotNull(guid);
            Assert.Equal(guid, userGrabber.GetGUID("bob@galtemex.test"));
            Assert.Equal(guid, userGrabber.GetGUID("bob"));
            Assert.Null(userGrabber.GetGUID("nobody"));
            Assert.Null(userGrabber.GetGUID(@"NODOMAIN\bob"));
        }

        [Fact]
        public void TokenOperationsAreStoredInTheDirectory()
        {
            using (var configSet = new GalteMexConfigurationSet(Instance))
            {
                TokensContainer container = InstalledDirectory.NewContainer(configSet);
                string hotpSerial = NewSerial(), totpSerial = NewSerial();
                container.Import(new NewTokenImportRecord("HOTP " + hotpSerial, ObjectClass.galtemexHOTPToken).AddAttribute("galtemexSerialNumber", hotpSerial));
                // The drift steps are set at import, so the TOTP token starts with 3 and the reset
                // below is visible.
                container.Import(new NewTokenImportRecord("TOTP " + totpSerial, ObjectClass.galtemexTOTPToken).AddAttribute("galtemexSerialNumber", totpSerial)
                    .AddAttribute("galtemexDriftSteps", 3));

                IToken hotp = Load(container, hotpSerial);
                ((ITokenWithCounter)hotp).SetCounter(42);
                hotp.Disable("lost");
                hotp.SetPin("2468", false);
                hotp.AssignTo(userGrabber.GetGUID("bob"));
                // Reloaded so every following check reads what was written to the directory.
                hotp = Load(container, hotpSerial);
                Assert.Equal(42, ((ITokenWithCounter)hotp).Counter);
                Assert.True(hotp.IsDisabled);
                Assert.Equal("lost", hotp.ReasonDisabled);
                Assert.Equal("bob", hotp.AssignedUser.AccountName);
                // The PIN is checked from the raw stored attribute. Matches takes the token id as
                // well, so the stored block is tied to this token; a PIN that differs by one digit
                // must not match.
                byte[] pinBlock = DirectoryUtils.GetSingleBinaryAttribute(hotp.DistinguishedName, configSet.Connection, "galtemexPIN");
                Assert.True(GalteMexPinBlock.Matches(pinBlock, "2468", new Guid(hotp.TokenId)));
                Assert.False(GalteMexPinBlock.Matches(pinBlock, "2469", new Guid(hotp.TokenId)));

                hotp.Enable();
                hotp.ClearPin();
                hotp.Unassign();
                hotp = Load(container, hotpSerial);
                Assert.False(hotp.IsDisabled);
                Assert.False(hotp.IsPinSet);
                Assert.False(hotp.IsAssigned);
                // An empty disable reason and an empty PIN are both rejected with
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => hotp.Disable(""));
                Assert.Throws<ArgumentException>(() => hotp.SetPin("", false));

                var totp = (ITokenWithDrift)Load(container, totpSerial);
                Assert.Equal(3, totp.DriftSteps);
                totp.ResetDrift();
                Assert.Equal(0, ((ITokenWithDrift)Load(container, totpSerial)).DriftSteps);

                // Deletes the reloaded HOTP entry, which leaves the TOTP token as the container's
                // only token.
                hotp.Delete();
                Assert.Equal(totpSerial, container.GetTokens().Single().Serial);
            }
        }

        [Fact]
        public void PublicSettingsAreCreatedReplacedAndRemoved()
        {
            using (var configSet = new GalteMexConfigurationSet(Instance))
            {
                string name = "TestSetting" + Guid.NewGuid().ToString("N");
                // The random name makes sure the setting does not exist before the test.
                Assert.Null(configSet.GetPublicSetting(name));

                // Packets are separated by a blank line ("\r\n\r\n") and fields by "||". This
                // input reads back as two packets, ["a","b"] and ["c"], which join to "a,b" and
                // "c".
                byte[] packets = Encoding.ASCII.GetBytes("a||b\r\n\r\nc");
                // SetPublicSetting returns 0 on create, on replace and on removal. Setting null
                // deletes the value, so the get afterwards returns null.
                Assert.Equal(0, configSet.SetPublicSetting(name, packets));
                Assert.Equal(packets, configSet.GetPublicSetting(name));
                Assert.Equal(new[] { "a,b", "c" }, configSet.GetPublicSettingString(name).Select(p => String.Join(",", p)).ToArray());

                Assert.Equal(0, configSet.SetPublicSetting(name, new byte[] { 1 }));
                Assert.Equal(new byte[] { 1 }, configSet.GetPublicSetting(name));

                Assert.Equal(0, configSet.SetPublicSetting(name, null));
                Assert.Null(configSet.GetPublicSetting(name));
            }
        }

        [Fact]
        public void ApiClientsAreAddedFoundUpdatedAndRemoved()
        {
            using (var configSet = new GalteMexConfigurationSet(Instance))
            {
                var certificate = new X509Certificate2(configSet.InstallationCertificate);
                string partitionDN = InstalledDirectory.Partition(configSet).DN;
                // The installation certificate is reused as the client certificate, so no new
                // certificate has to be made.
                configSet.ApiClients.Add(new ApiClient { SymmetricCert = false, ClientCertificate = certificate.RawData, AllowManagementCalls = true, TokensPartitionToIsolateIn = partitionDN });

                ApiClient client = configSet.ApiClients.GetClient(certificate);
                Assert.True(client.AllowManagementCalls);
                Assert.Equal(partitionDN, client.TokensPartitionToIsolateIn);
                // Exactly one registered client carries these certificate bytes, so Add did not
                // create a duplicate.
                Assert.Single(configSet.ApiClients, c => c.ClientCertificate.BytesEqual(certificate.RawData));

                client.AllowManagementCalls = false;
                configSet.ApiClients.Update(client);
                Assert.False(configSet.ApiClients.GetClient(certificate).AllowManagementCalls);

                configSet.ApiClients.Remove(client);
                // Removing the client makes GetClient return null for the same certificate again.
                Assert.Null(configSet.ApiClients.GetClient(certificate));
            }
        }

        [Fact]
        public void LicensingIsComputedAndStoredButNoLicenceIsAccepted()
        {
            using (var configSet = new GalteMexConfigurationSet(Instance))
            {
                var licensing = new Licensing(configSet);
                string licenseDN = "CN=License,CN=GalteMex,CN=Services," + configSet.ConfigurationDN;
                // A Replace with no values clears the status attribute, so the stored status reads
                // NeverRun.
                configSet.Connection.SendRequest(new ModifyRequest(licenseDN, DirectoryAttributeOperation.Replace, "galtemexLicensingStatus"));
                Assert.Equal(LicensingStatus.States.NeverRun, licensing.GetStoredLicensingStatus().State);

                licensing.UpdateLicensingStatus();
                // The count before this test's imports depends on tokens that earlier tests left
                // behind, so only the difference is checked.
                int before = licensing.GetStoredLicensingStatus().ActualUniqueUsersWithTokens;
                TokensContainer container = InstalledDirectory.NewContainer(configSet);
                string carol = userGrabber.GetGUID("carol"), bob = userGrabber.GetGUID("bob");
                container.Import(new NewTokenImportRecord("Carol's", ObjectClass.galtemexHOTPToken).AddAttribute("galtemexSerialNumber", NewSerial()).AddAttribute("galtemexUserID", carol));
                container.Import(new NewTokenImportRecord("Carol's too", ObjectClass.galtemexHOTPToken).AddAttribute("galtemexSerialNumber", NewSerial()).AddAttribute("galtemexUserID", carol));
                // The sample flag marks this token so that it is not counted in the licence count.
                container.Import(new NewTokenImportRecord("Sample", ObjectClass.galtemexHOTPToken).AddAttribute("galtemexSerialNumber", NewSerial()).AddAttribute("galtemexUserID", bob).AddAttribute("galtemexIsSample", 1));

                licensing.UpdateLicensingStatus();
                LicensingStatus status = licensing.GetStoredLicensingStatus();
                Assert.Equal(LicensingStatus.States.UNLICENSED, status.State);
                Assert.False(status.IsLicenseConsideredValid());
                // The test expects two tokens of one account to count as one unique user and the
                // sample token to add none, so the count rises by exactly one.
                Assert.Equal(before + 1, status.ActualUniqueUsersWithTokens);
                Assert.Contains("Currently " + status.ActualUniqueUsersWithTokens + " user", status.Message);

                string parent = "CN=GalteMex,CN=Services," + configSet.ConfigurationDN;
                // Renaming the licence entry under the same parent leaves no entry at the expected
                // DN. The finally block renames it back for later tests.
                configSet.Connection.SendRequest(new ModifyDNRequest(licenseDN, parent, "CN=License moved"));
                try
                {
                    Assert.Equal(LicensingStatus.States.LicensingIsMissing, licensing.GetStoredLicensingStatus().State);
                }
                finally
                {
                    configSet.Connection.SendRequest(new ModifyDNRequest("CN=License moved," + parent, parent, "CN=License"));
                }
            }
        }

        [Fact]
        public void LicencesNotSignedByTheVendorAreRefusedAndNothingIsStored()
        {
            using (var configSet = new GalteMexConfigurationSet(Instance))
            {
                // A well-formed PKCS#7 signed-data message carrying "users=1000" but no signer.
                byte[] unsigned = Convert.FromBase64String("MDEGCSqGSIb3DQEHAqAkMCICAQExADAZBgkqhkiG9w0BBwGgDAQKdXNlcnM9MTAwMDEA");
                TokensContainer root = InstalledDirectory.Partition(configSet).GetRootTokensContainer();

                // Three inputs are refused: an import record, a PEM-armoured block whose content
                // is not a licence, and text that is not base64.
                Assert.Throws<LicenseValidationException>(() => root.Import(new LicenseImportRecord(unsigned)));
                Assert.Throws<LicenseValidationException>(() => configSet.ImportLicense("-----BEGIN PKCS7-----\nbm90IGEgbGljZW5jZQ==\n-----END PKCS7-----"));
                Assert.Throws<LicenseValidationException>(() => configSet.ImportLicense("not base64 at all!"));
                // No licence data is stored after any of the refusals.
                Assert.Empty(configSet.LicenseData);
            }
        }

        [Fact]
        public void AFailureWhileComputingTheLicensingStatusIsStoredAsError()
        {
            using (var configSet = new GalteMexConfigurationSet(Instance))
            {
                // A second certificate on the installation keypair makes its hash unreadable.
                string keypairDN = "CN=Installation Keypair,CN=Keys,CN=GalteMex,CN=Services," + configSet.ConfigurationDN;
                byte[] extra = TestOtp.RandomBytes(16);
                // Adds a second value to the public key attribute of the keypair entry. The
                // finally block deletes exactly that value by sending the same bytes.
                configSet.Connection.SendRequest(new ModifyRequest(keypairDN, DirectoryAttributeOperation.Add, "galtemexPublicKey", extra));
                LicensingStatus status;
                try
                {
                    var licensing = new Licensing(configSet);
                    licensing.UpdateLicensingStatus();
                    status = licensing.GetStoredLicensingStatus();
                }
                finally
                {
                    configSet.Connection.SendRequest(new ModifyRequest(keypairDN, DirectoryAttributeOperation.Delete, "galtemexPublicKey", extra));
                }
                // Asserted after the finally block, so the keypair entry is restored even if these
                // checks fail.
                Assert.Equal(LicensingStatus.States.ERROR, status.State);
                // The stored status keeps the exception text, which names the multi-valued
                // attribute problem.
                Assert.Contains("AttributeMultivalued", status.Exception);
            }
        }

        [Fact]
        public void SoftTokensAreCreatedWithTheImportedKeyEncryptionKey()
        {
            using (var configSet = new GalteMexConfigurationSet(Instance))
            {
                TokensContainer mobile = InstalledDirectory.Partition(configSet).GetRootTokensContainer().GetSubcontainers().Single(c => c.IsMobileSoftTokensContainer);
                byte[] kek = TestOtp.RandomBytes(24);
                // The key and the customer id arrive as two separate import records, and the
                // generator reads both back.
                mobile.Import(new SoftTokensKekImportRecord(kek));
                mobile.Import(new SoftTokensKekImportRecord("customer-6"));
                using (var v6 = new SoftTokenGeneratorV6(mobile))
                {
                    Assert.Equal(kek, v6.KekBytes);
                    Assert.Equal("customer-6", v6.KekCustomerId);
                }

                // The hosted generator reads its key and customer id from separate records, so
                // both are imported again for it.
                mobile.Import(new HostedSoftTokensKeyImportRecord(kek));
                mobile.Import(new HostedSoftTokensKeyImportRecord("customer-5"));
                using (var generator = new SoftTokenGenerator(mobile))
                {
                    Assert.Equal(kek, generator.KekBytes);
                    Assert.Equal("customer-5", generator.KekCustomerId);
                    // Shows that the imported key is the one in use, not the built-in DemoKEK.
                    Assert.False(generator.KekBytes.BytesEqual(SoftTokenGenerator.DemoKEK));

                    byte[] seed = TestOtp.RandomBytes(20);
                    Guid serial = Guid.NewGuid();
                    // An unassigned token stores the seed unchanged in galtemexBlob, which the
                    // check below compares byte for byte.
                    generator.CreateUnassignedTokenForHostedDownload(seed, serial, false, true);
                    // The token serial is the GUID in "D" format, the hyphenated form.
                    IToken token = Load(mobile, serial.ToString("D"));
                    Assert.IsType<MobileSoftToken>(token);
                    Assert.False(token.IsAssigned);
                    Assert.Equal(seed, DirectoryUtils.GetSingleBinaryAttribute(token.DistinguishedName, configSet.Connection, "galtemexBlob"));

                    Guid requestId = Guid.NewGuid();
                    string alice = userGrabber.GetGUID("alice");
                    // The request id becomes the serial of the activated token, and the PIN "1234"
                    // makes IsPinSet true.
                    generator.CreateActivatedTokenForHostedDownload(new Guid(alice), TestOtp.RandomBytes(20), requestId, false, "1234", false, false, null);
                    IToken activated = Load(mobile, requestId.ToString("D"));
                    Assert.Equal("alice", activated.AssignedUser.AccountName);
                    Assert.True(activated.IsPinSet);

                    // The 30 passed here comes back as a time step of 30 × 60 = 1800 on the
                    // temporary token.
                    string code = SoftTokenGenerator.CreateTempToken(alice, configSet.Connection, InstalledDirectory.Partition(configSet).DN, 30);
                    // The returned code is exactly eight decimal digits.
                    Assert.Matches("^[0-9]{8}$", code);
                    IToken temporary = InstalledDirectory.Partition(configSet).GetRootTokensContainer().GetSubcontainers()
                        .Single(c => c.DisplayName == "Temporary Tokens").GetTokens().Single(t => t.AssignedUserId == alice);
                    Assert.Equal(30 * 60, temporary.TimeStep);

                    // The 24-byte key is a valid three-key Triple DES key. The expected URL
                    // carries the customer id as the cid query value.
                    using (var tripleDes = new TripleDESCryptoServiceProvider { Key = kek, IV = new byte[8] })
                    using (var request = new HostedSoftTokenRequest(generator.KekCustomerId, "https://127.0.0.1/4/", UserSelectedDeviceType.Mobile, tripleDes, seed, serial, DateTime.Now))
                        Assert.StartsWith("https://127.0.0.1/4/?cid=customer-5&req=", request.TokenURL);
                }
            }
        }

        [Fact]
        public void SoftTokenSeedsAreEncryptedWithTheSoftCryptoKey()
        {
            using (var configSet = new GalteMexConfigurationSet(Instance))
            {
                TokensContainer container = InstalledDirectory.NewContainer(configSet);
                string softCryptoDN = "CN=SoftCrypto,CN=Keys,CN=GalteMex,CN=Services," + configSet.ConfigurationDN;
                // Creates the SoftCrypto key entry that the key import below writes into. The
                // finally block deletes it so other tests run without that key.
                configSet.Connection.SendRequest(new AddRequest(softCryptoDN, "galtemexKey"));
                byte[] key = TestOtp.RandomBytes(32);
                // A 32-byte key gives AES-256 for the seed encryption checked below.
                container.Import(new SoftCryptoKeyImportRecord(key));
                try
                {
                    byte[] seed = TestOtp.RandomBytes(20);
                    Guid serial;
                    using (var generator = new SoftTokenGenerator(container))
                        serial = generator.CreateActivatedTokenForApi(seed);

                    SearchResultEntry entry = DirectoryUtils.GetAttributes(Load(container, serial.ToString("D")).DistinguishedName, configSet.Connection,
                        "galtemexBlob", "galtemexCryptoType", "galtemexKeyLength");
                    Assert.Equal(1, entry.GetSingleIntAttribute("galtemexCryptoType"));
                    // The key length stored is the seed length (20), not the padded length of the
                    // encrypted blob.
                    Assert.Equal(seed.Length, entry.GetSingleIntAttribute("galtemexKeyLength"));
                    // Decrypting with the key's first 16 bytes as IV and no padding must give back
                    // the seed. The stored blob is therefore a whole number of 16-byte blocks, for
                    // example 32 bytes for a 20-byte seed, and Take drops the filler bytes after
                    // the seed.
                    using (var aes = new AesManaged { Key = key, IV = key.Take(16).ToArray(), Mode = CipherMode.CBC, Padding = PaddingMode.None })
                    {
                        byte[] stored = entry.GetSingleBinaryAttribute("galtemexBlob");
                        byte[] plain = aes.CreateDecryptor().TransformFinalBlock(stored, 0, stored.Length);
                        Assert.Equal(seed, plain.Take(seed.Length).ToArray());
                    }
                }
                finally
                {
                    configSet.Connection.SendRequest(new DeleteRequest(softCryptoDN));
                }
            }
        }

        [Fact]
        public void PermissionsOfARoleAreGrantedAndRevoked()
        {
            string prefix = "LDAP://" + Instance + "/";
            int delete = (int)PermissionsHelper.AvailablePermissions.Delete_Tokens;
            // The returned array is indexed by the integer value of each AvailablePermissions
            // member.
            bool[] installed = PermissionsHelper.GetPermissionsByRole(log, prefix, "Token Operators");
            Assert.True(installed[(int)PermissionsHelper.AvailablePermissions.View_Tokens]);
            Assert.False(installed[delete]);

            // UpdatePermissions returns true for both the grant and the revoke. Revoking puts the
            // role back to the installed state where deleting tokens is not allowed.
            Assert.True(PermissionsHelper.UpdatePermissions(log, prefix, null, "Token Operators", PermissionsHelper.AvailablePermissions.Delete_Tokens, true));
            Assert.True(PermissionsHelper.GetPermissionsByRole(log, prefix, "Token Operators")[delete]);
            Assert.True(PermissionsHelper.UpdatePermissions(log, prefix, null, "Token Operators", PermissionsHelper.AvailablePermissions.Delete_Tokens, false));
            Assert.False(PermissionsHelper.GetPermissionsByRole(log, prefix, "Token Operators")[delete]);
            // This overload returns a single bool for one permission; the Administrators role
            // holds Delete_Tokens.
            Assert.True(PermissionsHelper.GetPermissionsByRole(log, prefix, "Administrators", PermissionsHelper.AvailablePermissions.Delete_Tokens));
        }

        // ---- error paths and rules the jobs rest on ----

        [Fact]
        public void NonAdministratorsCanNeitherEnableDomainsNorCreatePartitions()
        {
            // Binds without credentials now act as a non-administrator. The finally block logs on
            // as the administrator again, since every other test relies on administrator rights.
            InstalledDirectory.LogOnAs(@"GALTEMEX\alice");
            try
            {
                using (var domain = new DomainContext())
                {
                    Assert.False(domain.AmDomainAdmin);
                    // Assigning AdminInstance, even to null, throws for someone who is not a
                    // domain admin.
                    Assert.Throws<NeedToBeDomainAdmin>(() => domain.AdminInstance = null);
                }
                using (var configSet = new GalteMexConfigurationSet(Instance))
                    Assert.Throws<NeedToBeGalteMexAdmin>(() => configSet.NewPartition());
            }
            finally
            {
                InstalledDirectory.LogOnAs(InstalledDirectory.Administrator);
            }
        }

        [Fact]
        public void MissingObjectsAreReportedWithTheirName()
        {
            using (var configSet = new GalteMexConfigurationSet(Instance))
            {
                // ObjectNotFound names the missing object in its message.
                ObjectNotFound role = Assert.Throws<ObjectNotFound>(() => InstalledDirectory.Partition(configSet).GetRole("No Such Role"));
                Assert.Contains("No Such Role", role.Message);
                // A random domain GUID has no partition mapping, so the GUID overload throws as
                // well.
                Assert.Throws<DomainNotMappedToPartition>(() => configSet.GetFirstPartitionForDomain(Guid.NewGuid()));
                // No API client is registered for the installation certificate, because the API
                // client test removes the one it adds.
                Assert.Null(configSet.ApiClients.GetClient(new X509Certificate2(configSet.InstallationCertificate)));
            }
        }

        [Fact]
        public void RootTokensContainerIsFoundAmongOtherWellKnownObjects()
        {
            using (var configSet = new GalteMexConfigurationSet(Instance))
            {
                GalteMexPartition partition = InstalledDirectory.Partition(configSet);
                // The value uses the DN-with-binary form "B:<hex digit count>:<hex>:<DN>"; 32 hex
                // digits hold a 16-byte GUID. It adds a second well-known object that points
                // elsewhere.
                string other = "B:32:" + Guid.NewGuid().ToHexString() + ":CN=Permissions," + partition.DN;
                configSet.Connection.SendRequest(new ModifyRequest(partition.DN, DirectoryAttributeOperation.Add, "otherWellKnownObjects", other));
                try
                {
                    // The root container lookup must still pick its own entry (CN=Tokens2) when
                    // other well-known objects are present.
                    Assert.Equal("CN=Tokens2," + partition.DN, partition.GetRootTokensContainer().BaseDN);
                }
                finally
                {
                    configSet.Connection.SendRequest(new ModifyRequest(partition.DN, DirectoryAttributeOperation.Delete, "otherWellKnownObjects", other));
                }
            }
        }

        [Fact]
        public void NextYubiKeyIdFollowsTheHighestSerial()
        {
            using (var configSet = new GalteMexConfigurationSet(Instance))
            {
                GalteMexPartition partition = InstalledDirectory.Partition(configSet);
                TokensContainer container = InstalledDirectory.NewContainer(configSet);
                // Returns 1 when the partition has no tokens of this type.
                Assert.Equal(1, partition.GetNextYubikeyId());
                foreach (string serial in new[] { "00000009", "0000000a", "00000003" })
                    container.Import(new NewTokenImportRecord("YubiKey " + serial, ObjectClass.galtemexYubiKeyToken).AddAttribute("galtemexSerialNumber", serial));
                try
                {
                    // Serials are read as hexadecimal: "0000000a" is 10, the highest of 9, 10 and
                    // 3, so the next id is 11.
                    Assert.Equal(11, partition.GetNextYubikeyId());
                }
                finally
                {
                    // The tokens are deleted so that the partition holds none of this type again
                    // and the first assertion holds on the next run.
                    foreach (IToken token in container.GetTokens())
                        token.Delete();
                }
            }
        }

        [Fact]
        public void TokenOfADeletedUserShowsTheDeletedUser()
        {
            using (var configSet = new GalteMexConfigurationSet(Instance))
            using (LdapConnectionWithLogging domain = DirectoryUtils.MakeConnectionToDefaultDomain())
            {
                string userDN = "CN=Dave Gone,CN=Users,DC=galtemex,DC=test";
                // A user is created only so the token can be assigned to its GUID; it is deleted
                // right after the import.
                domain.SendRequest(new AddRequest(userDN, new DirectoryAttribute("objectClass", "user"), new DirectoryAttribute("sAMAccountName", "dave")));
                TokensContainer container = InstalledDirectory.NewContainer(configSet);
                string serial = NewSerial();
                container.Import(new NewTokenImportRecord("Dave's", ObjectClass.galtemexHOTPToken).AddAttribute("galtemexSerialNumber", serial)
                    .AddAttribute("galtemexUserID", userGrabber.GetGUID("dave")));
                domain.SendRequest(new DeleteRequest(userDN));

                // The assignee is still marked as assigned, but it is flagged as deleted and its
                // names carry the "(DELETED) " prefix.
                AssignedUser assignee = Load(container, serial).AssignedUser;
                Assert.True(assignee.IsAssigned);
                Assert.True(assignee.IsDeleted);
                Assert.Equal("(DELETED) dave", assignee.AccountName);
                Assert.Equal("(DELETED) Dave Gone (dave)", assignee.FullText);
            }
        }

        [Fact]
        public void TokenClassIsRecognisedAtAnyPositionOfObjectClass()
        {
            // The token class is found even though the token's class is not the last objectClass
            // value.
            Assert.Equal(typeof(HOTPToken), Token.GetTokenClass(new[] { "galtemexHOTPToken", "top" }));
            Assert.Equal("YubiKey", Token.GetFriendlyType(new[] { "galtemexYubiKeyToken" }));
        }
    }
}
