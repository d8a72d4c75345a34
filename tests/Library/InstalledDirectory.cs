using System;
using System.IO;
using System.Linq;
using GalteMex.ActiveDirectory.Library;

namespace Security.Tests.Library
{
    /// <summary>
    /// The directory the library tests run on: a directory stand-in store in the test run's temp
    /// folder, installed once by the installer start (stubs/Directory/Install). Each test class
    /// calls Use() in its constructor, since other test classes may point the stand-in elsewhere.
    /// </summary>
    public static class InstalledDirectory
    {
        public const string Instance = "localhost:50000";
        public const string Administrator = @"GALTEMEX\Administrator";

        private static readonly object sync = new object();
        private static string store;
        private static readonly string[] settings = { "DIRECTORY_STANDIN_STORE", "DIRECTORY_STANDIN_USER", "DIRECTORY_STANDIN_SEED", "DIRECTORY_STANDIN_DC", "DIRECTORY_STANDIN_GC", "DIRECTORY_STANDIN_HOSTS" };

        /// <summary>Returns the stand-in settings it replaces, for Restore.</summary>
        public static string[] Use()
        {
            lock (sync)
            {
                TestEnvironment.Init();
                string[] previous = settings.Select(Environment.GetEnvironmentVariable).ToArray();
                bool install = store == null;
                if (install)
                {
                    string folder = Path.Combine(TestEnvironment.Root, "library-directory");
                    System.IO.Directory.CreateDirectory(folder);
                    store = Path.Combine(folder, "store.ldif");
                }
                Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_STORE", store);
                foreach (string setting in new[] { "DIRECTORY_STANDIN_SEED", "DIRECTORY_STANDIN_DC", "DIRECTORY_STANDIN_GC", "DIRECTORY_STANDIN_HOSTS" })
                    Environment.SetEnvironmentVariable(setting, null);
                LogOnAs(Administrator);
                if (install)
                    InstallerStandIn.Installer.Install(Instance, TextWriter.Null);
                return previous;
            }
        }

        public static void Restore(string[] previous)
        {
            for (int i = 0; i < settings.Length; i++)
                Environment.SetEnvironmentVariable(settings[i], previous[i]);
        }

        /// <summary>The stand-in's "logged-on user" (identity of binds without credentials).</summary>
        public static void LogOnAs(string account)
        {
            Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_USER", account);
        }

        public static GalteMexPartition Partition(GalteMexConfigurationSet configSet)
        {
            using (var domain = new DomainContext())
                return configSet.GetFirstPartitionForDomain(domain);
        }

        /// <summary>A new, empty sub-container of the partition's root tokens container.</summary>
        public static TokensContainer NewContainer(GalteMexConfigurationSet configSet)
        {
            return Partition(configSet).GetRootTokensContainer().NewSubcontainer("Test " + Guid.NewGuid().ToString("N"));
        }
    }
}
