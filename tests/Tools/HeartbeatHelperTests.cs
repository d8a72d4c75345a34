/*
 * Runs the heartbeat helper against a freshly installed directory store. The tests check its
 * effect on the stored licensing status and on a flag value in the LocalMachine registry, which
 * TestEnvironment redirects to the run's temp folder and which the child process shares by
 * inheriting the environment. Dispose restores the directory store setting that Install replaced.
 */
using System;
using GalteMex.ActiveDirectory.Library;
using GalteMex.ActiveDirectory.Library.Licensing;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests.Tools
{
    /// <summary>
    /// 014 GalteMex.RADIUS.HeartbeatHelper.exe, run with mono against the installed directory stand-in.
    /// </summary>
    [Collection("Serial")]
    public class HeartbeatHelperTests : IDisposable
    {
        private const string Exe = "GalteMex.RADIUS.HeartbeatHelper.exe";
        private const string PluginKey = @"SOFTWARE\GalteMex\RADIUS Plugin";
        private const string Flag = "User count exceeds license";

        private readonly string previousStore;

        public HeartbeatHelperTests()
        {
            TestEnvironment.Init();
            // Captured before Install changes the process-wide setting, so Dispose can put it
            // back.
            previousStore = ToolDirectory.StoreFile;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_STORE", previousStore);
        }

        /// <summary>
        /// Reads the status stored for ToolDirectory.Instance, the same instance the helper is
        /// pointed at.
        /// </summary>
        private static LicensingStatus StoredStatus()
        {
            using (var configSet = new GalteMexConfigurationSet(ToolDirectory.Instance))
                return new Licensing(configSet).GetStoredLicensingStatus();
        }

        [Fact]
        public void RefreshesTheStatusAndClearsTheFlagWhenUsersAreWithinLicence()
        {
            ToolDirectory.Install();
            // The flag is set first, so the run has to remove it; checking the state beforehand
            // shows that the run itself changes the status.
            using (var key = Registry.LocalMachine.CreateSubKey(PluginKey))
                key.SetValue(Flag, 1, RegistryValueKind.DWord);
            Assert.NotEqual(LicensingStatus.States.UNLICENSED, StoredStatus().State);

            var r = ToolRun.Mono(Exe, null, ToolDirectory.Instance);
            Assert.True(r.ExitCode == 0, r.Out + r.Err);
            // no licence can validate here, so the refreshed state is UNLICENSED, which does not set the flag
            Assert.Equal(LicensingStatus.States.UNLICENSED, StoredStatus().State);
            using (var key = Registry.LocalMachine.OpenSubKey(PluginKey))
                Assert.Null(key.GetValue(Flag));
        }

        [Fact]
        public void MissingServerArgumentExitsOne()
        {
            // With no instance argument, the helper fails with exit code 1 and names args in the
            // exception.
            var r = ToolRun.Mono(Exe, null);
            Assert.Equal(1, r.ExitCode);
            Assert.Contains("System.ArgumentOutOfRangeException", r.Err);
            Assert.Contains("Parameter name: args", r.Err);
        }
    }
}
