/*
 * Small conversion helpers used across the library: hex and byte conversions for GUIDs, SIDs and
 * raw arrays, PEM wrapping and unwrapping of certificate bytes, thumbprint formatting, escaping of
 * binary values for LDAP filters, DN and byte comparison, and exception unwrapping. Every
 * byte-to-hex helper ends in the private ToHexString(bytes, spacesAfter) formatter, which can
 * space its output in four-digit groups. Text produced by CertificateToPEM can be read back by
 * TryConvertFromPem.
 */
using System;
using System.Text;
using  System.Security.Principal;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;

namespace GalteMex.ActiveDirectory.Library
{
    public static class MiscExtensionMethods
    {
        public static bool IsNullOrEmpty(this string str)
        {
            return string.IsNullOrEmpty(str);
        }

        /// <summary>
        /// Writes each byte as a backslash and two lowercase hex digits, e.g. {0x01, 0xAB} gives
        /// "\01\ab", the escaped form LDAP search filters use for binary values.
        /// </summary>
        public static void AppendLdapClause(this StringBuilder filter, byte[] bytes)
        {
            foreach (byte b in bytes)
            {
                filter.Append('\\');
                filter.Append(b.ToString("x2"));
            }
        }

        /// <summary>
        /// Null on either side counts as not equal, even when both are null; otherwise equal means
        /// the same length and the same byte at each index.
        /// </summary>
        public static bool BytesEqual(this byte[] array1, byte[] array2)
        {
            if (array1 == null || array2 == null)
            {
                return false;
            }
            if (array1.Length != array2.Length) return false;

            for (int i = 0; i < array2.Length; i++)
            {
                if (array1[i] != array2[i]) return false;
            }

            return true;
        }

