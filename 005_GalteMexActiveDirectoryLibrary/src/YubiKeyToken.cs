using System;
using System.DirectoryServices.Protocols;
using System.Text;

namespace GalteMex.ActiveDirectory.Library
{
    /// <summary>
    /// GalteMex YubiKey token. Its galtemexSerialNumber is the key's public id as hex.
    /// </summary>
    public class YubiKeyToken : Token
    {
        internal const string FriendlyTokenTypeStatic = "YubiKey";
        public override string FriendlyTokenType
        {
            get { return FriendlyTokenTypeStatic; }
        }

        /// <summary>
        /// Length of the OTP part that a YubiKey appends after its public id.
        /// </summary>
        private const int OTP_LENGTH = 32;
        private const string MODHEX = "cbdefghijklnrtuv";

        internal YubiKeyToken(LdapConnection conn, SearchResultEntry entry) : base(conn, entry)
        {
        }

        /// <summary>
        /// Takes what a YubiKey types (public id followed by a 32-character OTP), drops the OTP and
        /// converts the modhex public id to hex, e.g. "ccccccbchvth" + OTP gives "000000010f6d".
        /// Throws ArgumentOutOfRangeException for input without a public id, and FormatException
        /// for characters outside the modhex alphabet.
        /// </summary>
        public static string ExtractHexSerial(string otpOrPublicId)
        {
            string publicId = otpOrPublicId.Substring(0, otpOrPublicId.Length - OTP_LENGTH);
            if (publicId.Length == 0)
                throw new ArgumentOutOfRangeException("otpOrPublicId", "no public id before the OTP");

            var hex = new StringBuilder(publicId.Length);
            foreach (char c in publicId.ToLowerInvariant())
            {
                int value = MODHEX.IndexOf(c);
                if (value < 0)
                    throw new FormatException("not a modhex character: " + c);
                hex.Append("0123456789abcdef"[value]);
            }
            return hex.ToString();
        }
    }
}
