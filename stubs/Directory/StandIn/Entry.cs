// Directory stand-in: one directory object (its DN and attributes) as the server stores it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DirectoryStandIn
{
	/// <summary>An attribute: its name as first written, raw values, and whether it holds binary data
	/// (learned from how it was written, since no schema is kept).</summary>
	internal sealed class Attr
	{
		public string Name;
		public bool Binary;
		public List<byte[]> Values = new List<byte[]>();

		public Attr Clone() { return new Attr { Name = Name, Binary = Binary, Values = Values.Select(v => (byte[])v.Clone()).ToList() }; }
	}

	internal sealed class Entry
	{
		string dn, normDn;
		public readonly List<Attr> Attrs = new List<Attr>();

		public string Dn { get { return dn; } set { dn = value; normDn = value.Length == 0 ? "" : DN.Normalize(value); } }
		public string NormDn { get { return normDn; } }

		/// <summary>
		/// Lookup is by attribute name alone, ignoring case. No schema is kept, so an attribute
		/// asked for by its OID finds nothing, where AD resolves the OID through its schema.
		/// </summary>
		public Attr Get(string name)
		{
			foreach (Attr a in Attrs)
				if (string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))
					return a;
			return null;
		}

		public bool Has(string name) { Attr a = Get(name); return a != null && a.Values.Count > 0; }

		public string First(string name)
		{
			Attr a = Get(name);
			return a == null || a.Values.Count == 0 ? null : Encoding.UTF8.GetString(a.Values[0]);
		}

		public byte[] FirstBytes(string name)
		{
			Attr a = Get(name);
			return a == null || a.Values.Count == 0 ? null : a.Values[0];
		}

		public IEnumerable<string> Strings(string name)
		{
			Attr a = Get(name);
			return a == null ? Enumerable.Empty<string>() : a.Values.Select(v => Encoding.UTF8.GetString(v)).ToList();
		}

		public long Long(string name, long def)
		{
			long l;
			return long.TryParse(First(name), out l) ? l : def;
		}

		public bool HasClass(string cls)
		{
			return Strings("objectClass").Any(c => c.Equals(cls, StringComparison.OrdinalIgnoreCase));
		}

		public bool IsDeleted { get { return "TRUE".Equals(First("isDeleted"), StringComparison.OrdinalIgnoreCase); } }

		public bool IsNcHead { get { return (Long("instanceType", 0) & 1) != 0; } }

		public Attr Set(string name, IEnumerable<byte[]> values, bool binary)
		{
			Attr a = Get(name);
			if (a == null) { a = new Attr { Name = name }; Attrs.Add(a); }
			a.Values = values.ToList();
			a.Binary |= binary;
			if (a.Values.Count == 0) Attrs.Remove(a);
			return a;
		}

		public void Set(string name, string value) { Set(name, new[] { Encoding.UTF8.GetBytes(value) }, false); }

		public void SetBytes(string name, byte[] value) { Set(name, new[] { value }, true); }

		public void Remove(string name) { Attr a = Get(name); if (a != null) Attrs.Remove(a); }

		public Entry Clone()
		{
			var e = new Entry { Dn = Dn };
			foreach (Attr a in Attrs) e.Attrs.Add(a.Clone());
			return e;
		}
	}
}
