// Stand-in for the ADSI provider behind System.DirectoryServices: parses "LDAP://host:port/DN", "LDAP://DN",
// "LDAP://host/rootDSE", "GC://forest", "GC://<GUID=...>" paths, and converts attribute values to and from the
// .NET types ADSI uses (byte[] for binary data, int for integer attributes, string otherwise).
using System.Linq;
using System.Net;
using System.Text;
using DirectoryStandIn;

namespace System.DirectoryServices
{
	internal sealed class AdsPath
	{
		public string Scheme, Host, Dn;
		public int Port;
		public bool IsRootDse;
		string server;

		public static AdsPath Parse(string path)
		{
			var p = new AdsPath { Scheme = "LDAP", Dn = "" };
			string rest = path ?? "";
			int sep = rest.IndexOf("://", StringComparison.Ordinal);
			if (sep >= 0) { p.Scheme = rest.Substring(0, sep).ToUpperInvariant(); rest = rest.Substring(sep + 3); }
			int slash = -1;
			for (int i = 0; i < rest.Length; i++)
			{
				if (rest[i] == '\\') { i++; continue; }
				if (rest[i] == '/') { slash = i; break; }
			}
			if (slash >= 0) { p.server = rest.Substring(0, slash); p.Dn = rest.Substring(slash + 1); }
			else if (rest.Contains("=") || rest.StartsWith("<") || rest.Equals("rootDSE", StringComparison.OrdinalIgnoreCase)) p.Dn = rest;
			else p.server = rest;
			p.Dn = p.Dn.Replace("\\/", "/");
			p.Port = p.Scheme == "GC" ? 3268 : 389;
			if (!string.IsNullOrEmpty(p.server))
			{
				int colon = p.server.LastIndexOf(':');
				if (colon > 0 && p.server.IndexOf(':') == colon) { p.Host = p.server.Substring(0, colon); p.Port = int.Parse(p.server.Substring(colon + 1)); }
				else p.Host = p.server;
			}
			else p.server = null;
			p.IsRootDse = p.Dn.Equals("rootDSE", StringComparison.OrdinalIgnoreCase);
			if (p.IsRootDse) p.Dn = "";
			return p;
		}

		/// <summary>The path of another object on the same server.</summary>
		public string PathOf(string dn) { return Scheme + "://" + (server != null ? server + "/" : "") + dn.Replace("/", "\\/"); }

		public Session Open(string username, string password)
		{
			NetworkCredential cred = username == null ? null : new NetworkCredential(username, password);
			try { return Session.Open(Host, Port, cred); }
			catch (LdapError e) { throw DirectoryServicesCOMException.From(e); }
		}

		static readonly string[] intAttrs = { "groupType", "instanceType", "systemFlags", "userAccountControl", "sAMAccountType", "primaryGroupID",
			"msDS-PortLDAP", "msDS-PortSSL", "options", "adminCount", "msDS-Replication-Notify-First-DSA-Delay", "msDS-Replication-Notify-Subsequent-DSA-Delay" };
		static readonly string[] binaryAttrs = { "objectSid", "objectGUID", "nTSecurityDescriptor", "tokenGroups", "sIDHistory" };

		/// <summary>
		/// Types come from the two fixed name lists, not from the schema as in ADSI. An unlisted
		/// integer attribute, and every boolean, time or large-integer attribute, comes back as a
		/// string, while ADSI gives bool, DateTime, and Int64 or a large-integer object.
		/// </summary>
		public static object Value(Attr a, byte[] v)
		{
			if (a.Binary || binaryAttrs.Contains(a.Name, StringComparer.OrdinalIgnoreCase)) return v;
			string s = Codec.Utf8OrNull(v);
			int i;
			if (s != null && intAttrs.Contains(a.Name, StringComparer.OrdinalIgnoreCase) && int.TryParse(s, out i)) return i;
			return (object)s ?? v;
		}

		public static Attr ToAttr(string name, System.Collections.IEnumerable values)
		{
			var a = new Attr { Name = name };
			foreach (object v in values)
			{
				if (v is byte[]) { a.Values.Add((byte[])((byte[])v).Clone()); a.Binary = true; }
				else if (v is bool) a.Values.Add(Codec.Bytes((bool)v ? "TRUE" : "FALSE"));
				else if (v is DateTime) a.Values.Add(Codec.Bytes(Codec.Time((DateTime)v)));
				else if (v is Guid) { a.Values.Add(((Guid)v).ToByteArray()); a.Binary = true; }
				else if (v != null) a.Values.Add(Codec.Bytes(Convert.ToString(v, Globalization.CultureInfo.InvariantCulture)));
			}
			return a;
		}
	}
}
