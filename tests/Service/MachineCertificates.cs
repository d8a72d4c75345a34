using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GalteMex.API.CertificateUtils;

namespace Security.Tests.Service
{
    /// <summary>
    /// Certificates made with CertificateUtils' generator and put, with their private keys, in Mono's
    /// LocalMachine\My store (the service finds its certificate there; the client configurations
    /// look theirs up there). Mono loads a stored certificate's key from the machine key container
    /// named after the hash Mono.Security computes for the certificate. Everything added is removed
    /// on Dispose.
    /// </summary>
    public class MachineCertificates : IDisposable
    {
        private readonly List<KeyValuePair<X509Certificate2, string>> added = new List<KeyValuePair<X509Certificate2, string>>();

        /// <summary>Fails when LocalMachine\My already holds a valid certificate with the text in its subject.</summary>
        public static void EnsureNone(string subjectPart)
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindBySubjectName, subjectPart, false)
                    .Find(X509FindType.FindByTimeValid, DateTime.Now, false);
                if (found.Count > 0)
                    throw new InvalidOperationException("LocalMachine\\My (Mono: /usr/share/.mono/certs/My) already holds a certificate with \"" + subjectPart
                        + "\" in its subject (" + found[0].Subject + ", " + found[0].Thumbprint + "); it would compete with the test's own. Remove it, then run the tests again.");
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Mono 6.8 shows some stored certificates without their key although the key container
        /// holds it (about one in thirty here, always the same for a given certificate): such a
        /// certificate is taken out again and another one is made.
        /// </summary>
        public X509Certificate2 Add(string commonName)
        {
            for (int attempt = 1; ; attempt++)
            {
                X509Certificate2 cert = AddOnce(commonName);
                if (StoredWithKey(cert) || attempt == 5)
                    return cert;
                Remove(added[added.Count - 1]);
                added.RemoveAt(added.Count - 1);
            }
        }

        private static bool StoredWithKey(X509Certificate2 cert)
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false);
                return found.Count == 1 && found[0].HasPrivateKey;
            }
            finally
            {
                store.Close();
            }
        }

        private X509Certificate2 AddOnce(string commonName)
        {
            byte[] privateKey;
            X509Certificate2 cert;
            DateTime from = DateTime.UtcNow.AddDays(-1);
            CertUtils.CreateSelfSignedCertificate("CN=" + commonName + ",OU=GalteMex API", 2048, from, from.AddYears(1), out privateKey, out cert);

            RSAParameters key;
            using (var blob = new RSACryptoServiceProvider())
            {
                blob.ImportCspBlob(privateKey);
                key = blob.ExportParameters(true);
            }
            // Mono keeps what the provider holds when PersistKeyInCsp is set: import first.
            string container = KeyContainerName(cert);
            using (var rsa = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = container, Flags = CspProviderFlags.UseMachineKeyStore }))
            {
                rsa.ImportParameters(key);
                rsa.PersistKeyInCsp = true;
            }
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            store.Close();
            added.Add(new KeyValuePair<X509Certificate2, string>(cert, container));
            return cert;
        }

        public void Dispose()
        {
            foreach (var entry in added)
                Remove(entry);
            added.Clear();
        }

        private static void Remove(KeyValuePair<X509Certificate2, string> entry)
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(entry.Key);
            store.Close();
            using (var rsa = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = entry.Value, Flags = CspProviderFlags.UseMachineKeyStore }))
            {
                rsa.PersistKeyInCsp = false;
                rsa.Clear();
            }
        }

        private static string KeyContainerName(X509Certificate2 cert)
        {
            Type monoCert = Type.GetType("Mono.Security.X509.X509Certificate, Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756", true);
            object parsed = Activator.CreateInstance(monoCert, new object[] { cert.RawData });
            return BitConverter.ToString((byte[])monoCert.GetProperty("Hash").GetValue(parsed)).Replace("-", "");
        }
    }
}
