/*
 * Starts the host process: from an interactive session it parses command-line options and runs the
 * service in the console, otherwise it hands the services to the Service Control Manager. Logging
 * is configured before either path runs.
 */
using System;
using System.ServiceProcess;
using Microsoft.Win32;

namespace GalteMex.ActiveDirectory.WCF.WindowsService
{
	static class Program
	{
		static private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Program));
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main(string[] args)
		{
			log4net.Config.XmlConfigurator.Configure();
			log.Debug("Service starting");
			if (Environment.UserInteractive)
			{
				Action<string[]> execute = ConsoleStart;

				var p = new Mono.Options.OptionSet
					{
						{ 
							"run-service", 
							"Runs the WCF server (default)", 
							v =>
							{
								// The only option selects the same action as the default, so
								// parsing mainly rejects malformed arguments.
								if ( v != null )
									execute = ConsoleStart;
							}
						},
					};
				try
				{
	
					p.Parse(args);
				}
				catch (Mono.Options.OptionException e)
				{
					Console.Write("GalteMex WCF Service: ");
					Console.WriteLine(e.Message);
					Console.WriteLine();
					Console.WriteLine("Usage:");
					p.WriteOptionDescriptions(Console.Out);
					return;
				}

				execute(args);
			}
			else
				ServiceBase.Run(ServicesToRun);
		}
		/// <summary>
		/// Invokes the protected OnStart through reflection, since it cannot be called directly,
		/// waits for console input, then calls Stop, which leads to OnStop. Any exception is
		/// printed and the console waits before exiting.
		/// </summary>
		private static void ConsoleStart(string[] args)
		{
			try
			{
				Console.WriteLine("Starting...");
				Type serviceBaseType = typeof(ServiceBase);
				var serviceBaseFlags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
				var methodInfo = serviceBaseType.GetMethod("OnStart", serviceBaseFlags);
				foreach (ServiceBase s in ServicesToRun)
					methodInfo.Invoke(s, new object[] { args });

				Console.WriteLine("Press any key to exit");
				Console.Read();

				foreach (ServiceBase s in ServicesToRun)
					s.Stop();
			}
			catch ( Exception e )
			{
				Console.Error.WriteLine(e.ToString());
				Console.WriteLine("Press any key to exit");
				Console.Read();
			}
		}
		static ServiceBase[] ServicesToRun = new ServiceBase[] { new GalteMexWindowsService() };
	}
}
