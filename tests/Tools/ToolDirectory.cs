using System;
using System.IO;

namespace Security.Tests.Tools
{
    /// <summary>
    /// A fresh directory stand-in store for one test (DIRECTORY_STANDIN_STORE, inherited by the programs
    /// the test starts), with the product installed on its AD LDS instance by the installer start.
    /// </summary>
    internal static class ToolDirectory
    {
        public const string Instance = "localhost:50000";

        public static string StoreFile { get { return Environment.GetEnvironmentVariable("DIRECTORY_STANDIN_STORE"); } }

        /// <summary>Returns the DN of the partition the domain is mapped to.</summary>
        public static string Install()
        {
            TestEnvironment.Init();
            Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_STORE",
                Path.Combine(TestEnvironment.Root, "directory-" + Guid.NewGuid().ToString("N") + ".ldif"));
            return InstallerStandIn.Installer.Install(Instance, TextWriter.Null);
        }
    }
}
