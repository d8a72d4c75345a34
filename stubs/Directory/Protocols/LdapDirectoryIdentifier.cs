// Stand-in for System.DirectoryServices.Protocols.LdapDirectoryIdentifier: which server a connection goes to
// ("host", "host:port", or none for the DC locator).
namespace System.DirectoryServices.Protocols
{
	public abstract class DirectoryIdentifier
	{
	}

	public class LdapDirectoryIdentifier : DirectoryIdentifier
	{
		readonly string server;

		public LdapDirectoryIdentifier(string server, bool fullyQualifiedDnsHostName, bool connectionless)
			: this(server, 389, fullyQualifiedDnsHostName, connectionless) { }

		public LdapDirectoryIdentifier(string server, int portNumber, bool fullyQualifiedDnsHostName, bool connectionless)
		{
			this.server = server;
			PortNumber = portNumber;
		}

		public string[] Servers { get { return server == null ? new string[0] : new[] { server }; } }

		public int PortNumber { get; private set; }
	}
}
