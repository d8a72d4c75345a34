using System;
using System.DirectoryServices.Protocols;

namespace GalteMex.ActiveDirectory.Library
{
    /// <summary>
    /// Finds a domain user by the name a person types: DOMAIN\account, account@upn-suffix or a
    /// bare sAMAccountName, searched through the global catalog.
    /// </summary>
    public static class userGrabber
    {
        /// <summary>
        /// Returns the user's objectGUID in "D" format (the form galtemexUserID holds), or null
        /// when no user matches. A bare account name that matches users in several domains is
        /// ambiguous and throws.
        /// </summary>
        public static string GetGUID(string userName)
        {
            if (String.IsNullOrEmpty(userName))
                throw new ArgumentException("userName must be given", "userName");

            string searchBase = null;
            string account = userName;
            string attribute = "sAMAccountName";
            int backslash = userName.IndexOf('\\');
            if (backslash >= 0)
            {
                string netbiosName = userName.Substring(0, backslash);
                account = userName.Substring(backslash + 1);
                foreach (DomainContext domain in DomainContext.GetAllDomainsInForest())
                {
                    if (String.Equals(domain.NetbiosName, netbiosName, StringComparison.OrdinalIgnoreCase))
                        searchBase = domain.DomainDN;
                }
                if (searchBase == null)
                    return null;
            }
            else if (userName.IndexOf('@') >= 0)
            {
                attribute = "userPrincipalName";
            }

            string filter = "(&(objectClass=user)(!(objectClass=computer))(" + attribute + "=" + Utils.EscapeLdapFilterValue(account) + "))";
            using (LdapConnectionWithLogging gc = DirectoryUtils.MakeConnectionToGlobalCatalog())
            {
                SearchResponse response = (SearchResponse)gc.SendRequest(new SearchRequest(searchBase, filter, SearchScope.Subtree, "objectGUID"));
                if (response.Entries.Count == 0)
                    return null;
                if (response.Entries.Count > 1)
                    throw new GalteMexActiveDirectoryException("{0} users match {1}", response.Entries.Count, userName);
                return new Guid(response.Entries[0].GetSingleBinaryAttribute("objectGUID")).ToString("D");
            }
        }
    }
}
