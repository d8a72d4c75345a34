/*
 * Shared helpers: a SHA-1 factory chosen by OS version, a cryptographic random digit string, and
 * LDAP filter escaping, which ConcurrentActiveDirectoryResolver uses for string search values and
 * DomainContext.LoadNames for the domain DN.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace GalteMex.ActiveDirectory.Library
{
    public static class Utils
    {
        public static SHA1 getBestSHA1()
        {
            // Major version 6 or later gets SHA1Cng; earlier versions get SHA1Managed.
            if (Environment.OSVersion.Version.Major >= 6)
                return new SHA1Cng();
            else
                return new SHA1Managed();
        }

        // random decimal digits; bytes of 250 and above are skipped so every digit is equally likely
        public static string RandomDigits(int count)
        {
            // A count of zero returns an empty string; a negative count throws from this
            // constructor.
            StringBuilder digits = new StringBuilder(count);
            byte[] one = new byte[1];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                while (digits.Length < count)
                {
                    rng.GetBytes(one);
                    // 250 is 25 times 10, so bytes 0 to 249 give each digit exactly 25 times;
                    // keeping 250 to 255 would favour digits 0 to 5.
                    if (one[0] < 250)
                        digits.Append((char)('0' + one[0] % 10));
                }
            return digits.ToString();
        }

        // escapes the characters that carry meaning inside an LDAP search filter value
        public static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
                return null;

            StringBuilder escaped = new StringBuilder(value.Length);
            // For example a*(b becomes a\2a\28b; other characters pass through unchanged.
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }
    }
}
