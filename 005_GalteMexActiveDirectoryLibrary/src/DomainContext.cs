using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices.Protocols;
using System.ComponentModel;

namespace GalteMex.ActiveDirectory.Library
{
    /// <summary>
    /// This file contains the class model for the data in the directory - which servers belong to which domains
    /// and related properties
    /// </summary>
    public class DomainContext : IDisposable, INotifyPropertyChanged, IDomainContext
    {
        // common log for all class instances
        private static log4net.ILog log = log4net.LogManager.GetLogger(typeof(DomainContext));

        // domain (controller) which this context represents
        private readonly string domainControllerDNS;
        /// <summary>
        /// Null for contexts built from a domain controller name until LoadNames fills it.
        /// </summary>
        private string domainDNS;
        private readonly string domainDN;
        private byte[] domainGUID; // needs to be a THREAD SAFE byte[]

        // thread safe LDAP connection to the domain - internal
        private LdapConnection _conn;

        // retrieve and cache the otherWellKnownObjects attribute in this context
        private DirectoryAttribute OtherWellKnownObjects
        {
            get
            {
                // Fetched at most once until the AdminInstance setter resets it to null after a
                // change.
                if (_otherWellKnownObjects == null)
                {
                    SearchResultEntry rootsAttr = DirectoryUtils.GetAttributes(domainDN, GetConnectionToDC(), "otherWellKnownObjects");
                    _otherWellKnownObjects = rootsAttr.Attributes["otherWellKnownObjects"];
                    log.Debug("retrieved otherWellKnownObjects");
                }

                return _otherWellKnownObjects;
            }
        }
        private DirectoryAttribute _otherWellKnownObjects;

        // exception which occured meanwhile and should have blocked the connection. This allows us to incrementally maintain the connection
        // and reopen it if needed, or, indicate why it is not open at the moment, without having to call ldap all the time
        private Exception _lastConnectionException;

        //
        // constructors
        //

        /// <summary>
        /// creates a domain context from specific domain controller / domain
        /// </summary>
        /// <param name="domainControllerDNS"></param>
        /// <param name="domainDN"></param>
        public DomainContext(string domainControllerDNS, string domainDN)
        {
            log.DebugFormat("DomainContext connecting to {0} {1}", domainControllerDNS, domainDN);
            
            this.domainControllerDNS = domainControllerDNS;
            this.domainDN = domainDN;
            // This connection is kept, so GetConnectionToDC never needs domainDNS for this
            // context.
            _conn = DirectoryUtils.MakeConnectionToServer(domainControllerDNS);

            // the above will throw an exception if not succeeded
            // retrieve the domain GUID and the well-known objects
            SearchResultEntry rootsAttr = DirectoryUtils.GetAttributes(domainDN, _conn, "objectGUID", "otherWellKnownObjects");
            // objectGUID is single-valued; its 16 bytes back DomainGUID.
            domainGUID = (byte[])rootsAttr.Attributes["objectGUID"].GetValues(typeof(byte[]))[0];

            // cache
            _otherWellKnownObjects = rootsAttr.Attributes["otherWellKnownObjects"];
            
            log.DebugFormat("  retrieved guid={0}", new Guid(domainGUID));
        }

        /// <summary>
        /// Creates a domain context which represents the default domain of the running process - for when dealing with forest objects which is binding in GalteMex library.
        /// </summary>
        public DomainContext()
        {
            log.DebugFormat("DomainContext connecting to local (default) domain");

            _conn = DirectoryUtils.MakeConnectionToDefaultDomain();
            
            // the above will throw an exception if not succeeded
            // retrieve the domain controller DNS name and the domain DN
            SearchResultEntry rootsAttr = DirectoryUtils.GetAttributes(null, _conn, "dnsHostName", "defaultNamingContext");
            
            domainControllerDNS = DirectoryUtils.GetSingleStringAttribute(rootsAttr, "dnsHostName");
            domainDN = DirectoryUtils.GetSingleStringAttribute(rootsAttr, "defaultNamingContext");

            log.DebugFormat("  DNS={0} DN={1}", domainControllerDNS, domainDN);

            SearchResultEntry details = DirectoryUtils.GetAttributes(domainDN, _conn, new string[] {"objectGUID", "otherWellKnownObjects"});

            domainGUID = (byte[])details.Attributes["objectGUID"].GetValues(typeof(byte[]))[0];
            _otherWellKnownObjects = details.Attributes["otherWellKnownObjects"];

            log.DebugFormat("  retrieved guid={0}", new Guid(domainGUID));
        }

