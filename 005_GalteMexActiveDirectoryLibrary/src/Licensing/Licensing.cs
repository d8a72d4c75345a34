using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography.Pkcs;
using log4net;

namespace GalteMex.ActiveDirectory.Library.Licensing
{
    /// <summary>
    /// Works out the licensing state of a configuration set from the licences stored on
    /// CN=License and the users with tokens, and stores it there (galtemexLicensingStatus) for
    /// everybody else to read.
    /// </summary>
    public class Licensing
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Licensing));

        private readonly GalteMexConfigurationSet configSet;

        public Licensing(GalteMexConfigurationSet configSet)
        {
            this.configSet = configSet;
        }

        /// <summary>
        /// PEM text (BEGIN/END lines optional) to the DER bytes of the licence.
        /// </summary>
        public static byte[] PemStringToBytes(string pem)
        {
            byte[] bytes;
            if (pem == null || !pem.TryConvertFromPem(out bytes) || bytes.Length == 0)
                throw new LicenseValidationException("The licence text is not valid PEM/base64.");
            return bytes;
        }

        public static SignedCms DecodeLicense(byte[] pkcs7License)
        {
            try
            {
                SignedCms cms = new SignedCms();
                cms.Decode(pkcs7License);
                return cms;
            }
            catch (Exception ex)
            {
                throw new LicenseValidationException(ex, "The licence is not a PKCS#7 signed message: " + ex.Message);
            }
        }

        /// <summary>
        /// Recomputes the state and stores it. Every stored licence is checked against this
        /// installation; LoadedInstallationLicense refuses each one (the vendor's licence-signing
        /// certificate is not in these sources), so the state is UNLICENSED with the number of
        /// users who have tokens. Any other failure is stored as an ERROR state instead.
        /// </summary>
        public void UpdateLicensingStatus()
        {
            LicensingStatus status;
            try
            {
                byte[] installationCertificateHash = configSet.InstallationCertificateHash;
                foreach (byte[] licence in configSet.LicenseData)
                {
                    Exception refusal;
                    try
                    {
                        refusal = new LoadedInstallationLicense(DecodeLicense(licence), installationCertificateHash).Error;
                    }
                    catch (LicenseValidationException ex)
                    {
                        refusal = ex;
                    }
                    log.InfoFormat("stored licence refused: {0}", refusal.Message);
                }
                status = new LicensingStatus(LicensingStatus.States.UNLICENSED, null, CountUniqueUsersWithTokens());
            }
            catch (Exception ex)
            {
                log.Error("error computing the licensing status", ex);
                status = new LicensingStatus(ex, "Error computing the licensing status");
            }
            configSet.LicensingStatus = Serialize(status);
        }

        /// <summary>
        /// The stored state: LicensingIsMissing without a CN=License object, NeverRun when no
        /// state was computed yet. Never null.
        /// </summary>
        public LicensingStatus GetStoredLicensingStatus()
        {
            string dn = String.Format("CN=License,CN=GalteMex,CN=Services,{0}", configSet.ConfigurationDN);
            if (!DirectoryUtils.DoesExist(dn, configSet.Connection))
                return new LicensingStatus(LicensingStatus.States.LicensingIsMissing, null, 0);
            byte[] stored = configSet.LicensingStatus;
            if (stored == null || stored.Length == 0)
                return new LicensingStatus(LicensingStatus.States.NeverRun, null, 0);
            using (MemoryStream ms = new MemoryStream(stored))
                return (LicensingStatus)new BinaryFormatter().Deserialize(ms);
        }

        private static byte[] Serialize(LicensingStatus status)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, status);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Distinct users (galtemexUserID and galtemexMultiUserID values, case-insensitive) of the
        /// non-sample tokens in every partition.
        /// </summary>
        private int CountUniqueUsersWithTokens()
        {
            HashSet<string> users = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (GalteMexPartition partition in configSet.Partitions)
            {
                SearchRequest search = new SearchRequest(partition.DN,
                    "(&(|(galtemexUserID=*)(galtemexMultiUserID=*))(!(galtemexIsSample=1)))",
                    SearchScope.Subtree, "galtemexUserID", "galtemexMultiUserID");
                PageResultRequestControl paging = new PageResultRequestControl(1000);
                search.Controls.Add(paging);
                while (true)
                {
                    SearchResponse response = (SearchResponse)configSet.Connection.SendRequest(search);
                    foreach (SearchResultEntry entry in response.Entries)
                    {
                        foreach (string name in new[] { "galtemexUserID", "galtemexMultiUserID" })
                        {
                            string user = entry.GetSingleOptionalStringAttribute(name);
                            if (!String.IsNullOrEmpty(user))
                                users.Add(user);
                        }
                    }
                    PageResultResponseControl page = response.Controls.Length > 0 ? response.Controls[0] as PageResultResponseControl : null;
                    if (page == null || page.Cookie == null || page.Cookie.Length == 0)
                        break;
                    paging.Cookie = page.Cookie;
                }
            }
            return users.Count;
        }
    }
}
