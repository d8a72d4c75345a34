// Directory stand-in: who a connection is bound as (the credential given, else the logged-on user setting),
// the password check against the seed's passwords, and the groups of the user's token (tokenGroups) as the
// domain and an AD LDS instance compute them from group membership.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace DirectoryStandIn
{
	internal sealed class Identity
	{
		public string Sid, Account, Dn;   // Dn is normalized; null for NT AUTHORITY accounts
		string primaryGroupSid;

		static readonly Dictionary<string, string> wellKnown = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ @"NT AUTHORITY\SYSTEM", "S-1-5-18" }, { "SYSTEM", "S-1-5-18" }, { "LocalSystem", "S-1-5-18" },
			{ @"NT AUTHORITY\LOCAL SERVICE", "S-1-5-19" }, { @"NT AUTHORITY\NETWORK SERVICE", "S-1-5-20" },
		};

		public static Identity Bind(Data d, NetworkCredential cred)
		{
			bool given = cred != null && !string.IsNullOrEmpty(cred.UserName);
			string name = given ? cred.UserName : Settings.LoggedOnUser;
			string domain = given ? cred.Domain : null;
			string sid;
			if (!given && wellKnown.TryGetValue(name, out sid))
				return new Identity { Sid = sid, Account = sid == "S-1-5-18" ? @"NT AUTHORITY\SYSTEM" : name };

			int bs = name.IndexOf('\\');
			if (bs >= 0) { domain = name.Substring(0, bs); name = name.Substring(bs + 1); }
			Topology t = d.Topology;
			Entry user = null;
			foreach (Entry e in d.Entries)
			{
				if (!e.HasClass("user") || e.IsDeleted) continue;
				DomainInfo dom = t.DomainOf(e.NormDn);
				if (dom == null) continue;
				bool match = name.Contains("@") && string.IsNullOrEmpty(domain)
					? name.Equals(e.First("userPrincipalName"), StringComparison.OrdinalIgnoreCase)
						|| name.Equals(e.First("sAMAccountName") + "@" + dom.DnsName, StringComparison.OrdinalIgnoreCase)
					: name.Equals(e.First("sAMAccountName"), StringComparison.OrdinalIgnoreCase)
						&& (string.IsNullOrEmpty(domain) || domain.Equals(dom.NetBios, StringComparison.OrdinalIgnoreCase) || domain.Equals(dom.DnsName, StringComparison.OrdinalIgnoreCase));
				if (match) { user = e; break; }
			}
			if (user == null || (given && (cred.Password ?? "") != (user.First("unicodePwd") ?? "")) || (user.Long("userAccountControl", 0) & 2) != 0)
				throw new LdapError(LdapError.InvalidCredentials, "80090308: LdapErr: DSID-0C090569, comment: AcceptSecurityContext error, data 52e, v4563\n");
			DomainInfo ud = t.DomainOf(user.NormDn);
			return new Identity
			{
				Sid = Codec.Sid(user.FirstBytes("objectSid")),
				Account = ud.NetBios + "\\" + user.First("sAMAccountName"),
				Dn = user.NormDn,
				primaryGroupSid = ud.Sid + "-" + user.Long("primaryGroupID", 513),
			};
		}

		/// <summary>DOMAIN\name of a principal of a domain in the forest, or null.</summary>
		public static string AccountName(Data d, string sid)
		{
			byte[] b = Codec.Sid(sid);
			foreach (Entry e in d.Entries)
			{
				if (e.IsDeleted || !e.Has("sAMAccountName") || !e.Has("objectSid") || !Codec.Same(e.FirstBytes("objectSid"), b)) continue;
				DomainInfo dom = d.Topology.DomainOf(e.NormDn);
				if (dom != null) return dom.NetBios + "\\" + e.First("sAMAccountName");
			}
			return null;
		}

		/// <summary>The user's SID and every group SID of its token; on an AD LDS server also the instance's
		/// groups (roles) the user is in through foreignSecurityPrincipals.</summary>
		public HashSet<string> Token(Data d, ServerInfo s)
		{
			Topology t = d.Topology;
			var sids = new HashSet<string> { Sid, "S-1-1-0", "S-1-5-11" };
			if (Sid == "S-1-5-18") sids.Add("S-1-5-32-544");
			if (primaryGroupSid != null) sids.Add(primaryGroupSid);
			var dns = new HashSet<string>();
			if (Dn != null) dns.Add(Dn);
			var domainNcs = t.Domains.Select(x => Dn2(x.Nc)).ToList();
			Closure(d, d.Entries.Where(e => e.HasClass("group") && domainNcs.Contains(t.NcOf(e.NormDn))), sids, dns);
			if (s != null && s.IsLds)
			{
				var ncs = s.Ncs.Select(Dn2).ToList();
				Closure(d, d.Entries.Where(e => e.HasClass("group") && ncs.Contains(t.NcOf(e.NormDn))), sids, dns);
			}
			return sids;
		}

		static string Dn2(string dn) { return DN.Normalize(dn); }

		static void Closure(Data d, IEnumerable<Entry> groupEntries, HashSet<string> sids, HashSet<string> dns)
		{
			var groups = groupEntries.Where(g => !g.IsDeleted && g.Has("objectSid")).ToList();
			for (bool changed = true; changed; )
			{
				changed = false;
				foreach (Entry g in groups)
				{
					string gsid = Codec.Sid(g.FirstBytes("objectSid"));
					if (dns.Contains(g.NormDn)) continue;
					bool hit = sids.Contains(gsid);
					foreach (string m in g.Strings("member"))
					{
						if (hit) break;
						string nm = DN.TryNormalize(m);
						if (nm == null) continue;
						Entry me = dns.Contains(nm) ? null : d.Find(nm);
						hit = dns.Contains(nm) || (me != null && me.HasClass("foreignSecurityPrincipal") && sids.Contains(Codec.Sid(me.FirstBytes("objectSid")) ?? ""));
					}
					if (hit) { dns.Add(g.NormDn); sids.Add(gsid); changed = true; }
				}
			}
		}

		/// <summary>An administrator of the server: Domain/Enterprise Admins or BUILTIN\Administrators on a
		/// DC; a member of the instance's CN=Administrators,CN=Roles role on AD LDS.</summary>
		public bool IsAdmin(Data d, ServerInfo s, HashSet<string> token)
		{
			if (s.IsLds)
			{
				Entry admins = d.Find(Dn2("CN=Administrators,CN=Roles," + s.ConfigNc));
				return admins != null && token.Contains(Codec.Sid(admins.FirstBytes("objectSid")) ?? "");
			}
			return token.Contains("S-1-5-32-544") || token.Any(x => x.EndsWith("-512") || x.EndsWith("-519"));
		}
	}
}
