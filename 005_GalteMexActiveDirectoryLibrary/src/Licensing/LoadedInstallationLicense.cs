using System;
using System.Security.Cryptography.Pkcs;

namespace GalteMex.ActiveDirectory.Library.Licensing
{
    /// <summary>
    /// One licence checked against this installation. A licence is a PKCS#7 message that the
    /// vendor's licence-signing certificate signs. That certificate is not part of these sources,
    /// so no signer can be trusted and every licence is refused: Error is always a
    /// LicenseValidationException.
    /// </summary>
    public class LoadedInstallationLicense
    {
        public Exception Error { get; private set; }

        public LoadedInstallationLicense(SignedCms decodedLicense, byte[] installationCertificateHash)
        {
            try
            {
                if (installationCertificateHash == null)
                    throw new LicenseValidationException("This installation has no installation certificate, so no licence can be bound to it.");
                if (decodedLicense.SignerInfos.Count != 1)
                    throw new LicenseValidationException("A licence must have exactly one signer, this one has {0}.", decodedLicense.SignerInfos.Count);
                // Checks the signature itself; whether the signer is the vendor is decided below.
                decodedLicense.CheckSignature(true);
                throw new LicenseValidationException("The licence is not signed by the vendor's licence-signing certificate (signer: {0}).",
                    decodedLicense.SignerInfos[0].Certificate != null ? decodedLicense.SignerInfos[0].Certificate.Subject : "unknown");
            }
            catch (LicenseValidationException ex)
            {
                Error = ex;
            }
            catch (Exception ex)
            {
                Error = new LicenseValidationException(ex, "The licence could not be validated: " + ex.Message);
            }
        }
    }
}
