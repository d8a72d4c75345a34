using System;
using System.ServiceProcess;
using System.Threading;

namespace GalteMex.AuditEventRewriteService
{
	/// <summary>
	/// The service: reads the Security log every few seconds through AuditPoll.
	/// </summary>
	public class AuditLogHelperService : ServiceBase
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AuditLogHelperService));

		/// <summary>
		/// Time between the end of one poll and the start of the next.
		/// </summary>
		private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

		private System.ComponentModel.IContainer components;
		private readonly object _pollLock = new object();
		private AuditPoll _auditPoll;
		private Timer _timer;

		public AuditLogHelperService()
		{
			InitializeComponent();
		}

		protected override void OnStart(string[] args)
		{
			try
			{
				lock (_pollLock)
				{
					_auditPoll = new AuditPoll();
					// one-shot, re-armed after each poll, so polls never overlap
					_timer = new Timer(OnTimer, null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
				}
				log.Info("Service started");
			}
			catch (Exception e)
			{
				log.Fatal("Service failed to start", e);
				throw;
			}
		}

		private void OnTimer(object state)
		{
			lock (_pollLock)
			{
				if (_auditPoll == null)
					return;	// stopped meanwhile
				try
				{
					_auditPoll.Poll();
				}
				catch (Exception e)
				{
					log.Error("Poll failed", e);
				}
				_timer.Change(PollInterval, Timeout.InfiniteTimeSpan);
			}
		}

		protected override void OnStop()
		{
			lock (_pollLock)
			{
				if (_timer != null)
				{
					_timer.Dispose();
					_timer = null;
				}
				if (_auditPoll != null)
				{
					_auditPoll.Dispose();
					_auditPoll = null;
				}
			}
			log.Info("Service stopped");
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
			this.ServiceName = "GalteMexAuditEventRewriteService";
		}
	}
}
