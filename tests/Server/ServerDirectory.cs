/*
 * Prepares the directory behind the server fixture and gives tests access to it. PrepareDirectory
 * moves the process working directory into a fresh server folder, points the directory store
 * variable at an emptied store file, writes the API service registry values, installs the product
 * on the instance, adds a SoftCrypto key and imports two key records. The public methods add
 * tokens, API clients and settings, read token attributes and clear lockouts through the
 * configuration set built there, so they need PrepareDirectory to have run first. RestoreDirectory
 * puts the store variable back after use.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using GalteMex.ActiveDirectory.Library;
using InstallerStandIn;
using Microsoft.Win32;

namespace Security.Tests.Server
{
    /// <summary>
    /// The directory side of the fixture: a store of its own, the product installed on the
    /// stand-in's instance, and what the tests put in it (tokens, API clients, settings).
    /// </summary>
    public partial class ServerSide
    {
        /// <summary>
        /// Written to the registry and passed to the installer and the configuration set alike.
        /// </summary>
        public const string Instance = "localhost:50000";
        private GalteMexConfigurationSet configSet;
        private string previousDirectory;
        private string previousStore;

        private void PrepareDirectory(string root)
        {
            string folder = Path.Combine(root, "server");
            System.IO.Directory.CreateDirectory(folder);
            // The desktop-login key files go below the working directory on Linux (no Program Files).
            previousDirectory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            string store = Path.Combine(folder, "store.ldif");
            // Deleting the store gives each run an empty directory; File.Delete does not throw
            // when the file is absent, and the folder exists from the line above.
            File.Delete(store);
            // Kept so RestoreDirectory can put the variable back, or remove it if it was unset.
            previousStore = Environment.GetEnvironmentVariable("DIRECTORY_STANDIN_STORE");
            Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_STORE", store);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GalteMex\API Service"))
            {
                key.SetValue("ADAM server", Instance);
                // Registry value names ignore case on Windows, so there this writes the same value
                // again; where names keep case, both spellings exist.
                key.SetValue("ADAM Server", Instance);
                // Three failures lock a user out, the threshold the tests' lockout asserts rely
                // on.
                key.SetValue("Lockout Threshold", 3, RegistryValueKind.DWord);
                key.SetValue("Lockout Timeframe", 600, RegistryValueKind.DWord);
                key.SetValue("Generate OTP Length", 6, RegistryValueKind.DWord);
                key.SetValue("OTP Cache V5", 1, RegistryValueKind.DWord);
                // Clears values an earlier run may have left; false means no exception when a
                // value is absent.
                foreach (string name in new[] { "Skip Verification", "Raw Mode Default", "Default Partition", "Mobile Provisioning Site" })
                    key.DeleteValue(name, false);
            }
            // Runs before the configuration set is created on the instance.
            Installer.Install(Instance, TextWriter.Null);
            configSet = new GalteMexConfigurationSet(Instance);
            // With a SoftCrypto key, imported seeds are stored AES-encrypted (TokensContainer.Import).
            AddRequest softCrypto = new AddRequest("CN=SoftCrypto,CN=Keys,CN=GalteMex,CN=Services," + configSet.ConfigurationDN, "galtemexKey");
            softCrypto.Attributes.Add(new DirectoryAttribute("galtemexBlob", TestOtp.RandomBytes(32)));
            configSet.Connection.SendRequest(softCrypto);
            // Root tokens container of the first partition, which receives the two key import
            // records.
            TokensContainer tokens = Partition.GetRootTokensContainer();
            tokens.Import(new HostedSoftTokensKeyImportRecord(TestOtp.RandomBytes(24)));
            tokens.Import(new HostedSoftTokensKeyImportRecord("customer-1"));
        }

        private GalteMexPartition Partition
        {
            // First throws while the configuration set has no partition.
            get { return configSet.Partitions.First(); }
        }

        /// <summary>
        /// Imports a token with a known seed; extra attributes as name/value pairs.
        /// </summary>
        public void AddToken(string objectClass, string serial, byte[] seed, params string[] attributes)
        {
            // The serial is both the import name and the serial attribute, and the seed goes in as
            // the blob.
            var record = new NewTokenImportRecord(serial, objectClass).AddAttribute("galtemexSerialNumber", serial).AddAttribute("galtemexBlob", seed);
            // Attributes come as name/value pairs; with an odd count the last i + 1 is past the
            // end and throws.
            for (int i = 0; i < attributes.Length; i += 2)
                record.AddAttribute(attributes[i], attributes[i + 1]);
            record.rawData = seed;
            Partition.GetRootTokensContainer().Import(record);
        }

        public string TokenAttribute(string serial, string attribute)
        {
            // Subtree search from the partition, asking for the one attribute only.
            var response = (SearchResponse)configSet.Connection.SendRequest(new SearchRequest(Partition.DN, "(galtemexSerialNumber=" + serial + ")", SearchScope.Subtree, attribute));
            if (response.Entries.Count == 0)
                return "(no token)";
            DirectoryAttribute value = response.Entries[0].Attributes[attribute];
            // Only the first value of the first matching entry is returned.
            return value == null ? null : (string)value.GetValues(typeof(string))[0];
        }

        public string UserGuid(string samAccountName)
        {
            return userGrabber.GetGUID(samAccountName);
        }

        public void AddApiClient(string name, byte[] key, bool allowManagement, bool allowAuthentication = true)
        {
            configSet.ApiClients.Add(new ApiClient { SymmetricCert = true, SymmetricName = name, SymmetricKey = key, AllowManagementCalls = allowManagement, AllowAuthenticationCalls = allowAuthentication });
        }

        public void SetPublicSetting(string name, byte[] value)
        {
            configSet.SetPublicSetting(name, value);
        }

        public void SetRegistry(string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GalteMex\API Service"))
                key.SetValue(name, value);
        }

        /// <summary>
        /// Runs the licence computation (no vendor-signed licence here: UNLICENSED), or removes
        /// its result again (NeverRun).
        /// </summary>
        public void ComputeLicensingStatus(bool computed)
        {
            if (computed)
                new GalteMex.ActiveDirectory.Library.Licensing.Licensing(configSet).UpdateLicensingStatus();
            else
                configSet.Connection.SendRequest(new ModifyRequest("CN=License,CN=GalteMex,CN=Services," + configSet.ConfigurationDN, DirectoryAttributeOperation.Replace, "galtemexLicensingStatus"));
        }

        /// <summary>Clears a directory user's failure count in the server's AppDomain (009's LockoutManager, keyed by partition and user id).</summary>
        public void ClearLockout(string user)
        {
            // The key is the partition DN, a bar, then the user's GUID in D form (hyphenated
            // groups); Guid throws FormatException if UserGuid does not return a GUID.
            GalteMex.API.Library.LockoutManager.ClearLockout(Partition.DN + "|" + new Guid(UserGuid(user)).ToString("D"));
        }

        /// <summary>Puts back the store setting and removes the lockout and cache values PrepareDirectory wrote.</summary>
        private void RestoreDirectory()
        {
            // A null previous value removes the variable rather than setting it empty.
            Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_STORE", previousStore);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GalteMex\API Service"))
            {
                key.DeleteValue("Lockout Threshold", false);
                key.DeleteValue("Lockout Timeframe", false);
                key.DeleteValue("OTP Cache V5", false);
            }
        }

        public bool ValidateCredentials(string user, string password)
        {
            // A Domain context with no name binds to the machine's current domain.
            using (var context = new PrincipalContext(ContextType.Domain))
                return context.ValidateCredentials(user, password);
        }

        public string WorkingDirectory
        {
            // Returns the server folder while PrepareDirectory's change is in effect.
            get { return Environment.CurrentDirectory; }
        }
    }
}
