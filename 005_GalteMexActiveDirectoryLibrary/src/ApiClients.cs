/*
 * Models an API client's access policy and stores it in the directory, one entry per client under
 * CN=ApiClients,CN=GalteMex,CN=Services below the configuration DN. An ApiClient is identified by
 * either a symmetric key or a client certificate, as chosen by SymmetricCert. The SHA-1 hash of
 * those bytes is cached in Thumbprint and names the entry's CN. ApiClientsCollection turns clients
 * into XML with XmlSerializer and writes that XML as the binary galtemexApiClientPolicy attribute
 * through the configuration set's LDAP connection. Lookups hash the supplied bytes to build the
 * DN, read and deserialise the policy, then check the stored bytes against the supplied ones.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Serialization;

namespace GalteMex.ActiveDirectory.Library
{
    /// <summary>
    /// Pairs an optional group identifier with the action to take on it; group may be null.
    /// </summary>
    public class GroupAction
    {
        public Guid? group;
        public GroupActionType action;
    }

    [Serializable]
    public class ApiClient : IEquatable<ApiClient>, ICloneable
    {
        /// <summary>
        /// Cached hash of whichever bytes identify the client; each setter that can change those
        /// bytes resets it to null so the next Thumbprint read recomputes it.
        /// </summary>
        [XmlIgnore]
        SHA1 _thumbprint = null;

        [XmlIgnore]
        byte[] _clientCertificate = null;

        /// <summary>
        /// Raw certificate bytes that serve as the identity only when SymmetricCert is false; the
        /// ThumbprintSha1 methods parse them as an X.509 certificate in that mode.
        /// </summary>
        public byte[] ClientCertificate
        {
            get 
            {   
                return _clientCertificate;	
            }
            set 
            {
                _clientCertificate = value;
                _thumbprint = null;
            }
        }

        [XmlIgnore]
        byte[] _symmetricKey = null;

        /// <summary>
        /// Key bytes that identify the client when SymmetricCert is true; they are written into the
        /// serialised policy but masked in ToString.
        /// </summary>
        public byte[] SymmetricKey
        {
            get
            {
                return _symmetricKey; 
            }
            set
            {
                _symmetricKey = value;
                _thumbprint = null;
            }
        }
        
        public bool AllowAuthenticationCalls { get; set; }
        public bool AllowManagementCalls { get; set; }
        [XmlIgnore]
        bool _symmetricCert = false;

        public bool SymmetricCert
        {
            get
            {
                return _symmetricCert;
            }
            set
            {
                _symmetricCert = value;
                // Switching mode changes which bytes the cached hash must come from.
                _thumbprint = null;
            }
        }
        public string SymmetricName { get; set; }
        public bool AllowUserAdLookup { get; set; }
        public string TokensPartitionToIsolateIn { get; set; }
        /// <summary>
        /// Lazily hashes ClientCertificate or SymmetricKey, depending on SymmetricCert, in one
        /// TransformFinalBlock call, so Hash holds the finished digest. It throws
        /// InvalidOperationException when the bytes for the current mode are null, and XmlIgnore
        /// keeps the hash object out of the XML.
        /// </summary>
        [XmlIgnore]
        public SHA1 Thumbprint {
            get {
                if (_thumbprint == null) {
                    if (!SymmetricCert) {
                        if (ClientCertificate == null) {
                            throw new InvalidOperationException("ClientCertificate is null");
                        }

                        _thumbprint =  Utils.getBestSHA1();
                        _thumbprint.TransformFinalBlock(ClientCertificate, 0, ClientCertificate.Length);
                    } else {
                        if (SymmetricKey == null) {
                            throw new InvalidOperationException("SymmetricKey is null");
                        }

                        _thumbprint = Utils.getBestSHA1();
                        _thumbprint.TransformFinalBlock(SymmetricKey, 0, SymmetricKey.Length);

                    }
                }
                return _thumbprint; 
            }
        }

        /// <summary>
        /// New clients default to symmetric-key mode with authentication calls and user lookups
        /// allowed and management calls denied; the key stays null until set, so Thumbprint throws
        /// until then.
        /// </summary>
        public ApiClient()
        {
            // Default settings
            SymmetricKey = null;
            AllowAuthenticationCalls = true;
            AllowManagementCalls =false;
            SymmetricCert = true;
            SymmetricName = "";
            AllowUserAdLookup = true;
        }

        public override string ToString()
        {
            // SymmetricKey is shown only as "****" or "null", while the certificate bytes are
            // printed in hex.
            return String.Format("ApiClient; ClientCertificate: {0}, AllowAuthenticationCalls: {1}, AllowManagementCalls: {2}, " +
                                   "AllowUserAdLookup: {3}, TokensPartitionToIsolateIn: {4}, SymmetricCert: {5}, SymmetricName: {6}, " +
                                   "SymmetricKey: {7}", 
                                   ClientCertificate.ToHexString(), AllowAuthenticationCalls, AllowManagementCalls, 
                                   AllowUserAdLookup, TokensPartitionToIsolateIn, SymmetricCert, SymmetricName ?? "", SymmetricKey == null ? "null" : "****");
        }

        /// <summary>
        /// Identity equality only: two clients are equal when they use the same mode and identical
        /// bytes for that mode, whatever their permission flags, name or partition.
        /// </summary>
        public bool Equals(ApiClient other)
        {
            if (other == null)
                return false;
            if(ReferenceEquals(this,other))
                return true;
            if (other.SymmetricCert != SymmetricCert)
                return false;
            if(SymmetricCert)
                return other.SymmetricKey.BytesEqual(SymmetricKey);

            return other.ClientCertificate.BytesEqual(ClientCertificate);
        }
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // Requires an exact type match, so an instance of a subclass never equals an
            // ApiClient.
            if (obj.GetType() != typeof(ApiClient))
                return false;
            return Equals((ApiClient)obj);
        }
        /// <summary>
        /// Follows the same rule as Equals, hashing the hex form of the current mode's bytes, or
        /// returning 0 when those bytes are null.
        /// </summary>
        public override int GetHashCode()
        {
            if(SymmetricCert) {
                if (SymmetricKey == null)
                    return 0;
                return SymmetricKey.ToHexString().GetHashCode();
            }

            if (ClientCertificate == null)
                return 0;
            return ClientCertificate.ToHexString().GetHashCode();
        }

        object ICloneable.Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// MemberwiseClone is shallow: the copy shares the key and certificate arrays and any
        /// cached hash object with the original, so changing array contents affects both.
        /// </summary>
        public ApiClient Clone()
        {
            return (ApiClient)this.MemberwiseClone();
        }

        /// <summary>
        /// Certificate mode parses ClientCertificate and returns X509Certificate2.Thumbprint;
        /// symmetric mode hex-encodes the cached Thumbprint hash of the key.
        /// </summary>
        public string ThumbprintSha1WithoutSpaces()
        {
            string thumb = "";
            if (!SymmetricCert)
            {
                // Use x.509 methods where possible as I already know they work
                X509Certificate2 x509 = new X509Certificate2(ClientCertificate);
                thumb = x509.Thumbprint;
            }
            else
            {
                thumb = this.Thumbprint.Hash.ToHexString();
            }
            return thumb;
        }

        /// <summary>
        /// Same choice of source as the method above, but formatted with spaces between hex bytes.
        /// </summary>
        public string ThumbprintSha1WithSpaces()
        {
            string thumb = "";
            if (!SymmetricCert)
            {
                // Use x.509 methods where possible as I already know they work
                X509Certificate2 x509 = new X509Certificate2(ClientCertificate);
                thumb = x509.ThumbprintSha1WithSpaces();
            }
            else
            {
                thumb = this.Thumbprint.Hash.ToHexStringWithSpaces();
            }
            return thumb;
        }
    }

    public class ApiClientsCollection : IEnumerable<ApiClient>
    {
        /// <summary>
        /// Supplies the LDAP connection and the ConfigurationDN from which every request here is
        /// built.
        /// </summary>
        GalteMexConfigurationSet _configSet;
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ApiClientsCollection));
        internal ApiClientsCollection(GalteMexConfigurationSet configSet)
        {
            this._configSet = configSet;
        }

        /// <summary>
        /// Runs a one-level search for galtemexApiClient objects directly under the ApiClients
        /// container, fetching only the policy attribute. Because this is an iterator, the search
        /// is sent on the first MoveNext rather than on the call. An entry whose policy cannot be
        /// read or deserialised is logged and skipped, and the enumeration continues.
        /// </summary>
        public IEnumerator<ApiClient> GetEnumerator()
        {
            SearchRequest request = new SearchRequest(
                String.Format("CN=ApiClients,CN=GalteMex,CN=Services,{0}", _configSet.ConfigurationDN),
                "(objectClass=galtemexApiClient)",
                SearchScope.OneLevel,
                "galtemexApiClientPolicy");

            SearchResponse response = (SearchResponse)_configSet.Connection.SendRequest(request);
            foreach (SearchResultEntry entry in response.Entries)
            {
                ApiClient client = null;
                try
                {
                    client = DeserialiseClient(DirectoryUtils.GetSingleBinaryAttribute(entry, "galtemexApiClientPolicy"));
                }
                catch (Exception e)
                {
                    log.Error("Error deserializing ApiClient", e);
                }

                if (client != null)
                {
                    yield return client;
                }
            }
        }

        public ApiClient GetClient(X509Certificate2 cert)
        {
            return GetClient(cert.RawData);
        }

        /// <summary>
        /// Finds a client by the exact bytes of its certificate or symmetric key: it hashes them to
        /// form the DN, reads the policy stored there, then requires the stored bytes for the
        /// stored mode to equal certData. A missing entry or missing attribute is logged and gives
        /// null; other errors propagate.
        /// </summary>
        private ApiClient GetClient(byte[] certData)
        {
            String dn = GetDnByCertHash(certData);

            try
            {
                ApiClient client = DeserialiseClient(DirectoryUtils.GetSingleBinaryAttribute(DirectoryUtils.GetAttributes(dn, _configSet.Connection, "galtemexApiClientPolicy"), "galtemexApiClientPolicy"));

                // The DN comes only from a hash, so this full comparison confirms the stored
                // identity is exactly certData, throwing ApiClientCertificateDoesntMatchHash
                // otherwise.
                if(client.SymmetricCert) {
                    if(!(client.SymmetricKey.BytesEqual(certData) )) {
                        throw new ApiClientCertificateDoesntMatchHash(dn);
                    }
                } else {
                    if (!(client.ClientCertificate.BytesEqual(certData)))
                    {
                        throw new ApiClientCertificateDoesntMatchHash(dn);
                    }
                }

                return client;
            }
            catch (ObjectNotFound)
            {
                log.WarnFormat("GetClient: ObjectNotFound ({0})", dn);
                return null;
            }
            catch (AttributeMissing)
            {
                log.WarnFormat("GetClient: AttributeMissing ({0})", dn);
                return null;
            }
        }

        private static ApiClient DeserialiseClient(byte[] bytes)
        {
            XmlSerializer ser = new XmlSerializer(typeof(ApiClient));
            XmlReaderSettings settings = new XmlReaderSettings();
            // Policies come from directory data, so DTDs are refused and no resolver is set, which
            // blocks entity expansion and external fetches while parsing.
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            using (XmlReader reader = XmlReader.Create(new MemoryStream(bytes, false), settings))
            {
                return (ApiClient)ser.Deserialize(reader);
            }
        }

        
        private string GetDnByCertHash(byte[] certData)
        {
            // Uses a fresh hash object per call; TransformFinalBlock over the whole array
            // completes the hash, so the overload below can read Hash.
            SHA1 maybeNonSha1 = Utils.getBestSHA1();
            maybeNonSha1.TransformFinalBlock(certData, 0, certData.Length);


            return GetDnByCertHash(maybeNonSha1);
        }

        /// <summary>
        /// A SHA-1 hash is 20 bytes. Its hex form becomes the CN, giving "CN=Thumbprint SHA1
        /// &lt;hex&gt;,CN=ApiClients,CN=GalteMex,CN=Services," followed by ConfigurationDN.
        /// </summary>
        private string GetDnByCertHash(SHA1 certThumbprint)
        {
            return String.Format("CN=Thumbprint SHA1 {0},CN=ApiClients,CN=GalteMex,CN=Services,{1}",
                certThumbprint.Hash.ToHexString(), _configSet.ConfigurationDN);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Serialises the whole client, then creates the entry at the DN named by its Thumbprint,
        /// with the policy as a binary attribute. Thumbprint throws before anything is sent if the
        /// key or certificate for the mode is null, and an LDAP add fails when an entry already
        /// exists at that DN.
        /// </summary>
        public void Add(ApiClient client)
        {
            XmlSerializer ser = new XmlSerializer(typeof(ApiClient));
            MemoryStream ms = new MemoryStream();
            ser.Serialize(ms, client);

            AddRequest request = new AddRequest(
                GetDnByCertHash(client.Thumbprint),
                "galtemexApiClient");
            request.Attributes.Add(new DirectoryAttribute("galtemexApiClientPolicy", ms.ToArray()));

            _configSet.Connection.SendRequest(request);
        }

        public void Update(ApiClient client)
        {
            XmlSerializer ser = new XmlSerializer(typeof(ApiClient));
            MemoryStream ms = new MemoryStream();
            ser.Serialize(ms, client);

            // GetClient's result is unused; the call is here for its check that the stored
            // identity equals the client's bytes, which throws ApiClientCertificateDoesntMatchHash
            // on a mismatch before the policy is replaced.
            if (client.SymmetricCert)
            {
                GetClient(client.SymmetricKey);
            }
            else
            {
                GetClient(client.ClientCertificate);
            }

            // Replace overwrites the whole policy attribute with the new XML, so every saved field
            // comes from this client object.
            ModifyRequest request = new ModifyRequest(
                GetDnByCertHash(client.Thumbprint),
                DirectoryAttributeOperation.Replace,
                "galtemexApiClientPolicy",
                ms.ToArray());
            _configSet.Connection.SendRequest(request);
        }

        public void Remove(ApiClient client)
        {
            // Deletes by DN alone, so any client with the same mode and bytes, and hence the same
            // Thumbprint, removes the same entry.
            DeleteRequest request = new DeleteRequest(GetDnByCertHash(client.Thumbprint));
            _configSet.Connection.SendRequest(request);
        }
    }
}
