using System.DirectoryServices;

namespace GalteMex.AuditEventRewriteService
{
	/// <summary>
	/// Just  utility class that sets up directory bindings and stores the last one it tried in case you want to know what you were trying to bind to.
	/// </summary>
	class DirectoryBinder
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(DirectoryBinder));


		/// <summary>
		/// Kept so an error handler can report which path failed; it is shared across all callers,
		/// so only the most recent attempt is stored.
		/// </summary>
		public static string LastAttemptedBindPath { get; private set; }

		public static DirectoryEntry BindToDirectoryEntry(string path)
		{
			return BindToDirectoryEntry(
				path,
				AuthenticationTypes.Secure | AuthenticationTypes.ServerBind);
		}

		public static DirectoryEntry BindToDirectoryEntryServerless(string path)
		{
			return BindToDirectoryEntry(
				path,
				AuthenticationTypes.Secure);
		}

		public static DirectoryEntry BindToDirectoryEntry(string path, AuthenticationTypes authType)
		{
			log.DebugFormat("binding to {0}", path);
			LastAttemptedBindPath = path;
			// Null credentials bind as the service's own account.
			return new DirectoryEntry(path, null, null, authType);
		}
	}	// end class DirectoryBinder
}
