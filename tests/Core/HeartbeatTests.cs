/*
 * Tests PluginHeartbeat.Read against a registry value and a named mutex that the tests set up
 * themselves. WriteHeartbeat encodes a V2_ heartbeat, each test either holds the mutex or does
 * not, and the result is checked through HasError, Error and the named InfoLines. Each mutex is
 * released when its using block ends, so a test without the block sees none held by these tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using GalteMex.Heartbeats;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests.Core
{
    /// <summary>
    /// 011 PluginHeartbeat.Read: the RADIUS plug-in (not in the sources) is stood in by this test,
    /// which holds the plug-in's mutex and writes its "Last Heartbeat" value.
    /// </summary>
    [Collection("Serial")]
    public class HeartbeatTests
    {
        /// <summary>
        /// Read takes the existence of this Global\ mutex as a sign that the plug-in is running, as
        /// PluginNotRunningWhenMutexAbsent shows.
        /// </summary>
        private const string MutexName = "Global\\GalteMex_RADIUS_plugin_is_running";

        public HeartbeatTests()
        {
            TestEnvironment.Init();
        }

        private static void WriteHeartbeat(DateTime last, uint intervalMs)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            Action<byte, uint> u32 = (t, v) => { w.Write(t); w.Write((byte)4); w.Write(v); };
            Action<byte, long> i64 = (t, v) => { w.Write(t); w.Write((byte)8); w.Write(v); };
            u32(1, 1); u32(2, 2); u32(3, 3); u32(4, 4);
            // ToFileTime converts the local DateTime.Now value to a UTC Windows file time.
            i64(5, last.ToFileTime());
            i64(6, last.AddHours(-1).ToFileTime());
            i64(7, last.AddMinutes(-5).ToFileTime());
            u32(8, intervalMs);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GalteMex\RADIUS plugin\Status"))
                key.SetValue("Last Heartbeat", "V2_" + Convert.ToBase64String(ms.ToArray()));
        }

        private static string Line(PluginHeartbeat hb, string name)
        {
            // Single throws if the line is missing or appears twice.
            return hb.InfoLines.Single(l => l.Name == name).Value;
        }

        [Fact]
        public void RunningPluginWithRecentHeartbeatIsOk()
        {
            using (new Mutex(false, MutexName))
            {
                WriteHeartbeat(DateTime.Now.AddSeconds(-5), 30000);
                var hb = PluginHeartbeat.Read();
                Assert.False(hb.HasError);
                Assert.Equal("1.2.3.4", Line(hb, "Plugin version"));
                Assert.Equal("OK", Line(hb, "Status"));
                Assert.Equal("30", Line(hb, "Heartbeat interval (secs)"));
            }
        }

        [Fact]
        public void HeartbeatOlderThanTwoIntervalsIsStaleAndFutureOneIsFlagged()
        {
            using (new Mutex(false, MutexName))
            {
                // At 61 s old with a 30000 ms interval, the heartbeat is more than two intervals
                // (60 s) behind, so it is stale.
                WriteHeartbeat(DateTime.Now.AddSeconds(-61), 30000);
                var stale = PluginHeartbeat.Read().InfoLines.Single(l => l.Name == "Status");
                Assert.True(stale.Error);
                Assert.StartsWith("Last heartbeat is stale", stale.Value);

                WriteHeartbeat(DateTime.Now.AddMinutes(10), 30000);
                Assert.StartsWith("Last heartbeat is in the future", Line(PluginHeartbeat.Read(), "Status"));
            }
        }

        [Fact]
        public void CorruptOrForeignHeartbeatIsAnError()
        {
            using (new Mutex(false, MutexName))
            {
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GalteMex\RADIUS plugin\Status"))
                    key.SetValue("Last Heartbeat", "V1_AAAA");
                var hb = PluginHeartbeat.Read();
                Assert.True(hb.HasError);
                Assert.Contains("heartbeat is not V2_", hb.InfoLines.Single().Value);
            }
        }

        [Fact]
        public void PluginNotRunningWhenMutexAbsent()
        {
            // The heartbeat is fresh, yet with no mutex held Read still reports an error.
            WriteHeartbeat(DateTime.Now, 30000);
            var hb = PluginHeartbeat.Read();
            Assert.True(hb.HasError);
            Assert.Contains("not running", hb.Error.Message);
        }
    }
}
