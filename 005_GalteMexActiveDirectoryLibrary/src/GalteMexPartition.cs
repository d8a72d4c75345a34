/*
 * Wraps one directory partition reached over an LdapConnection, identified by its DN and the
 * configuration set it belongs to. It reads and writes the partition's display name. It finds the
 * root tokens container by scanning the partition's otherWellKnownObjects values for one fixed
 * well-known GUID, and all three token queries go through that container. Serial numbers for new
 * YubiKey tokens come from a server-sorted search that reads only the highest existing value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Novell.Directory.Ldap.Utilclass;
using System.DirectoryServices.Protocols;
using System.Runtime.Serialization;
using log4net;

namespace GalteMex.ActiveDirectory.Library
{
    public class GalteMexPartition: GalteMexPartitionBase, IHaveDisplayName
    {
        public GalteMexConfigurationSet ConfigSet { get; private set; }

        private static ILog log = LogManager.GetLogger(typeof(GalteMexPartition));

        public string DN 
        {
            get { return partitionDN; }
        }

        /// <summary>
        /// Only stores the connection, configuration set and DN, and makes no directory call, so a
        /// bad DN surfaces only when a property or method first reaches the server.
        /// </summary>
        internal GalteMexPartition(LdapConnection conn, GalteMexConfigurationSet instance, string partitionDN)
        {
            this.conn = conn;
            this.partitionDN = partitionDN;
            this.ConfigSet = instance;
            log.Debug("constructed GalteMexPartition object for " + partitionDN);
        }

        public override string ToString()
        {
            return String.Format("GalteMexPartition ({0} / {1})", DN, DisplayName);
        }

        public override bool Equals(object obj)
        {
            GalteMexPartition p = obj as GalteMexPartition;
            if (p == null) return false;

            // Equality needs both the configuration set GUID and the DN to match, and the DN
            // comparison is ordinal and case-sensitive, so DNs that differ only in case count as
            // different partitions.
            return ConfigSet.ConfigurationSetGUID.Equals(p.ConfigSet.ConfigurationSetGUID) && partitionDN.Equals(p.partitionDN);
        }

        public override int GetHashCode()
        {
            // Hashing the DN alone stays consistent with Equals, because equal objects must
            // already have identical DNs.
            return partitionDN.GetHashCode();
        }

        public string DisplayName
        {
            get
            {
                // Every read goes back to the directory for both attributes; nothing is cached
                // between calls.
                var entry = DirectoryUtils.GetAttributes(partitionDN, conn, "adminDisplayName", "cn");
                String displayName = entry.Attributes["adminDisplayName"].AsStrings().SingleOrDefault();
                log.DebugFormat("{0} adminDisplayName is {1}", partitionDN, displayName);
                // An empty adminDisplayName falls back to cn, and cn must then hold exactly one
                // value or Single throws.
                if (string.IsNullOrEmpty(displayName))
                    displayName = entry.Attributes["cn"].AsStrings().Single();
                log.DebugFormat("{0} DisplayName is {1}", partitionDN, displayName);
                return displayName;
            }
            set
            {
                // Replace overwrites any current adminDisplayName, so after a non-empty value is
                // set the getter returns it instead of falling back to cn.
                var modifyAdminDisplayNameRequest = new ModifyRequest(
                    partitionDN, DirectoryAttributeOperation.Replace, "adminDisplayName", value);
                var response = (ModifyResponse)conn.SendRequest(modifyAdminDisplayNameRequest);
            }
        }

        public string CN
        {
            get
            {
                // explodeDN(true) splits the DN into RDN values with their attribute types
                // dropped; for CN=Tokens,DC=example,DC=com element 0 is Tokens.
                return new DN(partitionDN).explodeDN(true)[0];
            }
        }

        public TokensContainer GetRootTokensContainer()
        {
            string wkguid = Constants.GALTEMEX_WKGUID_TOKENS_CONTAINER.ToHexString();
            log.DebugFormat("binding to root tokens container using {0}", wkguid);
            try
            {
                // Each otherWellKnownObjects value is a DN-binary string of the form
                // B:count:GUID:DN, read here as raw bytes, so splitting on ':' puts the GUID at
                // index 2 and the target DN at index 3.
                var allDNs = DirectoryUtils.GetAttributes(partitionDN, conn, "otherWellKnownObjects")
                        .Attributes["otherWellKnownObjects"]
                        .GetValues(typeof(Byte[]))
                        .Cast<Byte[]>();

                string dn = null;
                int count = 0;
                foreach (byte[] b in allDNs)
                {
                    string current = Encoding.Default.GetString(b);
                    if (current.Split(':')[2] == wkguid)
                    {
                        dn = current.Split(':')[3];
                        count++;
                    }
                }
                // Exactly one match is accepted: none raises SchemaMismatch for this partition,
                // and two or more raise a generic library exception.
                if (count == 0)
                    throw new SchemaMismatch(partitionDN);
                else if (count > 1)
                    throw new GalteMexActiveDirectoryException("more than 1 entry for " + wkguid);
                else
                    return new TokensContainer(conn, this, dn, "Top-level tokens container", "galtemexRootTokensContainer");
            }
            catch (DirectoryOperationException e)
            {                
                // A missing partition entry becomes ObjectNotFound carrying the GUID; any other
                // directory error is rethrown unchanged.
                if (e.Response.ResultCode == ResultCode.NoSuchObject)
                    throw new ObjectNotFound(wkguid);
                else
                    throw;
            }
            catch (NullReferenceException)
            {
                // Any NullReferenceException raised while reading the attribute or its values,
                // such as the attribute being absent from the returned entry, is reported as a
                // permission problem on otherWellKnownObjects.
                throw new PermissionOnOtherWellKnownObjectException(String.Format("otherWellKnownObjects property is not accessable for {0}", wkguid));
            }
        }
        /// <summary>
        /// Each token query resolves the root container again before searching its whole subtree,
        /// so it fails with the same exceptions as GetRootTokensContainer before any search runs.
        /// </summary>
        public IEnumerable<IToken> GetTokens()
        {
            return GetRootTokensContainer().GetContents<IToken>(SearchScope.Subtree, null, true);
        }
        public IEnumerable<IToken> GetTokens(string ldapFilter)
        {
            return GetRootTokensContainer().GetContents<IToken>(SearchScope.Subtree, ldapFilter, true);
        }
        public String GetTokenListing(string ldapFilter, ListingFormat eFormat, out int count)
        {
            return GetRootTokensContainer().GetTokenListing(ldapFilter, eFormat, out count);
        }
        /// <summary>
        /// Generate the next value for the "galtemexSerialNumber" property
        /// </summary>
        public long GetNextYubikeyId()
        {
            SearchResponse searchResponse;
            try
            {
                var searchSortedBySerialNumberReverse = new SearchRequest();
                searchSortedBySerialNumberReverse.DistinguishedName = this.partitionDN;
                searchSortedBySerialNumberReverse.Filter = "(objectclass=galtemexYubiKeyToken)";
                searchSortedBySerialNumberReverse.SizeLimit = 1;
                searchSortedBySerialNumberReverse.Scope = SearchScope.Subtree;
                searchSortedBySerialNumberReverse.Attributes.Add("galtemexserialnumber");
                // With reverse set, the server sorts descending on galtemexSerialNumber, so under
                // SizeLimit 1 the single returned entry holds the highest serial.
                searchSortedBySerialNumberReverse.Controls.Add(new SortRequestControl("galtemexSerialNumber", true));
                searchResponse = (SearchResponse)conn.SendRequest(searchSortedBySerialNumberReverse);
            }
            catch (DirectoryOperationException e)
            {
                // When more than one token matches, the one-entry limit makes the server answer
                // SizeLimitExceeded; that partial response still carries the first sorted entry
                // and is used. Any other result code is rethrown.
                searchResponse = (SearchResponse)e.Response;
                if (searchResponse.ResultCode != ResultCode.SizeLimitExceeded)
                    throw;
            }            
            // With no YubiKey tokens in the partition, numbering starts at 1.
            if (searchResponse.Entries.Count == 0)
                return 1;
            String hexSerial = searchResponse.Entries[0].GetSingleStringAttribute("galtemexserialnumber");
            // The stored serial is hexadecimal text, so "1F" parses to 31 and the method returns
            // 32; text that is not hex, or is too large for Int64, makes Parse throw.
            Int64 serial = Int64.Parse(hexSerial, System.Globalization.NumberStyles.HexNumber);
            return serial + 1;
        }

        public enum ListingFormat { Serial, NameAndSerial }
    }

    /// <summary>
    /// Thrown by GetRootTokensContainer when the otherWellKnownObjects values cannot be read.
    /// </summary>
    [Serializable]
    public class PermissionOnOtherWellKnownObjectException : Exception
    {
        public PermissionOnOtherWellKnownObjectException() { }
        public PermissionOnOtherWellKnownObjectException(string message) : base(message) { }
        public PermissionOnOtherWellKnownObjectException(string message, Exception inner) : base(message, inner) { }
        protected PermissionOnOtherWellKnownObjectException(
        SerializationInfo info,
        StreamingContext context) { }
    }

}
