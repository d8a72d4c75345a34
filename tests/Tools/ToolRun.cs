using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Security.Tests.Tools
{
    /// <summary>
    /// Runs a program of the product as the README does: "mono &lt;exe&gt; args", with the test process's
    /// environment (registry, directory store). Mono's LocalMachine certificate store is the fixed folder
    /// /usr/share/.mono (not moved by HOME or XDG_CONFIG_HOME), so a run given a certStore gets mount and
    /// host-name namespaces of its own (unshare) in which that folder is certStore and the host is
    /// h1.galtemex.test.
    /// </summary>
    internal static class ToolRun
    {
        public const string HostName = "h1.galtemex.test";

        public class Result
        {
            public int ExitCode;
            public string Out;
            public string Err;
        }

        public static Result Mono(string exeName, string certStore, params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName);
            string monoArgs = string.Join(" ", new[] { exe }.Concat(args).Select(a => "'" + a + "'"));
            var psi = new ProcessStartInfo
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            if (certStore == null)
            {
                psi.FileName = "mono";
                psi.Arguments = monoArgs;
            }
            else
            {
                psi.FileName = "unshare";
                psi.Arguments = "-r -m -u sh -c 'mount --bind \"$0\" /usr/share/.mono && hostname " + HostName
                    + " && exec mono \"$@\"' '" + certStore + "' " + monoArgs;
                psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(certStore, "xdg");
            }
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return new Result { ExitCode = p.ExitCode, Out = output, Err = err.Result };
            }
        }
    }
}
