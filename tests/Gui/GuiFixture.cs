/*
 * Gives window tests a directory store of their own. The constructor points
 * DIRECTORY_STANDIN_STORE at a file named after this fixture's Id, installs the product on
 * Instance in that store and keeps the returned partition DN. AddToken and GetToken use that DN to
 * reach the partition. Dispose restores the variable's previous value. log4net is configured here
 * only if nothing has configured it yet.
 */
using System;
using System.IO;
using System.Linq;
using GalteMex.ActiveDirectory.Library;

namespace Security.Tests.Gui
{
    /// <summary>
    /// A directory store of its own with the product installed on the stand-in's instance (the
    /// installer stand-in), and log4net configured, as the snap-in host does.
    /// </summary>
    public class GuiFixture : IDisposable
    {
        public const string Instance = "localhost:50000";

        // From the stand-in's seed (stubs/Directory/seed.ldif).
        public const string AliceSid = "S-1-5-21-1004336348-1177238915-682003330-1104";
        public static readonly Guid AliceGuid = new Guid("d0190be5-46d3-54b9-9e93-74f385852acc");
        public const string HelpdeskSid = "S-1-5-21-1004336348-1177238915-682003330-1110";
        public static readonly Guid HelpdeskGuid = new Guid("39024199-5fec-5e4b-b3d3-3e74cb53fd5b");
        public static readonly Guid SalesGuid = new Guid("c1e74fa3-fb75-5cfa-826b-2f9b084bfa5b");
        public static readonly Guid DomainUsersGuid = new Guid("e3dd406a-638e-5fa3-a75c-daa7d3c24197");

        /// <summary>
        /// The first 8 hex digits of a new GUID; they prefix both the store file and WriteFile's
        /// files, keeping fixtures that share TestEnvironment.Root apart.
        /// </summary>
        public readonly string Id = Guid.NewGuid().ToString("N").Substring(0, 8);
        public string PartitionDN { get; private set; }
        private readonly string previousStore;

        public GuiFixture()
        {
            TestEnvironment.Init();
            // The check keeps a second fixture from adding another configuration to the same
            // repository.
            if (!log4net.LogManager.GetRepository().Configured)
                log4net.Config.BasicConfigurator.Configure(new log4net.Appender.ForwardingAppender());
            previousStore = Environment.GetEnvironmentVariable("DIRECTORY_STANDIN_STORE");
            Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_STORE", Path.Combine(TestEnvironment.Root, "gui-directory-" + Id + ".ldif"));
            // This must follow the variable change so that the install writes into this fixture's
            // store.
            PartitionDN = InstallerStandIn.Installer.Install(Instance, TextWriter.Null);
        }

        public GalteMexConfigurationSet OpenConfigSet()
        {
            // Each call makes a new configuration set on the same instance.
            return new GalteMexConfigurationSet(Instance);
        }

        /// <summary>Writes a file of the given text in this run's temp folder and returns its path.</summary>
        public string WriteFile(string name, string text)
        {
            string path = Path.Combine(TestEnvironment.Root, Id + "-" + name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>An unassigned HOTP token in the partition's root container.</summary>
        public void AddToken(GalteMexConfigurationSet configSet, string serial)
        {
            // The serial is both the record's name and its galtemexSerialNumber, which GetToken
            // searches on; the blob and rawData are 20 bytes each.
            var record = new NewTokenImportRecord(serial, ObjectClass.galtemexHOTPToken)
                .AddAttribute("galtemexSerialNumber", serial)
                .AddAttribute("galtemexBlob", new byte[20]);
            record.rawData = new byte[20];
            configSet.GetPartition(PartitionDN).GetRootTokensContainer().Import(record);
        }

        public IToken GetToken(GalteMexConfigurationSet configSet, string serial)
        {
            // Single throws when no token, or more than one, has this serial, as happens after
            // calling AddToken twice with the same serial.
            return configSet.GetPartition(PartitionDN).GetTokens("(galtemexSerialNumber=" + serial + ")").Single();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_STORE", previousStore);
        }
    }
}
