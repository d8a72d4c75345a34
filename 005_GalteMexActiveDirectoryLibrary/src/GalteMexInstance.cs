/*
 * Describes one directory server endpoint by host and port, and fetches facts about it over LDAP
 * only when a property is read. NTDSGUID and ConfigDN query the rootDSE once and keep the answer
 * in fields, while MyGroups and DirectoryType open a fresh connection on every read. Every
 * server-backed property goes through ConnectToServer, which remembers the first connection
 * failure so that later reads fail at once with the same exception. GetAllInstancesInForest builds
 * instances from the ldap binding URIs of matching service connection points found through the
 * global catalog.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Security.Principal;
using log4net;

namespace GalteMex.ActiveDirectory.Library
{
    /// <summary>
    /// A combination of DC + Port + (if DomainServices) NTDS {GUID} tells us where 
    /// to connect to GalteMexServer, as well as a keying value if we want to 
    /// cache the connection. Additionally, the NTDS {GUID} can make for "nice" names for peer
    /// instances, in those cases where GalteMexInstance values are being used to generate a UI.
    /// The NTDS {GUID} and the configuration DN are retrieved via lazy-initialization, as computing
    /// them will require an LDAP call to the specified Host + Port, and the user may not want to do this yet.
    /// </summary>
    public class GalteMexInstance : IHaveDisplayName
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(GalteMexInstance));

        public string Hostname { get; internal set; }
        public int Port { get; internal set; }

        /// <summary>
        /// Holds the NTDS GUID given to the constructor or fetched on the first server lookup;
        /// while it equals Guid.Empty, reading NTDSGUID queries the server.
        /// </summary>
        private Guid _ntdsGuid;
        private string _configDN;
        /// <summary>
        /// Set by the first failed ConnectToServer call and never cleared, so a single failure
        /// makes every later server-backed property on this instance throw.
        /// </summary>
        private Exception _lastConnectionException = null;

        public string HostAndPort
        {
            get { return Hostname + ":" + Port; }
        }

        public string DisplayName
        {
            get { return HostAndPort; }
        }

        public Guid NTDSGUID
        {
            get
            {
                // Reads dsServiceName from the rootDSE (null base DN), then the objectGUID of the
                // entry that value names. Single throws unless each attribute has exactly one
                // value. The result is stored, so later reads make no LDAP call.
                if (this._ntdsGuid.Equals(Guid.Empty))
                {
                    using (var conn = this.ConnectToServer())
                    {
                        string dsServiceNameValue = conn.GetAttribute(null, "dsServiceName").AsStrings().Single();
                        byte[] objectGuidValue = conn.GetAttribute(dsServiceNameValue, "objectGUID").AsBytes().Single();

                        this._ntdsGuid = new Guid(objectGuidValue);
                    }
                }

                return this._ntdsGuid;
            }
        }

        public string ConfigDN
        {
            get
            {
                // The value is stored after the first successful read. If the lookup fails, the
                // field stays null and the next read tries again, unless ConnectToServer has
                // already recorded a failure.
                if (this._configDN == null)
                {
                    using (var conn = this.ConnectToServer())
                    {
                        var rootDSE = DirectoryUtils.GetAttributes(null, conn, new string[] { "configurationNamingContext" });
                        this._configDN = DirectoryUtils.GetSingleStringAttribute(rootDSE, "configurationNamingContext");
                    }
                }
                return this._configDN;
            }
        }

        public IList<SecurityIdentifier> MyGroups
        {
            get
            {
                // The result is not stored: each read opens and disposes a new connection and
                // returns a fresh list.
                using (var conn = this.ConnectToServer())
                {
                    return conn.GetMyGroups().ToList();
                }
            }
        }

        public enum DirectoryTypes { DOMAIN, ADAM, LDS };

        public DirectoryTypes DirectoryType
        {
            get
            {
                using (var conn = this.ConnectToServer())
                {
                    var rootDSE = DirectoryUtils.GetAttributes(null, conn, new string[] { "supportedCapabilities" });
                    string[] capabilities = DirectoryUtils.GetMultiValuedStringAttribute(rootDSE, "supportedCapabilities");
                    // Checks two capability OIDs in order. A server lacking the first is reported
                    // as DOMAIN, one with the first but not the second as ADAM, and one with both
                    // as LDS. Each read makes a new LDAP call.
                    if (Array.IndexOf(capabilities, "1.2.840.113556.1.4.1851") < 0)
                        return DirectoryTypes.DOMAIN;
                    if (Array.IndexOf(capabilities, "1.2.840.113556.1.4.1935") < 0)
                        return DirectoryTypes.ADAM;
                    return DirectoryTypes.LDS;
                }
            }
        }

        private LdapConnection ConnectToServer()
        {
            // Rethrows the stored exception object instead of retrying, so its stack trace is
            // reset to this point rather than the original failure.
            if (_lastConnectionException != null)
                throw _lastConnectionException;

            try
            {
                // The caller owns the returned connection and must dispose it, as the properties
                // above do with using.
                return DirectoryUtils.MakeConnectionToServer(this.HostAndPort);
            }
            catch (Exception ex)
            {
                _lastConnectionException = ex;
                throw;
            }
        }

        public GalteMexInstance(string hostname, int port)
            : this(hostname, port, Guid.Empty)
        {
        }

        public GalteMexInstance(string hostname, int port, Guid guid)
        {
            this.Hostname = hostname;
            this.Port = port;
            this._ntdsGuid = guid;
        }

        public override bool Equals(object obj)
        {
            var that = obj as GalteMexInstance;
            if (that == null)
                return false;

            // Two instances are equal when host names match ignoring case and ports match. The
            // NTDS GUID plays no part, so GetHashCode leaves it out as well.
            return
                this.Hostname.Equals(that.Hostname, StringComparison.OrdinalIgnoreCase)
                && this.Port.Equals(that.Port);
        }

        public override int GetHashCode()
        {
            // The hostname is hashed case-insensitively to match Equals.
            return (this.Hostname == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(this.Hostname)) ^ this.Port.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("GalteMexInstance {0}:{1}", Hostname, Port);
        }

        /// <summary>
        /// Runs lazily as an iterator: nothing is queried until enumeration starts, and the global
        /// catalog connection stays open until enumeration ends or the enumerator is disposed.
        /// </summary>
        public static IEnumerable<GalteMexInstance> GetAllInstancesInForest()
        {
            using (var gcConn = DirectoryUtils.MakeConnectionToGlobalCatalog())
            {
                string filter = "(&(objectClass=serviceConnectionPoint)(|(keywords=*cn=galtemex partition*)(keywords=*cn=galtemex partition*)))";
                // A null base DN with subtree scope searches the whole global catalog, and only
                // the two attributes used below are requested.
                var sr = new SearchRequest(null, filter, SearchScope.Subtree, new[] { "keywords", "serviceBindingInformation" });
                var resp = (SearchResponse)gcConn.SendRequest(sr);
                foreach (SearchResultEntry entry in resp.Entries)
                {
                    string[] sbi = entry.Attributes["serviceBindingInformation"].AsStrings();
                    log.DebugFormat("got SCP at {0}", entry.DistinguishedName);
                    foreach (string keyword in entry.Attributes["keywords"].AsStrings())
                        log.DebugFormat("   keyword={0}", keyword);

                    foreach (string bindingInformation in sbi)
                    {
                        log.DebugFormat("   serviceBindingInformation={0}", bindingInformation);
                        Uri bindingUri = null;
                        try
                        {
                            bindingUri = new Uri(bindingInformation);
                        }
                        catch (Exception ex)
                        {
                            // A value that is not a valid URI is logged and skipped rather than
                            // ending the enumeration.
                            log.Error("      error parsing Uri", ex);
                        }
                        // Only the ldap scheme is accepted, compared ignoring case. Other schemes
                        // such as ldaps are dropped without any log entry.
                        if (bindingUri != null && bindingUri.Scheme.Equals("ldap", StringComparison.OrdinalIgnoreCase))
                        {
                            yield return new GalteMexInstance(bindingUri.Host, bindingUri.Port);
                        }
                    }
                }
            }
        }
    }
}
