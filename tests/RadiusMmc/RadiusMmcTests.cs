/*
 * Drives the RADIUS snap-in through a scripted console: each test loads a snap-in type, runs
 * commands (select a node, pick rows, invoke actions, fill dialog fields, refresh) and compares
 * the rows the console shows with the registry values the actions wrote. The constructor clears
 * the plug-in's registry tree and points the NPS configuration variable at the sample file, so
 * every test starts from the same two policies; Dispose shuts the console and unsets the variable.
 * Console output is gathered so a failed script reports what the console printed. The tests share
 * the machine registry, the environment and a global mutex, hence the serial collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using GalteMex.RADIUS.MMC;
using Microsoft.ManagementConsole;
using Microsoft.Win32;
using MmcHost;
using Security.Tests.Gui;
using Xunit;

namespace Security.Tests.RadiusMmc
{
    /// <summary>
    /// 013 RADIUS snap-in loaded in MmcHost's console. NPS is stood in by the sample configuration file
    /// stubs/NPS/ias.xml; the RADIUS plug-in by the test, which holds its mutex and writes its heartbeat.
    /// </summary>
    [Collection("Serial")]
    public class RadiusMmcTests : IDisposable
    {
        /// <summary>
        /// Path of the policies node below the standalone root, used with the select command.
        /// </summary>
        private const string Policies = "GalteMex (Local)/Connection Request Policies";
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// xUnit builds a new instance of this class per test, so each test gets a fresh console
        /// and output buffer.
        /// </summary>
        private readonly MmcConsole console = new MmcConsole();

        public RadiusMmcTests()
        {
            TestEnvironment.Init();
            // Removes policy keys, the config cookie and the heartbeat left by earlier tests;
            // false means no exception when the tree is absent.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\GalteMex\RADIUS plugin", false);
            // Must be set before a snap-in loads; the error-node test overrides it with a missing
            // file.
            Environment.SetEnvironmentVariable("GALTEMEX_NPS_CONFIG", SampleNpsConfig());
            console.Out = output;
        }

        public void Dispose()
        {
            console.Shutdown();
            Environment.SetEnvironmentVariable("GALTEMEX_NPS_CONFIG", null);
        }

        /// <summary>
        /// CallerFilePath supplies this source file's path, so the sample is found two folders up
        /// under stubs/NPS whatever the working directory is.
        /// </summary>
        private static string SampleNpsConfig([CallerFilePath] string here = "")
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", "..", "stubs", "NPS", "ias.xml"));
        }

        private void Run(params string[] commands)
        {
            console.RunScript(commands);
            // Errors counts failed script commands; the message carries the console output so the
            // failing command can be seen.
            Assert.True(console.Errors == 0, output.ToString());
        }

        private Node Row(string name)
        {
            // Single throws when no row or more than one row has the name, so every Row call also
            // checks the name shows exactly once.
            return console.Rows.Single(r => r.DisplayName == name);
        }

        private static RegistryKey PolicyKey(string policy)
        {
            // OpenSubKey returns null when the key is absent, which the removal test asserts.
            return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GalteMex\RADIUS plugin\Policies\" + policy);
        }

        [Fact]
        public void StandaloneSnapInShowsPoliciesAndStatusUnderItsRoot()
        {
            console.Load(typeof(StandaloneSnapin));
            Assert.Equal("GalteMex (Local)", console.Top.DisplayName);
            // The order is checked as well: policies first, then status.
            Assert.Equal(new[] { "Connection Request Policies", "Status" }, console.Top.Children.Select(n => n.DisplayName));
        }

        [Theory]
        [InlineData(typeof(Win2003IASExtensionSnapin), "GalteMex", "Connection Request Processing")]
        [InlineData(typeof(Win2008ServerManagerExtensionSnapin), "GalteMex (Local)", "Templates Management")]
        public void ExtensionInsertsItsNodeBeforeTheHostsLastChild(Type snapIn, string node, string hostsLast)
        {
            console.Load(snapIn);
            var children = console.Top.Children.Select(n => n.DisplayName).ToList();
            // The extension's node sits second from last, while the host's own last child keeps
            // its place.
            Assert.Equal(node, children[children.Count - 2]);
            Assert.Equal(hostsLast, children.Last());
        }

        /// <summary>Policies come from NPS's configuration; each action writes its value and the row shows it.
        /// The policy name has capitals, which Mono's registry returns lower-cased: it still shows once.
        /// Mono names no domain group's SID: the row shows the picked group's SID.</summary>
        [Fact]
        public void PolicyActionsWriteTheRegistryAndTheRowShowsThem()
        {
            console.Load(typeof(StandaloneSnapin));
            const string policy = "Use Windows authentication for all users";
            Run("select:" + Policies);
            Assert.Equal(new[] { policy, "vpn" }, console.Rows.Select(r => r.DisplayName));
            // Columns, as the later asserts show: enabled, required group, SMS, bypass, rate
            // limiting; a policy with no key shows the values here.
            Assert.Equal(new[] { "no", "", "no", "no", "yes" }, Row(policy).SubItemDisplayNames);

            // Each action flips one column: enabling writes Disabled=0, SMS and bypass write 1,
            // disabling rate limiting writes 0.
            Run("rows:" + policy, "action:Enable GalteMex", "action:Enable SMS authentication",
                "action:Accept users with no tokens assigned", "action:Disable rate limiting");
            using (RegistryKey key = PolicyKey(policy))
            {
                Assert.Equal(0, key.GetValue("Disabled"));
                Assert.Equal(1, key.GetValue("Enable SMS"));
                Assert.Equal(1, key.GetValue("Enable Bypass"));
                Assert.Equal(0, key.GetValue("Enable rate limiting"));
            }
            // Read after the first actions so the group action below can be shown to change it.
            object cookie = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GalteMex\RADIUS plugin").GetValue("Config cookie");
            Assert.NotNull(cookie);

            string group = GuiFixture.HelpdeskSid + " (translation unavailable)";
            // Drives the group picker dialog: type the name, find it, confirm.
            Run("action:Require users to be in a group...", "set:txtName=Helpdesk", "click:btnFind", "click:btnOK");
            Assert.Equal(group, Row(policy).SubItemDisplayNames[1]);
            // Once a group is required, the actions pane offers the opposite action.
            Assert.Contains("Don't check Windows groups", console.ListView.SelectionData.ActionsPaneItems.Cast<SyncAction>().Select(a => a.DisplayName));
            Assert.NotEqual(cookie, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GalteMex\RADIUS plugin").GetValue("Config cookie"));

            Run("refresh");
            Assert.Equal(new[] { policy, "vpn" }, console.Rows.Select(r => r.DisplayName));
            // After refresh every column reflects the writes: the four flipped states and the
            // group.
            Assert.Equal(new[] { "yes", group, "yes", "yes", "no" }, Row(policy).SubItemDisplayNames);
            Assert.Equal(0, Row(policy).ImageIndex);
            // The first action on a policy without a key keeps the states its row showed.
            Run("rows:vpn", "action:Enable SMS authentication", "refresh");
            // Only the SMS column changes for vpn; its other columns keep the no, empty, no, yes
            // it had before.
            Assert.Equal(new[] { "no", "", "yes", "no", "yes" }, Row("vpn").SubItemDisplayNames);

            Run("rows:" + policy, "action:Disable GalteMex");
            Assert.Equal("no", Row(policy).SubItemDisplayNames[0]);
            // Disabling writes Disabled=1, the inverse of the earlier 0.
            using (RegistryKey key = PolicyKey(policy))
                Assert.Equal(1, key.GetValue("Disabled"));
        }

        [Fact]
        public void KeyOfAPolicyNpsNoLongerHasShowsAndIsRemoved()
        {
            // An empty key for a policy the sample NPS file lacks.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GalteMex\RADIUS plugin\Policies\old policy").Close();
            console.Load(typeof(StandaloneSnapin));
            Run("select:" + Policies, "rows:old policy");
            Assert.Equal(5, Row("old policy").ImageIndex);
            // Such a row offers only the removal action.
            Assert.Equal(new[] { "Remove missing policy" }, console.ListView.SelectionData.ActionsPaneItems.Cast<SyncAction>().Select(a => a.DisplayName));

            Run("action:Remove missing policy");
            // The action deletes the key, and the rows fall back to the two NPS policies.
            Assert.Null(PolicyKey("old policy"));
            Assert.Equal(new[] { "Use Windows authentication for all users", "vpn" }, console.Rows.Select(r => r.DisplayName));
        }

        /// <summary>A failed read shows an error node; the next good refresh removes it.</summary>
        [Fact]
        public void ErrorNodeOfAFailedReadGoesAfterAGoodRefresh()
        {
            // A path under the test root that is never created, so the read fails.
            Environment.SetEnvironmentVariable("GALTEMEX_NPS_CONFIG", Path.Combine(TestEnvironment.Root, "missing-ias.xml"));
            console.Load(typeof(StandaloneSnapin));
            Run("select:" + Policies);
            Assert.Equal("Error: double-click to view or right-click to copy", console.Selected.Children.Single().DisplayName);

            Environment.SetEnvironmentVariable("GALTEMEX_NPS_CONFIG", SampleNpsConfig());
            Run("refresh");
            // The refresh that reads the sample removes the error node entirely.
            Assert.Empty(console.Selected.Children);
            Assert.Equal(new[] { "Use Windows authentication for all users", "vpn" }, console.Rows.Select(r => r.DisplayName));
        }

        [Fact]
        public void StatusShowsTheHeartbeatOfTheRunningPlugin()
        {
            // Creates the named mutex without owning it and keeps it open for the whole test.
            using (new Mutex(false, "Global\\GalteMex_RADIUS_plugin_is_running"))
            {
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms);
                // Each heartbeat field is a type byte, a length byte, then a little-endian value;
                // types 1 to 4 hold 1, 2, 3, 4, which the version row shows as 1.2.3.4.
                for (byte t = 1; t <= 4; t++) { w.Write(t); w.Write((byte)4); w.Write((uint)t); }
                DateTime last = DateTime.Now.AddSeconds(-5);
                // Types 5 to 7 hold FILETIMEs: 5 s ago, one hour before that, and five minutes
                // before that.
                foreach (var v in new[] { last, last.AddHours(-1), last.AddMinutes(-5) }.Select((d, i) => new { t = (byte)(5 + i), d }))
                { w.Write(v.t); w.Write((byte)8); w.Write(v.d.ToFileTime()); }
                w.Write((byte)8); w.Write((byte)4); w.Write(30000u);
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GalteMex\RADIUS plugin\Status"))
                    key.SetValue("Last Heartbeat", "V2_" + Convert.ToBase64String(ms.ToArray()));

                console.Load(typeof(StandaloneSnapin));
                Run("select:GalteMex (Local)/Status");
                // With the mutex held and a heartbeat 5 s old, the status row reads OK.
                Assert.Equal("OK", Row("Status").SubItemDisplayNames[0]);
                Assert.Equal("1.2.3.4", Row("Plugin version").SubItemDisplayNames[0]);
                Assert.Equal(4, console.Selected.ImageIndex);
            }
        }
    }
}