        public static string F(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        /// <summary>
        /// Odd-length input gets a leading zero, so "abc" becomes "0abc" and parses to {0x0A,
        /// 0xBC}. Non-hex characters make byte.Parse throw FormatException.
        /// </summary>
        public static byte[] HexStringToBytes(this string str)
        {
            if (str.Length % 2 > 0)
            {
                str = "0" + str;
            }

            int len = str.Length / 2;
            byte[] bytes = new byte[len];
            // One reused two-character buffer holds each digit pair before parsing.
            StringBuilder sb = new StringBuilder(2);
            sb.Length = 2;
            for (int i = 0; i < str.Length; i += 2)
            {
                sb[0] = str[i];
                sb[1] = str[i + 1];
                bytes[i / 2] = byte.Parse(sb.ToString(), NumberStyles.HexNumber);
            }
            return bytes;
        }

        /// <summary>
        /// Day without a leading zero, abbreviated month name from the current culture, and a
        /// four-digit year, so day and month cannot be confused.
        /// </summary>
        public static string ToShortNonConfusingDateString(this DateTime date)
        {
            return date.ToString("d MMM yyyy");
        }

        /// <summary>
        /// Comparison ignores case and every space, so "CN=A, DC=B" equals "cn=a,dc=b".
        /// </summary>
        public static bool DnEquals(this string a, string b)
        {
            a = a.ToLowerInvariant().Replace(" ", "");
            b = b.ToLowerInvariant().Replace(" ", "");
            return StringComparer.OrdinalIgnoreCase.Compare(a, b) == 0;
        }

        /// <summary>
        /// Follows the InnerException chain to its last link; null gives null, and an exception
        /// with no inner exception returns itself.
        /// </summary>
        public static Exception Innermost(this Exception e)
        {
            if (e == null) return null;
            if (e.InnerException == null) return e;
            return Innermost(e.InnerException);
        }

        public static byte[] ToBytes(this SecurityIdentifier sid)
        {
            // The array is sized from BinaryLength, so GetBinaryForm fills it exactly.
            byte[] bytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(bytes, 0);
            return bytes;
        }

        /// <summary>
        ///  Converts a Guid to a string with format as you'd expect: e.g. "F72B0A..." (no "0x" prefix or anything like that).
        /// </summary>
        public static string ToHexString(this Guid guid)
        {
            // ToByteArray stores the first three GUID fields little-endian, so this hex differs in
            // order from Guid.ToString().
            return BitConverter.ToString(guid.ToByteArray()).Replace("-", "");
        }

        /// <summary>
        ///  Converts a SID to a string with format as you'd expect: e.g. "F72B0A..." (no "0x" prefix or anything like that).
        /// </summary>
        public static string ToHexString(this SecurityIdentifier sid)
        {
            var bytes = sid.ToBytes();

            return bytes.ToHexString();
        }

        /// <summary>
        ///  Converts a byte array to a string with format as you'd expect: e.g. "F72B0A..." (no "0x" prefix or anything like that).
        /// </summary>
        public static string ToHexString(this byte[] bytes)
        {
            // Null gives an empty string here; ToHexStringWithSpaces has no such check.
            if (bytes == null) return "";

            return ToHexString(bytes, 0);
        }

        /// <summary>
        ///  Converts a byte array to a string with format as you'd expect: e.g. "F72B 0A12 EE...".
        /// </summary>
        public static string ToHexStringWithSpaces(this byte[] bytes)
        {
            return ToHexString(bytes, 4);
        }

        /// <summary>
        /// spacesAfter counts hex digits, not bytes; 0 means no spaces.
        /// </summary>
        private static string ToHexString(this byte[] bytes, int spacesAfter)
        {
            StringBuilder builder = new StringBuilder();
            int chars = 0;
            foreach (byte b in bytes)
            {
                // High nibble then low nibble, so 0xF7 gives "F7" in uppercase.
                builder.Append("0123456789ABCDEF"[b >> 4 & 15]);
                builder.Append("0123456789ABCDEF"[b & 15]);

                chars += 2;

                // Adds a space after every group of spacesAfter digits except at the end, so
                // {0xF7, 0x2B, 0x0A} with 4 gives "F72B 0A".
                if (spacesAfter > 0 && chars != (bytes.Length * 2) && chars % spacesAfter == 0)
                    builder.Append(' ');
            }
            return builder.ToString();
        }


        public static string CertificateToPEM(this byte[] certBytes)
        {
            // InsertLineBreaks wraps the base64 at 76 characters per line, between the BEGIN and
            // END lines.
            return "-----BEGIN CERTIFICATE-----\r\n" + Convert.ToBase64String(certBytes, Base64FormattingOptions.InsertLineBreaks) + "\r\n-----END CERTIFICATE-----\r\n";
        }

        public static bool TryConvertFromPem(this string pem, out byte[] bytes)
        {
            StringBuilder builder = new StringBuilder();
            // Splitting on '\n' and trimming also removes '\r', so CRLF and LF input both work;
            // any line starting with "-" is taken as a header or footer and dropped.
            foreach (string line in pem.Split('\n'))
            {
                string lineTrimmed = line.Trim();
                if (!lineTrimmed.StartsWith("-")) builder.AppendLine(lineTrimmed);
            }

            bytes = null;
            try
            {
                // Line breaks left in the builder are whitespace, which FromBase64String skips;
                // any failure returns false and leaves bytes null.
                bytes = Convert.FromBase64String(builder.ToString());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Thumbprint is uppercase hex, so a SHA-1 thumbprint of 40 digits comes out as ten groups
        /// of four with no trailing space.
        /// </summary>
        public static string ThumbprintSha1WithSpaces(this X509Certificate2 cert)
        {
            StringBuilder builder = new StringBuilder();

            int chars = 0;
            string withSpaces = cert.Thumbprint;
            foreach (char b in withSpaces)
            {
                builder.Append(b);

                chars++;

                if (chars != withSpaces.Length && chars % 4 == 0)
                    builder.Append(' ');
            }
            return builder.ToString();
        }

        /// <summary>
        /// Copies the thumbprint character for character, so the result equals cert.Thumbprint.
        /// </summary>
        public static string ThumbprintSha1WithoutSpaces(this X509Certificate2 cert)
        {
            StringBuilder builder = new StringBuilder();
            string withoutSpaces = cert.Thumbprint;
            foreach (char b in withoutSpaces)
            {
                builder.Append(b);
            }
            return builder.ToString();
        }
    }
}
