using System;
using System.ServiceProcess;

namespace GalteMex.AuditEventRewriteService
{
	static class Program
	{
		static private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Program));
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main(string[] args)
		{
			// logging is set up from the log4net section of the exe's .config
			log4net.Config.XmlConfigurator.Configure();
			log.Debug("Service starting");
			ServiceBase.Run(ServicesToRun);
		}
		static ServiceBase[] ServicesToRun = new ServiceBase[] { new AuditLogHelperService() };
	}
}
