// Directory stand-in: the text form of the store and of the seed, plain LDIF content records:
//   dn: <DN>            starts an entry; a blank line ends it
//   name: text          a text value
//   name:: base64       a binary value (the attribute is binary)
//   name:= base64       a text value that cannot be written plainly (line breaks, leading space ...)
//   # usn N             the server's highestCommittedUSN; other lines starting with # are comments
using System;
using System.Collections.Generic;
using System.Text;

namespace DirectoryStandIn
{
	internal static class Ldif
	{
		public static Data Read(string text)
		{
			var d = new Data();
			Entry cur = null;
			foreach (string raw in text.Split('\n'))
			{
				string line = raw.TrimEnd('\r');
				if (line.StartsWith("# usn ", StringComparison.Ordinal)) { d.Usn = long.Parse(line.Substring(6)); continue; }
				if (line.StartsWith("#", StringComparison.Ordinal)) continue;
				if (line.Trim().Length == 0) { if (cur != null) d.Add(cur); cur = null; continue; }
				int colon = line.IndexOf(':');
				string name = line.Substring(0, colon);
				string rest = line.Substring(colon + 1);
				byte[] value;
				bool binary = false;
				if (rest.StartsWith(":", StringComparison.Ordinal)) { value = Convert.FromBase64String(rest.Substring(1).Trim()); binary = true; }
				else if (rest.StartsWith("=", StringComparison.Ordinal)) value = Convert.FromBase64String(rest.Substring(1).Trim());
				else value = Encoding.UTF8.GetBytes(rest.StartsWith(" ", StringComparison.Ordinal) ? rest.Substring(1) : rest);
				if (name.Equals("dn", StringComparison.OrdinalIgnoreCase)) { cur = new Entry { Dn = Encoding.UTF8.GetString(value) }; continue; }
				Attr a = cur.Get(name);
				if (a == null) { a = new Attr { Name = name }; cur.Attrs.Add(a); }
				a.Values.Add(value);
				a.Binary |= binary;
			}
			if (cur != null) d.Add(cur);
			d.Dirty = false;
			return d;
		}

		public static string Write(Data d)
		{
			var sb = new StringBuilder();
			sb.Append("# usn ").Append(d.Usn).Append('\n');
			foreach (Entry e in d.Entries)
			{
				sb.Append('\n');
				Line(sb, "dn", Encoding.UTF8.GetBytes(e.Dn), false);
				foreach (Attr a in e.Attrs)
					foreach (byte[] v in a.Values)
						Line(sb, a.Name, v, a.Binary);
			}
			return sb.ToString();
		}

		static void Line(StringBuilder sb, string name, byte[] v, bool binary)
		{
			sb.Append(name);
			if (binary)
				sb.Append(":: ").Append(Convert.ToBase64String(v));
			else
			{
				string s = Codec.Utf8OrNull(v);
				if (s != null && Plain(s))
					sb.Append(": ").Append(s);
				else
					sb.Append(":= ").Append(Convert.ToBase64String(v));
			}
			sb.Append('\n');
		}

		static bool Plain(string s)
		{
			if (s.Length > 0 && (s[0] == ' ' || s[0] == ':' || s[0] == '=' || s[s.Length - 1] == ' ')) return false;
			foreach (char c in s)
				if (c < ' ') return false;
			return true;
		}
	}
}
