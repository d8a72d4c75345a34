/*
 * Runs the certificate tool as a child process through ToolRun and checks what it prints, its exit
 * code and what it leaves behind. The tool can leave certificate files in a per-test folder that
 * ToolRun mounts as the machine certificate store, and API client entries in a directory store
 * that ToolDirectory.Install creates fresh for a test. Runs passed null get neither a private
 * store nor the fixed host name. The constructor records the current directory store setting and
 * Dispose restores it, because Install replaces that setting for the whole process.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using GalteMex.ActiveDirectory.Library;
using GalteMex.API.CertificateUtils;
using Xunit;

namespace Security.Tests.Tools
{
    /// <summary>
    /// 015 GalteMex.API.CertificateUtils.exe, run with mono. Runs that use the machine certificate
    /// store get a temp folder as that store (ToolRun); directory runs use a freshly installed stand-in.
    /// </summary>
    [Collection("Serial")]
    public class CertificateUtilsTests : IDisposable
    {
        private const string Exe = "GalteMex.API.CertificateUtils.exe";
        /// <summary>
        /// New for each test instance, so StoredCerts sees only files written by that test's own
        /// runs.
        /// </summary>
        private readonly string certStore;
        private readonly string previousStore;

        public CertificateUtilsTests()
        {
            TestEnvironment.Init();
            // Read before any Install call in this test, so Dispose can put back the setting that
            // later test classes expect.
            previousStore = ToolDirectory.StoreFile;
            certStore = Path.Combine(TestEnvironment.Root, "certstore-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(certStore);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_STORE", previousStore);
        }

        private X509Certificate2[] StoredCerts()
        {
            // ToolRun mounts certStore over the machine store folder, so LocalMachine My
            // certificates appear as .cer files under certs/My; the folder is absent until
            // something writes there, which gives the empty result.
            string my = Path.Combine(certStore, "certs", "My");
            return System.IO.Directory.Exists(my)
                ? System.IO.Directory.GetFiles(my, "*.cer").Select(f => new X509Certificate2(File.ReadAllBytes(f))).ToArray()
                : new X509Certificate2[0];
        }

        private static ApiClient[] ApiClients()
        {
            using (var context = new DomainContext())
            using (var configSet = new GalteMexConfigurationSet(context.AdminInstance))
                return configSet.ApiClients.ToArray();
        }

        /// <summary>
        /// Expects validity to start one day before the run, to within five minutes, and to last
        /// exactly ten years. For a check made at 12:00 UTC, NotBefore must fall between 11:55 and
        /// 12:00 on the previous day, and NotAfter must be ten years after NotBefore.
        /// </summary>
        private static void AssertTenYears(X509Certificate2 cert)
        {
            Assert.Equal(cert.NotBefore.ToUniversalTime().AddYears(10), cert.NotAfter.ToUniversalTime());
            Assert.InRange(cert.NotBefore.ToUniversalTime(), DateTime.UtcNow.AddDays(-1).AddMinutes(-5), DateTime.UtcNow.AddDays(-1));
        }

        [Fact]
        public void WithoutActionOrRightPrintsUsage()
        {
            // Neither run here is given a store folder, so the tool runs plain, without its own
            // mount or host name.
            var r = ToolRun.Mono(Exe, null);
            Assert.Equal(0, r.ExitCode);
            Assert.Contains("Usage:", r.Out);
            Assert.Contains("--add-cert-to-directory", r.Out);

            // Asking to add a certificate without any right still exits with 0: the tool reports
            // the error and prints usage.
            r = ToolRun.Mono(Exe, null, "--add-cert-to-directory", "--for-server");
            Assert.Equal(0, r.ExitCode);
            Assert.Contains("Error: please specify --allow-authentication and/or --allow-management", r.Out);
            Assert.Contains("Usage:", r.Out);
        }

        [Fact]
        public void MissingForOptionExitsOneNamingTheOptions()
        {
            // This failure comes out as an exception on standard error with exit code 1, unlike
            // the usage error above.
            var r = ToolRun.Mono(Exe, null, "--generate-cert");
            Assert.Equal(1, r.ExitCode);
            Assert.Contains("ArgumentOutOfRangeException: Please specifiy --for-client or --for-server", r.Err);
            Assert.Contains("Parameter name: certSubjectPrefix", r.Err);
        }

        [Fact]
        public void GenerateCertForServerStoresOneTenYearCert()
        {
            // The subject carries the host name that ToolRun sets inside the namespace; an issuer
            // equal to the subject means the certificate is self-signed.
            var r = ToolRun.Mono(Exe, certStore, "--generate-cert", "--for-server");
            Assert.True(r.ExitCode == 0, r.Out + r.Err);
            var cert = StoredCerts().Single();
            Assert.Contains("CN=GalteMex API Server on " + ToolRun.HostName, cert.Subject);
            Assert.Contains("OU=GalteMex API", cert.Subject);
            Assert.Equal(cert.Subject, cert.Issuer);
            Assert.Equal(4096, cert.PublicKey.Key.KeySize);
            AssertTenYears(cert);

            // The second run finds the first certificate and must neither add a file nor fail.
            r = ToolRun.Mono(Exe, certStore, "--generate-cert", "--for-server");
            Assert.Equal(0, r.ExitCode);
            Assert.Contains("Already have a valid 'GalteMex API Server' certificate - not going to generate a new one", r.Out);
            Assert.Single(StoredCerts());
        }

        [Fact]
        public void AddCertToDirectoryAddsRightsOnceAndIsolatesManagement()
        {
            // Install gives this test an empty directory and returns the partition DN that the
            // management right is later expected to isolate tokens in.
            string partition = ToolDirectory.Install();
            string[] authenticate = { "--add-cert-to-directory", "--for-server", "--allow-authentication" };

            // With an empty store folder, the tool reports the missing certificate and the
            // directory stays without clients.
            var r = ToolRun.Mono(Exe, certStore, authenticate);
            Assert.Contains("ERROR: this computer does not have a 'GalteMex API Server' certificate", r.Out);
            Assert.Empty(ApiClients());

            // the server certificate as --generate-cert leaves it in the store
            byte[] key;
            X509Certificate2 cert;
            // The subject must match the one the tool looks for, including the namespace host
            // name; the 2048-bit key and one-year lifetime differ from what --generate-cert
            // produces.
            CertUtils.CreateSelfSignedCertificate("CN=GalteMex API Server on " + ToolRun.HostName + ",OU=GalteMex API", 2048,
                DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(1), out key, out cert);
            System.IO.Directory.CreateDirectory(Path.Combine(certStore, "certs", "My"));
            File.WriteAllBytes(Path.Combine(certStore, "certs", "My", "server.cer"), cert.RawData);

            r = ToolRun.Mono(Exe, certStore, authenticate);
            Assert.True(r.ExitCode == 0, r.Out + r.Err);
            Assert.Contains("Adding a new API client...", r.Out);
            var client = ApiClients().Single();
            Assert.Equal(cert.RawData, client.ClientCertificate);
            Assert.True(client.AllowAuthenticationCalls);
            Assert.True(client.AllowUserAdLookup);
            Assert.False(client.AllowManagementCalls);
            Assert.Null(client.TokensPartitionToIsolateIn);

            // The store text is saved so that a repeated run with the same right can be shown to
            // report an update while leaving the store unchanged.
            string store = File.ReadAllText(ToolDirectory.StoreFile);
            r = ToolRun.Mono(Exe, certStore, authenticate);
            Assert.Contains("Updating an existent API client...", r.Out);
            Assert.DoesNotContain("enabling", r.Out);
            Assert.Equal(store, File.ReadAllText(ToolDirectory.StoreFile));

            // Adding management to the existing client keeps authentication and isolates its
            // tokens in the partition returned by Install.
            r = ToolRun.Mono(Exe, certStore, "--add-cert-to-directory", "--for-server", "--allow-management");
            Assert.Contains("enabling management access", r.Out);
            client = ApiClients().Single();
            Assert.True(client.AllowManagementCalls);
            Assert.True(client.AllowAuthenticationCalls);
            Assert.Equal(partition, client.TokensPartitionToIsolateIn);
        }

        [Fact]
        public void BlobRegistersANewCertWithBothRights()
        {
            string partition = ToolDirectory.Install();

            // The blob action gets no store folder, so the certificate it creates is checked only
            // through the client entry it registers.
            var r = ToolRun.Mono(Exe, null, "blob", "blob-client");
            Assert.True(r.ExitCode == 0, r.Out + r.Err);
            var client = ApiClients().Single();
            var cert = new X509Certificate2(client.ClientCertificate);
            Assert.Contains("CN=blob-client", cert.Subject);
            Assert.Equal(2048, cert.PublicKey.Key.KeySize);
            AssertTenYears(cert);
            Assert.True(client.AllowAuthenticationCalls && client.AllowUserAdLookup && client.AllowManagementCalls);
            Assert.Equal(partition, client.TokensPartitionToIsolateIn);
        }
    }
}
