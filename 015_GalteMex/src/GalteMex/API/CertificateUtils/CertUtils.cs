using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace GalteMex.API.CertificateUtils
{
    /// <summary>
    /// Makes the self-signed certificates used for mutual TLS.
    /// </summary>
    public static class CertUtils
    {
        /// <summary>
        /// Creates a self-signed certificate for subjectName (e.g. "CN=x,OU=y") with a new RSA key of
        /// rsaBits bits, valid from validFrom to validTo. The certificate carries no private key; the
        /// key pair comes back in privateKey as a CSP blob, to be imported with ImportCspBlob.
        /// </summary>
        public static void CreateSelfSignedCertificate(string subjectName, int rsaBits, DateTime validFrom, DateTime validTo, out byte[] privateKey, out X509Certificate2 cert)
        {
            var random = new SecureRandom();
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(random, rsaBits));
            AsymmetricCipherKeyPair keys = keyGenerator.GenerateKeyPair();

            var name = new X509Name(subjectName);
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(1, Guid.NewGuid().ToByteArray()));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(validFrom);
            generator.SetNotAfter(validTo);
            generator.SetPublicKey(keys.Public);
            cert = new X509Certificate2(generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random)).GetEncoded());

            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)keys.Private));
                privateKey = rsa.ExportCspBlob(true);
            }
        }
    }
}
