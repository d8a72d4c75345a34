/*
 * Runs as a Windows service that hosts the authentication and management WCF services, plus a
 * ConfigHelperWebpage host. OnStart finds the server certificate, creates one ServiceHost per
 * definition, attaches a ServiceConfigExtension carrying the endpoint's address and the base64
 * certificate, sets the certificate as service credential, then opens all hosts. The helper host
 * receives every ServiceConfigExtension, so it must be built after the other hosts are configured.
 * OnStop closes and forgets every host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Diagnostics;
using GalteMex.ActiveDirectory.WCF.Server;
using System.Security.Cryptography.X509Certificates;
using System.Configuration;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.ServiceModel.Configuration;
using GalteMex.ActiveDirectory.WCF.Utils;

namespace GalteMex.ActiveDirectory.WCF.WindowsService
{
	public class GalteMexWindowsService : ServiceBase
	{
		private System.ComponentModel.IContainer components;
		private List<ServiceHost> _services = new List<ServiceHost>();
		private TraceSource _traceSource = new TraceSource("GalteMex.ActiveDirectory.WCF.WindowsService.GalteMexWindowsService", SourceLevels.All);
		private string CERT_STORE_NAME = "My";
		public GalteMexWindowsService()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Searches the local machine's personal store for certificates whose subject contains the
		/// server name and whose validity period covers the current time, then returns the first;
		/// throws when none qualify.
		/// </summary>
		private X509Certificate2 FindServiceCert()
		{
			X509Store store = new X509Store(CERT_STORE_NAME, StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadOnly);
			var serviceCerts = store.Certificates
				.Find(X509FindType.FindBySubjectName, "GalteMex API Server", false)
				.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
			var serviceCert = serviceCerts.Cast<X509Certificate2>().FirstOrDefault();
			if (serviceCert == null)
				throw new Exception("No valid 'GalteMex API Server' certificate found in the personal machine certificate store");
			return serviceCert;
		}

		protected override void OnStart(string[] args)
		{
			try
			{
				X509Certificate2 cert = FindServiceCert();
				string serviceCertCer = Convert.ToBase64String(cert.RawData, Base64FormattingOptions.None);
				bool allowUnsecured;
				// A missing or unparsable setting counts as false, so authorization checks are
				// added unless the setting is explicitly true.
				if (!bool.TryParse(ConfigurationManager.AppSettings["Demo - allow unsecured access"], out allowUnsecured))
					allowUnsecured = false;

				var defs = new[]
					{
						new	{
							Type = typeof(GalteMexAuthenticationServiceImpl),
							Contract = typeof(GalteMex.API.Authentication.IGalteMexAuthentication),
							AuthorizationChecker = new EnsureAllowedToAuthenticateAttribute() as System.ServiceModel.Description.IServiceBehavior,
							Description = "GalteMex Authentication Endpoint"
						},
						new	{
							Type = typeof(GalteMexManagementServiceImpl),
							Contract = typeof(GalteMex.API.Management.IGalteMexManagement),
							AuthorizationChecker = new EnsureAllowedToManageAttribute() as System.ServiceModel.Description.IServiceBehavior,
							Description = "GalteMex Management Endpoint"
						},

					};
				foreach (var def in defs)
				{
					var service = new ServiceHost(def.Type);
					// First() throws when the host has no base address configured.
					var config = new ServiceConfigExtension(def.Contract, service.BaseAddresses.First().ToString(), def.Description, serviceCertCer);

					service.Extensions.Add(config);
					if (!allowUnsecured)
						service.Description.Behaviors.Add(def.AuthorizationChecker);

					_services.Add(service);
				}

				_services.ForEach(s =>
				{
					// Adds the host's credentials behavior when absent, so the certificate below
					// always has a behavior to be set on before Open.
					if (s.Description.Behaviors.Find<ServiceCredentials>() == null)
						s.Description.Behaviors.Add(s.Credentials);
					s.Description.Behaviors.Find<ServiceCredentials>().ServiceCertificate.Certificate = cert;
				});

				var configHelper = new ServiceHost(typeof(ConfigHelperWebpage));

				foreach (var s in _services)
				{
					var config = s.Extensions.Find<ServiceConfigExtension>();
					configHelper.Extensions.Add(config);
				}
				_services.Add(configHelper);

				if (Environment.UserInteractive)
				{
					foreach (var s in _services)
						foreach (var a in s.BaseAddresses)
							Console.WriteLine("listening on " + a.ToString());
				}
				_services.ForEach(s => s.Open());
			}
			catch (Exception e)
			{
				// Logs the failure as critical and rethrows, so the service start fails.
				_traceSource.TraceEvent(TraceEventType.Critical, 1, e.ToString());
				throw;
			}
		}

		protected override void OnStop()
		{
			// Clearing the list lets a later OnStart build fresh hosts instead of reopening closed
			// ones.
			_services.ForEach(s => s.Close());
			_services.Clear();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.ServiceName = "GalteMexAuthenticationService";
		}
	}
}
