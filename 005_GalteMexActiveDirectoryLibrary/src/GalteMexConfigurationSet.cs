/*
 * Wraps one LDAP connection to a directory server and reads and writes objects under that server's
 * configuration naming context: settings blobs, the installation key pair, license data and
 * status, application partitions, domain-to-partition mappings and server instances. The
 * constructor opens the connection and reads the configuration naming context, and every DN built
 * later is appended to that value. Each property or method sends its own requests on the shared
 * connection and caches nothing between calls. A reference count starting at one lets several
 * holders share the object, and the last DecRef disposes the connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.DirectoryServices.Protocols;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using Novell.Directory.Ldap.Utilclass;
using GalteMex.ActiveDirectory.Library.Licensing;
using System.Collections;
using log4net;
using System.DirectoryServices.AccountManagement;

namespace GalteMex.ActiveDirectory.Library {
    /// <summary>
    /// This holds the configuration partition of the instance
    /// It is disposable, and the dispose needs to be called to release any connection to the server it may have.
    /// </summary>
    public class GalteMexConfigurationSet: GalteMexPartitionBase, IDisposable {
		/// <summary>
		/// One logger is shared by all instances of the class.
		/// </summary>
		static log4net.ILog log = log4net.LogManager.GetLogger(typeof(GalteMexConfigurationSet));

        /// <summary>
        /// Connects to the instance's host and port with a null credential, as the single-string
        /// constructor also does.
        /// </summary>
        public GalteMexConfigurationSet(GalteMexInstance server) : this(server.HostAndPort) { }
        public GalteMexConfigurationSet(String adamHostAndPort, String username, String password) : this(adamHostAndPort, new NetworkCredential(username, password)) { }
		public GalteMexConfigurationSet(String adamHostAndPort) : this(adamHostAndPort, null) { }

		/// <summary>
		/// Starts at one to stand for the creator's reference, so the creator needs no AddRef of
		/// its own.
		/// </summary>
		int refcount = 1;
        /// <summary>
        /// Every public constructor chains here, and a null credential is passed on unchanged to
        /// MakeConnectionToServer.
        /// </summary>
        GalteMexConfigurationSet(String adamHostAndPort, NetworkCredential cred) {
			this.HostAndPort = adamHostAndPort;
			this.conn = DirectoryUtils.MakeConnectionToServer(adamHostAndPort, cred);

			log.DebugFormat("GalteMexConfigurationSet @ {0}", adamHostAndPort);

			// configurationNamingContext is read with a null base DN, and its value becomes both
			// the base class partitionDN and ConfigurationDN.
			SearchResultEntry result = DirectoryUtils.GetAttributes(null, conn, new String[] { "configurationNamingContext" });
			this.partitionDN = this.ConfigurationDN = DirectoryUtils.GetSingleStringAttribute(result, "configurationNamingContext");
			
			log.DebugFormat("GalteMexConfigurationSet ConfigurationDN={0}", this.ConfigurationDN);

			// The check keeps the group lookup from running at all unless debug logging is on.
			if (log.IsDebugEnabled) {
			    foreach (SecurityIdentifier ident in this.conn.GetMyGroups()) {
			        log.DebugFormat("logged in with SID {0}", ident);
			    }
			}
		}

		/// <summary>
		/// NewPartition, GetInstances and SetFirstPartitionForDomain call this before doing any
		/// work.
		/// </summary>
		public void ThrowIfNotEnterpriseAdmin() {
			if (!conn.AmEnterpriseAdmin()) {
				throw new NeedToBeGalteMexAdmin();
			}
		}

		public LdapConnection Connection { get { return conn; } }
		public string HostAndPort { get; private set; }
		public String ConfigurationDN { get; private set; }
		/// <summary>
		/// explodeDN(true) drops the attribute type labels, and the last component is taken; for
		/// "CN=Configuration,CN={abc}" the parts are "Configuration" and "{abc}", giving "{abc}".
		/// </summary>
		public String ConfigurationSetGUID { get { String[] comps = new DN(this.ConfigurationDN).explodeDN(true); return comps[comps.Length - 1]; } }

		public override string ToString() { return String.Format("GalteMexConfigurationSet ({0})", this.HostAndPort); }
		
		public void AddRef() { Interlocked.Increment(ref this.refcount); }
		/// <summary>
		/// Disposes the connection when the count reaches zero, so each AddRef needs a matching
		/// DecRef.
		/// </summary>
		public void DecRef() { if (Interlocked.Decrement(ref this.refcount) == 0) this.Dispose(); }

		/// <summary>
		/// Nulling conn after disposing it makes any later Dispose call skip the connection.
		/// </summary>
		public void Dispose() {
			if (this.conn != null) {
				this.conn.Dispose();
				this.conn = null;
			}
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// A missing key object or attribute is logged and yields null, and
		/// InstallationCertificateHash relies on that null.
		/// </summary>
		public byte[] InstallationCertificate {
			get {
				String dn = String.Format("CN=Installation Keypair,CN=Keys,CN=GalteMex,CN=Services,{0}", this.ConfigurationDN);
				try {
					return DirectoryUtils.GetSingleBinaryAttribute(DirectoryUtils.GetAttributes(dn, conn, "galtemexPublicKey"), "galtemexPublicKey");
				} catch (ObjectNotFound) {
					log.WarnFormat("InstallationCertificate: ObjectNotFound ({0})", dn);
					return null;
				} catch (AttributeMissing) {
					log.WarnFormat("InstallationCertificate: AttributeMissing ({0})", dn);
					return null;
				}
			}
		}

		/// <summary>
		/// If the single value is not a byte array, the cast throws and the value is converted from
		/// a string with Encoding.Default instead. No value or several values give null, and so
		/// does any exception, so a caller cannot tell a missing setting from a failed read.
		/// </summary>
		public byte[] GetPublicSetting(String item) {
			String dn = String.Format("CN={0},CN=GalteMex,CN=Services,{1}", item, ConfigurationDN);
			try {
				DirectoryAttribute da = DirectoryUtils.GetAttributes(dn, conn, "galtemexBlob").Attributes["galtemexBlob"];
				if (da.Count == 1)
					try {
						return (byte[])da[0];
					} catch {
						return Encoding.Default.GetBytes((String)(da[0]));
					}
				return null;
			} catch (Exception) {
				return null;
			}
		}

		/// <summary>
		/// Reads the same blob as text. It is split into lines on CR and LF, dropping empty lines,
		/// and each line into fields on '|', dropping empty fields; "a|b\r\nc||d" gives
		/// [["a","b"],["c","d"]]. A binary value makes the string cast throw, which returns null.
		/// </summary>
		public IEnumerable<IEnumerable<String>> GetPublicSettingString(String item) {
			String dn = String.Format("CN={0},CN=GalteMex,CN=Services,{1}", item, ConfigurationDN);
			try {
				DirectoryAttribute da = DirectoryUtils.GetAttributes(dn, conn, "galtemexBlob").Attributes["galtemexBlob"];
				if (da.Count == 1) {
					String[] packets = ((String)da[0]).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
					List<IEnumerable<String>> rr = new List<IEnumerable<string>>();
					foreach (String packet in packets) rr.Add(packet.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
					return rr;
				}
				return null;
			} catch (Exception) {
				return null;
			}
		}

		/// <summary>
		/// Non-null data replaces the blob on an existing object. It returns 1 only when creating a
		/// missing object fails, and 0 otherwise.
		/// </summary>
		public int SetPublicSetting(String item, byte[] data) {
			String dn = String.Format("CN={0},CN=GalteMex,CN=Services,{1}", item, ConfigurationDN);
			if (data != null) {
				ModifyRequest bindRequest = new ModifyRequest(dn, DirectoryAttributeOperation.Replace, "galtemexBlob", data);
				try {
					conn.SendRequest(bindRequest);
				} catch (Exception checkException) {
					try {
						// The missing-object case is detected by the directory result code. Only
						// then is the settings object created with the value; other
						// modify failures still return 0.
						if (checkException is DirectoryOperationException operationException && operationException.Response != null && operationException.Response.ResultCode == ResultCode.NoSuchObject) {
							AddRequest ar = new AddRequest(dn, "galtemexGlobalSettings");
							ar.Attributes.Add(new DirectoryAttribute("galtemexBlob", data));
							conn.SendRequest(ar);
						}
					} catch (Exception) {
						return 1;
					}
				}
				return 0;
			} else {
				// Null data deletes the setting object, and any delete error, including a missing
				// object, is ignored.
				DeleteRequest delReq = new DeleteRequest(dn);
				try {
					conn.SendRequest(delReq);
				} catch (Exception) {
				}
				return 0;
			}
		}

		/// <summary>
		/// The SHA-1 hash of the stored public key, or null when there is none. ImportLicense
		/// passes it to the license check.
		/// </summary>
		public byte[] InstallationCertificateHash {
            get {
                SHA1 sha = Utils.getBestSHA1();
                byte[] installationCertificate = this.InstallationCertificate;
                return installationCertificate != null ? sha.ComputeHash(installationCertificate) : null;
            }
        }
        /// <summary>
        /// Returns every stored license value. A missing object or attribute gives an empty array,
        /// not null.
        /// </summary>
        public byte[][] LicenseData {
            get {
				String dn = String.Format("CN=License,CN=GalteMex,CN=Services,{0}", ConfigurationDN);
				try {
					return (DirectoryUtils.GetAttributes(dn, conn, "galtemexExtraData").Attributes["galtemexExtraData"]).AsBytes();
				} catch (ObjectNotFound) {
                    return new byte[][] { };
                } catch (AttributeMissing) {
                    return new byte[][] { };
                }
            }
        }
        public void ImportLicense(String pemLicense) {
            // The Boolean result of the byte overload is discarded here.
            this.ImportLicense(Licensing.Licensing.PemStringToBytes(pemLicense));
        }
        public Boolean ImportLicense(byte[] pkcs7License) {
            // The license is decoded and checked against the installation certificate hash before
            // anything is written, and any check error is thrown.
            LoadedInstallationLicense lil = new LoadedInstallationLicense(Licensing.Licensing.DecodeLicense(pkcs7License), this.InstallationCertificateHash);
            if (lil.Error != null)
                throw lil.Error;
            Boolean alreadyPresent;
            try {
				String dn = String.Format("CN=License,CN=GalteMex,CN=Services,{0}", ConfigurationDN);
                // An Add, not a Replace, is used so licenses already stored stay in place. An
                // identical value fails with AttributeOrValueExists, which is reported as already
                // present.
                ModifyRequest bindRequest = new ModifyRequest(dn, DirectoryAttributeOperation.Add, "galtemexExtraData", pkcs7License);
                this.conn.SendRequest(bindRequest);
                alreadyPresent = false;
            } catch (DirectoryOperationException dex) {
                if (dex.Response.ResultCode == ResultCode.AttributeOrValueExists)
                    alreadyPresent = true;
                else
                    throw;
            }
			// Runs after both a new and an already-present license. Any other directory error is
			// rethrown above, so this step is skipped in that case.
			new Licensing.Licensing(this).UpdateLicensingStatus();
            return alreadyPresent;
        }

		/// <summary>
		/// The license object's usnChanged is parsed as a 64-bit number. Only a missing object maps
		/// to 0.
		/// </summary>
		public long LicensingStatusUSN {
			get {
				String dn = String.Format("CN=License,CN=GalteMex,CN=Services,{0}", this.ConfigurationDN);
				try {
					return Int64.Parse(DirectoryUtils.GetSingleStringAttribute(DirectoryUtils.GetAttributes(dn, conn, "usnChanged"), "usnChanged"));
				} catch (ObjectNotFound) {
					return 0;
				}
			}
		}

		public byte[] LicensingStatus {
			get {
				String dn = String.Format("CN=License,CN=GalteMex,CN=Services,{0}", this.ConfigurationDN);
				try {
					return DirectoryUtils.GetSingleBinaryAttribute(DirectoryUtils.GetAttributes(dn, conn, "galtemexLicensingStatus"), "galtemexLicensingStatus");
				} catch (ObjectNotFound) {
					return null;
				} catch (AttributeMissing) {
					return null;
				}
			}

			// The current value is read first, and the write is skipped when old and new match
			// byte for byte. A null new or old value always writes.
			set {
				String dn = String.Format("CN=License,CN=GalteMex,CN=Services,{0}", this.ConfigurationDN);
				byte[] old = this.LicensingStatus;
				if (value == null || old == null || !value.SequenceEqual<byte>(old)) {
                    ModifyRequest bindRequest = new ModifyRequest(dn, DirectoryAttributeOperation.Replace, "galtemexLicensingStatus", value);
                    conn.SendRequest(bindRequest);
                }
			}
		}

        /// <summary>
        /// Builds an RSA provider from the CSP blob stored beside the public key, and the caller
        /// owns the returned object.
        /// </summary>
        public RSACryptoServiceProvider InstallationPrivateKey {
            get {
				String publicKeyDN = String.Format("CN=Installation Keypair,CN=Keys,CN=GalteMex,CN=Services,{0}", ConfigurationDN);
				byte[] encoded = null;
                try {
                    SearchResultEntry keypair = DirectoryUtils.GetAttributes(publicKeyDN, this.conn, new String[] { "galtemexPublicKey", "galtemexBlob" });
                    // If this read throws AttributeMissing, the method returns null even when the
                    // private blob exists.
                    DirectoryUtils.GetSingleBinaryAttribute(keypair, "galtemexPublicKey"); // read it, but we don't need it

                    encoded = DirectoryUtils.GetSingleBinaryAttribute(keypair, "galtemexBlob");
					// Braces are escaped, so the container name is "MT{" plus a fresh GUID plus
					// "}". Each call therefore gets its own container, and PersistKeyInCsp false
					// keeps it from being stored after use.
					RSACryptoServiceProvider ret = new RSACryptoServiceProvider(new CspParameters() { KeyContainerName = String.Format("MT{{{0}}}",Guid.NewGuid()) });
					ret.ImportCspBlob(encoded);
					ret.PersistKeyInCsp = false;
					return ret;
                } catch (ObjectNotFound) {
                    log.WarnFormat("InstallationPrivateKey: ObjectNotFound ({0})", publicKeyDN);
                    return null;
                } catch (AttributeMissing) {
                    log.WarnFormat("InstallationPrivateKey: AttributeMissing ({0})", publicKeyDN);
                    return null;
                } finally {
					// The exported key bytes are zeroed after import, and also after a failure
					// once they were read.
					if (encoded != null)
						Array.Clear(encoded, 0, encoded.Length);
				}
            }
        }

		/// <summary>
		/// Expects exactly one crossRefContainer under the configuration. Zero throws NoPartitions
		/// and more than one throws.
		/// </summary>
		String CrossRefDN {
			get {
				SearchRequest sr = new SearchRequest(this.ConfigurationDN, "(&(objectClass=crossRefContainer))", SearchScope.Subtree, new String[] { "distinguishedName" });
				SearchResponse srr = (SearchResponse)conn.SendRequest(sr);
				if (srr.Entries.Count == 0)
					throw new NoPartitions();
				if (srr.Entries.Count > 1)
					throw new GalteMexActiveDirectoryException("crossRefContainer search returned {0} results", srr.Entries.Count);
				String answer = srr.Entries[0].DistinguishedName;
				log.DebugFormat("Partitions: crossRefDN={0}", answer);
				return answer;
			}
		}
		

        /// <summary>
        /// Searches one level under the cross-reference container with the systemflags filter. It
        /// keeps entries whose nCName contains the partition text, case-insensitively, at an index
        /// greater than zero.
        /// </summary>
        public ICollection<GalteMexPartition> Partitions {
            get {
				String filter = "(systemflags:1.2.840.113556.1.4.804:=4)";
				SearchRequest sr = new SearchRequest(this.CrossRefDN, filter, SearchScope.OneLevel, "nCName");
				SearchResponse srr = (SearchResponse)conn.SendRequest(sr);
				var answer = new List<GalteMexPartition>();
				foreach (SearchResultEntry entry in srr.Entries) {
					String nCName = DirectoryUtils.GetSingleStringAttribute(entry, "nCName");
					if (nCName.IndexOf("galtemex partition", StringComparison.OrdinalIgnoreCase)>0 || nCName.IndexOf("galtemex partition", StringComparison.OrdinalIgnoreCase)>0)
						answer.Add(new GalteMexPartition(conn, this, nCName));
				}
				return answer;			
			}
        }

		/// <summary>
		/// Wraps the given DN without checking that it exists.
		/// </summary>
		public GalteMexPartition GetPartition(string dn) {
			return new GalteMexPartition(this.conn, this, dn);
		}

        /// <summary>
        /// Each partition CN is split on spaces, and a two-part name with an integer second part
        /// counts; "Partition 2" and "Partition 5" give "Partition 6". With none, the result is
        /// "Partition 1".
        /// </summary>
        public String NameForNextPartition {
            get {
                Int32 maxExistingPartitionNum = 0;
                foreach (GalteMexPartition mtp in this.Partitions) {
                    String[] parts = mtp.CN.Split(new Char[] { ' ' });
                    Int32 partnum;
                    if (parts.Length == 2 && Int32.TryParse(parts[1], out partnum) && partnum > maxExistingPartitionNum)
                        maxExistingPartitionNum = partnum;
                    log.DebugFormat("having existing partition {0}, maxExistingPartitionNum={1}", mtp.DN, maxExistingPartitionNum);
                }
                return "Partition " + (maxExistingPartitionNum + 1);
            }
        }
        public GalteMexPartition NewPartition() {
			ThrowIfNotEnterpriseAdmin();
			// The new container's DN ends with the set's GUID component rather than with the full
			// configuration DN.
			String dn = String.Format("CN={0},CN=GalteMex Partitions,CN={1}", this.NameForNextPartition, this.ConfigurationSetGUID);
			log.InfoFormat("going to create new partition {0}",dn);
			AddRequest ar = new AddRequest(dn,
				new DirectoryAttribute("instanceType", ((Int32)0x00000005).ToString()),
				new DirectoryAttribute("objectClass", "container"));

			// If the add fails, its exception propagates before any setup or cleanup is done.
			AddResponse sr = (AddResponse)conn.SendRequest(ar);

			try {
				// The SIDs of two roles on this configuration partition are handed to the
				// partition setup.
				Setup.ConfigurationPartitionSIDS cps = new Setup.ConfigurationPartitionSIDS(this.GetRole("GalteMex Intranet Hosted Mobile Tokens Provisioning Websites").SID, this.GetRole("GalteMex Reporting Services").SID);
				Setup.ConfigureApplicationPartition(conn, dn, cps);
				return new GalteMexPartition(conn, this, dn);
			} catch (Exception ex) {
				log.Error("error configuring partition - it will now be deleted",ex);
				// On a setup failure, the cross-reference whose ncName equals the new DN is
				// deleted only if exactly one is found, and the original exception is then
				// rethrown.
				SearchRequest ssr = new SearchRequest(CrossRefDN, "(ncName=" + dn + ")", SearchScope.OneLevel, "nCName");
				SearchResponse sr2 = (SearchResponse)conn.SendRequest(ssr);
				if (sr2.Entries.Count == 1) {
					conn.SendRequest(new DeleteRequest(sr2.Entries[0].DistinguishedName));
				}
				throw;
			}
		}

		/// <summary>
		/// Collects the members of the named role from every partition into a dictionary, which
		/// drops duplicate SIDs and skips partitions lacking the role. The configuration role is
		/// then cleared, refilled with that union and saved. If the configuration role is missing,
		/// nothing is changed.
		/// </summary>
		public void UpdateConfigurationPartitionRoleBasedOnAppPartitionRoles(String roleName) {
			Dictionary<SecurityIdentifier, Boolean> allMembers = new Dictionary<SecurityIdentifier, Boolean>();
			foreach (GalteMexPartition mtp in this.Partitions) {
				try {
					foreach (var sid in mtp.GetRole(roleName).MemberSids)
						allMembers[sid] = true;
				} catch (ObjectNotFound) {
				}
			}
			try {
				GalteMexRole configurationPartitionRole = this.GetRole(roleName);
				configurationPartitionRole.ClearMembers();
				foreach (SecurityIdentifier sid in allMembers.Keys)
					configurationPartitionRole.AddMember(sid);
				configurationPartitionRole.SaveChanges();
			} catch (ObjectNotFound) { }
		}

		/// <summary>
		/// Adds the configuration role's SID as a member of the same-named role in each partition.
		/// Partitions without the role are skipped, but a missing configuration role throws.
		/// </summary>
		public void SetLinkFromConfRoleToAppRoles(String roleName) {
			SecurityIdentifier one = this.GetRole(roleName).SID;
			foreach (GalteMexPartition mtp in this.Partitions) {
				try {
					GalteMexRole appRole = mtp.GetRole(roleName);
					appRole.AddMember(one);
					appRole.SaveChanges();
				} catch (ObjectNotFound) {
				}
			}
		}
		/// <summary>
		/// GetInstances is an iterator, so its admin check and search run only when the result is
		/// enumerated, and again on each enumeration.
		/// </summary>
		public IEnumerable<GalteMexInstance> Instances {get {return this.GetInstances(this.ConfigurationDN, "(objectcategory=nTDSDSA)", SearchScope.Subtree);}}
		public GalteMexInstance ThisServer {
			get {
				// dsServiceName is the DN of this server's settings object, which is searched at
				// base scope. Any count other than one throws.
				String dsServiceName = DirectoryUtils.GetSingleStringAttribute(DirectoryUtils.GetAttributes(null, conn, "dsServiceName"), "dsServiceName");
				List<GalteMexInstance> answer = new List<GalteMexInstance>(this.GetInstances(dsServiceName, "(objectcategory=nTDSDSA)", SearchScope.Base));
				if (answer.Count != 1)
					throw new GalteMexActiveDirectoryException("more than one search result in ThisServer for {0}", dsServiceName);
				return answer[0];
			}
		}
        IEnumerable<GalteMexInstance> GetInstances(String baseDN, String filter, SearchScope scope) {
			this.ThrowIfNotEnterpriseAdmin();
			SearchRequest sr = new SearchRequest(baseDN, filter,                
                scope,
                new String[] { "msDS-PortLDAP", "objectGUID", "nETBIOSName", "dNSHostName" });
			SearchResponse srr = (SearchResponse)conn.SendRequest(sr);
			foreach (SearchResultEntry entry in srr.Entries) {
				// The parent of each settings entry is the server object, from which dNSHostName
				// is read. The port and GUID come from the entry itself.
				String dn = DirectoryUtils.GetParentDN(entry.DistinguishedName);
				Int32 portNumber = DirectoryUtils.GetSingleIntAttribute(entry, "msDS-PortLDAP");
				byte[] guid = DirectoryUtils.GetSingleBinaryAttribute(entry, "objectGUID");
				GalteMexInstance thisOne = new GalteMexInstance(DirectoryUtils.GetSingleStringAttribute(DirectoryUtils.GetAttributes(dn, conn, new String[] { "dNSHostName", "nETBIOSName" }), "dNSHostName"), portNumber, new Guid(guid));
				log.DebugFormat("Instances: found {0} at {1}", thisOne, entry.DistinguishedName);
				yield return thisOne;
			}
        }

        /// <summary>
        /// Delegates using the domain's GUID.
        /// </summary>
        public GalteMexPartition GetFirstPartitionForDomain(IDomainContext domain) { return this.GetFirstPartitionForDomain(domain.DomainGUID); }
        public GalteMexPartition GetFirstPartitionForDomain(Guid domainGuid){
			// The mapping object is named by the domain GUID in braced "B" format.
			String mappingDN = String.Format("CN={0},CN=DomainsToPartitions,CN=GalteMex,CN=Services,{1}", domainGuid.ToString("B"), this.ConfigurationDN);
			try {
				String dn;
				log.DebugFormat("GetFirstPartitionForDomain mappingDN={0}", mappingDN);
				if (!DirectoryUtils.GetWellKnownObject(DirectoryUtils.GetAttributes(mappingDN, conn, "otherWellKnownObjects").Attributes["otherWellKnownObjects"], Constants.GALTEMEX_WKGUID_DOMAIN_TO_FIRST_PARTITION, out dn)) {
					log.WarnFormat("GetFirstPartitionForDomain: DomainNotMappedToPartition");
					// This exception passes through the general catch below, where it is logged
					// and rethrown unchanged. A missing mapping object also ends as
					// DomainNotMappedToPartition.
					throw new DomainNotMappedToPartition();
				}
				return new GalteMexPartition(this.conn, this, dn);
			} catch (ObjectNotFound) {
				log.Warn("GetFirstPartitionForDomain: ObjectNotFound");
				throw new DomainNotMappedToPartition();
			} catch (Exception ex) {
				log.Warn("rethrowing exception",ex);

				throw;
			}
		}
        public void SetFirstPartitionForDomain(IDomainContext domain, GalteMexPartition partition) {
			this.ThrowIfNotEnterpriseAdmin();
			String mappingDN = String.Format("CN={0},CN=DomainsToPartitions,CN=GalteMex,CN=Services,{1}", domain.DomainGUID.ToString("B"), this.ConfigurationDN);
			log.DebugFormat("SetFirstPartitionForDomain mappingDN={0} partition={1}",mappingDN,partition);
			// A null partition deletes the mapping object, and a delete error propagates.
			if (partition == null) {
				log.DebugFormat("   deleting {0}",mappingDN);
				conn.SendRequest(new DeleteRequest(mappingDN));
				log.DebugFormat("   deleted {0}",mappingDN);
			} else {
				// Otherwise the mapping object is created if absent, and the well-known GUID entry
				// is then pointed at the partition's DN.
				if (!DirectoryUtils.DoesExist(mappingDN, conn)) {
					log.DebugFormat("  creating {0}", mappingDN);
					conn.SendRequest(new AddRequest(mappingDN, "galtemexDomainToPartitions"));
					log.DebugFormat("  created {0}", mappingDN);
				}
				SDSP.UpdateWKGUIDS(this.conn, mappingDN, Constants.GALTEMEX_WKGUID_DOMAIN_TO_FIRST_PARTITION, null, partition.DN);
			}
		}

		/// <summary>
		/// A new collection bound to this configuration set is returned on each access.
		/// </summary>
		public  ApiClientsCollection ApiClients {
			get {
				return new ApiClientsCollection(this);
			}
		}
    }
}
