// Directory stand-in: one bound connection to one of the directory's servers (told apart by host:port) and
// the searches it runs: base/one-level/subtree, filters, attribute selection, constructed attributes
// (rootDSE, tokenGroups, allowedAttributesEffective), extended DNs, show-deleted, sort, size limit, paging.
// Writes are in Updates.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace DirectoryStandIn
{
	internal sealed class SearchArgs
	{
		public string Base, Filter;
		public int Scope;                 // 0 base, 1 one level, 2 subtree
		public string[] Attrs;
		public bool ShowDeleted;
		public int SdFlags = Descriptors.All;
		public int SizeLimit, PageSize = -1;
		public string SortAttr;
		public bool SortReverse;
		public byte[] Cookie;
	}

	internal sealed class SearchOutcome
	{
		public List<Entry> Entries = new List<Entry>();
		public bool SizeLimitExceeded;
		public byte[] Cookie;
	}

	internal sealed partial class Session
	{
		public readonly string Host;
		public readonly int Port;
		public Identity User;

		Session(string host, int port) { Host = host; Port = port; }

		/// <summary>Binds to host:port (a null host asks the locator: the DC, or the GC on 3268).</summary>
		public static Session Open(string host, int port, NetworkCredential cred)
		{
			// A null host takes a fixed DC or GC name from Settings rather than doing a DC locator
			// lookup.
			var s = new Session(host ?? (port == 3268 ? Settings.GlobalCatalog : Settings.DomainController), port);
			Store.Run(d => { s.Server(d); s.User = Identity.Bind(d, cred); return 0; });
			return s;
		}

		public bool IsGc { get { return Port == 3268; } }

		ServerInfo Server(Data d)
		{
			ServerInfo s = d.Topology.Server(Host, Port);
			if (s == null)
				throw new LdapError(LdapError.ServerDown, "The LDAP server is unavailable.");
			return s;
		}

		/// <summary>The naming contexts this connection reaches (normalized); a GC reaches every domain.</summary>
		List<string> Ncs(Data d, ServerInfo s)
		{
			var ncs = s.Ncs.Select(DN.Normalize).ToList();
			if (IsGc)
				ncs.AddRange(d.Topology.Domains.Select(x => DN.Normalize(x.Nc)).Where(x => !ncs.Contains(x)));
			return ncs;
		}

		bool Visible(Data d, List<string> ncs, Entry e, bool showDeleted)
		{
			return (showDeleted || !e.IsDeleted) && ncs.Contains(d.Topology.NcOf(e.NormDn) ?? "");
		}

		/// <summary>Finds the object a DN names, incl. &lt;GUID=&gt;, &lt;SID=&gt; and &lt;WKGUID=guid,dn&gt;.</summary>
		Entry Resolve(Data d, List<string> ncs, string dn, bool showDeleted)
		{
			try { return ResolveDn(d, ncs, dn.Trim(), showDeleted); }
			catch (Exception e) when (e is FormatException || e is ArgumentException) { throw LdapError.BadDn(dn); }
		}

		Entry ResolveDn(Data d, List<string> ncs, string dn, bool showDeleted)
		{
			if (dn.StartsWith("<", StringComparison.Ordinal) && dn.EndsWith(">", StringComparison.Ordinal))
			{
				string inner = dn.Substring(1, dn.Length - 2);
				int eq = inner.IndexOf('=');
				if (eq < 0) throw LdapError.BadDn(dn);
				string kind = inner.Substring(0, eq).ToUpperInvariant(), val = inner.Substring(eq + 1);
				if (kind == "GUID")
				{
					byte[] g = val.Length == 32 ? Codec.Hex(val) : new Guid(val).ToByteArray();
					return d.Entries.FirstOrDefault(e => Visible(d, ncs, e, showDeleted) && e.Has("objectGUID") && Codec.Same(e.FirstBytes("objectGUID"), g));
				}
				if (kind == "SID")
					return FindSid(d, ncs, SidText(val), showDeleted);
				if (kind == "WKGUID")
				{
					int comma = val.IndexOf(',');
					Entry container = Resolve(d, ncs, val.Substring(comma + 1), showDeleted);
					string prefix = "B:32:" + val.Substring(0, comma) + ":";
					if (container == null) return null;
					foreach (string wko in container.Strings("wellKnownObjects").Concat(container.Strings("otherWellKnownObjects")))
						if (wko.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
							return Resolve(d, ncs, wko.Substring(prefix.Length), showDeleted);
					return null;
				}
				throw LdapError.BadDn(dn);
			}
			string norm = DN.TryNormalize(dn);
			if (norm == null) throw LdapError.BadDn(dn);
			Entry found = d.Find(norm);
			return found != null && Visible(d, ncs, found, showDeleted) ? found : null;
		}

		static string SidText(string v)
		{
			return v.StartsWith("S-", StringComparison.OrdinalIgnoreCase) ? v : Codec.Sid(Codec.Hex(v));
		}

		/// <summary>The principal with this SID; a foreignSecurityPrincipal only when no real principal has it.</summary>
		Entry FindSid(Data d, List<string> ncs, string sid, bool showDeleted)
		{
			if (sid == null) return null;
			byte[] b = Codec.Sid(sid);
			var hits = d.Entries.Where(e => Visible(d, ncs, e, showDeleted) && e.Has("objectSid") && Codec.Same(e.FirstBytes("objectSid"), b)).ToList();
			return hits.FirstOrDefault(e => !e.HasClass("foreignSecurityPrincipal")) ?? hits.FirstOrDefault();
		}

		public SearchOutcome Search(SearchArgs a)
		{
			return Store.Run(d =>
			{
				ServerInfo s = Server(d);
				List<string> ncs = Ncs(d, s);
				Filter f = Parse(a.Filter);
				var outcome = new SearchOutcome();
				if (string.IsNullOrEmpty(a.Base) && a.Scope == 0)
				{
					Entry root = RootDse(d, s, a.Attrs);
					if (f.Match(root, (e, n) => Values(d, s, e, n)))
						outcome.Entries.Add(root);
					return outcome;
				}
				IEnumerable<Entry> candidates;
				if (string.IsNullOrEmpty(a.Base))
					candidates = d.Entries.Where(e => Visible(d, ncs, e, a.ShowDeleted));
				else
				{
					Entry b = Resolve(d, ncs, a.Base, a.ShowDeleted);
					if (b == null) throw LdapError.NoSuchObject(a.Base);
					string nc = d.Topology.NcOf(b.NormDn);
					if (a.Scope == 0) candidates = new[] { b };
					else if (a.Scope == 1) candidates = d.Entries.Where(e => DN.Parent(e.NormDn) == b.NormDn && Visible(d, ncs, e, a.ShowDeleted));
					else candidates = d.Entries.Where(e => DN.IsUnder(e.NormDn, b.NormDn) && Visible(d, ncs, e, a.ShowDeleted) && (IsGc || d.Topology.NcOf(e.NormDn) == nc));
				}
				var hits = candidates.Where(e => f.Match(e, (x, n) => Values(d, s, x, n))).ToList();
				if (a.SortAttr != null)
				{
					var keyed = hits.Select(e => new { e, k = Values(d, s, e, a.SortAttr).FirstOrDefault() }).ToList();
					var withKey = keyed.Where(x => x.k != null).ToList();
					withKey.Sort((x, y) => Filter.Compare(x.k, y.k));
					if (a.SortReverse) withKey.Reverse();
					hits = withKey.Select(x => x.e).Concat(keyed.Where(x => x.k == null).Select(x => x.e)).ToList();
				}
				if (a.PageSize >= 0)
				{
					// The cookie is just the next offset as 4 bytes, and an empty cookie marks the
					// last page. Unlike AD's opaque cookie, entries added or removed between pages
					// shift what the next page holds.
					int from = a.Cookie != null && a.Cookie.Length == 4 ? BitConverter.ToInt32(a.Cookie, 0) : 0;
					int size = a.PageSize == 0 ? int.MaxValue : a.PageSize;
					int next = from + Math.Min(size, Math.Max(0, hits.Count - from));
					outcome.Cookie = next < hits.Count ? BitConverter.GetBytes(next) : new byte[0];
					hits = hits.Skip(from).Take(next - from).ToList();
				}
				if (a.SizeLimit > 0 && hits.Count > a.SizeLimit)
				{
					hits = hits.Take(a.SizeLimit).ToList();
					outcome.SizeLimitExceeded = true;
				}
				outcome.Entries = hits.Select(e => Project(d, s, e, a.Attrs, a.SdFlags)).ToList();
				return outcome;
			});
		}

		static Filter Parse(string filter)
		{
			try { return DirectoryStandIn.Filter.Parse(filter); }
			catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException)
			{ throw new LdapError(87, "The search filter is invalid."); }
		}

		static readonly string[] hidden = { "unicodePwd", "rIDNextRID", "nTSecurityDescriptor" };

		static bool Wanted(string[] attrs, string name)
		{
			return attrs.Any(x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>A copy of the entry holding the attributes asked for, as the server returns them.</summary>
		Entry Project(Data d, ServerInfo s, Entry e, string[] attrs, int sdFlags)
		{
			attrs = attrs ?? new string[0];
			bool all = attrs.Length == 0 || attrs.Contains("*");
			var r = new Entry { Dn = e.Dn };
			if (attrs.Length == 1 && attrs[0] == "1.1") return r;
			foreach (Attr at in e.Attrs)
			{
				if (at.Name.Equals("nTSecurityDescriptor", StringComparison.OrdinalIgnoreCase) && Wanted(attrs, at.Name))
					r.Set(at.Name, new[] { Descriptors.Select(at.Values[0], sdFlags) }, true);
				else if (!hidden.Contains(at.Name, StringComparer.OrdinalIgnoreCase) && (all || Wanted(attrs, at.Name)))
					r.Attrs.Add(at.Clone());
			}
			if (Wanted(attrs, "nTSecurityDescriptor") && !r.Has("nTSecurityDescriptor"))
				r.Set("nTSecurityDescriptor", new[] { Descriptors.Select(Descriptors.Default(Descriptors.AdminsSid), sdFlags) }, true);
			foreach (string c in new[] { "distinguishedName", "name", "memberOf" })
				if (!r.Has(c) && (all || Wanted(attrs, c)))
					r.Set(c, Values(d, s, e, c), false);
			foreach (string c in new[] { "allowedAttributesEffective", "tokenGroups" })
				if (Wanted(attrs, c))
				{
					var v = Values(d, s, e, c);
					if (v.Count > 0) r.Set(c, v, c == "tokenGroups");
				}
			return r;
		}

		/// <summary>The values of an attribute, stored or constructed, as filters and results see them.</summary>
		IList<byte[]> Values(Data d, ServerInfo s, Entry e, string name)
		{
			switch (name.ToLowerInvariant())
			{
				case "unicodepwd": return new byte[0][];
				case "distinguishedname": return new[] { Codec.Bytes(e.Dn) };
				case "name": return e.Dn.Length == 0 ? new byte[0][] : new[] { Codec.Bytes(DN.Parse(e.Dn)[0].Value) };
				case "memberof":
					if (!e.Has("objectSid")) return new byte[0][];
					return d.Entries.Where(g => !g.IsDeleted && g.Strings("member").Any(m => DN.TryNormalize(m) == e.NormDn)).Select(g => Codec.Bytes(g.Dn)).ToList();
				case "tokengroups":
					// tokenGroups is built only on the rootDSE, for the bound user, and is empty
					// for every object. AD also constructs it in a base-scope search of a user,
					// computer or group.
					if (e.Dn.Length > 0) return new byte[0][];
					HashSet<string> token = User.Token(d, s);
					token.Remove(User.Sid);
					return token.Select(Codec.Sid).ToList();
				case "allowedattributeseffective":
					if (e.Dn.Length == 0) return new byte[0][];
					HashSet<string> tk = User.Token(d, s);
					// A caller with write access gets every attribute name seen in the store plus
					// a fixed list, for any object. AD derives allowedAttributesEffective from the
					// schema of the object's classes, attribute by attribute.
					bool write = User.IsAdmin(d, s, tk) || Descriptors.GrantsWrite(e.FirstBytes("nTSecurityDescriptor"), tk);
					return write ? AllAttributeNames(d).Select(Codec.Bytes).ToList() : new List<byte[]>();
			}
			Attr a = e.Get(name);
			return a == null ? (IList<byte[]>)new byte[0][] : a.Values;
		}

		static readonly string[] commonAttributes = { "cn", "description", "displayName", "adminDisplayName", "member", "wellKnownObjects",
			"otherWellKnownObjects", "objectClass", "keywords", "serviceBindingInformation", "mail", "mobile", "nTSecurityDescriptor" };

		static IEnumerable<string> AllAttributeNames(Data d)
		{
			return commonAttributes.Concat(d.Entries.SelectMany(e => e.Attrs.Select(a => a.Name)))
				.Where(n => !hidden.Take(2).Contains(n, StringComparer.OrdinalIgnoreCase))
				.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		}

		/// <summary>The rootDSE of the server (tokenGroups only when asked for, as AD does).</summary>
		Entry RootDse(Data d, ServerInfo s, string[] attrs)
		{
			var r = new Entry { Dn = "" };
			List<string> ncs = s.Ncs.ToList();
			r.Set("dsServiceName", s.DsaDn);
			r.Set("namingContexts", ncs.Select(Codec.Bytes), false);
			if (s.DefaultNc != null) r.Set("defaultNamingContext", s.DefaultNc);
			r.Set("configurationNamingContext", s.ConfigNc);
			r.Set("schemaNamingContext", s.SchemaNc);
			r.Set("highestCommittedUSN", d.Usn.ToString());
			r.Set("dnsHostName", s.HostName);
			r.Set("serverName", s.ServerDn);
			string[] caps = s.IsLds
				? new[] { "1.2.840.113556.1.4.1851", "1.2.840.113556.1.4.1670", "1.2.840.113556.1.4.1791", "1.2.840.113556.1.4.1935", "1.2.840.113556.1.4.2080", "1.2.840.113556.1.4.2237" }
				: new[] { "1.2.840.113556.1.4.800", "1.2.840.113556.1.4.1670", "1.2.840.113556.1.4.1791", "1.2.840.113556.1.4.1935", "1.2.840.113556.1.4.2080", "1.2.840.113556.1.4.2237" };
			r.Set("supportedCapabilities", caps.Select(Codec.Bytes), false);
			if (attrs != null && Wanted(attrs, "tokenGroups"))
				r.Set("tokenGroups", Values(d, s, r, "tokenGroups"), true);
			if (attrs == null || attrs.Length == 0 || attrs.Contains("*")) return r;
			var sel = new Entry { Dn = "" };
			foreach (Attr at in r.Attrs) if (Wanted(attrs, at.Name)) sel.Attrs.Add(at);
			return sel;
		}

		/// <summary>The WhoAmI extended operation's answer: "u:DOMAIN\user".</summary>
		public string WhoAmI() { return "u:" + User.Account; }
	}
}
