// Stand-in for System.DirectoryServices.AccountManagement (absent from Mono): a domain context of the stand-in
// directory, its credential check against the seed's passwords, and finding users and groups.
using System.Linq;
using System.Net;
using DirectoryStandIn;

namespace System.DirectoryServices.AccountManagement
{
	/// <summary>
	/// Only Domain is defined in this stub, while the real enum also has Machine and
	/// ApplicationDirectory.
	/// </summary>
	public enum ContextType { Domain = 1 }

	public enum IdentityType { Name = 1, UserPrincipalName = 2, DistinguishedName = 3, Sid = 4, Guid = 5 }

	[Serializable]
	public class PrincipalException : Exception
	{
		public PrincipalException(string message, Exception inner) : base(message, inner) { }
	}

	[Serializable]
	public class PrincipalServerDownException : PrincipalException
	{
		public PrincipalServerDownException(string message, Exception inner) : base(message, inner) { }
	}

	public class PrincipalContext : IDisposable
	{
		readonly string name, host;
		readonly int port;
		internal readonly Session Session;
		internal readonly string DomainNc;

		public PrincipalContext(ContextType contextType) : this(contextType, null) { }

		/// <summary>A domain context: name is a domain (NetBIOS or DNS) or a server, null for the current domain.</summary>
		public PrincipalContext(ContextType contextType, string name)
		{
			if (contextType != ContextType.Domain) throw new NotSupportedException("only domain contexts are stood in");
			this.name = name;
			string host = name;
			int port = 389;
			if (name != null && name.IndexOf(':') > 0) { host = name.Substring(0, name.IndexOf(':')); port = int.Parse(name.Substring(host.Length + 1)); }
			this.host = host;
			this.port = port;
			try
			{
				Session = Session.Open(host, port, null);
				DomainNc = Session.Search(new SearchArgs { Base = "", Scope = 0, Attrs = new[] { "defaultNamingContext" } }).Entries[0].First("defaultNamingContext");
			}
			catch (LdapError e) { throw new PrincipalServerDownException("The server could not be contacted.", e); }
		}

		public bool ValidateCredentials(string userName, string password)
		{
			string domain = name != null && Store.Run(d => d.Topology.DomainNamed(name)) != null ? name : null;
			try
			{
				Session.Open(host, port, new NetworkCredential(userName, password, userName.Contains("\\") || userName.Contains("@") ? null : domain));
				return true;
			}
			catch (LdapError e) when (e.Code == LdapError.InvalidCredentials) { return false; }
			catch (LdapError e) { throw new PrincipalServerDownException("The server could not be contacted.", e); }
		}

		internal Entry FindOne(string filter)
		{
			var o = Session.Search(new SearchArgs { Base = DomainNc, Scope = 2, Filter = filter, Attrs = new[] { "name", "sAMAccountName", "objectGUID", "objectSid" } });
			return o.Entries.FirstOrDefault();
		}

		/// <summary>
		/// Does nothing in this stub, while the real class releases its connections here.
		/// </summary>
		public void Dispose() { }
	}
}
