/*
 * Drives the audit rewrite service end to end. Each test writes directory-audit records into a
 * Security log of its own, held in Mono's local event log under a temp folder. It then runs the
 * service, either in this process through reflection or as a separate mono-service process, and
 * reads back what the service wrote to the Application log. The constructor redirects the event
 * log and the directory store through environment variables and sets the monitored-instance list
 * in the registry. Dispose restores the variables and removes the key. The tests change
 * process-wide variables and registry keys, so the class sits in the Serial collection, where
 * xUnit runs its tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using GalteMex.EventCollectorService.Native;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests.Audit
{
    /// <summary>
    /// 001: directory-audit records written to the Security log (Mono's local event log in a temp
    /// folder) come out as rewritten events in the Application log.
    /// </summary>
    [Collection("Serial")]
    public class AuditRewriteServiceTests : IDisposable
    {
        /// <summary>
        /// Registry key that holds the monitored-instance list set in the constructor, and the
        /// stored read position that the position test writes.
        /// </summary>
        private const string KeyPath = @"SOFTWARE\GalteMex\Audit Log Helper";
        /// <summary>
        /// Event source for every record that Audit writes; the constructor registers it on the
        /// Security log, so those records land there.
        /// </summary>
        private const string Auditing = "Microsoft-Windows-Security-Auditing";
        private const string Instance = "GalteMexInstance";
        /// <summary>
        /// Expected as the changer's SID in every rewritten audit event, including the one whose
        /// record carries the null SID S-1-0-0.
        /// </summary>
        private const string AliceSid = "S-1-5-21-1004336348-1177238915-682003330-1104";
        private const string BobSid = "S-1-5-21-1004336348-1177238915-682003330-1105";

        /// <summary>
        /// Per-test folder holding the local event log files, the directory store and, for
        /// mono-service runs, the lock file and working directory.
        /// </summary>
        private readonly string eventLogDir;
        /// <summary>
        /// Restored in Dispose; a null here means the variable was unset, and setting it back to
        /// null removes it again.
        /// </summary>
        private readonly string previousEventLogType;
        private readonly string previousStore;

        public AuditRewriteServiceTests()
        {
            TestEnvironment.Init();
            // a Security and Application log of this test's own
            previousEventLogType = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
            // "N" formats the GUID as 32 hex digits, so each test instance gets its own folder
            // under the shared Root.
            eventLogDir = Path.Combine(TestEnvironment.Root, "audit-" + Guid.NewGuid().ToString("N"));
            // With a "local:" path, Mono keeps event logs as files under that path; setting it
            // before CreateEventSource puts the source, the service's writes and Written's reads
            // all in this folder.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(eventLogDir, "eventlog"));
            EventLog.CreateEventSource(Auditing, "Security");
            // the directory stand-in's seeded forest, in a store of this test's own
            previousStore = Environment.GetEnvironmentVariable("DIRECTORY_STANDIN_STORE");
            Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_STORE", Path.Combine(eventLogDir, "directory.ldif"));

            // Deleting first (false: no error if the key is absent) drops position values left by
            // an earlier test, so every test starts with only the instance list.
            Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
                key.SetValue("Directory_Service_Instances_To_Monitor", new[] { Instance }, RegistryValueKind.MultiString);
        }

        public void Dispose()
        {
            // Removes the key, including any position the service stored, before the next test's
            // constructor recreates it.
            Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", previousEventLogType);
            Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_STORE", previousStore);
        }

        [Fact]
        public void RewritesTheMonitoredInstancesDirectoryAuditEvents()
        {
            // The object DN shared by most records below; the move record adds a second DN.
            string token = "CN=token1,CN=Tokens,CN=GalteMex Partition,CN=GalteMex";
            string guid = Guid.NewGuid().ToString("D");
            // 4662 caches the logon, so the null-SID 5136 after it is put down to alice
            Audit(4662, AliceSid, "alice", "CORP", "0x3e7a1", Instance, "%{bf967a86}", "%{" + guid + "}", "Object Access", "0x0", "%%7685", "0x20", "-", "-", "-");
            // The replacement strings line up with the 4662 record: same logon ID 0x3e7a1 and
            // instance, but S-1-0-0 and "-" where the 4662 names alice.
            Audit(5136, "{1}", "-", "S-1-0-0", "-", "-", "0x3e7a1", Instance, "%%14676", token, guid, "galtemexToken", "galtemexBlob", "2.5.5.10", "c2VjcmV0", "%%14674");
            // galtemexUserID names a user by objectGUID, resolved through the GC
            string bobGuid;
            // The GUID is read from the seeded directory, so the expected value matches whatever
            // the store holds for Bob.
            using (var bob = new System.DirectoryServices.DirectoryEntry("LDAP://CN=Bob Jones,CN=Users,DC=galtemex,DC=test"))
                bobGuid = new Guid((byte[])bob.Properties["objectGUID"].Value).ToString("D");
            Audit(5136, "{2}", "-", AliceSid, "alice", "CORP", "0x3e7a1", Instance, "%%14676", token, guid, "galtemexToken", "galtemexUserID", "2.5.5.12", bobGuid, "%%14674");
            Audit(5137, "{2}", "-", AliceSid, "alice", "CORP", "0x3e7a1", Instance, "%%14676", token, guid, "galtemexToken");
            Audit(5139, "{3}", "-", AliceSid, "alice", "CORP", "0x3e7a1", Instance, "%%14676", token, "CN=token2,CN=Tokens,CN=GalteMex Partition,CN=GalteMex", guid, "galtemexToken");
            Audit(5141, "{4}", "-", AliceSid, "alice", "CORP", "0x3e7a1", Instance, "%%14676", token, guid, "galtemexToken", "%%14679");
            Audit(5141, "{5}", "-", AliceSid, "alice", "CORP", "0x3e7a1", Instance, "%%14676", token, guid, "galtemexToken", "%%14678");
            // The only record naming OtherInstance, which is not in the monitored list written in
            // the constructor.
            Audit(5137, "{6}", "-", AliceSid, "alice", "CORP", "0x3e7a1", "OtherInstance", "%%14676", "CN=x,CN=Tokens,CN=GalteMex Partition,CN=GalteMex", guid, "galtemexToken");

            // Seven records after the 4662 could each give an event, but exactly five must come
            // out. The OtherInstance record and one of the two 5141 records must give none.
            List<EventLogEntry> written = RunInProcess(5);

            string changer = "CORP\\alice";
            // This comes from the null-SID 5136: it is attributed to CORP\alice through the shared
            // logon ID, its galtemexBlob value is shown as "(sensitive)" and the two user columns
            // are empty.
            AssertAudit(written[0], token, guid, changer, "Value added", "galtemexBlob", "(sensitive)", "", "");
            // The value column keeps Bob's GUID as written; the last two columns hold the resolved
            // user name and his SID.
            AssertAudit(written[1], token, guid, changer, "Value added", "galtemexUserID", bobGuid, "bob", BobSid);
            AssertAudit(written[2], token, guid, changer, "Created", "new DN", token, "", "");
            // For the move, the first column is the new DN and the value column repeats it.
            AssertAudit(written[3], "CN=token2,CN=Tokens,CN=GalteMex Partition,CN=GalteMex", guid, changer, "Moved", "new DN", "CN=token2,CN=Tokens,CN=GalteMex Partition,CN=GalteMex", "", "");
            AssertAudit(written[4], token, guid, changer, "Deleted", "", "", "", "");
            Assert.All(written, e => Assert.Equal(EventLogEntryType.SuccessAudit, e.EntryType));
        }

        [Fact]
        public void RelaysNewHeartbeatsButNotTheirRemoval()
        {
            string dn = "CN=radius1,CN=Heartbeats,CN=GalteMex Partition,CN=GalteMex";
            string guid = Guid.NewGuid().ToString("D");
            Audit(5136, "{1}", "-", AliceSid, "alice", "CORP", "0x3e7a2", Instance, "%%14676", dn, guid, "galtemexHeartbeat", "galtemexLatestHeartbeatInfo", "2.5.5.12", "old beat", "%%14675");
            Audit(5136, "{1}", "-", AliceSid, "alice", "CORP", "0x3e7a2", Instance, "%%14676", dn, guid, "galtemexHeartbeat", "galtemexLatestHeartbeatInfo", "2.5.5.12", "new beat", "%%14674");

            // Of the two records for the heartbeat object, only the one carrying "new beat" may
            // come out. It comes out as one event under its own source with ID 850, and its only
            // string is the new value.
            EventLogEntry beat = Assert.Single(RunInProcess(1));

            Assert.Equal("GalteMex RADIUS heartbeats", beat.Source);
            Assert.Equal(850L, beat.InstanceId);
            Assert.Equal(EventLogEntryType.Information, beat.EntryType);
            Assert.Equal(new[] { "new beat" }, beat.ReplacementStrings);
        }

        [Fact]
        public void ABadRecordGivesAnErrorEventWithTheRecordAttached()
        {
            string guid = Guid.NewGuid().ToString("D");
            // The last string is an operation code the service does not recognize, which turns
            // this record into an error event.
            Audit(5136, "{1}", "-", AliceSid, "alice", "CORP", "0x3e7a3", Instance, "%%14676", "CN=t,CN=GalteMex Partition,CN=GalteMex", guid, "galtemexToken", "description", "2.5.5.12", "d", "%%14999");

            EventLogEntry error = Assert.Single(RunInProcess(1));

            Assert.Equal(1001L, error.InstanceId);
            Assert.Equal(EventLogEntryType.Error, error.EntryType);
            Assert.Equal("unrecognized operation type in 5136 event: %%14999", error.ReplacementStrings[0]);
            // The error event's binary data is the failed record, XML-serialized. RecordNumber is
            // 1 because this is the first record in this test's fresh Security log. The indexer
            // counts the insertion strings from 0 at "{1}": index 9 is the object GUID and index
            // 14 the operation code.
            var rec = (EventLogRecord)new XmlSerializer(typeof(EventLogRecord)).Deserialize(new MemoryStream(error.Data));
            Assert.Equal(5136L, rec.EventId);
            Assert.Equal(1u, rec.RecordNumber);
            Assert.Equal(guid, rec[9]);
            Assert.Equal("%%14999", rec[14]);
        }

        [Fact]
        public void AStoredPositionThatIsGoneRereadsFromTheOldestSkippingOlderRecords()
        {
            Audit(5137, "{1}", "-", AliceSid, "alice", "CORP", "0x3e7a4", Instance, "%%14676", "CN=old,CN=GalteMex Partition,CN=GalteMex", Guid.NewGuid().ToString("D"), "galtemexToken");
            // Puts the first record a whole second before `now`. For example, a record written at
            // 100.9 s is followed by `now` read at 102.0 s or later, which truncates to at least
            // 102.
            Thread.Sleep(1100);
            int now = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                // The log holds only the two records this test writes, so record number 999 cannot
                // be found. The service has to fall back to the oldest record and skip those older
                // than the stored Unix-seconds timestamp.
                key.SetValue("Last_Event_Record_Number", 999, RegistryValueKind.DWord);
                key.SetValue("Last_Event_Timestamp", now, RegistryValueKind.DWord);
            }
            Audit(5137, "{2}", "-", AliceSid, "alice", "CORP", "0x3e7a4", Instance, "%%14676", "CN=new,CN=GalteMex Partition,CN=GalteMex", Guid.NewGuid().ToString("D"), "galtemexToken");

            // Only the record written after the stored timestamp comes out; the older one is
            // skipped.
            EventLogEntry created = Assert.Single(RunInProcess(1));

            Assert.Equal("CN=new,CN=GalteMex Partition,CN=GalteMex", created.ReplacementStrings[0]);
        }

        [Fact]
        public void RunsUnderMonoServiceAndARestartResumesAfterTheLastRecord()
        {
            Audit(5137, "{1}", "-", AliceSid, "alice", "CORP", "0x3e7a5", Instance, "%%14676", "CN=first,CN=GalteMex Partition,CN=GalteMex", Guid.NewGuid().ToString("D"), "galtemexToken");
            // The first run must process exactly the first record and stop cleanly before the
            // second record is written.
            RunMonoService(1);
            Audit(5137, "{2}", "-", AliceSid, "alice", "CORP", "0x3e7a5", Instance, "%%14676", "CN=second,CN=GalteMex Partition,CN=GalteMex", Guid.NewGuid().ToString("D"), "galtemexToken");

            // The Application log keeps the first run's event, so two in all means the restarted
            // service added only the second record; processing the first again would give three.
            List<EventLogEntry> written = RunMonoService(2);

            Assert.Equal(new[] { "CN=first,CN=GalteMex Partition,CN=GalteMex", "CN=second,CN=GalteMex Partition,CN=GalteMex" },
                written.Select(e => e.ReplacementStrings[0]));
        }

        /// <summary>
        /// The strings become the event's insertion strings in order, which gives the indexes used
        /// on the deserialized record in the error test.
        /// </summary>
        private static void Audit(long eventId, params string[] strings)
        {
            EventLog.WriteEvent(Auditing, new EventInstance(eventId, 0, EventLogEntryType.SuccessAudit), strings);
        }

        /// <summary>
        /// Every rewritten audit event has this fixed source, ID 1000 and category 5, and nine
        /// strings in this order, with AliceSid fourth.
        /// </summary>
        private static void AssertAudit(EventLogEntry e, string dn, string guid, string changer, string change, string property, string value, string username, string sid)
        {
            Assert.Equal("GalteMex Audit Helper", e.Source);
            Assert.Equal(1000L, e.InstanceId);
            Assert.Equal(5, e.CategoryNumber);
            Assert.Equal(new[] { dn, guid, changer, AliceSid, change, property, value, username, sid }, e.ReplacementStrings);
        }

        /// <summary>
        /// Starts the service in this process as the service control manager would, waits for the
        /// expected number of Application-log events, and stops it.
        /// </summary>
        private static List<EventLogEntry> RunInProcess(int expected)
        {
            // through reflection, so the tests need no System.ServiceProcess reference
            Type serviceType = typeof(EventLogRecord).Assembly.GetType("GalteMex.AuditEventRewriteService.AuditLogHelperService");
            // Needs a public parameterless constructor on the service type.
            object service = Activator.CreateInstance(serviceType);
            // OnStart and OnStop are found among non-public instance members; an empty argument
            // array stands for a start without parameters.
            serviceType.GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { new string[0] });
            try
            {
                return WaitForWritten(expected);
            }
            finally
            {
                // Runs even when the count assertion fails, so the service does not keep running
                // into the next test.
                serviceType.GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
                ((IDisposable)service).Dispose();
            }
        }

        /// <summary>
        /// Starts the service exe with mono-service, waits for the expected number of
        /// Application-log events, then ends it with SIGTERM as mono-service's stop.
        /// </summary>
        private List<EventLogEntry> RunMonoService(int expected)
        {
            // CodeBase: the runner may have shadow-copied the exe without its log4net.dll
            string exe = new Uri(typeof(EventLogRecord).Assembly.CodeBase).LocalPath;
            // -l: keeps the lock file in the per-test folder, and --no-daemon keeps mono-service
            // in the foreground so that this Process handle and its output track it.
            var start = new ProcessStartInfo("mono-service",
                "-l:" + Path.Combine(eventLogDir, "service.lock") + " --no-daemon " + exe);
            start.UseShellExecute = false;
            start.WorkingDirectory = eventLogDir;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            var output = new System.Text.StringBuilder();
            using (Process service = Process.Start(start))
            {
                // These handlers run on other threads, hence the lock; e.Data is null once a
                // stream ends.
                service.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                service.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                service.BeginOutputReadLine();
                service.BeginErrorReadLine();
                // Polls for up to 600 × 100 ms = 60 s, and stops early if the service exits, so a
                // failed start surfaces through the count assertion with its output.
                for (int i = 0; i < 600 && Written().Count < expected && !service.HasExited; i++)
                    Thread.Sleep(100);
                Thread.Sleep(200);
                if (!service.HasExited)
                    Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(20000), "mono-service did not stop");
                List<EventLogEntry> written = Written();
                lock (output)
                {
                    // An exact count: fewer means the service missed records, and more means it
                    // repeated or added some.
                    Assert.True(written.Count == expected, "expected " + expected + " events, got " + written.Count + "; mono-service said:\n" + output);
                    // logged through the log4net section of the exe's config
                    Assert.Contains("Service stopped", output.ToString());
                }
                return written;
            }
        }

        private static List<EventLogEntry> WaitForWritten(int expected)
        {
            // Polls for up to 60 s, the same bound as the mono-service run.
            for (int i = 0; i < 600 && Written().Count < expected; i++)
                Thread.Sleep(100);
            // a while more, to catch events that should not come
            Thread.Sleep(200);
            List<EventLogEntry> written = Written();
            // Checks for exactly the expected count, so an extra event arriving during the 200 ms
            // wait fails the test.
            Assert.Equal(expected, written.Count);
            return written;
        }

        private static List<EventLogEntry> Written()
        {
            // the service's first event creates the Application log
            if (!EventLog.Exists("Application"))
                return new List<EventLogEntry>();
            // The filter holds for attempts 0 to 19, so there are at most 20 retries 50 ms apart;
            // the 21st failure propagates.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // The "GalteMex " prefix takes in both the audit and heartbeat sources and
                    // ignores entries under any other source in the log.
                    return new EventLog("Application").Entries.Cast<EventLogEntry>()
                        .Where(e => e.Source.StartsWith("GalteMex ")).ToList();
                }
                catch (Exception) when (attempt < 20)
                {
                    // Mono's local log: an entry file the service is still writing
                    Thread.Sleep(50);
                }
            }
        }
    }
}
