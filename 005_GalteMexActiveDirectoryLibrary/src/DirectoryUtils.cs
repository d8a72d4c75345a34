/*
 * Static helpers for reading and changing Active Directory objects through
 * System.DirectoryServices.Protocols, and for opening bound LDAP connections. The lookup helpers
 * send base-scope searches or deletes on a connection the caller supplies. When that connection is
 * an LdapConnectionWithLogging, the calls that expect a missing object or a non-empty container as
 * a normal answer use its quieter send method. The extension methods on SearchResultEntry turn one
 * attribute into a typed value and throw the library's own exceptions for missing, multivalued or
 * non-string values; the Optional variants return null for an absent attribute. Every connection
 * factory binds before returning, so the connection it hands back is ready for requests. Global
 * catalog connection falls back from the locator's default choice, to forced rediscovery, to
 * querying each catalog in the forest.
 */
using System;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using log4net;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GalteMex.ActiveDirectory.Library
{
    public static class DirectoryUtils
    {
        static ILog log = LogManager.GetLogger(typeof(DirectoryUtils));
        private const string NULL_STRING = null;  // when you use this, the compiler doesn't know whether to use the string or object overload -- try it, it's weird

        #region getting / putting / finding objects in directories

        /// <summary>
        /// Scans the values of a wellKnownObjects attribute for one whose text starts with "B:32:",
        /// the hex form of guid and a colon, compared ignoring case, and returns the rest of that
        /// value in dn. The first match wins. Returns false with dn null when the attribute is null
        /// or no value matches.
        /// </summary>
        public static bool GetWellKnownObject(DirectoryAttribute wellKnownObjects, Guid guid, out string dn)
        {
            dn = null;
            if (wellKnownObjects == null)
            {
                log.Debug("   no wellKnownObjects");
                return false;
            }

            string guidString = "B:32:" + guid.ToHexString() + ":";
            log.DebugFormat("searching for WKO " + guidString);

            foreach (byte[] wko in wellKnownObjects)
            {
                string s = Encoding.UTF8.GetString(wko);
                if (s.StartsWith(guidString, StringComparison.OrdinalIgnoreCase))
                {
                    dn = s.Substring(guidString.Length);
                    log.Debug("   found: " + dn);
                    return true;
                }
            }

            log.Debug("  not found");
            return false;
        }

        /// <summary>
        /// Reads the requested attributes of one object with a base-scope search and the match-all
        /// filter, so the only possible result is the object at dn itself; a null dn searches the
        /// rootDSE. Throws ObjectNotFound when no entry comes back or the server answers
        /// NoSuchObject, and GalteMexActiveDirectoryException for more than one entry. Other
        /// directory errors propagate.
        /// </summary>
        public static SearchResultEntry GetAttributes(string dn, LdapConnection conn, params string[] attributes)
        {
            try
            {
                log.Debug("getting attributes from " + (dn ?? "rootDSE"));
                SearchRequest sr = new SearchRequest(dn,
                                                     "(objectclass=*)",
                                                     SearchScope.Base,
                                                     attributes);
                SearchResponse sres = (SearchResponse)conn.SendRequest(sr);
                if (sres.Entries.Count == 0)
                {
                    throw new ObjectNotFound(dn ?? "rootDSE");
                }
                else if (sres.Entries.Count > 1)
                {
                    throw new GalteMexActiveDirectoryException(">1 entry for Base search..?!");
                }

                return sres.Entries[0];
            }
            catch (DirectoryOperationException ex)
            {
                if (ex.Response.ResultCode == ResultCode.NoSuchObject)
                {
                    throw new ObjectNotFound(dn);
                }
                else
                    throw;
            }
        }

        /// <summary>
        /// Returns the single value of one binary attribute of the object at dn, or null on any
        /// failure. Every exception is caught, so a missing object, a missing or multivalued
        /// attribute and a connection error all give null.
        /// </summary>
        public static byte[] GetSingleBinaryAttribute(string dn, LdapConnection conn, string attrName)
        {
            try
            {
                return GetSingleBinaryAttribute(GetAttributes(dn, conn, attrName), attrName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Tests for an object with a base-scope search that asks only for objectClass. A
        /// NoSuchObject answer from the server gives false instead of an exception; any other
        /// directory error is rethrown.
        /// </summary>
        public static bool DoesExist(string dn, LdapConnection conn)
        {
            try
            {
                log.Debug("checking for existance of object @ " + dn);
                SearchRequest sr = new SearchRequest(dn,
                                                     "(objectclass=*)",
                                                     SearchScope.Base,
                                                     "objectClass");

                SearchResponse sres;
                // On a logging connection the quiet send is used, so an expected NoSuchObject is
                // not written to the log as a warning.
                if (conn is LdapConnectionWithLogging)
                    sres = (SearchResponse)((LdapConnectionWithLogging)conn).SendRequestWithoutMakingDetailedErrorLogs(sr);
                else
                    sres = (SearchResponse)conn.SendRequest(sr);

                if (sres.Entries.Count > 0)
                    return true;
                else
                    return false;
            }
            catch (DirectoryOperationException ex)
            {
                if (ex.Response.ResultCode == ResultCode.NoSuchObject)
                    return false;
                else
                    throw;
            }
        }

        /// <summary>
        /// Tries to delete the object at dn and reports whether it did. The server refuses to
        /// delete an object that still has children with NotAllowedOnNonLeaf, which is mapped to
        /// false and leaves the container in place. Every other failure is rethrown, including an
        /// object that does not exist.
        /// </summary>
        public static bool DeleteIfEmpty(string dn, LdapConnection conn)
        {
            try
            {
                log.DebugFormat("DeleteIfEmpty: {0}", dn);

                DeleteRequest delreq = new DeleteRequest(dn);
                // As in DoesExist, the quiet send keeps the expected non-leaf refusal out of the
                // warning log.
                if (conn is LdapConnectionWithLogging)
                    ((LdapConnectionWithLogging)conn).SendRequestWithoutMakingDetailedErrorLogs(delreq);
                else
                    conn.SendRequest(delreq);

                return true;
            }
            catch (DirectoryOperationException ex)
            {
                if (ex.Response.ResultCode == ResultCode.NotAllowedOnNonLeaf)
                    return false;
                else
                    throw;
            }
        }

        #endregion

        #region retrieving single attributes from LDAP queries

        /// <summary>
        /// Returns the one string value of an attribute. Throws AttributeMissing when the attribute
        /// is absent or has no values, and AttributeMultivalued when it holds two or more. Throws
        /// AttributeNotString when the stored value is not a string, for example when it came back
        /// as byte[].
        /// </summary>
        public static string GetSingleStringAttribute(this SearchResultEntry entry, string name)
        {
            DirectoryAttribute attr = entry.Attributes[name];
            if (attr == null || attr.Count == 0)
                throw new AttributeMissing(name, entry.DistinguishedName);
            if (attr.Count > 1)
            {
                throw new AttributeMultivalued(name, entry.DistinguishedName);
            }
            object attrVal = attr[0];
            if (!(attrVal is string))
            {
                throw new AttributeNotString(name, entry.DistinguishedName);
            }

            return (string)attrVal;
        }

        /// <summary>
        /// Returns every value as a string, or an empty array when the attribute is absent, so
        /// callers can enumerate the result without a null check.
        /// </summary>
        public static string[] GetMultiValuedStringAttribute(this SearchResultEntry entry, string name)
        {
            DirectoryAttribute attr = entry.Attributes[name];
            if (attr == null || attr.Count == 0)
                return new string[] { };

            return attr.AsStrings();
        }

        /// <summary>
        /// Works like GetSingleStringAttribute, except that an absent or empty attribute gives
        /// null; multiple values and non-string values still throw.
        /// </summary>
        public static string GetSingleOptionalStringAttribute(this SearchResultEntry entry, string name)
        {
            DirectoryAttribute attr = entry.Attributes[name];
            if (attr == null || attr.Count == 0)
                return NULL_STRING;
            if (attr.Count > 1)
            {
                throw new AttributeMultivalued(name, entry.DistinguishedName);
            }
            else
            {
                object attrVal = attr[0];
                if (!(attrVal is string))
                {
                    throw new AttributeNotString(name, entry.DistinguishedName);
                }

                return (string)attrVal;
            }
        }

        /// <summary>
        /// Returns the raw bytes of a single-valued attribute. GetValues with typeof(byte[]) gives
        /// bytes whether the value was held as text or as binary. An absent or multivalued
        /// attribute throws, as in the string readers.
        /// </summary>
        public static byte[] GetSingleBinaryAttribute(this SearchResultEntry entry, string name)
        {
            DirectoryAttribute attr = entry.Attributes[name];
            if (attr == null || attr.Count == 0)
                throw new AttributeMissing(name, entry.DistinguishedName);

            if (attr.Count > 1)
            {
                throw new AttributeMultivalued(name, entry.DistinguishedName);
            }

            return (byte[])attr.GetValues(typeof(byte[]))[0];
        }

        /// <summary>
        /// Binary counterpart of the optional string reader: returns null when the attribute is
        /// absent and throws when it is multivalued.
        /// </summary>
        public static byte[] GetSingleOptionalBinaryAttribute(this SearchResultEntry entry, string name)
        {
            DirectoryAttribute attr = entry.Attributes[name];
            if (attr == null || attr.Count == 0)
                return null;

            if (attr.Count > 1)
            {
                throw new AttributeMultivalued(name, entry.DistinguishedName);
            }
            
            return (byte[])attr.GetValues(typeof(byte[]))[0];
        }

        /// <summary>
        /// Parses the single value as a decimal Int32 with int.Parse, so "42" gives 42. Text that
        /// is not an integer throws FormatException, and a value past Int32.MaxValue, such as
        /// "4294967296", throws OverflowException. An absent or multivalued attribute throws the
        /// library exceptions.
        /// </summary>
        public static int GetSingleIntAttribute(this SearchResultEntry entry, string name)
        {
            DirectoryAttribute attr = entry.Attributes[name];
            if (attr == null || attr.Count == 0)
                throw new AttributeMissing(name, entry.DistinguishedName);

            if (attr.Count > 1)
            {
                throw new AttributeMultivalued(name, entry.DistinguishedName);
            }

            return int.Parse((string)attr.GetValues(typeof(string))[0]);
        }

        /// <summary>
        /// Parses the same way as GetSingleIntAttribute, but an absent attribute returns null
        /// instead of throwing.
        /// </summary>
        public static int? GetSingleOptionalIntAttribute(this SearchResultEntry entry, string name)
        {
            DirectoryAttribute attr = entry.Attributes[name];
            if (attr == null || attr.Count == 0)
                return null;

            if (attr.Count > 1)
            {
                throw new AttributeMultivalued(name, entry.DistinguishedName);
            }

            return int.Parse((string)attr.GetValues(typeof(string))[0]);
        }

        /// <summary>
        /// Returns the single value as a DateTime, or null when the attribute is absent. A value
        /// that neither parse accepts also gives null rather than an exception, so it reads the
        /// same as a missing attribute.
        /// </summary>
        public static DateTime? GetSingleOptionalDateTimeAttribute(this SearchResultEntry entry, string name)
        {
            DirectoryAttribute attr = entry.Attributes[name];
            if (attr == null || attr.Count == 0)
                return null;

            if (attr.Count > 1)
            {
                throw new AttributeMultivalued(name, entry.DistinguishedName);
            }

            object[] values = attr.GetValues(typeof(string));

            DateTime? returnValue;

            returnValue = null;

            // Try the date time format in AD for effectiveTime attributes in GPOs first
            try
            {
                // Matches directory times like "20240101120000.0Z", which are UTC; the result is
                // that moment in local time. The fallback uses the current culture.
                returnValue = DateTime.ParseExact((string)values[0], "yyyyMMddHHmmss.0Z", null, System.Globalization.DateTimeStyles.AssumeUniversal);
            }
            catch (Exception)
            {
                // Reached only when the exact directory format fails. If the general parse also
                // fails, the result stays null.
                try
                {
                    returnValue = DateTime.Parse((string)values[0]);
                }
                catch (Exception)
                {
                    returnValue = null;
                }
            }

            return returnValue;
        }
        #endregion

        /// <summary>
        /// Parses the single value as UInt32, so "-1" or any value above 4294967295 throws
        /// OverflowException. An absent attribute gives null, and a multivalued one throws
        /// AttributeMultivalued.
        /// </summary>
        public static UInt32? GetSingleOptionalUIntAttribute(this SearchResultEntry entry, string name)
        {
            DirectoryAttribute attr = entry.Attributes[name];
            if (attr == null || attr.Count == 0)
                return null;

            if (attr.Count > 1)
            {
                throw new AttributeMultivalued(name, entry.DistinguishedName);
            }

            return UInt32.Parse((string)attr.GetValues(typeof(string))[0]);
        }

        /// <summary>
        /// Returns the DN of the object's container, as computed by Parent on the Novell DN
        /// parser's view of objectDN.
        /// </summary>
        public static string GetParentDN(string objectDN)
        {
            Novell.Directory.Ldap.Utilclass.DN dn = new Novell.Directory.Ldap.Utilclass.DN(objectDN);
            return dn.Parent.ToString();
        }

        /// <summary>
        /// Builds a canonical name: the DC component values joined by dots, then a slash, then the
        /// other component values from root to leaf joined by slashes. Taking RDNs leaf first,
        /// "CN=Bob,OU=Sales,DC=corp,DC=example" gives the domain part "corp.example" and containers
        /// [Bob, Sales]. Reversed, the containers read "Sales/Bob", so the result is
        /// "corp.example/Sales/Bob". Only values are kept, not the CN or OU types, and a DN made
        /// only of DC components ends with a bare slash.
        /// </summary>
        public static string DistinguishedToCanonical(string DN)
        {
            List<string> dnElements = new List<string>();
            List<string> containerElements = new List<string>();

            foreach (Novell.Directory.Ldap.Utilclass.RDN rdn in new Novell.Directory.Ldap.Utilclass.DN(DN).RDNs)
            {
                if (rdn.Type.Equals("DC", StringComparison.OrdinalIgnoreCase))
                    dnElements.Add(rdn.Value);
                else
                    containerElements.Add(rdn.Value);
            }

            // Reversing puts the containers root first. The DC list is not reversed because, in a
            // DN, the domain labels already read left to right in DNS order.
            containerElements.Reverse();
            return String.Join(".", dnElements.ToArray()) + "/" + String.Join("/", containerElements.ToArray());
        }

        #region connecting to servers
        public static LdapConnectionWithLogging MakeConnectionToServer(string serverNameAndPort, string username, string password)
        {
            return MakeConnectionToServer(serverNameAndPort, new NetworkCredential(username, password));
        }

        /// <summary>
        /// Binds with a null credential, which LdapConnection treats as the running process's
        /// default Windows credentials.
        /// </summary>
        public static LdapConnectionWithLogging MakeConnectionToServer(string serverNameAndPort)
        {
            return MakeConnectionToServer(serverNameAndPort, (NetworkCredential)null);
        }

        /// <summary>
        /// Opens and binds a connection to one named host, with an optional ":port" suffix. The
        /// identifier marks the name as a fully qualified host name rather than a domain to locate,
        /// and uses TCP rather than connectionless UDP. This factory and the others here all use
        /// LDAP v3, Negotiate authentication, no referral chasing, and both signing and sealing.
        /// </summary>
        public static LdapConnectionWithLogging MakeConnectionToServer(string serverNameAndPort, NetworkCredential cred)
        {
            if (serverNameAndPort == null)
                throw new ArgumentNullException("serverNameAndPort");

            try
            {
                LdapConnectionWithLogging conn = new LdapConnectionWithLogging(new LdapDirectoryIdentifier(
                    serverNameAndPort,
                    true,
                    false), cred, AuthType.Negotiate)
                {
                    SessionOptions =
                    {
                        ProtocolVersion = 3,
                        ReferralChasing = ReferralChasingOptions.None,
                        Sealing = true,
                        Signing = true
                    }
                };

                // The network connection and authentication happen at Bind, so failures surface
                // here as DirectoryException, which includes LdapException. They are wrapped with
                // the server name and port for the message.
                conn.Bind();
                return conn;
            }
            catch (DirectoryException ex)
            {
                string serverName;
                int port;
                TrySplitServerNameAndPort(serverNameAndPort, out serverName, out port);
                throw new FailedToMakeLdapConnection(ex, "Failed to connect to server {0} port {1}", serverName, port);
            }
        }

        /// <summary>
        /// Splits "host:port" for use in error messages only. "dc1:636" gives dc1 and 636 and
        /// returns true. "dc1" keeps the whole text as the name, reports port 389 and returns
        /// false. Because the first group is greedy, the split happens at the last colon that is
        /// followed only by digits.
        /// </summary>
        private static bool TrySplitServerNameAndPort(string serverNameAndPort, out string serverName, out int port)
        {
            serverName = serverNameAndPort;
            port = 389;

            Match m = Regex.Match(serverNameAndPort, @"(.*):(\d+)$");
            if (m.Success)
            {
                serverName = m.Groups[1].Value;
                port = int.Parse(m.Groups[2].Value);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Connects using a DNS domain name instead of a host. Marking the name as not fully
        /// qualified lets it stand for a domain, so the locator picks a domain controller of that
        /// domain. Binds with the process's default credentials.
        /// </summary>
        public static LdapConnectionWithLogging MakeConnectionToDomain(string domainDNS)
        {
            if (domainDNS == null)
                throw new ArgumentNullException("domainDNS");

            try
            {
                LdapConnectionWithLogging conn = new LdapConnectionWithLogging(new LdapDirectoryIdentifier(
                    domainDNS,
                    false,
                    false), null, AuthType.Negotiate)
                {
                    SessionOptions =
                    {
                        ProtocolVersion = 3,
                        ReferralChasing = ReferralChasingOptions.None,
                        Sealing = true,
                        Signing = true
                    }
                };

                conn.Bind();
                return conn;
            }
            catch (DirectoryException ex)
            {
                throw new FailedToMakeLdapConnection(ex, "Failed to connect to domain " + domainDNS + " (DNS format)");
            }
        }

        /// <summary>
        /// Connects to a domain controller of this computer's domain. A null server with a
        /// non-qualified identifier leaves the choice to the locator. The two locator flags, set
        /// before Bind, require a directory-service domain controller that is writable. Only the
        /// option setting and Bind sit inside the try, so only their directory errors are wrapped.
        /// </summary>
        public static LdapConnectionWithLogging MakeConnectionToDefaultDomain()
        {
            LdapConnectionWithLogging conn = new LdapConnectionWithLogging(new LdapDirectoryIdentifier(
                (string)null, // null is the default server -- acts like LdapDirectoryIdentifier(false, false)
                false,  // non-fully qualified hostname
                false), null, AuthType.Negotiate);

            try
            {
                conn.SessionOptions.ProtocolVersion = 3;
                conn.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
                conn.SessionOptions.Sealing = true;
                conn.SessionOptions.Signing = true;
                conn.SessionOptions.LocatorFlag |= LocatorFlags.DirectoryServicesRequired;
                conn.SessionOptions.LocatorFlag |= LocatorFlags.WriteableRequired;
                conn.Bind();
                return conn;
            }
            catch (DirectoryException ex)
            {
                throw new FailedToMakeLdapConnection(ex, "Failed to find or connect to this computer's default domain controller");
            }
        }

        /// <summary>
        /// Tries three ways in order and returns the first bound connection. First it uses the
        /// locator's default global catalog. Next it forces rediscovery through the current Forest
        /// and connects to the name found. Last it calls
        /// MakeConnectionToGlobalCatalogByEnumeration, whose exception reaches the caller if that
        /// also fails. Failures in the first two steps are only logged.
        /// </summary>
        public static LdapConnectionWithLogging MakeConnectionToGlobalCatalog()
        {
            try
            {
                return ConnectToGlobalCatalog(null);
            }
            catch (Exception ex)
            {
                // The default catalog's name is looked up only for the warning message; if that
                // lookup fails, "(error)" stays in its place.
                string defaultGlobalCatalog = "(error)";
                try
                {
                    using (Forest forest = Forest.GetCurrentForest())
                    {
                        using (GlobalCatalog gc = forest.FindGlobalCatalog())
                        {
                            defaultGlobalCatalog = gc.Name;
                        }
                    }
                }
                catch (Exception gcEx)
                {
                    log.Warn("Error getting default global catalog name", gcEx);
                }

                log.Warn("Error binding to default global catalog server: " + defaultGlobalCatalog, ex);

                try
                {
                    using (Forest forest = Forest.GetCurrentForest())
                    {
                        using (GlobalCatalog gc = forest.FindGlobalCatalog(LocatorOptions.ForceRediscovery))
                        {
                            string gcName = gc.Name;
                            log.Warn("Global Catalog rediscovery complete, trying to connect to " + gcName);
                            return ConnectToGlobalCatalog(gcName);
                        }
                    }
                }
                catch (Exception reEx)
                {
                    log.Warn("error connecting to a rediscovered global catalog", reEx);
                }

                return MakeConnectionToGlobalCatalogByEnumeration();
            }
        }

        /// <summary>
        /// Queries every global catalog in the forest in parallel for the rootDSE
        /// highestCommittedUSN, then connects to the catalog with the largest value. Each query
        /// runs as an asynchronous delegate whose connection timeout is half of the one-minute
        /// budget, thirty seconds. Only values above zero are recorded, under a lock because the
        /// delegates write at the same time. If two catalogs report the same value, whichever wrote
        /// last is kept.
        /// </summary>
        private static LdapConnectionWithLogging MakeConnectionToGlobalCatalogByEnumeration()
        {
            SortedDictionary<long, string> gcsByHighestCommittedUsn = new SortedDictionary<long, string>();

            using (Forest forest = Forest.GetCurrentForest())
            {
                log.Info("calling FindAllGlobalCatalogs");
                GlobalCatalogCollection gcCollection = forest.FindAllGlobalCatalogs();
                TimeSpan timeout = TimeSpan.FromMinutes(1);

                // The query is deferred: no delegate starts until waitHandles.ToArray() runs
                // inside the waiting delegate below. That is the only enumeration, so each catalog
                // is queried once.
                var waitHandles = from outerGc in gcCollection.Cast<GlobalCatalog>()
                                  select ((Action<GlobalCatalog>)(gc =>
                    {
                        string gcName = gc.Name;
                        long hcusn = 0;

                        try
                        {
                            log.Info("Getting highestCommittedUSN from global catalog " + gcName);
                            using (LdapConnectionWithLogging conn = ConnectToGlobalCatalog(gcName, new TimeSpan(timeout.Ticks / 2)))
                            {
                                hcusn = long.Parse(conn.GetEntry(null, "highestCommittedUSN").Attributes["highestCommittedUSN"].AsStrings()[0]);
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Warn("Error getting HighestCommittedUsn from GC " + gcName, ex);
                        }

                        if (hcusn > 0)
                        {
                            lock (gcsByHighestCommittedUsn)
                            {
                                gcsByHighestCommittedUsn[hcusn] = gcName;
                            }
                        }
                    })).BeginInvoke(outerGc, null, null).AsyncWaitHandle;

                // Blocks this thread for at most 10 seconds then moves on
                ((Action<int>)(i =>
                    {
                        // Inside the background delegate, WaitAll may wait the full minute and
                        // only logs how it ended; the outer WaitOne stops waiting for it after ten
                        // seconds.
                        if (WaitHandle.WaitAll(waitHandles.ToArray(), timeout))
                            log.Info("WaitAll finished successfully");
                        else
                            log.InfoFormat("WaitAll timed out after {0} secs", timeout.TotalSeconds);
                    })).BeginInvoke(0, null, null).AsyncWaitHandle.WaitOne(10000);

                // Copying under the lock gives a stable set to read, while late queries may still
                // be adding entries to the live dictionary.
                SortedDictionary<long, string> snapshot;
                lock (gcsByHighestCommittedUsn)
                {
                    snapshot = new SortedDictionary<long, string>(gcsByHighestCommittedUsn);
                }

                foreach (var item in snapshot)
                {
                    log.InfoFormat("   gcsByHighestCommittedUsn: {0}\t---> {1}", item.Key, item.Value);
                }

                if (snapshot.Count == 0)
                {
                    throw new FailedToMakeLdapConnection("Unable to connect to any Global Catalog server. Please turn on and view the detailed logs for more information.");
                }

                // The dictionary is sorted by USN in ascending order, so Last is the greatest:
                // recorded {1200: gcA, 5400: gcB} picks gcB.
                string gcNameGreatestHCUSN = snapshot.Values.Last();

                try
                {
                    return ConnectToGlobalCatalog(gcNameGreatestHCUSN);
                }
                catch (Exception newEx)
                {
                    throw new FailedToMakeLdapConnection(newEx, "Failed to connect to a global catalog server even after getting its HighestCommittedUsn: "+gcNameGreatestHCUSN);
                }
            }
        }

        private static LdapConnectionWithLogging ConnectToGlobalCatalog(string name)
        {
            return ConnectToGlobalCatalog(name, null);
        }

        /// <summary>
        /// Builds and binds a connection on port 3268, the global catalog port. GCRequired tells
        /// the locator to pick a global catalog when name is null. A given timeout is set as the
        /// connection's Timeout before Bind.
        /// </summary>
        private static LdapConnectionWithLogging ConnectToGlobalCatalog(string name, TimeSpan? timeout)
        {
            LdapConnectionWithLogging conn = new LdapConnectionWithLogging(new LdapDirectoryIdentifier(
                name,
                3268,
                false,
                false), null, AuthType.Negotiate);

            conn.SessionOptions.ProtocolVersion = 3;
            conn.SessionOptions.LocatorFlag |= LocatorFlags.GCRequired;
            conn.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
            conn.SessionOptions.Sealing = true;
            conn.SessionOptions.Signing = true;

            if (timeout != null)
                conn.Timeout = timeout.Value;

            conn.Bind();

            return conn;
        }
        #endregion
    }
}
