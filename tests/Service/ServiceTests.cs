/*
 * Sets up one running service, with its directory, registry values, machine certificates and
 * tokens, which xUnit's class fixture shares across every test in ServiceTests. The tests reach it
 * through the client libraries loaded in separate AppDomains, whose configuration file is built
 * from the service's own help page. Order matters: the directory and API client records exist
 * before the service starts, and the client configuration can only be written once the service
 * answers, since it is read from the ConfigHelp page. Dispose resets the directory store variable,
 * removes the certificates and deletes the lockout values, and it also runs when setup fails part
 * way.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using GalteMex.ActiveDirectory.Library;
using GalteMex.ActiveDirectory.WCF.Utils;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests.Service
{
    /// <summary>
    /// What the README's start sequence sets up, in this test run's temp folder: a directory store
    /// with the product installed on its instance (the installer stand-in), the service's registry
    /// key, the "GalteMex API Server" certificate and two API client certificates (one allowed
    /// management calls, one not), and a HOTP token with a known seed. Then the service runs under
    /// mono-service, and the client configuration is the config-help page's sample.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// An 8-hex-character suffix shared by the token serial, certificate subjects and temp file
        /// names of this fixture.
        /// </summary>
        public readonly string Id = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// The seed is the bytes 1 to 20, and both seeded tokens use it, so the same OTP sequence
        /// is valid for alice and for bob.
        /// </summary>
        public readonly byte[] Seed = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();
        public string TokenSerial { get { return "svc-" + Id; } }
        public MachineCertificates Certificates { get; private set; }
        public ServiceProcess Service { get; private set; }
        public string ClientConfig { get; private set; }
        public string AdamServer { get; private set; }
        private readonly string previousStore;
        /// <summary>
        /// Next HOTP counter for alice's token, starting at 0; it is shared by all tests through
        /// the fixture, so no OTP value is handed out twice.
        /// </summary>
        private long counter;

        public ServiceFixture()
        {
            TestEnvironment.Init();
            previousStore = Environment.GetEnvironmentVariable("DIRECTORY_STANDIN_STORE");
            // Set before anything touches the directory, so this fixture works against its own
            // store file; the earlier value is restored in Dispose.
            Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_STORE", Path.Combine(TestEnvironment.Root, "service-directory-" + Id + ".ldif"));
            // Created outside the try so that Dispose, called on failure, can always remove
            // whatever certificates were already added.
            Certificates = new MachineCertificates();
            try
            {
                Prepare();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private void Prepare()
        {
            AdamServer = ServiceDirectory.InstanceHostAndPort;
            // Install returns the partition DN that the first API client is isolated in and that
            // both tokens are imported into.
            string partitionDN = InstallerStandIn.Installer.Install(AdamServer, TextWriter.Null);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GalteMex\API Service"))
            {
                // 003 reads "ADAM server", 006 "ADAM Server": Mono's value names are case-sensitive.
                key.SetValue("ADAM server", AdamServer);
                key.SetValue("ADAM Server", AdamServer);
                // 009's lockout, which the service reads once at start; Dispose removes it.
                key.SetValue("Lockout Threshold", 3, RegistryValueKind.DWord);
                key.SetValue("Lockout Timeframe", 600, RegistryValueKind.DWord);
            }

            // The service takes the first valid certificate with this in its subject: no other may compete.
            MachineCertificates.EnsureNone("GalteMex API Server");
            // The subjects end with distinct suffixes, so each client behavior below can pick its
            // certificate by a unique find value, while the server subject keeps the text
            // EnsureNone checked.
            Certificates.Add("GalteMex API Server on tests-" + Id);
            X509Certificate2 manager = Certificates.Add("GalteMex API Client manage-" + Id);
            X509Certificate2 authenticator = Certificates.Add("GalteMex API Client auth-" + Id);
            using (var configSet = new GalteMexConfigurationSet(AdamServer))
            {
                // This client may make management calls, confined to the test partition; the next
                // record lacks AllowManagementCalls, which ManagementCallWithoutTheRightIsRefused
                // depends on.
                configSet.ApiClients.Add(new ApiClient { SymmetricCert = false, ClientCertificate = manager.RawData, AllowAuthenticationCalls = true, AllowUserAdLookup = true, AllowManagementCalls = true, TokensPartitionToIsolateIn = partitionDN });
                configSet.ApiClients.Add(new ApiClient { SymmetricCert = false, ClientCertificate = authenticator.RawData, AllowAuthenticationCalls = true, AllowUserAdLookup = true });
                ServiceDirectory.AddHotpToken(configSet, partitionDN, TokenSerial, Seed, ServiceDirectory.UserName);
                // bob gets his own token with the same seed, so the lockout test can send him the
                // correct counter-0 OTP and still expect Lockout.
                ServiceDirectory.AddHotpToken(configSet, partitionDN, TokenSerial + "-bob", Seed, "bob");
                ServiceDirectory.AddSoftTokenKek(configSet, partitionDN);
            }

            // Started only after the directory records exist; on a failed start the exception
            // carries the service's captured output.
            Service = new ServiceProcess(TestEnvironment.Root);
            if (!Service.WaitUntilListening())
                throw new Exception("the service did not start: " + Service.Output);
            ClientConfig = WriteClientConfig();
        }

        /// <summary>The next HOTP value of the token (RFC 4226, 6 digits).</summary>
        public string NextOtp()
        {
            // Post-increment: the first call returns the value for counter 0, the next for counter
            // 1, and so on.
            return TestOtp.Hotp(Seed, counter++);
        }

        /// <summary>
        /// The client configuration an application gets from the config-help page: its client
        /// endpoint sample for each contract and its galtemexAuthentication section, with the
        /// stand-in extensions Mono needs in front.
        /// </summary>
        private string WriteClientConfig()
        {
            string page = System.Net.WebUtility.HtmlDecode(Service.Get("ConfigHelp/html"));
            // Splitting on both tags leaves the contents of the pre blocks at odd indexes. For
            // "a<pre>X</pre>b<pre>Y</pre>" the parts are a, X, b, Y and an empty string, so X and
            // Y are kept.
            string[] samples = page.Split(new[] { "<pre>", "</pre>" }, StringSplitOptions.None).Where((s, i) => i % 2 == 1).ToArray();
            // Positions follow the help page's order of sample blocks: the first is taken as the
            // authentication sample, the second as the galtemexAuthentication section and the
            // fourth as the management sample.
            string authentication = samples[0], section = samples[1], management = samples[3];
            // The management endpoint is included twice, renamed Manager and NotManager.
            // NotManager points at the AuthOnly behavior, so it presents the certificate without
            // management rights.
            string endpoints = Between(authentication, "<client>", "</client>")
                + Between(management, "<client>", "</client>").Replace("name=\"GalteMex Management Endpoint\"", "name=\"Manager\"")
                + Between(management, "<client>", "</client>").Replace("name=\"GalteMex Management Endpoint\"", "name=\"NotManager\"").Replace("behaviorConfiguration=\"GalteMexApiClient\"", "behaviorConfiguration=\"AuthOnly\"");
            string bindings = Between(authentication, "<bindings>", "</bindings>");
            string behavior = Between(authentication, "<behavior name=\"GalteMexApiClient\">", "</behavior>");
            // The section sample is copied from its galtemexAuthentication element to the end of
            // the block, with its configSections content added separately; the connection string
            // name Directory is what the membership test's connectionStringName refers to.
            string config = "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration>"
                + "<configSections>" + Between(section, "<configSections>", "</configSections>") + "</configSections>"
                + section.Substring(section.IndexOf("<galtemexAuthentication>", StringComparison.Ordinal))
                + "<connectionStrings><add name=\"Directory\" connectionString=\"" + ServiceDirectory.ConnectionString + "\" /></connectionStrings>"
                + "<system.serviceModel>"
                + "<extensions><bindingExtensions><remove name=\"wsHttpBinding\" /><add name=\"wsHttpBinding\" type=\"WcfConfig.StandIn.WSHttpBindingCollectionElement, WcfConfig.StandIn\" /></bindingExtensions>"
                + "<behaviorExtensions><remove name=\"clientCredentials\" /><add name=\"clientCredentials\" type=\"WcfConfig.StandIn.ClientCredentialsConfigurationElement, WcfConfig.StandIn\" /></behaviorExtensions></extensions>"
                + "<client>" + endpoints + "</client><bindings>" + bindings + "</bindings><behaviors><endpointBehaviors>"
                + "<behavior name=\"GalteMexApiClient\">" + behavior.Replace("findValue=\"GalteMex API Client\"", "findValue=\"manage-" + Id + "\"") + "</behavior>"
                + "<behavior name=\"AuthOnly\">" + behavior.Replace("findValue=\"GalteMex API Client\"", "findValue=\"auth-" + Id + "\"") + "</behavior>"
                + "</endpointBehaviors></behaviors></system.serviceModel></configuration>";
            string path = Path.Combine(TestEnvironment.Root, "client-" + Id + ".config");
            File.WriteAllText(path, config);
            return path;
        }

        /// <summary>
        /// Returns the text strictly between the first start and the next end after it, or an empty
        /// string when start is absent. If end is absent, the computed length is negative and
        /// Substring throws.
        /// </summary>
        private static string Between(string text, string start, string end)
        {
            int from = text.IndexOf(start, StringComparison.Ordinal);
            if (from < 0)
                return "";
            from += start.Length;
            return text.Substring(from, text.IndexOf(end, from, StringComparison.Ordinal) - from);
        }

        /// <summary>
        /// Also called from the constructor after a failed Prepare, so Service may still be null.
        /// The finally block removes the certificates and resets the environment and registry even
        /// when stopping the service throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (Service != null)
                    Service.Dispose();
            }
            finally
            {
                Certificates.Dispose();
                Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_STORE", previousStore);
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GalteMex\API Service"))
                {
                    // Passing false means no exception when the value is absent, for example after
                    // a setup that failed before writing it.
                    key.DeleteValue("Lockout Threshold", false);
                    key.DeleteValue("Lockout Timeframe", false);
                }
            }
        }
    }

    /// <summary>
    /// Tests in one xUnit collection do not run in parallel with each other; these tests change
    /// machine-wide registry values and the LocalMachine certificate store.
    /// </summary>
    [Collection("Serial")]
    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture fixture;

        public ServiceTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>mono-service runs OnStart (three hosts on the configured port) and, on SIGTERM, OnStop.</summary>
        [Fact]
        public void ServiceStartsServesPingAndHelpPageAndStops()
        {
            // A second service, separate from the fixture's, with its own folder and port, so
            // stopping it leaves the fixture's service running for the other tests.
            using (var service = new ServiceProcess(TestEnvironment.Root))
            {
                Assert.True(service.WaitUntilListening(), service.Output);
                Assert.Equal("hello", service.Get("Authentication/AnonPing?input=hello"));

                string contentType;
                string page = service.Get("ConfigHelp/html", out contentType);
                Assert.StartsWith("text/html", contentType);
                // The certificate the service found in LocalMachine\My ("GalteMex API Server" in its subject).
                string encoded = page.Split(new[] { "encodedValue=&quot;" }, StringSplitOptions.None)[1].Split('&')[0];
                Assert.Contains("GalteMex API Server", new X509Certificate2(Convert.FromBase64String(encoded)).Subject);
                Assert.Contains("http://127.0.0.1:" + service.Port + "/GalteMex/Management/soap", page);
                Assert.Contains("GalteMex.API.Authentication.IGalteMexAuthentication", page);
                Assert.DoesNotContain("ClientConfig.xml", page);
                Assert.Contains("pre {", service.Get("ConfigHelp/getcss?res=ConfigHelp.css", out contentType));
                Assert.StartsWith("text/css", contentType);

                Assert.True(service.Stop(), service.Output);
                Assert.False(service.Accepts());
            }
        }

        /// <summary>
        /// VerifyOTP through GalteMexAuthenticationClient, configured from the help page (named endpoint,
        /// galtemexAuthentication section); three wrong OTPs lock bob out under every spelling of his name, not alice.
        /// </summary>
        [Fact]
        public void VerifyOtpThroughTheAuthenticationClient()
        {
            AppDomain domain;
            // The new AppDomain's configuration file is ClientConfig, and finally unloads the
            // domain even when an assertion fails.
            var client = ClientSide.InDomain(fixture.ClientConfig, out domain);
            try
            {
                string[] good = client.Verify("GalteMex Authentication Endpoint", ServiceDirectory.UserName, "secret" + fixture.NextOtp());
                // Verify returns the result name and the input with the OTP removed, so only the
                // secret prefix comes back.
                Assert.Equal(new[] { "Success", "secret" }, good);
                string[] bad = client.Verify("GalteMex Authentication Endpoint", ServiceDirectory.UserName, "secret000000");
                Assert.NotEqual("Success", bad[0]);
                // A null endpoint makes Verify use CreateBasedOnGalteMexConfiguration, which
                // builds the client from the galtemexAuthentication section instead of a named
                // endpoint.
                Assert.Equal("Success", client.Verify(null, ServiceDirectory.UserName, "secret" + fixture.NextOtp())[0]);

                string endpoint = "GalteMex Authentication Endpoint";
                // Three wrong OTPs for bob each answer TokenErrors, matching the fixture's
                // registry threshold of 3 within a 600 timeframe.
                for (int i = 0; i < 3; i++)
                    Assert.Equal("TokenErrors", client.Verify(endpoint, "bob", "x00000" + i)[0]);
                // The correct counter-0 OTP for bob then answers Lockout under the plain,
                // DOMAIN\name and UPN spellings of his name, and the next line shows alice is
                // unaffected.
                foreach (string bob in new[] { "bob", "GALTEMEX\\bob", "bob@galtemex.test" })
                    Assert.Equal("Lockout", client.Verify(endpoint, bob, "x" + TestOtp.Hotp(fixture.Seed, 0))[0]);
                Assert.Equal("Success", client.Verify(endpoint, ServiceDirectory.UserName, "secret" + fixture.NextOtp())[0]);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>The membership provider wants the directory password followed by the OTP.</summary>
        [Fact]
        public void MembershipProviderChecksPasswordAndOtp()
        {
            AppDomain domain;
            var client = ClientSide.InDomain(fixture.ClientConfig, out domain);
            try
            {
                // A new collection is built for each ValidateUser call, so every provider starts
                // from the same three settings.
                Func<NameValueCollection> config = () => new NameValueCollection
                {
                    { "connectionStringName", "Directory" },
                    { "endpointConfigurationName", "GalteMex Authentication Endpoint" },
                    { "tokenLookupKeyType", "DirectoryUsername" },
                };
                string user = ServiceDirectory.UserName, password = ServiceDirectory.UserPassword;
                // The input is the directory password followed by the 6-digit OTP. Each false case
                // changes only one part, so both parts are shown to be checked.
                Assert.True(client.ValidateUser(config(), user, password + fixture.NextOtp()));
                Assert.False(client.ValidateUser(config(), user, password + "000000"));
                Assert.False(client.ValidateUser(config(), user, "wrong" + fixture.NextOtp()));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>Each management call through GalteMexManagementClient, confined to the client's partition.</summary>
        [Fact]
        public void ManagementCallsThroughTheManagementClient()
        {
            AppDomain domain;
            var client = ClientSide.InDomain(fixture.ClientConfig, out domain);
            try
            {
                string log = client.Manage("Manager", ServiceDirectory.UserName, fixture.TokenSerial);
                // The first log line is "guid <id>", and Trim strips its trailing carriage return.
                // The Replace after it drops carriage returns from the whole log, so the checks
                // for "\n" hold.
                string guid = log.Split('\n')[0].Substring("guid ".Length).Trim();
                log = log.Replace("\r", "");
                Assert.True(Guid.TryParse(guid, out _), log);
                // ListTokens is logged as serial=assignedUserId pairs, so this shows the fixture's
                // token assigned to alice's GUID.
                Assert.True(log.Contains(fixture.TokenSerial + "=" + guid), log);
                Assert.True(log.Contains("user " + fixture.TokenSerial + "\n"), log);
                // After UnassignToken, alice's token list is empty, leaving nothing between the
                // label and the newline.
                Assert.True(log.Contains("unassigned \n"), log);
                // A fault logged by Manage would fail these checks, and the log is shown as the
                // failure message.
                Assert.True(log.Contains("soft ") && log.Contains("after delete False"), log);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>003's EnsureAllowedToManageAttribute refuses a client without management rights.</summary>
        [Fact]
        public void ManagementCallWithoutTheRightIsRefused()
        {
            AppDomain domain;
            var client = ClientSide.InDomain(fixture.ClientConfig, out domain);
            try
            {
                // The fault's message text is compared with that of a locally built
                // ClientUnauthorizedFault, because Manage and TryListTokens return fault text
                // rather than the exception.
                Assert.Equal(new ClientUnauthorizedFault().Message, client.TryListTokens("NotManager"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>An https-only galtemexAuthentication section gets a binding and its https address.</summary>
        [Fact]
        public void HttpsOnlyConfigurationGetsABinding()
        {
            // The file holds only the section with an https endpoint, and ConfiguredClient builds
            // the client without contacting that address.
            string path = Path.Combine(TestEnvironment.Root, "https-" + fixture.Id + ".config");
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><configSections>"
                + "<section name=\"galtemexAuthentication\" type=\"GalteMex.API.Authentication.Configuration.GalteMexAuthenticationClientSection, GalteMex.API\" />"
                + "</configSections><galtemexAuthentication><httpsEndpoint address=\"https://127.0.0.1:8443/GalteMex/Authentication/soap\" /></galtemexAuthentication></configuration>");
            AppDomain domain;
            var client = ClientSide.InDomain(path, out domain);
            try
            {
                // The expected string is the binding's security mode, a space, then the endpoint
                // address.
                Assert.Equal("TransportWithMessageCredential https://127.0.0.1:8443/GalteMex/Authentication/soap", client.ConfiguredClient());
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>Clients match faults by code name: the names carry no trailing space.</summary>
        [Fact]
        public void FaultCodeNamesAreExact()
        {
            Assert.Equal("ClientUnauthorizedForUserLookupFault", new ClientUnauthorizedForUserLookupFault().Code.SubCode.Name);
            Assert.Equal("SmsNotSupportedFault", new SmsNotSupportedFault().Code.SubCode.Name);
        }
    }
}
