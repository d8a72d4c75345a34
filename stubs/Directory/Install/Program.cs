// Command-line start of the installer stand-in (see Installer.cs): Directory.Install.exe [host:port]
using System;
using System.IO;

namespace InstallerStandIn
{
	static class Program
	{
		static int Main(string[] args)
		{
			var appender = new log4net.Appender.ConsoleAppender { Layout = new log4net.Layout.PatternLayout("%level %logger - %message%newline"), Threshold = log4net.Core.Level.Warn };
			appender.ActivateOptions();
			log4net.Config.BasicConfigurator.Configure(appender);
			try
			{
				string hostAndPort = args.Length > 0 ? args[0] : "localhost:50000";
				Installer.Install(hostAndPort, Console.Out);
				Console.WriteLine("installed");
				return 0;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("install failed: " + ex);
				return 1;
			}
		}
	}
}
