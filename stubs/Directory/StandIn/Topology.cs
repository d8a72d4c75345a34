// Directory stand-in: which servers exist and what each one holds, read from the directory itself: every
// nTDSDSA object is a server (port msDS-PortLDAP, else 389; a global catalog on 3268 when options bit 1 is set)
// holding its configuration and schema NCs and the NCs its configuration's crossRefs name.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DirectoryStandIn
{
	internal sealed class ServerInfo
	{
		public string DsaDn, ServerDn, HostName, ConfigNc, SchemaNc, DefaultNc;
		public int Port;
		public bool IsGc, IsLds;
		public List<string> Ncs = new List<string>();
	}

	internal sealed class DomainInfo
	{
		public string Nc, DnsName, NetBios, Sid;
	}

	internal sealed class Topology
	{
		public readonly List<string> NcHeads;   // normalized
		public readonly List<ServerInfo> Servers = new List<ServerInfo>();
		public readonly List<DomainInfo> Domains = new List<DomainInfo>();
		public string ForestName;

		public Topology(Data d)
		{
			NcHeads = d.Entries.Where(e => e.IsNcHead).Select(e => e.NormDn).ToList();
			foreach (Entry dsa in d.Entries.Where(e => e.HasClass("nTDSDSA") && !e.IsDeleted))
			{
				var s = new ServerInfo { DsaDn = dsa.Dn, ServerDn = DN.Parent(dsa.Dn) };
				Entry server = d.Find(DN.Normalize(s.ServerDn));
				s.HostName = server == null ? null : server.First("dNSHostName");
				s.Port = (int)dsa.Long("msDS-PortLDAP", 389);
				s.IsGc = (dsa.Long("options", 0) & 1) != 0;
				s.ConfigNc = d.Find(NcOf(dsa.NormDn)).Dn;
				Entry schema = d.Find(DN.Normalize("CN=Schema," + s.ConfigNc));
				s.SchemaNc = schema == null ? null : schema.Dn;
				s.Ncs.Add(s.ConfigNc);
				if (s.SchemaNc != null) s.Ncs.Add(s.SchemaNc);
				string partitions = DN.Normalize("CN=Partitions," + s.ConfigNc);
				foreach (Entry cr in d.Entries.Where(e => e.HasClass("crossRef") && DN.Parent(e.NormDn) == partitions))
				{
					string nc = cr.First("nCName");
					Entry head = nc == null ? null : d.Find(DN.Normalize(nc));
					long flags = cr.Long("systemFlags", 0);
					if (head == null || (flags & 1) == 0 || s.Ncs.Contains(head.Dn)) continue;
					s.Ncs.Add(head.Dn);
					if ((flags & 2) != 0)
					{
						s.DefaultNc = s.DefaultNc ?? head.Dn;
						if (!Domains.Any(x => x.Nc == head.Dn))
						{
							Domains.Add(new DomainInfo { Nc = head.Dn, DnsName = cr.First("dnsRoot"), NetBios = cr.First("nETBIOSName"), Sid = Codec.Sid(head.FirstBytes("objectSid")) });
							if (ForestName == null) ForestName = cr.First("dnsRoot");
						}
					}
				}
				s.IsLds = s.DefaultNc == null;
				Servers.Add(s);
			}
		}

		/// <summary>The NC head (normalized) an entry belongs to: the nearest NC head at or above it.</summary>
		public string NcOf(string normDn)
		{
			string best = null;
			foreach (string h in NcHeads)
				if (DN.IsUnder(normDn, h) && (best == null || h.Length > best.Length))
					best = h;
			return best;
		}

		public DomainInfo DomainOf(string normDn)
		{
			string nc = NcOf(normDn);
			return Domains.FirstOrDefault(x => DN.Normalize(x.Nc) == nc);
		}

		public DomainInfo DomainNamed(string name)
		{
			return Domains.FirstOrDefault(x => string.Equals(x.DnsName, name, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(x.NetBios, name, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>Whether a host name names this machine: a configured host name, a server's dNSHostName,
		/// or a domain name (which the locator turns into one of its DCs).</summary>
		public bool IsOurHost(string host)
		{
			return Settings.Hosts.Any(h => h.Equals(host, StringComparison.OrdinalIgnoreCase))
				|| Servers.Any(s => string.Equals(s.HostName, host, StringComparison.OrdinalIgnoreCase))
				|| DomainNamed(host) != null;
		}

		/// <summary>The server answering on host:port, or null.</summary>
		public ServerInfo Server(string host, int port)
		{
			if (!IsOurHost(host)) return null;
			if (port == 3268) return Servers.FirstOrDefault(s => s.IsGc);
			DomainInfo dom = DomainNamed(host);
			if (dom != null && port == 389) return Servers.FirstOrDefault(s => s.Ncs.Contains(dom.Nc));
			return Servers.FirstOrDefault(s => s.Port == port);
		}
	}
}