        /// <summary>
        /// constructor for when we get the domain information by search, 
        /// for example when enumerating domains of a domain
        /// </summary>
        /// <param name="domainDNS"></param>
        /// <param name="domainDN"></param>
        /// <param name="netbiosName"></param>
        /// <param name="domainGUID"></param>
        private DomainContext(string domainDNS, string domainDN, string netbiosName, byte[] domainGUID)
        {
            // Built without a connection or a cached otherWellKnownObjects. The first directory
            // access connects by DNS name, and domainControllerDNS stays null.
            this.domainDNS = domainDNS;
            this.domainDN = domainDN;
            this.netbiosName = netbiosName;
            this.domainGUID = domainGUID;

            log.DebugFormat("DomainContext from search result {0} {1} {2} {3}", domainDNS, domainDN, netbiosName, new Guid(domainGUID));
        }


        //
        // other methods
        //

        // thread safe - returns a thread safe ldap connection
        // however be advised: the thread safety applies to CONNECTED CONNECTIONS. therefore
        // use them in the SAME THREAD CONTEXT, and close them well before any other thread does.
        private LdapConnection GetConnectionToDC()
        {
            // has the connection failed recently? In that case, re-provide the exception occosioned then
            // as we don't want to load the DC.
            if (_lastConnectionException != null)
            {
                // After one failure, every later call rethrows that same exception without
                // retrying. A new context is needed to try again.
                throw _lastConnectionException;
            }

            try
            {
                // make sure the connection is established
                if (_conn == null)
                    _conn = DirectoryUtils.MakeConnectionToDomain(domainDNS);

                // A connection is created here only for search-built contexts or after Dispose
                // cleared it.
                return _conn;
            }
            catch (Exception e)
            {
                _lastConnectionException = e; // attempt once, then if that fails - bail out
                throw;
            }
        }


