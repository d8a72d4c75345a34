// Directory stand-in: the writes of a connection as an AD / AD LDS server does them: add (with the attributes
// the server assigns: objectGUID, objectSid, whenCreated/whenChanged, uSN*, default nTSecurityDescriptor; a new
// naming context with its crossRef and default containers for instanceType 5), modify (add/delete/replace
// values, member values given as <SID=>/<GUID=> resolved or turned into foreignSecurityPrincipals, SD flags),
// delete (refused for non-leaf objects; deleted objects are kept with isDeleted) and modify DN.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DirectoryStandIn
{
	/// <summary>
	/// Each public write (Add, Modify, Delete, ModifyDn) is one Store.Run call, so it works on the
	/// shared Data under the cross-process lock, and its changes are saved together or dropped if
	/// it throws. Each write first finds the answering server and the NCs it can see, then resolves
	/// its target. Create is the common path for new entries: Add, CreateNc and Member all go
	/// through it. It recurses through CreateNc for a new NC head, and through Member, which can
	/// create ForeignSecurityPrincipals containers and entries partway through an add. Modify
	/// applies every Mod to a clone and copies the attributes back only after all of them succeed,
	/// then Touch stamps whenChanged and a new USN.
	/// </summary>
	internal sealed class Mod
	{
		public int Op;              // 0 add, 1 delete, 2 replace
		public string Name;
		public List<byte[]> Values = new List<byte[]>();
		public bool Binary;
	}

	internal sealed partial class Session
	{
		static readonly string[] principalClasses = { "user", "group", "computer", "inetOrgPerson" };

		public void Add(string dn, IEnumerable<Attr> attrs)
		{
			Store.Run(d =>
			{
				ServerInfo s = Server(d);
				List<string> ncs = Ncs(d, s);
				string norm = dn.StartsWith("<") ? null : DN.TryNormalize(dn);
				if (string.IsNullOrEmpty(norm)) throw LdapError.BadDn(dn);
				if (d.Find(norm) != null) throw LdapError.Exists(dn);
				var e = new Entry { Dn = DN.Format(dn) };
				foreach (Attr a in attrs)
				{
					Attr have = e.Get(a.Name);
					if (have != null) { have.Values.AddRange(a.Values); have.Binary |= a.Binary; }
					else e.Attrs.Add(a.Clone());
				}
				if (!e.Has("objectClass")) throw new LdapError(65, "00002014: UpdErr: DSID-030F0A3E, problem 6002 (OBJ_CLASS_VIOLATION), data 0\n");
				if (!e.IsNcHead)
				{
					string parent = DN.Parent(dn);
					Entry p = d.Find(DN.Normalize(parent));
					if (p == null || !Visible(d, ncs, p, false)) throw LdapError.NoSuchObject(parent);
					e.Dn = DN.Child(DN.Format(DN.FirstRdn(dn)), p.Dn);
				}
				Create(d, s, ncs, e);
				return 0;
			});
		}

		void Create(Data d, ServerInfo s, List<string> ncs, Entry e)
		{
			var classes = e.Strings("objectClass").ToList();
			if (!classes.Contains("top", StringComparer.OrdinalIgnoreCase)) classes.Insert(0, "top");
			e.Set("objectClass", classes.Select(Codec.Bytes), false);
			e.Remove("distinguishedName");
			e.Remove("name");
			var rdn = DN.Parse(e.Dn)[0];
			e.Set(rdn.Key, rdn.Value);
			if (!e.Has("instanceType")) e.Set("instanceType", "4");
			if (!e.Has("objectGUID")) e.SetBytes("objectGUID", Guid.NewGuid().ToByteArray());
			string cls = classes.Last();
			// The category is built from the last objectClass value (user maps to Person) placed
			// under the configuration's schema NC, whereas AD takes it from the class's
			// defaultObjectCategory in the schema.
			if (!e.Has("objectCategory"))
				e.Set("objectCategory", "CN=" + (cls.Equals("user", StringComparison.OrdinalIgnoreCase) ? "Person" : char.ToUpperInvariant(cls[0]) + cls.Substring(1)) + ",CN=Schema," + s.ConfigNc);
			if (cls.Equals("group", StringComparison.OrdinalIgnoreCase) && !e.Has("groupType")) e.Set("groupType", "-2147483646");
			string now = Codec.Time(DateTime.UtcNow);
			e.Set("whenCreated", now);
			e.Set("whenChanged", now);
			string usn = d.NextUsn().ToString();
			e.Set("uSNCreated", usn);
			e.Set("uSNChanged", usn);
			if (!e.Has("nTSecurityDescriptor")) e.SetBytes("nTSecurityDescriptor", Descriptors.Default(User.Sid));
			string nc = e.IsNcHead ? e.NormDn : d.Topology.NcOf(e.NormDn);
			if (e.Has("member"))
				e.Set("member", e.Get("member").Values.Select(v => Member(d, s, ncs, nc, v, e.Dn)).ToList(), false);
			d.Add(e);
			if (!e.Has("objectSid") && classes.Any(c => principalClasses.Contains(c, StringComparer.OrdinalIgnoreCase)))
				e.SetBytes("objectSid", Codec.Sid(NewSid(d, d.Find(nc) ?? e)));
			if (e.IsNcHead) CreateNc(d, s, ncs, e);
		}

		/// <summary>The next SID of the naming context (its head's objectSid plus the next RID).</summary>
		static string NewSid(Data d, Entry head)
		{
			if (!head.Has("objectSid"))
			{
				var r = new Random();
				head.SetBytes("objectSid", Codec.Sid("S-1-5-21-" + r.Next(100000000, int.MaxValue) + "-" + r.Next(100000000, int.MaxValue) + "-" + r.Next(100000000, int.MaxValue)));
			}
			// RIDs come from a counter kept in the NC head's rIDNextRID, which starts at 1100 when
			// unset, and a head without objectSid gets a random domain SID; AD instead hands out
			// RIDs from RID pools.
			long rid = head.Long("rIDNextRID", 1100);
			head.Set("rIDNextRID", (rid + 1).ToString());
			d.Changed();
			return Codec.Sid(head.FirstBytes("objectSid")) + "-" + rid;
		}

		/// <summary>A new naming context (an object added with instanceType 5): its crossRef in the server's
		/// configuration and the containers AD LDS gives every application partition.</summary>
		void CreateNc(Data d, ServerInfo s, List<string> ncs, Entry head)
		{
			string cfg = s.ConfigNc, h = head.Dn;
			Func<string, string[], Entry> make = (dn, cls) =>
			{
				var e = new Entry { Dn = dn };
				e.Set("objectClass", cls.Select(Codec.Bytes), false);
				return e;
			};
			Entry cr = make("CN=" + Guid.NewGuid().ToString("D") + ",CN=Partitions," + cfg, new[] { "crossRef" });
			cr.Set("nCName", h);
			cr.Set("systemFlags", "5");
			cr.Set("dnsRoot", s.HostName);
			cr.Set("enabled", "TRUE");
			cr.Set("msDS-NC-Replica-Locations", s.DsaDn);
			Create(d, s, ncs, cr);
			ncs.Add(head.NormDn);
			Create(d, s, ncs, make("CN=Roles," + h, new[] { "container" }));
			Entry admins = make("CN=Administrators,CN=Roles," + h, new[] { "group" });
			if (d.Find(DN.Normalize("CN=Administrators,CN=Roles," + cfg)) != null) admins.Set("member", "CN=Administrators,CN=Roles," + cfg);
			Create(d, s, ncs, admins);
			Create(d, s, ncs, make("CN=Readers,CN=Roles," + h, new[] { "group" }));
			Create(d, s, ncs, make("CN=Users,CN=Roles," + h, new[] { "group" }));
			Entry del = make("CN=Deleted Objects," + h, new[] { "container" });
			del.Set("isDeleted", "TRUE");
			del.Set("systemFlags", "-1946157056");
			Create(d, s, ncs, del);
			Create(d, s, ncs, make("CN=LostAndFound," + h, new[] { "lostAndFound" }));
			Create(d, s, ncs, make("CN=NTDS Quotas," + h, new[] { "msDS-QuotaContainer" }));
			head.Set("wellKnownObjects", new[]
			{
				"B:32:A9D1CA15768811D1ADED00C04FD8D5CD:CN=Roles," + h,
				"B:32:18E2EA80684F11D2B9AA00C04F79F805:CN=Deleted Objects," + h,
				"B:32:AB8153B7768811D1ADED00C04FD8D5CD:CN=LostAndFound," + h,
				"B:32:6227F0AF1FC2410D8E3BB10615BB5B0F:CN=NTDS Quotas," + h,
			}.Select(Codec.Bytes), false);
			PublishPartitions(d, s.DsaDn);
		}

		/// <summary>An AD LDS instance lists its application partitions as "partition:DN" keywords of its
		/// service connection point (the one whose keywords hold its NTDS Settings GUID).</summary>
		static void PublishPartitions(Data d, string dsaDn)
		{
			ServerInfo s = d.Topology.Servers.FirstOrDefault(x => x.DsaDn == dsaDn);
			Entry dsa = d.Find(DN.Normalize(dsaDn));
			if (s == null || dsa == null || !s.IsLds) return;
			string guid = new Guid(dsa.FirstBytes("objectGUID")).ToString("D");
			foreach (Entry scp in d.Entries.Where(e => e.HasClass("serviceConnectionPoint") && e.Strings("keywords").Contains(guid, StringComparer.OrdinalIgnoreCase)))
			{
				var kw = scp.Strings("keywords").Where(k => !k.StartsWith("partition:", StringComparison.OrdinalIgnoreCase))
					.Concat(s.Ncs.Where(n => n != s.ConfigNc && n != s.SchemaNc).Select(n => "partition:" + n));
				scp.Set("keywords", kw.Select(Codec.Bytes).ToList(), false);
				Touch(d, scp);
			}
		}

		/// <summary>A member value as stored: the DN of the object named by a DN, &lt;GUID=&gt; or &lt;SID=&gt;;
		/// a SID no principal of the server has gets a foreignSecurityPrincipal in the group's NC.</summary>
		byte[] Member(Data d, ServerInfo s, List<string> ncs, string nc, byte[] value, string groupDn)
		{
			string m = Encoding.UTF8.GetString(value).Trim();
			if (m.StartsWith("<SID=", StringComparison.OrdinalIgnoreCase))
			{
				string sid = SidText(m.Substring(5, m.Length - 6));
				if (sid == null) throw LdapError.BadDn(m);
				Entry p = FindSid(d, ncs, sid, false);
				if (p != null && (!p.HasClass("foreignSecurityPrincipal") || d.Topology.NcOf(p.NormDn) == nc))
					return Codec.Bytes(p.Dn);
				string ncDn = d.Find(nc)?.Dn ?? groupDn;
				string container = "CN=ForeignSecurityPrincipals," + ncDn;
				if (d.Find(DN.Normalize(container)) == null)
				{
					var c = new Entry { Dn = container };
					c.Set("objectClass", "container");
					Create(d, s, ncs, c);
				}
				var fsp = new Entry { Dn = "CN=" + sid + "," + container };
				fsp.Set("objectClass", new[] { "top", "foreignSecurityPrincipal" }.Select(Codec.Bytes), false);
				fsp.SetBytes("objectSid", Codec.Sid(sid));
				Create(d, s, ncs, fsp);
				return Codec.Bytes(fsp.Dn);
			}
			Entry target = Resolve(d, ncs, m, false);
			if (target == null) throw LdapError.NoSuchObject(m);
			return Codec.Bytes(target.Dn);
		}

		public void Modify(string dn, IEnumerable<Mod> mods, int sdFlags)
		{
			Store.Run(d =>
			{
				ServerInfo s = Server(d);
				List<string> ncs = Ncs(d, s);
				Entry e = Resolve(d, ncs, dn, true);
				if (e == null) throw LdapError.NoSuchObject(dn);
				string nc = e.IsNcHead ? e.NormDn : d.Topology.NcOf(e.NormDn);
				Entry w = e.Clone();
				foreach (Mod m in mods)
				{
					List<byte[]> values = m.Values;
					// For unicodePwd, the UTF-16 value has its quotes stripped and is stored as
					// that text, whereas AD keeps only password data derived from it and never
					// returns unicodePwd on a read.
					if (m.Name.Equals("nTSecurityDescriptor", StringComparison.OrdinalIgnoreCase) && m.Op != 1)
						values = new List<byte[]> { Descriptors.Merge(w.FirstBytes(m.Name) ?? Descriptors.Default(Descriptors.AdminsSid), values[0], sdFlags) };
					else if (m.Name.Equals("unicodePwd", StringComparison.OrdinalIgnoreCase) && m.Op != 1)
						values = values.Select(v => Codec.Bytes(Encoding.Unicode.GetString(v).Trim('"'))).ToList();
					else if (m.Name.Equals("member", StringComparison.OrdinalIgnoreCase) && m.Op != 1)
						values = values.Select(v => Member(d, s, ncs, nc, v, e.Dn)).ToList();
					Attr a = w.Get(m.Name);
					bool binary = m.Binary || (a != null && a.Binary);
					Func<byte[], byte[], bool> same = (x, y) => binary ? Codec.Same(x, y) : Filter.Equal(m.Name, x, y);
					if (m.Op == 0)
					{
						var now = a == null ? new List<byte[]>() : a.Values.ToList();
						foreach (byte[] v in values)
						{
							if (now.Any(x => same(x, v))) throw LdapError.ValueExists(m.Name);
							now.Add(v);
						}
						w.Set(m.Name, now, binary);
					}
					else if (m.Op == 1)
					{
						if (a == null) throw LdapError.NoSuchAttribute(m.Name);
						if (values.Count == 0) { w.Remove(m.Name); continue; }
						var now = a.Values.ToList();
						foreach (byte[] v in values)
						{
							int i = now.FindIndex(x => same(x, v));
							if (i < 0) throw LdapError.NoSuchAttribute(m.Name);
							now.RemoveAt(i);
						}
						w.Set(m.Name, now, binary);
					}
					else
						w.Set(m.Name, values, binary);
				}
				e.Attrs.Clear();
				e.Attrs.AddRange(w.Attrs);
				Touch(d, e);
				return 0;
			});
		}

		static void Touch(Data d, Entry e)
		{
			e.Set("whenChanged", Codec.Time(DateTime.UtcNow));
			e.Set("uSNChanged", d.NextUsn().ToString());
		}

		public void Delete(string dn, bool tree)
		{
			Store.Run(d =>
			{
				ServerInfo s = Server(d);
				List<string> ncs = Ncs(d, s);
				Entry e = Resolve(d, ncs, dn, false);
				if (e == null) throw LdapError.NoSuchObject(dn);
				var below = d.Entries.Where(x => x != e && !x.IsDeleted && DN.IsUnder(x.NormDn, e.NormDn)).ToList();
				if (below.Count > 0 && !tree) throw LdapError.NonLeaf();
				foreach (Entry x in below.OrderByDescending(x => x.NormDn.Length)) Tombstone(d, x);
				string ncName = e.HasClass("crossRef") ? e.First("nCName") : null;
				Entry head = ncName == null ? null : d.Find(DN.Normalize(ncName));
				if (head != null && (e.Long("systemFlags", 0) & 2) == 0 && !s.Ncs.Take(2).Contains(head.Dn))
					foreach (Entry x in d.Entries.Where(x => d.Topology.NcOf(x.NormDn) == head.NormDn).ToList())
						d.Remove(x);
				Tombstone(d, e);
				if (head != null) PublishPartitions(d, s.DsaDn);
				return 0;
			});
		}

		/// <summary>Deletes an object the AD way: membership values go, the object moves to its NC's Deleted
		/// Objects container as "name\nDEL:guid" with isDeleted TRUE (or is removed if the NC has none).</summary>
		static void Tombstone(Data d, Entry e)
		{
			foreach (Entry g in d.Entries.Where(x => x.Has("member")))
			{
				var keep = g.Get("member").Values.Where(v => DN.TryNormalize(Encoding.UTF8.GetString(v)) != e.NormDn).ToList();
				if (keep.Count != g.Get("member").Values.Count) { g.Set("member", keep, false); Touch(d, g); }
			}
			string nc = d.Topology.NcOf(e.NormDn);
			Entry bin = nc == null ? null : d.Find(DN.Normalize("CN=Deleted Objects," + d.Find(nc).Dn));
			if (bin == null || e.IsNcHead || e == bin || !e.Has("objectGUID")) { d.Remove(e); return; }
			var rdn = DN.Parse(e.Dn)[0];
			string name = rdn.Value + "\nDEL:" + new Guid(e.FirstBytes("objectGUID")).ToString("D");
			e.Set("lastKnownParent", DN.Parent(e.Dn));
			e.Set("isDeleted", "TRUE");
			e.Remove("member");
			e.Set(rdn.Key, name);
			Touch(d, e);
			d.Rename(e, rdn.Key + "=" + DN.Escape(name) + "," + bin.Dn);
		}

		public void ModifyDn(string dn, string newParent, string newRdn)
		{
			Store.Run(d =>
			{
				ServerInfo s = Server(d);
				List<string> ncs = Ncs(d, s);
				Entry e = Resolve(d, ncs, dn, false);
				if (e == null) throw LdapError.NoSuchObject(dn);
				string parentDn = DN.Parent(e.Dn);
				if (!string.IsNullOrEmpty(newParent))
				{
					Entry p = Resolve(d, ncs, newParent, false);
					if (p == null) throw LdapError.NoSuchObject(newParent);
					parentDn = p.Dn;
				}
				if (DN.TryNormalize(newRdn ?? "") == null) throw LdapError.BadDn(newRdn);
				string newDn = DN.Child(DN.Format(newRdn), parentDn), newNorm = DN.TryNormalize(newDn);
				if (newNorm == null) throw LdapError.BadDn(newDn);
				Entry clash = d.Find(newNorm);
				if (clash != null && clash != e) throw LdapError.Exists(newDn);
				if (newNorm != e.NormDn && DN.IsUnder(newNorm, e.NormDn)) throw LdapError.Unwilling("cannot move an object below itself");
				string oldNorm = e.NormDn;
				foreach (Entry x in d.Entries.Where(x => DN.IsUnder(x.NormDn, oldNorm)).ToList())
					d.Rename(x, Moved(x.Dn, oldNorm, newDn));
				var rdn = DN.Parse(newDn)[0];
				e.Set(rdn.Key, rdn.Value);
				Touch(d, e);
				foreach (Entry x in d.Entries)
					foreach (string an in new[] { "member", "wellKnownObjects", "otherWellKnownObjects" })
					{
						Attr a = x.Get(an);
						if (a == null) continue;
						var vals = a.Values.Select(v => Codec.Bytes(MovedValue(Encoding.UTF8.GetString(v), oldNorm, newDn))).ToList();
						if (!vals.SequenceEqual(a.Values, new BytesComparer())) { a.Values = vals; d.Changed(); }
					}
				return 0;
			});
		}

		/// <summary>The DN of an object under a moved subtree, below its new place.</summary>
		static string Moved(string dn, string oldNorm, string newDn)
		{
			var rdns = DN.SplitRdns(dn);
			int keep = rdns.Count - DN.SplitRdns(oldNorm).Count;
			return keep == 0 ? newDn : string.Join(",", rdns.Take(keep)) + "," + newDn;
		}

		static string MovedValue(string v, string oldNorm, string newDn)
		{
			string prefix = "";
			if (v.StartsWith("B:", StringComparison.Ordinal))
			{
				int third = v.IndexOf(':', v.IndexOf(':', 2) + 1);
				prefix = v.Substring(0, third + 1);
				v = v.Substring(third + 1);
			}
			string norm = DN.TryNormalize(v);
			return norm != null && DN.IsUnder(norm, oldNorm) ? prefix + Moved(v, oldNorm, newDn) : prefix + v;
		}

		sealed class BytesComparer : IEqualityComparer<byte[]>
		{
			public bool Equals(byte[] x, byte[] y) { return Codec.Same(x, y); }
			public int GetHashCode(byte[] b) { return b.Length; }
		}
	}
}
