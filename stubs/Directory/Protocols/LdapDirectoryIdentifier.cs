// Stand-in for System.DirectoryServices.Protocols.LdapDirectoryIdentifier: which server(s) a connection goes to
// ("host", "host:port", or none for the DC locator).
namespace System.DirectoryServices.Protocols
{
	public abstract class DirectoryIdentifier
	{
	}

	public class LdapDirectoryIdentifier : DirectoryIdentifier
	{
		readonly string[] servers;

		public LdapDirectoryIdentifier(string server) : this(server, 389, false, false) { }

		public LdapDirectoryIdentifier(string server, int portNumber) : this(server, portNumber, false, false) { }

		public LdapDirectoryIdentifier(string server, bool fullyQualifiedDnsHostName, bool connectionless)
			: this(server, 389, fullyQualifiedDnsHostName, connectionless) { }

		public LdapDirectoryIdentifier(string server, int portNumber, bool fullyQualifiedDnsHostName, bool connectionless)
			: this(server == null ? null : new[] { server }, portNumber, fullyQualifiedDnsHostName, connectionless) { }

		public LdapDirectoryIdentifier(string[] servers, int portNumber, bool fullyQualifiedDnsHostName, bool connectionless)
		{
			this.servers = servers;
			PortNumber = portNumber;
			FullyQualifiedDnsHostName = fullyQualifiedDnsHostName;
			Connectionless = connectionless;
		}

		public string[] Servers { get { return servers == null ? new string[0] : (string[])servers.Clone(); } }

		public int PortNumber { get; private set; }

		public bool FullyQualifiedDnsHostName { get; private set; }

		public bool Connectionless { get; private set; }
	}
}