        /// <summary>
        /// extremely simple, yet synchrounous method to check whether the logged in domain user
        /// is authenticated to change otherWellKnownObjects, i.e. is a DOMAIN ADMIN in this domain.
        /// </summary>
        /// <returns></returns>
        public bool AmDomainAdmin
        {
            get
            {
                // Queried on every read. The user counts as admin exactly when
                // otherWellKnownObjects is listed as writable on the domain object.
                DirectoryAttribute allowedAttrs = DirectoryUtils.GetAttributes(domainDN, GetConnectionToDC(), "allowedAttributesEffective").Attributes["allowedAttributesEffective"];

                foreach (string val in allowedAttrs.AsStrings())
                {
                    if (val.Equals("otherWellKnownObjects", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// GetAllDomainsInForest
        /// </summary>
        /// <returns>a collection of <type>DomainContext</type> representing domains in the connected (default) domain forest</returns>
        public static ICollection<DomainContext> GetAllDomainsInForest()
        {
            // The global catalog connection is used only for objectGUID reads. The default-domain
            // connection reads configuration and crossRefs. Both are disposed on return, and the
            // returned contexts hold no connection.
            using (LdapConnectionWithLogging connToGlobalCatalog = DirectoryUtils.MakeConnectionToGlobalCatalog())
            {
                using (LdapConnectionWithLogging connToGlobalCatalog2 = DirectoryUtils.MakeConnectionToDefaultDomain())
                {
                    // read the configuration NC from the default domain
                    SearchResultEntry rootsAttr = DirectoryUtils.GetAttributes(null, connToGlobalCatalog2, "configurationNamingContext");
                    string configurationDN = DirectoryUtils.GetSingleStringAttribute(rootsAttr, "configurationNamingContext");
                    log.DebugFormat("GetAllDomainsInForest: ConfigurationDN={0}", configurationDN);

                    // find the crossRefContainer child (there should only be one)
                    SearchRequest getContainerSearchReq = new SearchRequest(configurationDN,
                        "(&(objectClass=crossRefContainer))",
                        SearchScope.Subtree, "distinguishedName");
                    SearchResponse getContainerSearchResp = (SearchResponse)connToGlobalCatalog2.SendRequest(getContainerSearchReq);
                    // Anything other than exactly one container aborts the enumeration.
                    if (getContainerSearchResp.Entries.Count != 1)
                        throw new GalteMexActiveDirectoryException("crossRefContainer search returned {0} results", getContainerSearchResp.Entries.Count);

                    string crossRefDN = getContainerSearchResp.Entries[0].DistinguishedName;
                    log.DebugFormat("GetAllDomainsInForest: crossRefDN={0}", crossRefDN);

                    // find all domains in the forest
                    SearchRequest searchReq = new SearchRequest(crossRefDN,
                        "(systemflags:1.2.840.113556.1.4.804:=2)",// KB321042
                        SearchScope.OneLevel, "nCName", "dnsRoot", "nETBIOSName");

                    // The 1.2.840.113556.1.4.804 matching rule is a bitwise OR test. Only
                    // crossRefs with bit value 2 set in systemFlags come back, one level below the
                    // container.
                    SearchResponse searchResp = (SearchResponse)connToGlobalCatalog2.SendRequest(searchReq);

                    List<DomainContext> ret = new List<DomainContext>();
                    foreach (SearchResultEntry res in searchResp.Entries)
                    {
                        // Got a domain
                        string domainDN = DirectoryUtils.GetSingleStringAttribute(res, "nCName");
                        string domainDnsName = DirectoryUtils.GetSingleStringAttribute(res, "dnsRoot");
                        string domainNetbiosName = DirectoryUtils.GetSingleStringAttribute(res, "nETBIOSName");

                        // One extra directory read per domain found.
                        byte[] domainGuidBin = DirectoryUtils.GetSingleBinaryAttribute(
                            DirectoryUtils.GetAttributes(domainDN, connToGlobalCatalog, "objectGUID"),
                            "objectGUID");

                        ret.Add(new DomainContext(domainDnsName, domainDN, domainNetbiosName, domainGuidBin));
                    }

                    return ret;
                }
            }
        }

        // IDisposable
        void IDisposable.Dispose()
        {
            // The connection is dropped, but a later call to GetConnectionToDC can open a new one.
            if (_conn != null)
            {
                _conn.Dispose();
                _conn = null;
            }

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// THE admin point for this domain.
        /// </summary>
        public GalteMexInstance AdminInstance
        {
            get
            {
                string adminPointDN;

                // find the child by GUID, preferring the new name, before trying the old name for backwards compatibility
                var foundScp = DirectoryUtils.GetWellKnownObject(OtherWellKnownObjects,
                    Constants.GALTEMEX_WKGUID_DOMAIN_TO_SCP, out adminPointDN);
                // Falls back to the older GUID only when the current one has no entry.
                if (!foundScp)
                    foundScp = DirectoryUtils.GetWellKnownObject(OtherWellKnownObjects,
                        Constants.OLD_GALTEMEX_WKGUID_DOMAIN_TO_SCP, out adminPointDN);

                if (foundScp)
                {
                    LdapConnection connToDC = GetConnectionToDC();
                    // The connection is shared by this context, so referral chasing is restored in
                    // finally even on failure.
                    var savedChasingOptions = connToDC.SessionOptions.ReferralChasing;
                    try
                    {
                        // always access the SCP with referrral chasing on!! since it might be in a remote NC
                        // to the one we logged into. Change only within this code section though - expected to do concurrent
                        // ldap activity even in multi-domain processes
                        connToDC.SessionOptions.ReferralChasing = ReferralChasingOptions.All;

                        DirectoryAttribute bindingInfo = DirectoryUtils.GetAttributes(adminPointDN, connToDC, "serviceBindingInformation")
                            .Attributes["serviceBindingInformation"];
                        foreach (string uriStr in bindingInfo.GetValues(typeof(string)))
                        {
                            log.Debug("serviceBindingInformation:  " + uriStr);
                            if (uriStr.StartsWith("ldap://", StringComparison.OrdinalIgnoreCase))
                            {
                                // A binding without an explicit port gets the scheme's default
                                // from Uri.
                                Uri uri = new Uri(uriStr);
                                return new GalteMexInstance(uri.Host, uri.Port);
                            }
                        }
                    }
                    catch (ObjectNotFound e)
                    {
                        // might be that the wellknown object GUID object existed at one time but was subsequently deleted.
                        // this should be treated as the same as "no scp at all.circumstances can arrive from a few ways"
                        // for example, the wkguid on a different NC is still pointing to our deleted SCP.
                        log.Error("SCP not found - possibly deleted?", e);
                    }
                    finally
                    {
                        connToDC.SessionOptions.ReferralChasing = savedChasingOptions;
                    }
                }

                throw new DomainWithoutSCP();
            }
            set
            {
                log.DebugFormat("SetAdminServer: {0}", value);
                // Checked before any write; this costs one directory query.
                if (!this.AmDomainAdmin)
                    throw new NeedToBeDomainAdmin();

                using (LdapConnectionWithLogging conn = DirectoryUtils.MakeConnectionToGlobalCatalog())
                {
                    // Setting writes, and null removes, only the current GUID's entry. An
                    // older-GUID entry stays untouched, and the getter can still fall back to it.
                    if (value != null)
                    {
                        // find the serverName object by querying for a keywords=<NTDS-GUID> on the GC
                        string filter = "(keywords=" + value.NTDSGUID.ToString("D") + ")";
                        SearchRequest searchReq = new SearchRequest(null, filter, SearchScope.Subtree, "objectGUID");
                        SearchResponse searchResp = (SearchResponse)conn.SendRequest(searchReq);

                        // Unless the GC gives exactly one match, the domain's own DC is searched,
                        // and its results replace the GC results.
                        if (searchResp.Entries.Count != 1)
                        {
                            // no results - try the local domain - can't modify incases where the GC is missing some results.

                            log.DebugFormat("searchResp.Entries.Count == {0}, attempting search in local DC", searchResp.Entries.Count);
                            searchReq = new SearchRequest(domainDN, filter, SearchScope.Subtree, "objectGUID");
                            searchResp = (SearchResponse)GetConnectionToDC().SendRequest(searchReq);
                        }

                        if (searchResp.Entries.Count == 0)
                        {
                            throw new ServersSCPNotFound(value.ToString());
                        }
                        else if (searchResp.Entries.Count > 1)
                        {
                            throw new ServerWithMultipleSCPs(value.ToString(), searchResp.Entries);
                        }
                        else
                        {
                            // The found server object's DN is stored as the well-known object for
                            // the current GUID.
                            SDSP.UpdateWKGUIDS(GetConnectionToDC(), domainDN, Constants.GALTEMEX_WKGUID_DOMAIN_TO_SCP,
                                null, searchResp.Entries[0].DistinguishedName);
                        }
                    }
                    else
                    {
                        // null's there, unset our well-known GUID (the only one this class is supposed to alter!)
                        SDSP.UpdateWKGUIDS(GetConnectionToDC(), domainDN, null,
                            new Guid[] { Constants.GALTEMEX_WKGUID_DOMAIN_TO_SCP }, null);
                    }

                    // invalidate
                    _otherWellKnownObjects = null;

                    // Raised after the cache is cleared, so handlers reading AdminInstance see the
                    // new value.
                    NotifyPropertyChanged("AdminInstance");
                }
            }
        }

        /// <summary>
        /// NetbiosName
        /// </summary>
        public string NetbiosName
        {
            get
            {
                // Contexts from GetAllDomainsInForest already have this, so only DC-built contexts
                // hit the directory here.
                if (netbiosName == null)
                {
                    LoadNames();
                }
                return netbiosName;
            }
        }
        

        private string netbiosName;

        /// <summary>
        /// DnsName
        /// </summary>
        public string DnsName
        {
            get
            {
                if (domainDNS == null)
                {
                    LoadNames();
                }
                return domainDNS;
            }
        }

        public override string ToString()
        {
            // May perform directory queries through LoadNames, and can throw.
            return String.Format("DomainContext ({0} | {1})", NetbiosName, DnsName);
        }

        /// <summary>
        /// Loaded on demand. Not always needed  (say, in large installations, performing only some one-off operations invocations)
        /// </summary>
        private void LoadNames()
        {
            log.Debug("LoadNames");

            // to load the names - map the DN to CrossRef container and search for netbiosname and dns attributes
            SearchResultEntry rootsAttr = DirectoryUtils.GetAttributes(null, GetConnectionToDC(), "configurationNamingContext");
            string configurationDN = DirectoryUtils.GetSingleStringAttribute(rootsAttr, "configurationNamingContext");
            log.DebugFormat("LoadNames: configurationDN={0}", configurationDN);

            // The DN is escaped because DNs may contain characters such as parentheses that carry
            // meaning in a filter.
            SearchRequest searchReq = new SearchRequest(configurationDN,
                "(&(objectClass=crossRef)(nCName=" + Utils.EscapeLdapFilterValue(domainDN) + "))",
                SearchScope.Subtree, "netbiosName", "dnsRoot");

            SearchResponse searchResp = (SearchResponse)GetConnectionToDC().SendRequest(searchReq);
            // The domain must map to exactly one crossRef; otherwise nothing is cached and the
            // next access tries again.
            if (searchResp.Entries.Count != 1)
                throw new GalteMexActiveDirectoryException("domainSearch search returned {0} results", searchResp.Entries.Count);

            netbiosName = DirectoryUtils.GetSingleStringAttribute(searchResp.Entries[0], "netbiosName");
            domainDNS = DirectoryUtils.GetSingleStringAttribute(searchResp.Entries[0], "dnsRoot");

            log.DebugFormat("LoadNames: _netbiosName={0} domainDNS={1}", netbiosName, domainDNS);
        }

        /// <summary>
        /// the DomainGUID of the domain
        /// </summary>
        public Guid DomainGUID
        {
            // Returns a new Guid built from the stored 16 bytes on each call.
            get { return new Guid(domainGUID); }
        }

        /// <summary>
        /// The domain DN string
        /// </summary>
        public string DomainDN
        {
            get { return domainDN; }
        }

        /// <summary>
        /// Is the domain enabled to run GalteMex? Is there a configuration partition replicating the domain NC?
        /// </summary>
        public bool IsEnabledForGalteMex
        {
            get {
                // Each read resolves the admin point and opens a configuration set. Failures other
                // than the two caught ones, such as connection errors, propagate.
                try
                {
                    using (GalteMexConfigurationSet configSet = new GalteMexConfigurationSet(AdminInstance))
                    {
                        // ignore the value - just test the exception
                        var first = configSet.GetFirstPartitionForDomain(this);
                        log.DebugFormat("{0}: linked partition: {1}", domainDN, first);
                        return true;
                    }
                }
                catch (DomainNotMappedToPartition)
                {
                    return false;
                }
                catch (DomainWithoutSCP)
                {
                    return false;
                }
            }
        }

        // NOTIFYPROPERTY & NOTIFYPROPERTYCHANGED
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }
}
