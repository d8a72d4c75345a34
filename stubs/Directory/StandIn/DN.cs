// Directory stand-in: distinguished names (RFC 4514) as the directory server reads, compares and builds them.
using System;
using System.Collections.Generic;
using System.Text;

namespace DirectoryStandIn
{
	internal static class DN
	{
		/// <summary>Splits a DN into (type, unescaped value) pairs, leaf first.</summary>
		public static List<KeyValuePair<string, string>> Parse(string dn)
		{
			var rdns = new List<KeyValuePair<string, string>>();
			if (string.IsNullOrWhiteSpace(dn))
				return rdns;
			foreach (string rdn in SplitRdns(dn))
			{
				int eq = rdn.IndexOf('=');
				if (eq <= 0)
					throw new FormatException("invalid DN: " + dn);
				rdns.Add(new KeyValuePair<string, string>(rdn.Substring(0, eq).Trim(), Unescape(rdn.Substring(eq + 1).Trim())));
			}
			return rdns;
		}

		/// <summary>The raw RDN strings, split at unescaped commas.</summary>
		public static List<string> SplitRdns(string dn)
		{
			var parts = new List<string>();
			var sb = new StringBuilder();
			for (int i = 0; i < dn.Length; i++)
			{
				char c = dn[i];
				if (c == '\\' && i + 1 < dn.Length) { sb.Append(c).Append(dn[++i]); continue; }
				if (c == ',' || c == ';') { parts.Add(sb.ToString().Trim()); sb.Clear(); continue; }
				sb.Append(c);
			}
			parts.Add(sb.ToString().Trim());
			return parts;
		}

		public static string Unescape(string v)
		{
			if (v.Length >= 2 && v[0] == '"' && v[v.Length - 1] == '"')
				return v.Substring(1, v.Length - 2);
			if (v.IndexOf('\\') < 0)
				return v;
			var bytes = new List<byte>();
			for (int i = 0; i < v.Length; i++)
			{
				if (v[i] == '\\' && i + 2 < v.Length && IsHex(v[i + 1]) && IsHex(v[i + 2]))
				{
					bytes.Add(Convert.ToByte(v.Substring(i + 1, 2), 16));
					i += 2;
				}
				else if (v[i] == '\\' && i + 1 < v.Length)
					bytes.AddRange(Encoding.UTF8.GetBytes(v[++i].ToString()));
				else
					bytes.AddRange(Encoding.UTF8.GetBytes(v[i].ToString()));
			}
			return Encoding.UTF8.GetString(bytes.ToArray());
		}

		static bool IsHex(char c)
		{
			return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
		}

		/// <summary>Escapes an attribute value for use in an RDN; control characters become \XX as AD writes them.</summary>
		public static string Escape(string v)
		{
			var sb = new StringBuilder();
			for (int i = 0; i < v.Length; i++)
			{
				char c = v[i];
				if (c < ' ')
					sb.Append('\\').Append(((int)c).ToString("X2"));
				else if (",+\"\\<>;=".IndexOf(c) >= 0 || (c == '#' && i == 0) || (c == ' ' && (i == 0 || i == v.Length - 1)))
					sb.Append('\\').Append(c);
				else
					sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>Case- and spacing-insensitive form used as the key of an entry.</summary>
		public static string Normalize(string dn)
		{
			var sb = new StringBuilder();
			foreach (var rdn in Parse(dn))
			{
				if (sb.Length > 0) sb.Append(',');
				sb.Append(rdn.Key.ToLowerInvariant()).Append('=').Append(Escape(rdn.Value).ToLowerInvariant());
			}
			return sb.ToString();
		}

		/// <summary>Normalizes, or returns null for text that is not a DN.</summary>
		public static string TryNormalize(string dn)
		{
			try { return Normalize(dn); } catch (FormatException) { return null; }
		}

		/// <summary>The DN written the way the server stores it: "type=value" RDNs, escaped, without stray spaces.</summary>
		public static string Format(string dn)
		{
			var sb = new StringBuilder();
			foreach (var rdn in Parse(dn))
				sb.Append(sb.Length > 0 ? "," : "").Append(rdn.Key).Append('=').Append(Escape(rdn.Value));
			return sb.ToString();
		}

		public static string Parent(string dn)
		{
			var rdns = SplitRdns(dn);
			return rdns.Count <= 1 ? "" : string.Join(",", rdns.GetRange(1, rdns.Count - 1));
		}

		public static string FirstRdn(string dn)
		{
			return SplitRdns(dn)[0];
		}

		public static string Child(string rdn, string parent)
		{
			return string.IsNullOrEmpty(parent) ? rdn : rdn + "," + parent;
		}

		/// <summary>True when normalized dn equals or lies under normalized ancestor.</summary>
		public static bool IsUnder(string normDn, string normAncestor)
		{
			if (normAncestor.Length == 0) return true;
			return normDn == normAncestor || normDn.EndsWith("," + normAncestor, StringComparison.Ordinal);
		}
	}
}
