// Directory stand-in: value encodings the directory server uses (UTF-8 text, GeneralizedTime, binary SIDs/GUIDs).
using System;
using System.Security.Principal;
using System.Text;

namespace DirectoryStandIn
{
	internal static class Codec
	{
		static readonly UTF8Encoding strict = new UTF8Encoding(false, true);

		/// <summary>The text of a value, or null when its bytes are not valid UTF-8.</summary>
		public static string Utf8OrNull(byte[] v)
		{
			try { return strict.GetString(v); } catch (ArgumentException) { return null; }
		}

		public static byte[] Bytes(string s) { return Encoding.UTF8.GetBytes(s); }

		public static string Time(DateTime t) { return t.ToUniversalTime().ToString("yyyyMMddHHmmss.0'Z'"); }

		public static byte[] Sid(string sid)
		{
			var s = new SecurityIdentifier(sid);
			var b = new byte[s.BinaryLength];
			s.GetBinaryForm(b, 0);
			return b;
		}

		public static string Sid(byte[] sid)
		{
			try { return new SecurityIdentifier(sid, 0).Value; } catch (ArgumentException) { return null; }
		}

		/// <summary>Bytes of a hex string (e.g. the 32 digits of a GUID in a WKGUID or a SID in &lt;SID=...&gt;).</summary>
		public static byte[] Hex(string hex)
		{
			var b = new byte[hex.Length / 2];
			for (int i = 0; i < b.Length; i++)
				b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
			return b;
		}

		public static bool Same(byte[] a, byte[] b)
		{
			if (a.Length != b.Length) return false;
			for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
			return true;
		}
	}
}
