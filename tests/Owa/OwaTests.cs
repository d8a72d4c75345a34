using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Security.Tests.Server;
using Xunit;

namespace Security.Tests.Owa
{
    /// <summary>
    /// The IIS stand-in (stubs/IisHost) runs the OTP module (012) in a process of its own, whose
    /// working folder holds the module's settings folder; the module asks the API service, hosted
    /// by ServerFixture on the installed directory stand-in. A local SMTP sink takes the mails.
    /// </summary>
    public sealed class OwaFixture : IDisposable
    {
        public static readonly byte[] Seed = Encoding.ASCII.GetBytes("12345678901234567890");
        public readonly ServerFixture Server = new ServerFixture();
        public readonly SmtpSink Smtp = new SmtpSink();
        public readonly string Url;
        public readonly string DeadServer = "http://127.0.0.1:" + TestNet.FreePort() + "/GalteMex/Authentication/";
        private readonly string settings;
        private readonly Process host;
        private readonly Dictionary<string, long> counters = new Dictionary<string, long>();

        public OwaFixture()
        {
            string work = Path.Combine(TestEnvironment.Root, "owa");
            settings = Path.Combine(work, @"GalteMex\Exchange 2013 OWA Integration");
            System.IO.Directory.CreateDirectory(Path.Combine(settings, "Log"));
            File.WriteAllText(Path.Combine(settings, "Settings.config"), AppSettings("LogLevel", "Info", "ApiServers", DeadServer + ", " + Server.BaseUrl));
            File.WriteAllText(Path.Combine(settings, "Smtp.config"), AppSettings("ToAddress", "administrator@galtemex.test, alice@galtemex.test",
                "FromAddress", "owa@galtemex.test", "SmtpServer", "127.0.0.1", "SmtpPort", Smtp.Port.ToString(),
                "CredentialName", "owa", "CredentialPassword", "secret", "UseSSL", "False"));
            // The module's own lockout (009's classes) reads the service's threshold.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GalteMex\API Service", "Lockout Threshold", 3, RegistryValueKind.DWord);
            foreach (string user in new[] { "alice", "bob", "carol" })
            {
                Server.Remote.AddToken("galtemexHOTPToken", "owa-" + user, Seed, "galtemexUserID", Server.Remote.UserGuid(user));
                counters[user] = 0;
            }
            Url = "http://127.0.0.1:" + TestNet.FreePort() + "/";
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IisHost.exe");
            host = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Url) { WorkingDirectory = work, UseShellExecute = false });
            for (int i = 0; i < 300 && Get("owa/auth.owa") != 200; i++)
                Thread.Sleep(100);
            if (Get("owa/auth.owa") != 200)
            {
                Dispose();
                throw new InvalidOperationException("the IIS stand-in (IisHost.exe) did not answer on " + Url + " within 30 s");
            }
        }

        public void Dispose()
        {
            if (!host.HasExited)
                host.Kill();
            Smtp.Dispose();
            Server.Dispose();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GalteMex\API Service"))
                key.DeleteValue("Lockout Threshold", false);
        }

        private static string AppSettings(params string[] pairs)
        {
            return "<configuration><appSettings>" + string.Concat(Enumerable.Range(0, pairs.Length / 2)
                .Select(i => "<add key=\"" + pairs[2 * i] + "\" value=\"" + pairs[2 * i + 1] + "\" />")) + "</appSettings></configuration>";
        }

        /// <summary>The module's log once it holds the text (the module appends asynchronously), or after 10 s.</summary>
        public string LogWith(string text)
        {
            string log = Log;
            for (int i = 0; i < 100 && !log.Contains(text); i++)
            {
                Thread.Sleep(100);
                log = Log;
            }
            return log;
        }

        public string Log
        {
            get { return File.ReadAllText(Path.Combine(settings, "Log", "OWA Integration.log")); }
        }

        /// <summary>The next HOTP (RFC 4226) of the user's token.</summary>
        public string RightOtp(string user)
        {
            return TestOtp.Hotp(Seed, counters[user]++);
        }

        /// <summary>
        /// Saves Settings.config as editors do (a new file renamed over the old one); with
        /// waitForParse, waits until the module has read it.
        /// </summary>
        public void SaveSettings(bool waitForParse, params string[] pairs)
        {
            Func<int> parsed = () => Log.Split('\n').Count(line => line.Contains("Configuration settings have been parsed"));
            int before = parsed();
            string target = Path.Combine(settings, "Settings.config"), temp = target + ".tmp";
            File.WriteAllText(temp, AppSettings(pairs));
            File.Replace(temp, target, null);
            for (int i = 0; waitForParse && i < 100 && parsed() == before; i++)
                Thread.Sleep(100);
            Assert.True(!waitForParse || parsed() > before, "settings not reloaded");
        }

        public int Get(string path)
        {
            try
            {
                using (var response = (HttpWebResponse)WebRequest.CreateHttp(Url + path).GetResponse())
                    return (int)response.StatusCode;
            }
            catch (WebException ex)
            {
                return ex.Response == null ? 0 : (int)((HttpWebResponse)ex.Response).StatusCode;
            }
        }

        /// <summary>Posts a form; returns the status, then the Location header or else the body.</summary>
        public Tuple<int, string> Post(string path, string form, string userAgent = null)
        {
            var request = WebRequest.CreateHttp(Url + path);
            request.Method = "POST";
            request.AllowAutoRedirect = false;
            request.ContentType = "application/x-www-form-urlencoded";
            request.UserAgent = userAgent;
            using (HttpWebResponse response = TestNet.Send(request, Encoding.ASCII.GetBytes(form)))
            using (var reader = new StreamReader(response.GetResponseStream()))
                return Tuple.Create((int)response.StatusCode, response.Headers["Location"] ?? reader.ReadToEnd());
        }

        public Tuple<int, string> Logon(string user, string otp, string path = "owa/auth.owa", string destination = null)
        {
            string form = "destination=" + Uri.EscapeDataString(destination ?? Url + "owa/") + "&username=" + Uri.EscapeDataString(user)
                + "&password=" + Uri.EscapeDataString("Passw0rd!") + (otp == null ? "" : "&otp=" + otp);
            return Post(path, form);
        }
    }

    /// <summary>An SMTP server on 127.0.0.1 that keeps each message's data.</summary>
    public sealed class SmtpSink : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<string> Messages = new List<string>();

        public SmtpSink()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                        using (TcpClient client = listener.AcceptTcpClient())
                        using (var reader = new StreamReader(client.GetStream()))
                        using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                        {
                            writer.WriteLine("220 localhost");
                            for (string line; (line = reader.ReadLine()) != null && !line.StartsWith("QUIT");)
                            {
                                if (!line.StartsWith("DATA"))
                                {
                                    writer.WriteLine("250 OK");
                                    continue;
                                }
                                writer.WriteLine("354 go ahead");
                                var data = new StringBuilder();
                                for (string l; (l = reader.ReadLine()) != "." && l != null;)
                                    data.AppendLine(l);
                                lock (Messages)
                                    Messages.Add(data.ToString());
                                writer.WriteLine("250 OK");
                            }
                            writer.WriteLine("221 bye");
                        }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }

    [Collection("Serial")]
    public class OwaTests : IClassFixture<OwaFixture>
    {
        private readonly OwaFixture owa;

        public OwaTests(OwaFixture owa)
        {
            this.owa = owa;
        }

        /// <summary>
        /// A wrong OTP goes back to the logon page (reason=2); the right one, with a UPN that
        /// the module maps through the global catalog, reaches OWA. The first API server in the
        /// settings is down, so the check fails over to the next.
        /// </summary>
        [Fact]
        public void LogonNeedsTheRightOtp()
        {
            Tuple<int, string> wrong = owa.Logon("alice", "000000");
            Assert.Equal(302, wrong.Item1);
            Assert.Equal("/owa/auth/logon.aspx?url=" + Uri.EscapeDataString(owa.Url + "owa/") + "&reason=2", wrong.Item2);
            Assert.Equal(Tuple.Create(200, "logon accepted for alice@galtemex.test"), owa.Logon("alice@galtemex.test", owa.RightOtp("alice")));
        }

        [Fact]
        public void MalformedLogonsAreRefused()
        {
            Assert.Equal(400, owa.Logon("alice", null).Item1);
            Assert.Equal(400, owa.Logon("alice", "000000", destination: "https://elsewhere.example/owa/").Item1);
        }

        /// <summary>IIS paths ignore case: a logon to /OWA/auth.owa is checked as well.</summary>
        [Fact]
        public void UpperCasePathIsCheckedToo()
        {
            Assert.Equal(302, owa.Logon("alice", "000000", "OWA/auth.owa").Item1);
        }

        /// <summary>
        /// After the threshold (3) of failures the module refuses even the right OTP itself,
        /// without asking the service.
        /// </summary>
        [Fact]
        public void LockoutAfterThreshold()
        {
            for (int i = 0; i < 3; i++)
                Assert.Equal(302, owa.Logon("carol", "00000" + i).Item1);
            Assert.Equal(302, owa.Logon("carol", owa.RightOtp("carol")).Item1);
            string expected = "OTP verification failed for user carol. The user has been locked out";
            Assert.Contains(expected, owa.LogWith(expected));
        }

        /// <summary>An Exchange health probe from this machine passes without an OTP.</summary>
        [Fact]
        public void HealthProbePasses()
        {
            string form = "destination=" + Uri.EscapeDataString(owa.Url + "owa/") + "&username=HealthMailbox0a1b2c&password=x";
            Assert.Equal(Tuple.Create(200, "logon accepted for HealthMailbox0a1b2c"), owa.Post("owa/auth.owa", form, "AMProbe/Local/ClientAccess (MSEXCHMON; ACTIVEMONITORING)"));
        }

        /// <summary>
        /// Settings saved by rename are reloaded: with no reachable server the right OTP fails, then passes again.
        /// It logs on as bob, whom no other test fails, so the final logon does not depend on other tests' lockout counts.
        /// </summary>
        [Fact]
        public void SettingsChangeReloads()
        {
            try
            {
                owa.SaveSettings(true, "LogLevel", "Info", "ApiServers", owa.DeadServer);
                string otp = owa.RightOtp("bob");
                Assert.Equal(302, owa.Logon("bob", otp).Item1);
                string expected = "OTP verification failed for user bob. Network connectivity problem";
                Assert.Contains(expected, owa.LogWith(expected));
            }
            finally
            {
                owa.SaveSettings(true, "LogLevel", "Info", "ApiServers", owa.DeadServer + "," + owa.Server.BaseUrl);
            }
            Assert.Equal(200, owa.Logon("bob", owa.RightOtp("bob")).Item1);
        }

        /// <summary>
        /// Settings that cannot be read make the module non-operational (500 for every logon);
        /// the critical entry is mailed to the admins with the settings of Smtp.config.
        /// </summary>
        [Fact]
        public void CriticalErrorMailsTheAdmins()
        {
            try
            {
                owa.SaveSettings(false, "LogLevel", "Loud");
                for (int i = 0; i < 100 && owa.Smtp.Messages.Count == 0; i++)
                    Thread.Sleep(100);
                string mail;
                lock (owa.Smtp.Messages)
                    mail = owa.Smtp.Messages.Single();
                Assert.Contains("critical error has been logged", mail);
                Assert.Contains("non-operational mode", mail);
                Assert.Contains("alice@galtemex.test", mail);
                Assert.Equal(500, owa.Logon("alice", "000000").Item1);
            }
            finally
            {
                owa.SaveSettings(true, "LogLevel", "Info", "ApiServers", owa.DeadServer + "," + owa.Server.BaseUrl);
            }
        }
    }
}
