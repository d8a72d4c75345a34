using System;
using System.IO;

namespace Security.Tests
{
    /// <summary>
    /// Points the process-wide stand-ins (Mono's LocalMachine registry, Mono's local event log, the directory stand-in's store) at one
    /// temp folder for the whole test run. Mono reads these variables once, on first use, so every
    /// test class calls Init() before it touches any of them.
    /// </summary>
    public static class TestEnvironment
    {
        private static readonly object sync = new object();
        private static string root;

        public static string Root { get { Init(); return root; } }

        public static void Init()
        {
            lock (sync)
            {
                if (root != null)
                    return;
                root = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
                System.IO.Directory.CreateDirectory(root);
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(root, "eventlog"));
                // The directory stand-in's store when no fixture points it elsewhere (never the machine-wide default).
                Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_STORE", Path.Combine(root, "directory-default.ldif"));
            }
        }
    }
}
