// Directory stand-in: LDAP search filters (RFC 4515) and how an AD server matches them, incl. the bitwise
// matching rules 1.2.840.113556.1.4.803 (AND) and .804 (OR) and objectCategory=<class name>.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DirectoryStandIn
{
	internal sealed class Filter
	{
		char op;                  // & | ! = ~ > < * (present) s (substring) e (extensible)
		string attr, rule;
		byte[] value;
		List<byte[]> parts;       // substring: initial, any..., final (null for absent initial/final)
		List<Filter> subs;

		/// <summary>Gets the values of an attribute of an entry (stored or computed).</summary>
		public delegate IList<byte[]> Values(Entry e, string attr);

		public static Filter Parse(string text)
		{
			text = (text ?? "(objectClass=*)").Trim();
			if (text.Length == 0) text = "(objectClass=*)";
			if (text[0] != '(') text = "(" + text + ")";
			int pos = 0;
			Filter f = ParseOne(text, ref pos);
			if (pos != text.Length) throw new FormatException("bad filter " + text);
			return f;
		}

		static Filter ParseOne(string s, ref int pos)
		{
			if (s[pos] != '(') throw new FormatException("bad filter " + s);
			pos++;
			var f = new Filter();
			char c = s[pos];
			if (c == '&' || c == '|' || c == '!')
			{
				f.op = c; pos++;
				f.subs = new List<Filter>();
				while (s[pos] != ')') { f.subs.Add(ParseOne(s, ref pos)); while (s[pos] == ' ') pos++; }
				pos++;
				return f;
			}
			int end = s.IndexOf(')', pos);
			while (end > 0 && Escaped(s, end)) end = s.IndexOf(')', end + 1);
			if (end < 0) throw new FormatException("bad filter " + s);
			string item = s.Substring(pos, end - pos);
			pos = end + 1;
			int eq = item.IndexOf('=');
			string left = item.Substring(0, eq), right = item.Substring(eq + 1);
			if (left.EndsWith(":"))
			{
				string[] p = left.TrimEnd(':').Split(':');
				f.op = 'e'; f.attr = p[0]; f.rule = p.Length > 1 ? p[p.Length - 1] : null; f.value = Unescape(right);
			}
			else if (left.EndsWith("~") || left.EndsWith(">") || left.EndsWith("<"))
			{
				f.op = left[left.Length - 1]; f.attr = left.Substring(0, left.Length - 1); f.value = Unescape(right);
			}
			else if (right == "*") { f.op = '*'; f.attr = left; }
			else if (right.Contains("*"))
			{
				f.op = 's'; f.attr = left;
				string[] p = right.Split('*');
				f.parts = p.Select((x, i) => x.Length == 0 && (i == 0 || i == p.Length - 1) ? null : Unescape(x)).ToList();
			}
			else { f.op = '='; f.attr = left; f.value = Unescape(right); }
			f.attr = f.attr.Trim();
			return f;
		}

		static bool Escaped(string s, int i)
		{
			int n = 0;
			while (i - 1 - n >= 0 && s[i - 1 - n] == '\\') n++;
			return n % 2 == 1;
		}

		/// <summary>RFC 4515 value: \XX escapes are bytes, everything else UTF-8.</summary>
		static byte[] Unescape(string v)
		{
			var b = new List<byte>();
			for (int i = 0; i < v.Length; i++)
			{
				if (v[i] == '\\' && IsHex2(v, i + 1))
				{
					b.Add(Convert.ToByte(v.Substring(i + 1, 2), 16));
					i += 2;
				}
				else
					b.AddRange(Encoding.UTF8.GetBytes(v[i].ToString()));
			}
			return b.ToArray();
		}

		static bool IsHex2(string v, int i)
		{
			return i + 1 < v.Length && Uri.IsHexDigit(v[i]) && Uri.IsHexDigit(v[i + 1]);
		}

		public bool Match(Entry e, Values get)
		{
			switch (op)
			{
				case '&': return subs.All(x => x.Match(e, get));
				case '|': return subs.Any(x => x.Match(e, get));
				case '!': return !subs[0].Match(e, get);
				case '*': return attr.Equals("objectClass", StringComparison.OrdinalIgnoreCase) || get(e, attr).Count > 0;
				case '=':
				case '~': return get(e, attr).Any(v => Equal(attr, v, value));
				case '>': return get(e, attr).Any(v => Compare(v, value) >= 0);
				case '<': return get(e, attr).Any(v => Compare(v, value) <= 0);
				case 's': return get(e, attr).Any(v => Substring(v));
				case 'e': return get(e, attr).Any(v => Extensible(v));
			}
			return false;
		}

		/// <summary>Equality as AD applies it: same bytes, or the same text ignoring case, or the same DN.</summary>
		public static bool Equal(string attr, byte[] stored, byte[] asserted)
		{
			if (Codec.Same(stored, asserted)) return true;
			string a = Codec.Utf8OrNull(stored), b = Codec.Utf8OrNull(asserted);
			if (a == null || b == null) return false;
			if (a.Equals(b, StringComparison.OrdinalIgnoreCase)) return true;
			// A short objectCategory value is compared with the stored DN's first RDN value,
			// hyphens removed. AD instead maps a class name to that class's defaultObjectCategory,
			// so objectCategory=user matches CN=Person objects there but not here.
			if (attr.Equals("objectCategory", StringComparison.OrdinalIgnoreCase) && !b.Contains("="))
				return (DN.Parse(a).Select(r => r.Value).FirstOrDefault() ?? "").Replace("-", "").Equals(b.Replace("-", ""), StringComparison.OrdinalIgnoreCase);
			if (a.Contains("=") && b.Contains("="))
			{
				string na = DN.TryNormalize(a), nb = DN.TryNormalize(b);
				return na != null && na == nb;
			}
			return false;
		}

		/// <summary>Ordering: numbers by value, text ignoring case.</summary>
		public static int Compare(byte[] x, byte[] y)
		{
			string a = Codec.Utf8OrNull(x) ?? "", b = Codec.Utf8OrNull(y) ?? "";
			long la, lb;
			// Any two values that parse as whole numbers compare as numbers, whatever the
			// attribute. AD orders by the attribute's syntax, so in a text attribute "10" sorts
			// before "9" there but after it here.
			if (long.TryParse(a, out la) && long.TryParse(b, out lb)) return la.CompareTo(lb);
			return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
		}

		bool Substring(byte[] v)
		{
			string s = Codec.Utf8OrNull(v);
			if (s == null) return false;
			int at = 0;
			for (int i = 0; i < parts.Count; i++)
			{
				if (parts[i] == null) continue;
				string p = Encoding.UTF8.GetString(parts[i]);
				if (i == 0) { if (!s.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return false; at = p.Length; }
				else if (i == parts.Count - 1) { if (s.Length - p.Length < at || !s.EndsWith(p, StringComparison.OrdinalIgnoreCase)) return false; }
				else { int k = s.IndexOf(p, at, StringComparison.OrdinalIgnoreCase); if (k < 0) return false; at = k + p.Length; }
			}
			return true;
		}

		bool Extensible(byte[] v)
		{
			long stored, asserted;
			if (rule == "1.2.840.113556.1.4.803" || rule == "1.2.840.113556.1.4.804")
			{
				if (!long.TryParse(Codec.Utf8OrNull(v), out stored) || !long.TryParse(Encoding.UTF8.GetString(value), out asserted))
					return false;
				return rule.EndsWith("803") ? (stored & asserted) == asserted : (stored & asserted) != 0;
			}
			// Rules other than the two bitwise ones fall back to plain equality. So the in-chain
			// rule 1.2.840.113556.1.4.1941 does not walk nested membership as AD does.
			return Equal(attr, v, value);
		}
	}
}
