using System;
using System.DirectoryServices.Protocols;

namespace GalteMex.ActiveDirectory.Library
{
    /// <summary>
    /// Stands in a listing for a directory entry that could not be turned into a token, so the
    /// entry stays visible (with its error) instead of breaking the whole listing.
    /// </summary>
    public class TokenWithLoadError : Token
    {
        public Exception LoadError { get; private set; }

        public override string FriendlyTokenType
        {
            get { return "Error: " + LoadError.Message; }
        }

        internal TokenWithLoadError(LdapConnection conn, SearchResultEntry entry, Exception error)
            : base(conn, entry.DistinguishedName, error.Message)
        {
            LoadError = error;
        }
    }
}
