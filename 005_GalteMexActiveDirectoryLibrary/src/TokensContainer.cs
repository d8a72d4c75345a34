/*
 * Wraps one directory container of token objects, reached over a shared LdapConnection, and
 * carries out imports, moves, renames, deletions and paged listings of its contents. Import picks
 * a branch by the concrete record type. Key records become attribute replacements on fixed key
 * entries under the configuration DN, and license records go to the configuration set. New-token
 * records are checked for duplicates, optionally encrypted and added under this container, while
 * batch assignments are resolved and written across the whole partition in several passes. Listing
 * goes through GetContents, a lazy paged search that turns each entry into either a child
 * TokensContainer or a token object sharing the same connection and partition.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.DirectoryServices.Protocols;
using System.Text;
using System.IO;
using System.Diagnostics;
using GalteMex.ActiveDirectory.Library.Licensing;
using Microsoft.Win32;

using log4net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;


namespace GalteMex.ActiveDirectory.Library
{
	public class TokensContainer
	{
		/// <summary>
		/// Shared by all instances; key fingerprints, import decisions and search page counts go to
		/// this logger.
		/// </summary>
		static ILog log = LogManager.GetLogger(typeof(TokensContainer));

		public GalteMexPartition Partition { get; private set; }
		public string DisplayName { get; private set; }

		/// <summary>
		/// Mutable only so Rename can point this object at its new location; every search, add and
		/// move below is built from it.
		/// </summary>
		string baseDN;
		public string BaseDN { get { return baseDN; } }

		/// <summary>
		/// Recomputed from the current DN on each read, so it follows a rename.
		/// </summary>
		public string CanonicalPath { get { return DirectoryUtils.DistinguishedToCanonical(BaseDN); } }

		/// <summary>
		/// The same connection is handed to every child container and token built here, so a rebind
		/// done by a batch assignment affects them all.
		/// </summary>
		LdapConnection conn;
		/// <summary>
		/// Object class given at construction; it is only compared and never re-read from the
		/// directory.
		/// </summary>
		readonly string containerType;

		/// <summary>
		/// Case-insensitive match, so a value differing only in letter case still counts.
		/// </summary>
		public bool IsMobileSoftTokensContainer {
			get { return containerType.Equals(ObjectClass.galtemexSoftTokensContainer, StringComparison.OrdinalIgnoreCase); }
		}

		/// <summary>
		/// No directory call is made here, so the DN is not checked to exist.
		/// </summary>
		internal TokensContainer(LdapConnection conn, GalteMexPartition partition, string baseDN, string displayName, string objectClass)
		{
			this.conn = conn;
			this.baseDN = baseDN;
			this.containerType = objectClass;
			DisplayName = displayName;
			Partition = partition;
			log.Debug("constructed TokensContainer object for " + baseDN);
		}

		public override string ToString()
		{
			return string.Format("TokensContainer {0} ({1})", BaseDN, DisplayName);
		}

		public enum ImportResult
		{
			IMPORTED, ALREADY_EXISTS
		}

		/// <summary>
		/// Escapes the characters that carry meaning in an LDAP search filter as a backslash plus
		/// two hex digits, so a*(b) becomes a\2a\28b\29 and is matched literally; null is passed
		/// through as null.
		/// </summary>
		static string EscapeFilterValue(string value)
		{
			if ( value == null )
				return null;
			StringBuilder escaped = new StringBuilder(value.Length);
			foreach ( char ch in value )
			{
				switch ( ch )
				{
					case '\\': escaped.Append(@"\5c"); break;
					case '*': escaped.Append(@"\2a"); break;
					case '(': escaped.Append(@"\28"); break;
					case ')': escaped.Append(@"\29"); break;
					case '\0': escaped.Append(@"\00"); break;
					default: escaped.Append(ch); break;
				}
			}
			return escaped.ToString();
		}

		/// <summary>
		/// Chooses a branch by the runtime type of data and throws ArgumentException for any type
		/// no branch handles; a directory error result makes SendRequest throw rather than
		/// returning a value here.
		/// </summary>
		public ImportResult Import(ImportRecord data)
		{
			if ( data is MasterKeyImportRecord )
			{
				// Each subtype picks a relative key-entry prefix and the configuration DN is
				// appended afterwards, so the literal prefixes end in a comma.
				string destinationPath;
				if ( data is SMSKeyImportRecord )
					destinationPath = "CN=SMS,CN=Keys,CN=GalteMex,CN=Services,";
				else if ( data is HostedSoftTokensKeyImportRecord )
					destinationPath = "CN=Hosted Soft Tokens KEK,CN=Keys,CN=GalteMex,CN=Services,";
				else if ( data is SoftCryptoKeyImportRecord )
					destinationPath = "CN=SoftCrypto,CN=Keys,CN=GalteMex,CN=Services,";
				else if (data is SoftTokensKekImportRecord)
					destinationPath = Constants.SoftTokenKekDn;
				else if (data is SoftTokensKskImportRecord)
					destinationPath = Constants.SoftTokenKskDn;
				else if (data is SoftTokensCikImportRecord)
					destinationPath = Constants.SoftTokenCikDn;
				else if (data is SoftTokensCpkImportRecord)
					destinationPath = Constants.SoftTokenCikDn;
				else if (data is SoftTokensEncPubImportRecord)
					destinationPath = Constants.SoftTokenEncDn;
				else if (data is SoftTokensEncPrvImportRecord)
					destinationPath = Constants.SoftTokenEncDn;
				else if (data is SoftTokensSigPubImportRecord)
					destinationPath = Constants.SoftTokenSigDn;
				else if (data is SoftTokensSigPrvImportRecord)
					destinationPath = Constants.SoftTokenSigDn;
				else if (data is SoftTokensSvkImportRecord)
					destinationPath = Constants.SoftTokenSvkDn;
				else if (data is SoftTokensDekImportRecord)
					destinationPath = Constants.SoftTokenDekDn;
				else
					throw new ArgumentException("Unsupported MasterKeyImportRecord derivative: " + data.GetType().Name);
				destinationPath += Partition.ConfigSet.ConfigurationDN;

				// One ModifyRequest collects a Replace for each part present, so absent parts keep
				// their stored values.
				ModifyRequest mod = new ModifyRequest(destinationPath);
				byte[] blob = ((MasterKeyImportRecord) data).Key;
				if ( blob != null )
				{
					// Only a SHA-1 fingerprint of the key is logged, as hex without dashes,
					// letting two imports be compared without writing key bytes to the log.
					byte[] sha1 = Utils.getBestSHA1().ComputeHash(blob);
					log.InfoFormat("setting galtemexBlob for {0} to SHA1:{1}", destinationPath, BitConverter.ToString(sha1).Replace("-", ""));
					DirectoryAttributeModification importMod = new DirectoryAttributeModification();
					importMod.Name = "galtemexBlob";
                    importMod.Operation = DirectoryAttributeOperation.Replace;
					importMod.Add(blob);
					mod.Modifications.Add(importMod);
				}
				blob = ((MasterKeyImportRecord) data).PublicKey;
				if ( blob != null )
				{
					byte[] sha1 = Utils.getBestSHA1().ComputeHash(blob);
					log.InfoFormat("setting galtemexPublicKey for {0} to SHA1:{1}", destinationPath, BitConverter.ToString(sha1).Replace("-", ""));
					DirectoryAttributeModification importMod = new DirectoryAttributeModification();
					importMod.Name = "galtemexPublicKey";
                    importMod.Operation = DirectoryAttributeOperation.Replace;
					importMod.Add(blob);
					mod.Modifications.Add(importMod);
				}

				// A null or empty customer id leaves the stored one untouched.
				string sCustomerId = ((MasterKeyImportRecord) data).CustomerId;
				if ( !string.IsNullOrEmpty(sCustomerId) )
				{
					DirectoryAttributeModification cidMod = new DirectoryAttributeModification();
					log.InfoFormat("setting galtemexCustomerId for {0} to {1}", destinationPath, sCustomerId);
					cidMod.Name = "galtemexCustomerId";
                    cidMod.Operation = DirectoryAttributeOperation.Replace;
					cidMod.Add(sCustomerId);
					mod.Modifications.Add(cidMod);
				}

				// The response is not inspected; reaching the return means SendRequest did not
				// throw, so the server accepted the change.
				var response = (ModifyResponse)conn.SendRequest(mod);

				return ImportResult.IMPORTED;
			}
			else if ( data is LicenseImportRecord )
			{
				GalteMexConfigurationSet configset = this.Partition.ConfigSet;
				LicenseImportRecord licenseImportRecord = (LicenseImportRecord) data;
				// True from ImportLicense is treated as meaning the configuration set already held
				// this license.
				bool licenseAlreadyLoaded = configset.ImportLicense(licenseImportRecord.EncodedLicense);
				if ( licenseAlreadyLoaded )
					log.Info("this license record is already loaded");
				else
					log.Info("license imported");

				// Status is read back after the import, so the log shows the combined state;
				// replacing ". " with a newline puts each sentence on its own line.
				LicensingStatus licensingStatus = new GalteMex.ActiveDirectory.Library.Licensing.Licensing(configset).GetStoredLicensingStatus();
				log.Info("");
				log.InfoFormat("current licensing status is:");
				log.Info(licensingStatus.ToStringWithoutClassName().Replace(". ", ".\n"));

				if ( licenseAlreadyLoaded )
					return ImportResult.ALREADY_EXISTS;
				else
					return ImportResult.IMPORTED;
			}
			else if ( data is NewTokenImportRecord )
			{
				NewTokenImportRecord tokenData = (NewTokenImportRecord) data;
				if ( tokenData.SerialNumber == null )
					throw new GalteMexActiveDirectoryException("BUG: import record doesn't have a galtemexSerialNumber: {0}", tokenData.CN);

				// first, check that the serial number doesn't exist
				SearchRequest serialLookup = new SearchRequest(Partition.DN, ("(galtemexSerialNumber={0})").F(EscapeFilterValue(tokenData.SerialNumber.ToString())), SearchScope.Subtree, "distinguishedName");
				SearchResponse serialLookupResponse = (SearchResponse) conn.SendRequest(serialLookup);
				if ( serialLookupResponse.Entries.Count > 0 )
				{
					StringBuilder serialLookupResults = new StringBuilder();
					foreach ( SearchResultEntry entry in serialLookupResponse.Entries )
					{
						if ( serialLookupResults.Length > 0 )
							serialLookupResults.Append(" & ");
						serialLookupResults.Append(entry.DistinguishedName);
					}

					log.InfoFormat("serial {0} already exists, import skipped: @ {1}", tokenData.SerialNumber, serialLookupResults);
					return ImportResult.ALREADY_EXISTS;
				}

				// second, encrypt this data if necessary - fall back on plain text if all else fails.
				string sMobileSoftTokens_Key_Ldap = "CN=SoftCrypto,CN=Keys,CN=GalteMex,CN=Services," + Partition.ConfigSet.ConfigurationDN;
				// The key entry may be absent or hold no blob; either way the record is added with
				// its attributes unchanged.
				byte[] bMobileSoftTokens_Key = null;
				if ( DirectoryUtils.DoesExist(sMobileSoftTokens_Key_Ldap, conn) )
					bMobileSoftTokens_Key = DirectoryUtils.GetSingleBinaryAttribute(sMobileSoftTokens_Key_Ldap, conn, "galtemexBlob");
				if ( bMobileSoftTokens_Key != null )
				{
					try
					{
						AesManaged RijndaelAlg = new AesManaged();
						byte[] data2encrypt;
						byte[] IV = new byte[16];
						// The first 16 bytes of the key are used as the CBC IV; a key shorter than
						// 16 bytes, or of a length AES rejects, throws here and falls into the
						// catch.
						Array.Copy(bMobileSoftTokens_Key, IV, 16);

						// AES-CBC
						RijndaelAlg.Mode = CipherMode.CBC;
						RijndaelAlg.Key = bMobileSoftTokens_Key;
						RijndaelAlg.IV = IV;
						ICryptoTransform encryptor = RijndaelAlg.CreateEncryptor();

						// TransformBlock is given whole blocks only, so the value is zero-extended
						// to the next multiple of 16: a 20-byte value gives 20 + 16 - 4 = 32
						// bytes, while a 32-byte value is copied as is.
						if ((tokenData.rawData.Length % 16) != 0)
						{ // pad input data to multiple of 16 bytes
							data2encrypt = new byte[tokenData.rawData.Length + 16 - (tokenData.rawData.Length % 16)];
							tokenData.rawData.CopyTo(data2encrypt, 0);
						} else {
							data2encrypt = (byte[]) tokenData.rawData.Clone();
						}

						byte[] EncryptedData = new byte[data2encrypt.Length];
						encryptor.TransformBlock(data2encrypt, 0, data2encrypt.Length, EncryptedData, 0);
						tokenData.AddAttribute("galtemexBlob", EncryptedData);
						tokenData.AddAttribute("galtemexCryptoType", (int) 1); // switch on encryption for this record
						// Records the unpadded length, e.g. 20 for a value stored as 32 encrypted
						// bytes.
						tokenData.AddAttribute("galtemexKeyLength", (int) tokenData.rawData.Length);
						log.InfoFormat("Encrypting object {0}", tokenData.CN);
					}
					catch ( Exception )
					{
						log.InfoFormat("Error encrypting {0}", tokenData.CN);
					}
				}

				// lastly, add the object
				AddRequest add = new AddRequest();
				// This DN check runs after the serial check, so an entry with the same CN is
				// skipped even when its serial differs.
				add.DistinguishedName = "CN=" + tokenData.CN + "," + baseDN;
				add.Attributes.AddRange(tokenData.Attributes);
				if ( DirectoryUtils.DoesExist(add.DistinguishedName, conn) )
				{
					log.InfoFormat("object already exists, import skipped: {0}", add.DistinguishedName);
					return ImportResult.ALREADY_EXISTS;
				}

				log.InfoFormat("importing to {0}", add.DistinguishedName);
				var response = (AddResponse) conn.SendRequest(add);
				return ImportResult.IMPORTED;
			}
			else if ( data is AssignmentRecord )
			{
				// Logged and reported as IMPORTED without any directory change.
				AssignmentRecord tokenData = (AssignmentRecord) data;
				log.InfoFormat("Assignment records are not yet supported.");
				return ImportResult.IMPORTED;
			}
			else if ( data is BatchTokenAssignment )
			{
				BatchTokenAssignment tokenData = (BatchTokenAssignment) data;

				// The batch works on the whole partition rather than this container: the shared
				// connection is rebound with Negotiate authentication, signing and sealing, and
				// with referral chasing off.
				string partitionNC = null;
				conn.AuthType = AuthType.Negotiate;
				conn.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
				conn.SessionOptions.Sealing = true;
				conn.SessionOptions.Signing = true;
				conn.Bind();
				// A base search with a null DN reads the root DSE; the last naming context whose
				// text contains the searched marker becomes the partition, and finding none
				// throws.
				SearchRequest nameingContextLookup = new SearchRequest(null, "(objectclass=*)", SearchScope.Base, "namingContexts");
				SearchResponse nameingContextResponse = (SearchResponse) conn.SendRequest(nameingContextLookup);
				SearchResultAttributeCollection collection = nameingContextResponse.Entries[0].Attributes;
				String[] contexts = collection["namingContexts"].GetValues(typeof(String)) as String[];
				foreach ( var context in contexts )
				{
					if ( context.IndexOf("galtemex", StringComparison.OrdinalIgnoreCase) > 0 || context.IndexOf("galtemex", StringComparison.OrdinalIgnoreCase) > 0 )
					{
						partitionNC = context;
					}
				}

				if ( partitionNC == null )
				{
					throw new Exception("could not find a GalteMex partition in the specified instance");
				}

				// First pass resolves each row not yet failed by matching a token's name to the
				// serial; problems fail only that row, with a reason, so one bad row does not stop
				// the others.
				foreach ( var item in tokenData.input )
				{
					if ( item.failed == false )
					{
						try
						{
							// Locate the token - ultimately we need its DN
							string filter = "(name=" + EscapeFilterValue(item.TokenSerial) + ")";
							var searchRequest = new SearchRequest(partitionNC, filter, SearchScope.Subtree, "galtemexserialnumber", "galtemexuserid");
							var searchResponse = (SearchResponse) conn.SendRequest(searchRequest);
							if ( searchResponse.Entries.Count == 0 )
							{
								item.failed = true;
								item.failureReason = "Token not found.";
								continue;
							}
							if ( searchResponse.Entries.Count > 1 )
							{
								item.failed = true;
								item.failureReason = "Multiple tokens found with that serial. This should not happen.";
								continue;
							}
							item.TokenDN = searchResponse.Entries[0].DistinguishedName;
							DirectoryAttribute currentlyAssignedGUID = searchResponse.Entries[0].Attributes["galtemexuserid"];
							if ( currentlyAssignedGUID != null && currentlyAssignedGUID.Count > 0 )
							{
								string currentGUIDString = currentlyAssignedGUID.GetValues(typeof(string)).Single() as string;
								// Guid parsing accepts braced, hyphenated or bare forms and "d"
								// yields lowercase 8-4-4-4-12, so the ordinal comparison with
								// UserGUID below matches only when UserGUID uses that same form.
								item.CurrentlyAssignedGUID = new Guid(currentGUIDString).ToString("d");  // normalise the GUID format
							}
						}
						catch ( Exception ex )
						{
							item.failed = true;
							item.failureReason = ex.Message;
						}
					}
				}

				// Second pass: if two surviving rows resolve to the same token DN, the whole batch
				// aborts before any write, e.g. two rows whose serials both match one token.
				var tokenlist = new HashSet<string>();
				var duplicatelist = new HashSet<string>();

				foreach ( var item in tokenData.input )
				{
					if ( item.failed == false )
					{
						var tokenDN = item.TokenDN;
						if ( !tokenlist.Add(tokenDN) )
						{
							duplicatelist.Add(tokenDN);
						}
					}
				}
				if ( duplicatelist.Count > 0 )
				{
					log.InfoFormat("ERROR: duplicate tokens in input file:");
					foreach ( var tokenDN in duplicatelist )
					{
						log.InfoFormat("   " + tokenDN);
					}
					throw new Exception("duplicate tokens");
				}

				// Third pass: a row whose token already has any user is failed, the first check
				// catching a different user and the second the same user, so only unassigned
				// tokens go on to be written.
				foreach ( var item in tokenData.input )
				{
					if ( item.failed == false && item.CurrentlyAssignedGUID != null && !item.CurrentlyAssignedGUID.Equals(item.UserGUID) )
					{
						log.InfoFormat("token {0} is assigned to a different user", item.TokenSerial);
						item.failed = true;
						item.failureReason = String.Format("token {0} is assigned to a different user", item.TokenSerial);
						continue;
					}
					if ( item.failed == false && item.CurrentlyAssignedGUID != null )
					{
						log.InfoFormat("token {0} is already assigned to a user {1} ({2})", item.TokenSerial, item.Username, item.UserGUID);
						item.failed = true;
						item.failureReason = String.Format("token {0} is assigned to a a user {1} ({2})", item.TokenSerial, item.Username, item.UserGUID);
						continue;
					}
				}

				// Fourth pass: position counts every row, failed ones included, so progress reads
				// against the full input count; a failing modify throws and ends the batch with
				// earlier writes kept.
				int successfulAssignments = 0;
				int position = 0;

				foreach ( var item in tokenData.input )
				{
					position++;

					if ( item.failed == false )
					{
						log.InfoFormat("({0}/{1}) assigning token {2} to user {3} ({4})", position, tokenData.input.Count, item.TokenSerial, item.Username, item.UserGUID);
						var modifyUserID = new ModifyRequest(item.TokenDN, DirectoryAttributeOperation.Replace, "galtemexuserid", item.UserGUID);
						var response = (ModifyResponse) conn.SendRequest(modifyUserID);
						successfulAssignments++;
					}
				}
				log.InfoFormat("\nIn total, {0} tokens are assigned to users. Batch token assignment completed successfully.", successfulAssignments);
				return ImportResult.IMPORTED;
			}
			else
			{
				throw new ArgumentException("unhandled ImportRecord: " + data.GetType().Name);
			}
		}

		/// <summary>
		/// Moves the token's entry under this container, keeping its own RDN; DeleteOldRdn drops
		/// the old naming value from the entry.
		/// </summary>
		public void MoveHere(Token token)
		{
			var request = new ModifyDNRequest(token.DistinguishedName, baseDN, token.RDN);
			request.DeleteOldRdn = true;
			var response = (ModifyDNResponse) conn.SendRequest(request);
		}

		public void MoveTokenHere(string dn)
		{
			MoveHere(dn);
		}

		public TokensContainer MoveSubcontainerHere(string dn)
		{
			// The new DN is built before the move from the same name value MoveHere reads; the
			// returned object is typed as a plain container.
			string rdn = DirectoryUtils.GetSingleStringAttribute(DirectoryUtils.GetAttributes(dn, conn, "name"), "name");
			string newDN = "CN=" + rdn + "," + baseDN;
			MoveHere(dn);
			return new TokensContainer(conn, Partition, newDN, rdn, ObjectClass.container);
		}

		/// <summary>
		/// Reads the entry's name attribute and rebuilds the RDN as CN=name, so a move works from a
		/// bare DN without a Token object.
		/// </summary>
		protected void MoveHere(string dn)
		{
			log.DebugFormat("MoveHere: {0} to {1}", dn, baseDN);
			string name = DirectoryUtils.GetSingleStringAttribute(DirectoryUtils.GetAttributes(dn, conn, "name"), "name");
			var request = new ModifyDNRequest(dn, baseDN, "CN=" + name);
			request.DeleteOldRdn = true;
			var response = (ModifyDNResponse) conn.SendRequest(request);
		}

		/// <summary>
		/// The cached DN and display name change only after SendRequest returns, so a rejected
		/// rename leaves this object unchanged; objects obtained earlier still hold DNs under the
		/// old name.
		/// </summary>
		public void Rename(string newName)
		{
			string parentContainer = DirectoryUtils.GetParentDN(baseDN);
			string newRDN = "CN=" + newName;
			var request = new ModifyDNRequest(baseDN, parentContainer, newRDN);
			request.DeleteOldRdn = true;
			var response = (ModifyDNResponse) conn.SendRequest(request);
			this.baseDN = newRDN + "," + parentContainer;
			this.DisplayName = newName;
		}

		public void Delete()
		{
			try
			{
				var request = new DeleteRequest(baseDN);
				var result = (DeleteResponse) conn.SendRequest(request);
			}
			catch ( DirectoryOperationException x )
			{
				// A refusal because the container still has children becomes
				// CannotDeleteNonEmptyContainer; other directory errors rethrow with their
				// original stack.
				if ( x.Response.ResultCode == ResultCode.NotAllowedOnNonLeaf )
					throw new CannotDeleteNonEmptyContainer();
				else
					throw;
			}
		}

		/// <summary>
		/// The emptiness check and delete are done by DirectoryUtils, and its result is returned.
		/// </summary>
		public bool DeleteIfEmpty()
		{
			return DirectoryUtils.DeleteIfEmpty(baseDN, conn);
		}

		public TokensContainer NewSubcontainer(string name)
		{
			// Only the new RDN is escaped, so a name holding a comma or plus cannot split into
			// extra DN parts; the returned object keeps the unescaped name for display.
			string dn = Novell.Directory.Ldap.LdapDN.escapeRDN("CN=" + name) + "," + baseDN;
			AddRequest add = new AddRequest(dn, ObjectClass.container);
			AddResponse result = (AddResponse) conn.SendRequest(add);
			return new TokensContainer(conn, Partition, dn, name, ObjectClass.container);
		}

		/// <summary>
		/// OneLevel lists direct children only; the Subtree variant below also walks nested
		/// containers.
		/// </summary>
		public IEnumerable<TokensContainer> GetSubcontainers()
		{
			return GetContents<TokensContainer>(SearchScope.OneLevel, null, false);
		}

		public IEnumerable<TokensContainer> GetSubcontainersInSubtree()
		{
			return GetContents<TokensContainer>(SearchScope.Subtree, null, false);
		}

		public IEnumerable<IToken> GetTokens()
		{
			return GetTokens(null);
		}

		/// <summary>
		/// The token variants differ only in scope and in whether user names are resolved; a null
		/// filter selects the default token filter in GetContents.
		/// </summary>
		public IEnumerable<IToken> GetTokens(string filter)
		{
			return GetContents<IToken>(SearchScope.OneLevel, filter, true);
		}

		public IEnumerable<IToken> GetTokensInSubtree(string filter)
		{
			return GetContents<IToken>(SearchScope.Subtree, filter, true);
		}

		public IEnumerable<IToken> GetTokensInSubtree(string filter, bool lookupUserNames)
		{
			return GetContents<IToken>(SearchScope.Subtree, filter, lookupUserNames);
		}


		/// <summary>
		/// An iterator: nothing, the registry read included, runs until the caller enumerates, and
		/// each page is fetched only as the caller reaches it.
		/// </summary>
		internal IEnumerable<T> GetContents<T>(SearchScope scope, string ldapFilter, bool lookupUserNames) where T : class
		{
			// A RawUsernames value of 1 turns name resolution off; a missing key, missing value or
			// non-integer value throws inside the try and leaves resolution on.
			bool ResolveUsernames = true;
			try {
				RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\GalteMex");
				if ( (int) key.GetValue("RawUsernames") == 1 ) {
					ResolveUsernames = false;
				} else {
					ResolveUsernames = true;
				}
			} catch {
				ResolveUsernames = true;
			}
			string[] searchAttributes;
			// The default filters split the container classes from everything else, so with a null
			// filter the two result kinds do not overlap.
			if ( typeof(T) == typeof(IToken) ) {
				if ( ldapFilter == null )
					ldapFilter = "(!(|(objectclass=" + ObjectClass.galtemexSoftTokensContainer + ")(objectclass=" + ObjectClass.container + ")(objectClass=galtemexRootTokensContainer)))";
				searchAttributes = Token.SearchAttributes;
			}
			else if ( typeof(T) == typeof(TokensContainer) ) {
				if ( ldapFilter == null )
					ldapFilter = "(|(objectclass=" + ObjectClass.galtemexSoftTokensContainer + ")(objectclass=" + ObjectClass.container + "))";
				searchAttributes = new string[] { "name", "objectClass" };
			}
			else
				throw new ArgumentException("T has to be either a Token or a TokensContainer");

			SearchRequest search = new SearchRequest(baseDN, ldapFilter, scope, searchAttributes);
			// Pages of 1000 entries; the cookie returned with each page is fed back to fetch the
			// next one.
			var lookupControl = new PageResultRequestControl(1000);
			search.Controls.Add(lookupControl);
			int pageNum = 0;
			List<IToken> tokensCache = new List<IToken>(1000);

			IAsyncResult pending = conn.BeginSendRequestWithLogging(search, PartialResultProcessing.NoPartialResultSupport, null, null);
			bool end = false;
			while ( true )
			{
				var searchResponse = (SearchResponse) conn.EndSendRequestWithLogging(pending);
				var pageResponse = (PageResultResponseControl) searchResponse.Controls[0];
				if ( pageResponse.Cookie.Length == 0 )
					end = true;
				else {
					// The next page is requested before the current one is processed, overlapping
					// the round trip with the work below; an empty cookie marks the last page.
					lookupControl.Cookie = pageResponse.Cookie;
					pending = conn.BeginSendRequestWithLogging(search, PartialResultProcessing.NoPartialResultSupport, null, null);
				}
				log.DebugFormat("GetContents search: page {0}: {1} entries", ++pageNum, searchResponse.Entries.Count);

				// Tokens are buffered per page so user names are looked up once per page rather
				// than once per token.
				tokensCache.Clear();
				foreach ( SearchResultEntry entry in searchResponse.Entries )
				{
					string[] objectClass = entry.Attributes["objectClass"].AsStrings();
					bool isContainer = false;
					bool isMobileSoftTokensContainer = false;
					foreach ( var o in objectClass )
					{
						if ( o.Equals(ObjectClass.container, StringComparison.OrdinalIgnoreCase) )
							isContainer = true;
						if ( o.Equals(ObjectClass.galtemexSoftTokensContainer, StringComparison.OrdinalIgnoreCase) )
							isMobileSoftTokensContainer = true;
					}

					if ( isContainer || isMobileSoftTokensContainer )
					{
						string displayName = DirectoryUtils.GetSingleStringAttribute(entry, "name");
						string subContainerType;
						if ( !isMobileSoftTokensContainer )
							subContainerType = ObjectClass.container;
						else
							subContainerType = ObjectClass.galtemexSoftTokensContainer;
						// The as-cast yields null when T cannot hold a TokensContainer, e.g. T is
						// IToken and a caller filter matched a container, and such entries are
						// skipped.
						var tokenContainer = new TokensContainer(conn, Partition, entry.DistinguishedName, displayName, subContainerType) as T;
						if ( tokenContainer != null ) {
							yield return tokenContainer;
						}
					}
					else
					{
						tokensCache.Add(MakeTokenObject(entry, objectClass));
					}
				}
				// Names are looked up only when the caller asked for them; with resolution
				// switched off in the registry, DummyLookupUserNames runs instead.
				if ( tokensCache.Count > 0 ) {
					if ( lookupUserNames ) {
						if ( ResolveUsernames ) {
							Token.LookupUserNames(tokensCache);
							Token.LookupAdditionalUserNames(tokensCache);
						} else {
							Token.DummyLookupUserNames(tokensCache);
						}
					}
					foreach ( var token in tokensCache ) {
						yield return token as T;
					}
				}

				if ( end )
					break;
			}
		}



		/// <summary>
		/// The first matching object class in this order decides the type, and an SAE token is
		/// built as a TOTPToken; an unknown class or a constructor failure becomes a
		/// TokenWithLoadError, so one bad entry does not end the enumeration.
		/// </summary>
		IToken MakeTokenObject(SearchResultEntry entry, string[] objectClasses)
		{
			try
			{
				if ( Array.IndexOf(objectClasses, ObjectClass.galtemexMobileSoftToken) >= 0 )
					return new MobileSoftToken(conn, entry);
				else if ( Array.IndexOf(objectClasses, ObjectClass.galtemexHOTPToken) >= 0 )
					return new HOTPToken(conn, entry);
				else if ( Array.IndexOf(objectClasses, ObjectClass.galtemexTOTPToken) >= 0 )
					return new TOTPToken(conn, entry);
				else if ( Array.IndexOf(objectClasses, ObjectClass.galtemexBLEToken) >= 0 )
					return new BLEToken(conn, entry);
				else if ( Array.IndexOf(objectClasses, ObjectClass.galtemexYubiKeyToken) >= 0 )
					return new YubiKeyToken(conn, entry);
				else if ( Array.IndexOf(objectClasses, ObjectClass.galtemexMicroLatchToken) >= 0 )
					return new MicroLatchToken(conn, entry);
				else if ( Array.IndexOf(objectClasses, ObjectClass.galtemexSAEToken) >= 0 )
					return new TOTPToken(conn, entry);
				else
				{
					throw new UnrecognisedToken(entry.DistinguishedName, objectClasses);
				}
			}
			catch ( Exception x )
			{
				return new TokenWithLoadError(conn, entry, x);
			}
		}

		/// <summary>
		/// Requires a non-blank filter and searches the subtree without user-name lookup; entries
		/// whose Serial is "ERROR" are left out and count gives the number listed, e.g.
		/// [{"Name":"a","SerialNumber":"1"}] with count 1.
		/// </summary>
		public string GetTokenListing(string filter, GalteMexPartition.ListingFormat eFormat, out int count)
		{
			count = 0;

			if ( string.IsNullOrWhiteSpace(filter) )
				throw new InvalidOperationException("no filter");
			
			switch ( eFormat )
			{
				case GalteMexPartition.ListingFormat.NameAndSerial:
					{
						var result = GetContents<IToken>(SearchScope.Subtree,filter,false)
							.Where(c => c.Serial != "ERROR")
							.Select(c => new { Name = c.DisplayName, SerialNumber = c.Serial })
							.ToList();
						count = result.Count;
						var js = new System.Web.Script.Serialization.JavaScriptSerializer();
						return js.Serialize(result);
					}

				default:
					// Any other format value is rejected.
					throw new System.ComponentModel.InvalidEnumArgumentException("unsupported listing format: " + eFormat.ToString());
			}
		}
	}
}
