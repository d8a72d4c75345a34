using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Security.Tests.Service
{
    /// <summary>
    /// The API service (GalteMex.ActiveDirectory.WCF.WindowsService.exe) run as the README starts it:
    /// mono-service -l:lock --no-daemon, from a copy of the build output whose configuration points
    /// the three hosts at a free port on 127.0.0.1. Stopped with SIGTERM, as the service manager does.
    /// </summary>
    public class ServiceProcess : IDisposable
    {
        public const string ServiceExe = "GalteMex.ActiveDirectory.WCF.WindowsService.exe";
        private readonly Process process;
        private readonly string folder;

        public int Port { get; private set; }
        public string Output { get { return File.Exists(LogPath) ? File.ReadAllText(LogPath) : ""; } }
        private string LogPath { get { return Path.Combine(folder, "service-output.txt"); } }

        public ServiceProcess(string root)
        {
            // A fresh folder per instance lets two services run side by side, as the fixture's and
            // the start/stop test's do, without sharing files, the lock file or the output log.
            folder = Path.Combine(root, "service-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // Only top-level files with these extensions are copied, so subfolders of the build
            // output are not.
            foreach (string file in System.IO.Directory.GetFiles(bin))
                if (file.EndsWith(".dll") || file.EndsWith(".exe") || file.EndsWith(".exe.config"))
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));

            Port = TestNet.FreePort();
            string config = Path.Combine(folder, ServiceExe + ".config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("127.0.0.1:8731", "127.0.0.1:" + Port));

            // exec makes mono-service replace the shell, so process.Id is the service's own id and
            // is the process Stop signals.
            var start = new ProcessStartInfo("/bin/sh", "-c \"exec mono-service -l:service.lock -d:. --no-daemon " + ServiceExe + " > service-output.txt 2>&1\"")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
            };
            // The child inherits this process's MONO_REGISTRY_PATH and DIRECTORY_STANDIN_* settings.
            process = Process.Start(start);
        }

        public string BaseUrl { get { return "http://127.0.0.1:" + Port + "/GalteMex/"; } }

        /// <summary>Waits until the REST host answers; false if the process ended or 60 s passed.</summary>
        public bool WaitUntilListening()
        {
            var until = DateTime.UtcNow.AddSeconds(60);
            // HasExited ends the wait early when startup fails. A refused connection, an error
            // status and the 20 s request timeout all surface as WebException, so each leads to
            // another try after 300 ms.
            while (DateTime.UtcNow < until && !process.HasExited)
            {
                try
                {
                    Get("Authentication/AnonPing?input=up");
                    return true;
                }
                catch (WebException)
                {
                    Thread.Sleep(300);
                }
            }
            return false;
        }

        public string Get(string path)
        {
            string contentType;
            return Get(path, out contentType);
        }

        public string Get(string path, out string contentType)
        {
            // GetResponse throws WebException for a non-success status, so callers only ever get
            // the body of a successful reply.
            var request = WebRequest.CreateHttp(BaseUrl + path);
            request.Timeout = 20000;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                contentType = response.ContentType;
                return reader.ReadToEnd();
            }
        }

        /// <summary>SIGTERM, as the service manager stops it; true when it exited within 30 s.</summary>
        public bool Stop()
        {
            if (process.HasExited)
                return true;
            // kill returns once the signal is sent, and the wait for the service itself happens in
            // WaitForExit below.
            using (var kill = Process.Start(new ProcessStartInfo("kill", "-TERM " + process.Id) { UseShellExecute = false }))
                kill.WaitForExit();
            return process.WaitForExit(30000);
        }

        public bool Accepts()
        {
            try
            {
                // A completed TCP connect means something listens on the port; after Stop the
                // start/stop test expects it to be refused.
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, Port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            // Kill is used only when SIGTERM did not end the process within 30 s.
            if (!Stop())
                process.Kill();
        }
    }
}
