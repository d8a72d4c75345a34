/*
 * Creates self-signed RSA certificates for the API, enrolls them in the local machine's Personal
 * store, and registers certificates as API clients in the domain's GalteMex configuration.
 * GenerateCert first asks GetExistingCerts for a currently valid certificate matching the subject
 * prefix, and it only generates and enrolls a new one when none is found. GetExistingCerts is also
 * public, so a caller can pick the one certificate to hand to AuthorizeCertInDomainGalteMex.
 * GenerateCertWithName returns a certificate and its raw private key without touching the store.
 * GivePermissionsToPrivateKey relies on GetPrivateKeyPath to find the machine key file before it
 * rewrites that file's ACL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;
using System.Net;
using GalteMex.ActiveDirectory.Library;

namespace GalteMex.API.CertificateUtils
{
    /// <summary>
    /// Holds only the injected logger; each public method opens and closes its own store or
    /// directory context, so no other state carries over between calls.
    /// </summary>
    public class CertSetupUtils
    {
        /// <summary>
        /// Minimal output sink; callers pass composite format strings such as '{0}' to the second
        /// overload.
        /// </summary>
        public interface ISimpleLog
        {
            void WriteLine(string value);
            void WriteLine(string format, params object[] args);
        }
        ISimpleLog log;

        /// <summary>
        /// Used both as the start of a generated certificate's CN and as the substring
        /// GetExistingCerts searches for, so changing it stops certificates made under the old text
        /// from being found.
        /// </summary>
        public const string SERVER_CERT_SUBJECT_PREFIX = "GalteMex API Server";
        public const string CLIENT_CERT_SUBJECT_PREFIX = "GalteMex API Client";

        public CertSetupUtils(ISimpleLog log)
        {
            this.log = log;
        }

        /// <summary>
        /// Looks up the API client by certificate and creates one with the requested rights when
        /// none exists. For an existing client it only ever turns rights on, never off, and writes
        /// back only when something changed; updated reports whether the directory was written.
        /// Granting management also ties the client to a token partition, using the domain's first
        /// partition when none is set.
        /// </summary>
        public void AuthorizeCertInDomainGalteMex(X509Certificate2 cert, bool allowAuthentication, bool allowManagement, out bool updated)
        {
            using (var context = new DomainContext())
            {
                using (var galteMex = new GalteMexConfigurationSet(context.AdminInstance))
                {
                    var apiClient = galteMex.ApiClients.GetClient(cert);
                    if (apiClient == null)
                    {
                        log.WriteLine("Adding a new API client...");
                        var newClient = new ApiClient();
                        newClient.SymmetricCert = false;
                        newClient.ClientCertificate = cert.RawData;
                        newClient.AllowAuthenticationCalls = allowAuthentication;
                        // User AD lookup has no switch of its own and always follows the
                        // authentication flag.
                        newClient.AllowUserAdLookup = allowAuthentication;
                        newClient.AllowManagementCalls = allowManagement;
                        if (newClient.AllowManagementCalls)
                        {
                            newClient.TokensPartitionToIsolateIn = galteMex.GetFirstPartitionForDomain(context).DN;
                        }
                        galteMex.ApiClients.Add(newClient);
                        log.WriteLine("done.");
                        updated = true;
                    }
                    else
                    {
                        log.WriteLine("Updating an existent API client...");
                        bool changed = false;
                        // A false flag leaves an existing grant untouched; for example,
                        // allowAuthentication=false on a client that already authenticates keeps
                        // that right.
                        if (allowAuthentication && !apiClient.AllowAuthenticationCalls)
                        {
                            apiClient.AllowAuthenticationCalls = true;
                            apiClient.AllowUserAdLookup = true;
                            log.WriteLine("   enabling authentication access");
                            changed = true;
                        }
                        if (allowManagement && !apiClient.AllowManagementCalls)
                        {
                            apiClient.AllowManagementCalls = true;
                            // A partition that is already assigned is kept, so re-enabling
                            // management does not overwrite it.
                            if (string.IsNullOrEmpty(apiClient.TokensPartitionToIsolateIn))
                            {
                                apiClient.TokensPartitionToIsolateIn = galteMex.GetFirstPartitionForDomain(context).DN;
                            }
                            log.WriteLine("   enabling management access");
                            changed = true;
                        }

                        // When nothing changed, Update is skipped and updated ends up false.
                        if (changed)
                        {
                            galteMex.ApiClients.Update(apiClient);
                        }
                        updated = changed;
                        log.WriteLine("done.");
                    }
                }
            }
        }


        /// <summary>
        /// Generate a public cert / private key pair that can be used for mutual TLS
        /// </summary>
        /// <returns>X509Certificate2 Public certificate that can be used for mutual authentication</returns>
        public X509Certificate2 GenerateCertWithName(string name, int validYears, out byte[] privateKey)
        {
            //Generate public/private keys
            string subjectName = "CN=" + name + ",OU=GalteMex API";

            X509Certificate2 publicCert;
            // Starting validity one day in the past keeps the certificate valid for a peer whose
            // clock runs somewhat behind.
            DateTime validFrom = DateTime.UtcNow.AddDays(-1);
            // The term counts from validFrom, so validYears=10 gives an expiry one day short of
            // ten years from now.
            DateTime validTo = validFrom.AddYears(validYears);

            // The key size is fixed at 2048 bits here; the caller receives the raw private key
            // bytes and is responsible for them.
            CertUtils.CreateSelfSignedCertificate(subjectName, 2048, validFrom, validTo, out privateKey, out publicCert);

            return publicCert;
        }

        /// <summary>
        /// Generates an X.509 certificate and installs it into the local machine certificate store for subsequent use.
        /// </summary>
        /// <param name="certSubjectPrefix">Common Name of the cert</param>
        /// <param name="rsaLen">The length of the key for this certificate.</param>
        public void GenerateCert(string certSubjectPrefix, int rsaLen = 4096)
        {
            // The store is opened read-write and is closed in the finally block, including on the
            // early return when a certificate already exists.
            var store = GetStore();

            // Declared outside the try block so that the finally block can zero the key bytes on
            // every path.
            byte[] privateKey = null;
            try
            {
                //Go looking for an existing certificate (just in case they're multiple, we get all of them)
                var certs = GetExistingCerts(store, certSubjectPrefix);
                // Any match, one or several, stops generation; duplicates are only reported, never
                // removed.
                if (certs.Count > 0)
                {
                    if (certs.Count == 1)
                    {
                        log.WriteLine("Already have a valid '{0}' certificate - not going to generate a new one",
                            certSubjectPrefix);
                    }
                    else
                    {
                        log.WriteLine("Already have several valid '{0}' certificates - not going to generate a new one",
                            certSubjectPrefix);
                    }
                    return;
                }

                //Get computer's FQDN.
                IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
                string hostName = computerProperties.HostName;
                // In some sites the result of computerProperties.HostName doesn't produce the FQDN on Windows
                if (string.IsNullOrEmpty(hostName))
                {
                    // Falls back to Dns.GetHostName when the IP properties give an empty host
                    // name.
                    hostName = Dns.GetHostName();
                }
                // A name with no dot counts as unqualified; for example, 'host1' becomes
                // 'host1.ad.example' when the domain name is 'ad.example'.
                if (!hostName.Contains("."))
                {
                    //Try to use the DomainName
                    string domainName = computerProperties.DomainName;
                    if (!string.IsNullOrEmpty(domainName))
                    {
                        hostName = hostName + "." + domainName;
                    }
                    else
                    {
                       //try a backup way (might cause DNS failure)
                        hostName = Dns.GetHostEntry(hostName).HostName;
                    }
                }

                // Make subject name
                string subjectName = "CN=" + certSubjectPrefix + " on " + hostName + ",OU=GalteMex API";

                //Create certificate
                X509Certificate2 publicCert;
                DateTime validFrom = DateTime.UtcNow.AddDays(-1);
                // The lifetime is fixed at ten years, measured from a start one day in the past.
                DateTime validTo = validFrom.AddYears(10);

                // Create CSP parameters object
                CspParameters csp = new CspParameters();
                // The key goes in the machine key store, matching the LocalMachine certificate
                // store the certificate is added to, and it is what GetPrivateKeyPath later
                // requires.
                csp.Flags = CspProviderFlags.UseMachineKeyStore;
                // A fresh GUID gives each generated key its own container, so a new key never
                // overwrites an older one; the doubled braces print literal braces around the
                // GUID.
                csp.KeyContainerName = string.Format("GalteMexAPI{{{0}}}", Guid.NewGuid());

                using (var csm = new RSACryptoServiceProvider(csp))
                {
                    // Persisting keeps the key container after the provider is disposed at the end
                    // of the using block, and the enrolled certificate's private key depends on
                    // that container.
                    csm.PersistKeyInCsp = true;

                    log.WriteLine("Generating certificate '{0}'...", subjectName);
                    // rsaLen sets the key size, 4096 by default.
                    CertUtils.CreateSelfSignedCertificate(subjectName, rsaLen, validFrom, validTo, out privateKey, out publicCert);

                    //Associate cryptographic details
                    csm.ImportCspBlob(privateKey);
                    // Importing the blob into the persisted container and then copying the
                    // certificate with that key binds the stored certificate to the machine
                    // container.
                    publicCert = publicCert.CopyWithPrivateKey(csm);

                    //Enroll certificate into the machine store
                    log.WriteLine("Adding to certificate store...");
                    store.Add(publicCert);
                    log.WriteLine("Done.");
                }
                log.WriteLine("");
                // The listing that follows covers every certificate in the store, not only the new
                // one.
                log.WriteLine("Machine certificate store '{0}' now has {1} certificates", store.Name, store.Certificates.Count);

                int i = 1;
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    log.WriteLine(new string('=', 20));
                    log.WriteLine("  Certificate {0}", i++);
                    log.WriteLine(new string('=', 20));
                    log.WriteLine(cert.ToString(true));
                }
            }
            finally
            {
                // privateKey is still null after the early return, so only a generated key is
                // zeroed.
                if (privateKey != null)
                {
                    Array.Clear(privateKey, 0, privateKey.Length);
                }
                store.Close();
            }
        }

        /// <summary>
        /// Opens LocalMachine\My read-write; the caller owns the returned store and must Close it,
        /// as both callers do in finally blocks.
        /// </summary>
        private X509Store GetStore()
        {
            //Open existing machine certificate template store
            log.WriteLine("Opening 'Personal' machine certificate store");
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            return store;
        }

        /// <summary>
        /// Public wrapper that opens its own store and closes it around the private overload.
        /// </summary>
        public X509Certificate2Collection GetExistingCerts(string certSubjectPrefix)
        {
            var store = GetStore();
            try
            {
                return GetExistingCerts(store, certSubjectPrefix);
            }
            finally
            {
                store.Close();
            }
        }


        /// <summary>
        /// Returns certificates whose subject contains the prefix and that are valid now. An
        /// expired one is ignored, so GenerateCert will create a replacement alongside it.
        /// </summary>
        private X509Certificate2Collection GetExistingCerts(X509Store store, string certSubjectPrefix)
        {
            log.WriteLine("looking for certs with subject '{0}' in store '{1}'", certSubjectPrefix, store.Name);
            // FindBySubjectName matches by substring, so a subject like "GalteMex API Server on
            // host.domain" matches the bare prefix. Validity is checked against local time.
            return store.Certificates
                .Find(X509FindType.FindBySubjectName, certSubjectPrefix, false)
                .Find(X509FindType.FindByTimeValid, DateTime.Now, false);
        }

        /// <summary>
        /// Maps a certificate's RSA key container to its file under
        /// CommonApplicationData\Microsoft\Crypto\RSA\MachineKeys. It throws when the key is not an
        /// RSACryptoServiceProvider, when the key is a user key, or when the file is missing, so a
        /// returned FileInfo always points to an existing file.
        /// </summary>
        public System.IO.FileInfo GetPrivateKeyPath(X509Certificate2 cert)
        {
            log.WriteLine("GetPrivateKeyPath for \n" + cert.ToString(true));
            // The path lookup needs CSP container info, so any other key type ends in the
            // exception below.
            var rsaProvider = cert.PrivateKey as RSACryptoServiceProvider;
            if (rsaProvider == null)
            {
                throw new Exception("unable to get private key for certificate: " + cert.ToString(true));
            }
            using (rsaProvider)
            {
                if (!rsaProvider.CspKeyContainerInfo.MachineKeyStore) { throw new NotImplementedException("Only machine certificates are currently supported"); }

                string machineRoot = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                             "Microsoft\\Crypto\\RSA\\MachineKeys");
                // The file on disk is named after UniqueKeyContainerName, not after the
                // KeyContainerName chosen at generation.
                string uniqueName = rsaProvider.CspKeyContainerInfo.UniqueKeyContainerName;
                string privateKeyPath = System.IO.Path.Combine(machineRoot, uniqueName);
                log.WriteLine("expecting privateKeyPath = " + privateKeyPath);
                System.IO.FileInfo info = new System.IO.FileInfo(privateKeyPath);
                if (info.Exists)
                {
                    log.WriteLine("  file exists");
                }
                else
                {
                    throw new Exception("Expected private key filename doesn't exist: " + privateKeyPath);
                }
                return info;
            }
        }

        /// <summary>
        /// Grants sid read access to the key file and purges rules for SIDs that start with
        /// S-1-5-5-0, the logon-session prefix. Only rules set directly on the file are examined;
        /// inherited rules are left alone. If sid itself has that prefix, its new rule is purged as
        /// well.
        /// </summary>
        public void GivePermissionsToPrivateKey(X509Certificate2 cert, System.Security.Principal.SecurityIdentifier sid)
        {
            var keyPath = GetPrivateKeyPath(cert);

            var acl = keyPath.GetAccessControl();
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    sid,
                    System.Security.AccessControl.FileSystemRights.Read, System.Security.AccessControl.AccessControlType.Allow)
                );

            List<System.Security.Principal.IdentityReference> logonSidsToRemove = new List<System.Security.Principal.IdentityReference>();
            foreach (System.Security.AccessControl.FileSystemAccessRule rule in acl.GetAccessRules(true, false, typeof(System.Security.Principal.SecurityIdentifier)))
            {
                var ruleIdentifier = rule.IdentityReference as System.Security.Principal.SecurityIdentifier;
                if (ruleIdentifier.ToString().StartsWith("S-1-5-5-0", StringComparison.Ordinal))
                {
                    logonSidsToRemove.Add(ruleIdentifier);
                }
            }

            // PurgeAccessRules removes every rule for a SID, allow and deny alike.
            logonSidsToRemove.ForEach(s => acl.PurgeAccessRules(s));
            // Nothing reaches the file until this call, so a failure earlier leaves its ACL
            // unchanged.
            keyPath.SetAccessControl(acl);
        }
    }
}
