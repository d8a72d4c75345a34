/*
 * Looks up role groups inside a partition over an LDAP connection that derived classes supply
 * through the protected conn and partitionDN fields, which must be set before any method here is
 * called. Both lookups search one level below the container named by a well-known GUID bound to
 * partitionDN. Each found DN is wrapped in a GalteMexRole that shares the same connection.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Text;
using log4net;

namespace GalteMex.ActiveDirectory.Library
{
    public abstract class GalteMexPartitionBase
    {
        static ILog log = LogManager.GetLogger(typeof(GalteMexPartitionBase));
        
        protected LdapConnection conn;
        protected string partitionDN;

        /// <summary>
        /// Escapes the name before putting it into the filter and requires exactly one match: no
        /// match raises ObjectNotFound, and more than one raises GalteMexActiveDirectoryException.
        /// </summary>
        public GalteMexRole GetRole(string name)
        {
            log.DebugFormat("GetRole: {0}", name);
            var sr = new SearchRequest(
                String.Format("<WKGUID=A9D1CA15768811D1ADED00C04FD8D5CD,{0}>", partitionDN),
                "(&(objectClass=group)(cn=" + EscapeFilterValue(name) + "))",
                SearchScope.OneLevel,
                new string[] { "distinguishedName" });
            var resp = (SearchResponse)conn.SendRequest(sr);
            if (resp.Entries.Count == 0)
                throw new ObjectNotFound(name);
            if (resp.Entries.Count>1)
                throw new GalteMexActiveDirectoryException("more than 1 entry for role with cn=" + name);

            return new GalteMexRole(conn, resp.Entries[0].DistinguishedName);
        }

        public List<GalteMexRole> GetAllRoles()
        {
            var sr = new SearchRequest(
                String.Format("<WKGUID=A9D1CA15768811D1ADED00C04FD8D5CD,{0}>", partitionDN),
                "(&(objectClass=group)(cn=*))",
                SearchScope.OneLevel,
                new string[] { "distinguishedName" });
            SearchResponse resp = (SearchResponse)conn.SendRequest(sr);

            var result = new List<GalteMexRole>();
            // Returns an empty list when the container holds no groups, in whatever order the
            // server returns them.
            foreach (SearchResultEntry entry in resp.Entries)
            {
                result.Add(new GalteMexRole(conn, entry.DistinguishedName));
            }

            return result;
        }

        /// <summary>
        /// Replaces backslash, asterisk, parentheses and NUL with a backslash and two hex digits,
        /// so they match literally instead of acting as wildcard or grouping characters. For
        /// example, a*b becomes a\2ab. Null or empty input is returned unchanged.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var sb = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
