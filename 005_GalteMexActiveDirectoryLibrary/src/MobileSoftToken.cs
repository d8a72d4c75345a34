using System.DirectoryServices.Protocols;

namespace GalteMex.ActiveDirectory.Library
{
    /// <summary>
    /// GalteMex soft token provisioned to a phone or desktop application. It is time-based, so it
    /// keeps the drift handling of TOTPToken; only its type name differs.
    /// </summary>
    public class MobileSoftToken : TOTPToken
    {
        internal new const string FriendlyTokenTypeStatic = "Desktop soft-token";
        public override string FriendlyTokenType
        {
            get { return FriendlyTokenTypeStatic; }
        }

        internal MobileSoftToken(LdapConnection conn, SearchResultEntry entry) : base(conn, entry)
        {
        }
    }
}
