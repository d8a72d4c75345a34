/*
 * Implements the REST and SOAP handlers of the authentication service. Each REST entry point wraps
 * its work in Run, which looks up the caller's API session in a shared in-memory map, checks the
 * client's rights unless the function is open or exempt, and turns any exception into a 500 error
 * reply. Handlers resolve a typed user name to a stored id and a partition, find tokens through
 * LDAP filters, and verify OTPs with a per-user lockout. Challenges, sessions, SMS codes, BLE
 * challenges and self-assignment states live in static concurrent maps that expire through timers,
 * so all instances share them and a restart empties them. A session needs getchallenge first and
 * then newsession.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using GalteMex.ActiveDirectory.Library;
using GalteMex.ActiveDirectory.Library.Licensing;
using GalteMex.ActiveDirectory.WCF.Utils;
using GalteMex.API.Authentication;
using GalteMex.API.Library;

namespace GalteMex.ActiveDirectory.WCF.Server
{
    /// <summary>
    /// The managed work behind the entry points: the handlers the g/p/u/d operations call, the
    /// Anon* operations, VerifyOTP, API sessions and the directory look-ups they share. Replies are
    /// {'result' : 'success'|'error', 'details' : ...} written through Module1.WriteWebResponseText.
    /// </summary>
    public partial class GalteMexAuthenticationServiceImpl
    {
        #region Construction, shared state
        /// <summary>
        /// The challenges from getchallenge and AnonGenerateBLEHash expire after this many seconds,
        /// so newsession or AnonVerifyBLEHashResponse must follow within that time.
        /// </summary>
        private const int ChallengeSeconds = 60;
        /// <summary>
        /// An API session lives 1800 seconds (30 minutes) from newsession. Remember sets a single
        /// one-shot timer, so using a session does not extend it.
        /// </summary>
        private const int SessionSeconds = 1800;
        /// <summary>
        /// Self-assignment states from AnonAutoInit expire after 600 seconds. After that,
        /// AnonAutoRequest and AnonStatus answer "Unknown session".
        /// </summary>
        private const int AutoSessionSeconds = 600;

        /// <summary>Session: any client with a valid session, whatever its rights.</summary>
        private enum Access { None, Authentication, Management, Session }

        /// <summary>
        /// A session holds only the client it was opened for. Run hands it to the handler's work,
        /// and PartitionFor reads the client's isolation partition from it.
        /// </summary>
        private class ApiSession
        {
            /// <summary>
            /// Set by newsession. VerifyOTP also builds a temporary session around the client taken
            /// from the WCF context.
            /// </summary>
            internal ApiClient Client;
        }

        /// <summary>
        /// An entry of the short-lived maps. Value holds the challenge, the code or the
        /// self-assignment status text, and Extra holds a self-assignment session's domain. Entries
        /// are mutable, so AnonAutoRequest updates the status in place and AnonStatus reads it.
        /// </summary>
        private class Pending
        {
            internal string Value;
            internal string Extra;
        }

        /// <summary>
        /// Keyed by the symmetric client name, so a second getchallenge for the same name replaces
        /// the pending challenge.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Pending> s_challenges = new ConcurrentDictionary<string, Pending>();
        /// <summary>
        /// Keyed by the random id that newsession returns. Run reads this map on every call that
        /// sends a "session" value.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ApiSession> s_sessions = new ConcurrentDictionary<string, ApiSession>();
        /// <summary>
        /// Keyed by "phone:&lt;number&gt;" or "user:&lt;lower-cased name&gt;", as built by CodeKey
        /// and VerifyBySms. A new code for a key replaces the old one.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Pending> s_codes = new ConcurrentDictionary<string, Pending>();
        /// <summary>
        /// Keyed by BLE token id, so each token has at most one pending pairing challenge.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Pending> s_bleChallenges = new ConcurrentDictionary<string, Pending>();
        /// <summary>
        /// Keyed by the session string the caller passed to AnonAutoInit.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Pending> s_autoSessions = new ConcurrentDictionary<string, Pending>();
        /// <summary>
        /// Guards creating and disposing the shared global catalog connection, so GlobalCatalog and
        /// ReleaseDomainAccess never work on it at the same time.
        /// </summary>
        private static readonly object s_gcLock = new object();
        /// <summary>
        /// Opened on first use by GlobalCatalog and reused for every later look-up until
        /// ReleaseDomainAccess drops it.
        /// </summary>
        private static LdapConnection s_globalCatalog;

        /// <summary>
        /// Each instance gets its own trace source, and the thread pool's IO minimum may be raised.
        /// The minimum is process-wide, so the last setting made applies to all instances.
        /// </summary>
        public GalteMexAuthenticationServiceImpl()
        {
            var id = _dummy;
            _traceSource = new TraceSource("GalteMex.ActiveDirectory.WCF.Server");
            // Only a positive configured value raises the IO completion minimum, and the worker
            // minimum is kept. Math.Max keeps a higher current minimum: a current value of 8 with
            // a configured 4 stays at 8.
            int minIo = ConfigurationSettings.MinIoThreads();
            if (minIo > 0)
            {
                int workers, io;
                ThreadPool.GetMinThreads(out workers, out io);
                ThreadPool.SetMinThreads(workers, Math.Max(io, minIo));
            }
        }

        /// <summary>
        /// Shorthand for the configuration set shared through the WCF extension. All partition,
        /// setting and API client look-ups go through it.
        /// </summary>
        private static GalteMexConfigurationSet ConfigSet
        {
            get { return GalteMexConfigurationExtension.ConfigSet; }
        }

        /// <summary>
        /// Releases what the managed domain look-ups hold: the global catalog connection.
        /// </summary>
        private void ReleaseDomainAccess()
        {
            // After this runs, the next GlobalCatalog access opens a new connection.
            lock (s_gcLock)
            {
                if (s_globalCatalog != null)
                {
                    s_globalCatalog.Dispose();
                    s_globalCatalog = null;
                }
            }
        }

        /// <summary>
        /// Keeps value under key until it is taken or the time runs out.
        /// </summary>
        private static void Remember<T>(ConcurrentDictionary<string, T> map, string key, T value, int seconds)
        {
            // The indexer overwrites any value already stored under key, whether or not its own
            // timer is still running.
            map[key] = value;
            Timer timer = null;
            // The timer is declared before it is created so that its callback can dispose of it.
            // Removal goes through ICollection.Remove of the key/value pair, which removes the
            // entry only while it still holds this very value (Pending and ApiSession compare by
            // reference). When key is set again, the older timer leaves the newer value alone: a
            // second getchallenge for one name is not cut short by the first one's timer. If the
            // value was already taken, the callback does nothing.
            timer = new Timer(_ => { timer.Dispose(); ((ICollection<KeyValuePair<string, T>>)map).Remove(new KeyValuePair<string, T>(key, value)); }, null, TimeSpan.FromSeconds(seconds), Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Fills the given number of bytes from the cryptographic random generator and returns them
        /// as base64url text through Helpers.URLencode. Challenges, session ids and dynamic
        /// passwords all come from here.
        /// </summary>
        private static string RandomText(int bytes)
        {
            byte[] data = new byte[bytes];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                rng.GetBytes(data);
            return Helpers.URLencode(data);
        }

        /// <summary>
        /// A public setting counts as on only when it exists, is not empty and its first byte is 1.
        /// Any other first byte counts as off.
        /// </summary>
        private static bool PublicSettingOn(string name)
        {
            byte[] value = ConfigSet.GetPublicSetting(name);
            return value != null && value.Length > 0 && value[0] == 1;
        }
        #endregion

        #region Reply frame
        private static string Json(object value)
        {
            // The reply text goes through WriteWebResponseText, which turns every ' into ".
            return new JavaScriptSerializer().Serialize(value).Replace("'", "\\u0027");
        }

        /// <summary>
        /// The frame uses single quotes and becomes JSON only after WriteWebResponseText swaps them
        /// for double quotes. The details are already-serialized JSON, so a string, list or object
        /// fits. For example, Ok("SMS sent") gives {"result" : "success", "details" : "SMS sent"}.
        /// </summary>
        private static Stream Reply(bool success, object details, HttpStatusCode status)
        {
            return Module1.WriteWebResponseText("{'result' : '" + (success ? "success" : "error") + "', 'details' : " + Json(details) + "}", status);
        }

        /// <summary>
        /// A success reply with HTTP 200.
        /// </summary>
        private static Stream Ok(object details)
        {
            return Reply(true, details, HttpStatusCode.OK);
        }

        /// <summary>
        /// An error reply with the status the caller chooses. The details may be a message or, as
        /// in checkUser, an object.
        /// </summary>
        private static Stream Fail(object details, HttpStatusCode status)
        {
            return Reply(false, details, status);
        }

        /// <summary>
        /// The frame of every REST handler: unless the function is open (Anon*, the session
        /// handshake) or listed under "Skip Verification", a valid API session is required, and the
        /// session's client must be allowed the kind of call. Errors become a 500 error reply.
        /// </summary>
        private Stream Run(APIFunctionID id, NameValueCollection items, Access access, Func<ApiSession, Stream> work)
        {
            // The session is looked up even for open functions, so work still receives it when one
            // is given. An unknown or expired key leaves it null.
            try
            {
                ApiSession session = null;
                string key = items["session"];
                if (key != null)
                    s_sessions.TryGetValue(key, out session);
                // Access.None skips every check. SkipVerification exempts a function by its
                // APIFunctionID, and then work may run with a null session and must handle that.
                if (access != Access.None && !ConfigurationSettings.SkipVerification(id))
                {
                    if (session == null)
                        return Fail("Valid session required", HttpStatusCode.Forbidden);
                    // Management requires AllowManagementCalls, Authentication requires
                    // AllowAuthenticationCalls, and Session requires only a valid session. A
                    // missing session gives 403; a client without the right gives 401.
                    if (access == Access.Management ? !session.Client.AllowManagementCalls : access == Access.Authentication && !session.Client.AllowAuthenticationCalls)
                        return Fail("The settings for this API client do not allow it to perform this operation", HttpStatusCode.Unauthorized);
                }
                // The logging after the work reads the status code the reply already set on the
                // outgoing response, so the trace shows the real outcome.
                Stream reply = work(session);
                if (Module1.IsApiLoggingEnabled())
                    _traceSource.TraceEvent(TraceEventType.Information, 0, "{0} user={1}: {2}", id, items["username"], System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode);
                return reply;
            }
            catch (Exception ex)
            {
                // Any exception from the work, including directory and configuration errors, is
                // traced in full and sent back as its message with 500, so it never reaches WCF.
                _traceSource.TraceEvent(TraceEventType.Error, 0, "{0}: {1}", id, ex);
                return Fail(ex.Message, HttpStatusCode.InternalServerError);
            }
        }
        #endregion

        #region Users, partitions, tokens
        /// <summary>
        /// A lazily opened connection shared by all handlers. The lock is held only while the
        /// connection is created or fetched; the requests sent over it run outside the lock.
        /// </summary>
        private static LdapConnection GlobalCatalog
        {
            get
            {
                lock (s_gcLock)
                {
                    if (s_globalCatalog == null)
                        s_globalCatalog = DirectoryUtils.MakeConnectionToGlobalCatalog();
                    return s_globalCatalog;
                }
            }
        }

        /// <summary>
        /// The AD entry of a user by objectGUID, through the global catalog; null if not there.
        /// </summary>
        private static SearchResultEntry FindUserEntry(string userGuid, params string[] attributes)
        {
            // objectGUID is matched on its binary form. new Guid(...).ToByteArray gives the byte
            // order AD stores, and AppendLdapClause writes those bytes into the filter. A userGuid
            // that is not a GUID throws FormatException. The null search base covers the whole
            // global catalog, and only the first entry is used.
            StringBuilder filter = new StringBuilder("(objectGUID=");
            filter.AppendLdapClause(new Guid(userGuid).ToByteArray());
            filter.Append(")");
            SearchResponse response = (SearchResponse)GlobalCatalog.SendRequest(new SearchRequest(null, filter.ToString(), SearchScope.Subtree, attributes));
            return response.Entries.Count == 0 ? null : response.Entries[0];
        }

        /// <summary>
        /// Resolves DOMAIN\user, UPN or sAMAccountName to the user's objectGUID ("D"), the form
        /// galtemexUserID holds, and sets partitionDN to the first partition of the user's domain
        /// (left as it was when the domain is not mapped). Null when the user is not found.
        /// </summary>
        private String GetADUsername(String username, ref String partitionDN)
        {
            // Any failure of the look-up counts as not found, including the error for a bare name
            // that matches several users.
            string guid;
            try
            {
                guid = userGrabber.GetGUID(username);
            }
            catch (Exception)
            {
                guid = null;
            }
            if (string.IsNullOrEmpty(guid))
                return null;
            // Round-trips the text through Guid so the id has the lower-case "D" form the token
            // attributes store.
            guid = new Guid(guid).ToString("D");
            SearchResultEntry user = FindUserEntry(guid, "distinguishedName");
            if (user != null)
            {
                // The domain DN is the user's DN from its first DC= part onwards. For example,
                // "CN=Ann,OU=Staff,DC=corp,DC=example" gives "DC=corp,DC=example".
                string domainDN = string.Join(",", user.DistinguishedName.Split(',').SkipWhile(rdn => !rdn.Trim().StartsWith("DC=", StringComparison.OrdinalIgnoreCase)));
                // The configuration maps domains to partitions by the domain object's GUID, so
                // that GUID is read from the domain head.
                byte[] domainGuid = DirectoryUtils.GetSingleOptionalBinaryAttribute(DirectoryUtils.GetAttributes(domainDN, GlobalCatalog, "objectGUID"), "objectGUID");
                try
                {
                    // For a domain with no partition, the exception is swallowed and partitionDN
                    // keeps the caller's value ("" in VerifyOTP). The user is still returned.
                    if (domainGuid != null)
                        partitionDN = ConfigSet.GetFirstPartitionForDomain(new Guid(domainGuid)).DN;
                }
                catch (DomainNotMappedToPartition)
                {
                }
            }
            return guid;
        }

        /// <summary>
        /// The partition a call works in: the client's isolation partition, else the user's, else
        /// the registry's "Default Partition", else the first one of the instance.
        /// </summary>
        private static GalteMexPartition PartitionFor(ApiSession session, string partitionDN)
        {
            // The client's isolation partition wins, then the user's domain partition, then the
            // registry default. A ConfigurationErrorsException while reading the registry only
            // skips that step.
            string dn = session != null ? session.Client.TokensPartitionToIsolateIn : null;
            if (string.IsNullOrEmpty(dn))
                dn = partitionDN;
            if (string.IsNullOrEmpty(dn))
            {
                try
                {
                    using (ConfigurationSettings settings = new ConfigurationSettings())
                        dn = settings.GetDefaultPartition();
                }
                catch (ConfigurationErrorsException)
                {
                }
            }
            // With no partitions configured, FirstOrDefault gives null, and callers such as
            // VerifyUserOtp and NoOtpVerify check for it.
            if (string.IsNullOrEmpty(dn))
                return ConfigSet.Partitions.FirstOrDefault();
            return ConfigSet.GetPartition(dn);
        }

        /// <summary>Tokens assigned to a user id, as primary or additional user.</summary>
        private static string UserFilter(string userId)
        {
            // Both attributes are matched against the same escaped UTF-8 bytes of the id, so a
            // token is found whether the user is its main or an additional user.
            StringBuilder filter = new StringBuilder(64);
            filter.Append("(|(galtemexUserId=");
            filter.AppendLdapClause(Encoding.UTF8.GetBytes(userId));
            filter.Append(")(galtemexMultiUserId=");
            filter.AppendLdapClause(Encoding.UTF8.GetBytes(userId));
            filter.Append("))");
            return filter.ToString();
        }

        /// <summary>A token by objectGUID or serial number.</summary>
        private static string TokenFilter(string token)
        {
            // A string that is not a GUID is matched against the serial only. A GUID-shaped string
            // matches either the token's objectGUID or a serial with that same text.
            Guid guid;
            if (!Guid.TryParse(token, out guid))
                return "(galtemexSerialNumber=" + GalteMex.ActiveDirectory.Library.Utils.EscapeLdapFilterValue(token) + ")";
            StringBuilder filter = new StringBuilder("(|(objectGuid=");
            filter.AppendLdapClause(guid.ToByteArray());
            filter.Append(")(galtemexSerialNumber=" + GalteMex.ActiveDirectory.Library.Utils.EscapeLdapFilterValue(token) + "))");
            return filter.ToString();
        }

        /// <summary>
        /// The resolved user of a request. Name is what the caller typed, Id is the value tokens
        /// store for the user, and PartitionDN is the user's domain partition, if any.
        /// </summary>
        private class User
        {
            internal string Name;
            internal string Id;
            /// <summary>
            /// Starts empty rather than null because it is passed by ref. PartitionFor treats empty
            /// as not given and falls back to the client or the default partition.
            /// </summary>
            internal string PartitionDN = "";
            internal bool IsDomainUser;
        }

        /// <summary>
        /// The user of a request (username and usertype keys, GetTokenUsername's rules); null when
        /// a directory user cannot be found.
        /// </summary>
        private User ResolveUser(string username, string usertype)
        {
            if (string.IsNullOrEmpty(username))
                return null;
            User user = new User { Name = username };
            // Id comes from GetTokenUsername, which may also fill PartitionDN. IsDomainUser then
            // marks whether the name went to the directory. Handlers that need an AD entry
            // (groups, sendSMS, self-assignment) refuse users for whom it is false.
            user.Id = GetTokenUsername(username, usertype, ref user.PartitionDN);
            // The same rule as GetTokenUsername: only raw and token names skip the directory.
            user.IsDomainUser = usertype != "raw" && usertype != "token" && !(string.IsNullOrEmpty(usertype) && ConfigurationSettings.RawModeDefault());
            // A null Id means the user was not found, and the half-built User is dropped.
            return user.Id == null ? null : user;
        }

        private static List<IToken> TokensOf(GalteMexPartition partition, User user, string usertype)
        {
            // With usertype "token", the "user" is a token serial, and the token with that serial
            // is its only token. Otherwise the result is every token assigned to the id, disabled
            // ones included.
            string filter = usertype == "token" ? "(galtemexSerialNumber=" + GalteMex.ActiveDirectory.Library.Utils.EscapeLdapFilterValue(user.Id) + ")" : UserFilter(user.Id);
            return partition.GetTokens(filter).ToList();
        }

        private static IToken FindToken(GalteMexPartition partition, string token)
        {
            // An empty token value finds nothing instead of matching everything. If several tokens
            // match, the first one the partition returns is used.
            return string.IsNullOrEmpty(token) ? null : partition.GetTokens(TokenFilter(token)).FirstOrDefault();
        }

        private static object Describe(IToken token)
        {
            // Every token reply uses this shape. It holds no seed or PIN value, only whether a PIN
            // is set and whether the token is disabled.
            return new { name = token.DisplayName, id = token.TokenId, serial = token.Serial, type = token.FriendlyTokenType, userId = token.AssignedUserId, disabled = token.IsDisabled, pin = token.IsPinSet };
        }

        /// <summary>The user's groups (direct memberships): cn and SID string.</summary>
        private static List<KeyValuePair<string, string>> GroupsOf(string userGuid)
        {
            // Only direct memberships count: memberOf is read once and nested groups are not
            // followed. A user that is not found, or has no memberOf, gives an empty list. Each
            // group costs one more global catalog read.
            List<KeyValuePair<string, string>> groups = new List<KeyValuePair<string, string>>();
            SearchResultEntry user = FindUserEntry(userGuid, "memberOf");
            DirectoryAttribute memberOf = user == null ? null : user.Attributes["memberOf"];
            if (memberOf == null)
                return groups;
            foreach (string dn in memberOf.AsStrings())
            {
                SearchResultEntry group = DirectoryUtils.GetAttributes(dn, GlobalCatalog, "cn", "objectSid");
                byte[] sid = DirectoryUtils.GetSingleOptionalBinaryAttribute(group, "objectSid");
                // A group without objectSid gets a null SID. Otherwise SecurityIdentifier parses
                // the binary SID from offset 0, and Value gives its "S-1-..." text.
                groups.Add(new KeyValuePair<string, string>(DirectoryUtils.GetSingleOptionalStringAttribute(group, "cn"), sid == null ? null : new SecurityIdentifier(sid, 0).Value));
            }
            return groups;
        }
        #endregion

        #region Verification
        /// <summary>
        /// True when the user may log on without an OTP: the user exists and no token is assigned.
        /// </summary>
        private bool NoOtpVerify(String username, Boolean isDomainUser)
        {
            // True only when the user resolves, a partition exists and the user holds no token at
            // all, disabled ones included. No session is passed, so client isolation does not
            // apply.
            if (string.IsNullOrEmpty(username))
                return false;
            User user = ResolveUser(username, isDomainUser ? "domain" : "raw");
            if (user == null)
                return false;
            GalteMexPartition partition = PartitionFor(null, user.PartitionDN);
            return partition != null && TokensOf(partition, user, null).Count == 0;
        }

        /// <summary>
        /// The key of 009's lockout for a user: the partition and the resolved id, so every
        /// spelling of one user (DOMAIN\user, UPN, sAMAccountName) shares one count.
        /// </summary>
        private static string LockoutKey(GalteMexPartition partition, string userId)
        {
            // For example, partition DN P and user id U give "P|U". The same user in another
            // partition gets a separate count.
            return partition.DN + "|" + userId;
        }

        /// <summary>
        /// Verifies an OTP (with its PIN in front, if the token has one) for a user, with the
        /// lockout of 009 keyed by the resolved user.
        /// </summary>
        private VerifyResult VerifyUserOtp(ApiSession session, User user, string usertype, string otp)
        {
            // Lockout is checked before any token is read, so a locked-out user gets no
            // verification. Only TokenErrors adds to the count; success clears it, and outcomes
            // such as NoTokens leave it unchanged. The false and null arguments mean the input is
            // the OTP alone and no self-assignment takes place.
            GalteMexPartition partition = PartitionFor(session, user.PartitionDN);
            if (partition == null)
                return new VerifyResult { Result = VerificationResult.AdDomainNotEnabled };
            string lockoutKey = LockoutKey(partition, user.Id);
            if (LockoutManager.IsLockout(lockoutKey))
                return new VerifyResult { Result = VerificationResult.Lockout, Details = "The user has been locked out" };
            VerifyResult result = new OtpVerifier(ConfigSet).Verify(TokensOf(partition, user, usertype), otp, false, null);
            if (result.Result == VerificationResult.Success)
                LockoutManager.ClearLockout(lockoutKey);
            else if (result.Result == VerificationResult.TokenErrors)
                LockoutManager.SetLockout(lockoutKey);
            return result;
        }

        private static Stream VerifyReply(VerifyResult result)
        {
            // Every failure answers 401. When per-token results exist, the details list the
            // overall result followed by each token's serial and result, such as "TokenErrors: S1
            // R1, S2 R2".
            if (result.Result == VerificationResult.Success)
                return Ok("OTP accepted");
            string details = result.Details ?? result.Result.ToString();
            if (result.RelevantTokens != null && result.RelevantTokens.Any())
                details = result.Result + ": " + string.Join(", ", result.RelevantTokens.Select(t => t.TokenSerial + " " + t.Result));
            return Fail(details, HttpStatusCode.Unauthorized);
        }

        /// <summary>
        /// Open to any caller. With no session and a null usertype, the user resolves under
        /// GetTokenUsername's default rules, and the partition comes from the user's domain or the
        /// default chain.
        /// </summary>
        public virtual Stream AnonVerifyOTP(string username, string otp)
        {
            NameValueCollection items = new NameValueCollection { { "username", username }, { "otp", otp } };
            return Run(APIFunctionID.AnonVerifyOTP, items, Access.None, session =>
            {
                User user = ResolveUser(username, null);
                if (user == null)
                    return Fail("Unknown user", HttpStatusCode.Unauthorized);
                return VerifyReply(VerifyUserOtp(null, user, null, otp));
            });
        }

        public virtual Stream verify(NameValueCollection items)
        {
            return Run(APIFunctionID.verify, items, Access.Authentication, session =>
            {
                User user = ResolveUser(items["username"], items["usertype"]);
                if (user == null)
                    return Fail("Unknown user", HttpStatusCode.Unauthorized);
                // The usertype also reaches TokensOf, so "token" verifies against the token with
                // that serial.
                VerifyResult result = VerifyUserOtp(session, user, items["usertype"], items["otp"]);
                // With a password, the user's AD password is checked as well.
                if (result.Result == VerificationResult.Success && !string.IsNullOrEmpty(items["password"])
                    && !Module1.ValidateDomainCredentials(QualifiedName(user.Name, items["usertype"]), items["password"]))
                    return Fail("Invalid password", HttpStatusCode.Unauthorized);
                return VerifyReply(result);
            });
        }

        /// <summary>The DOMAIN\user form GetTokenUsername builds for a NETBIOS usertype.</summary>
        private static string QualifiedName(string username, string usertype)
        {
            // A non-empty usertype other than "domain" or "AD" is taken as a domain name: "ann"
            // with "CORP" gives "CORP\ann". Names that already hold \ or @ pass through unchanged.
            if (username.IndexOf('\\') == -1 && username.IndexOf('@') == -1 && !string.IsNullOrEmpty(usertype) && usertype != "domain" && usertype != "AD")
                return usertype + "\\" + username;
            return username;
        }

        /// <summary>
        /// Entry point for typed requests. The client comes from ApiClientContext instead of a REST
        /// session, and refusals are thrown as faults before any directory work: missing
        /// authentication right, SMS without a directory user, AD look-up not allowed, and a
        /// look-up without a user domain when the client has no isolation partition.
        /// </summary>
        public virtual VerifyResult VerifyOTP(VerifyRequest request)
        {
            ApiClient client = ApiClientContext.Current;
            if (!client.AllowAuthenticationCalls)
                throw new ClientUnauthorizedFault();
            if (request.EnableSMS && request.TokenLookupKeyType != TokenLookupKeyType.DirectoryUsername)
                throw new SmsNotSupportedFault();
            if (request.TokenLookupKeyType == TokenLookupKeyType.DirectoryUsername && !client.AllowUserAdLookup)
                throw new ClientUnauthorizedForUserLookupFault();
            if (request.TokenLookupKeyType != TokenLookupKeyType.DirectoryUsername && string.IsNullOrEmpty(client.TokensPartitionToIsolateIn))
                throw new NoPartitionForAuthenticationFault();
            try
            {
                // A null key becomes "", so the filters, the lockout key and VerifyBySms always
                // get a string.
                string key = request.TokenLookupKey ?? "";
                string partitionDN = "";
                string userId = key;
                string filter;
                switch (request.TokenLookupKeyType)
                {
                    case TokenLookupKeyType.DirectoryUsername:
                        // partitionDN stays "" when the user's domain maps to no partition. The
                        // call then proceeds only if the client has an isolation partition.
                        userId = GetADUsername(key, ref partitionDN);
                        if (userId == null)
                            return new VerifyResult { Result = VerificationResult.InvalidUsername };
                        if (partitionDN == "" && string.IsNullOrEmpty(client.TokensPartitionToIsolateIn))
                            return new VerifyResult { Result = VerificationResult.AdDomainNotEnabled };
                        filter = UserFilter(userId);
                        break;
                    // The key is used directly as the stored user id, with no directory look-up.
                    case TokenLookupKeyType.UserId:
                        filter = UserFilter(userId);
                        break;
                    case TokenLookupKeyType.TokenSerial:
                        filter = "(galtemexSerialNumber=" + GalteMex.ActiveDirectory.Library.Utils.EscapeLdapFilterValue(key) + ")";
                        break;
                    // Any other lookup kind treats the key as a token objectGUID or serial,
                    // through TokenFilter.
                    default:
                        filter = TokenFilter(key);
                        break;
                }
                // A temporary ApiSession wraps the client so PartitionFor applies the isolation
                // partition first, as it does for REST sessions.
                GalteMexPartition partition = PartitionFor(new ApiSession { Client = client }, partitionDN);
                bool byUser = request.TokenLookupKeyType == TokenLookupKeyType.DirectoryUsername || request.TokenLookupKeyType == TokenLookupKeyType.UserId;
                // A resolved user has one count for every spelling of the name, as in the REST handlers.
                string lockoutKey = byUser ? LockoutKey(partition, userId) : key;
                if (LockoutManager.IsLockout(lockoutKey))
                    return new VerifyResult { Result = VerificationResult.Lockout, InputWithoutOTP = request.InputWithOTP };
                OtpVerifier verifier = new OtpVerifier(ConfigSet);
                bool withPassword = !request.EnsureInputIsOtpOnly;
                // At most MaxTokensToConsider tokens are checked (100 when not given), in the
                // order the partition returns them.
                List<IToken> tokens = partition.GetTokens(filter).Take(request.MaxTokensToConsider ?? 100).ToList();
                // withPassword is true unless the request says the input is the OTP alone. The
                // verifier then may find the OTP at the end of a longer input that starts with a
                // password.
                VerifyResult result = verifier.Verify(tokens, request.InputWithOTP, withPassword, null);
                // Self-assignment runs only for user lookups, and only when the first attempt
                // failed with a result other than Error.
                if (result.Result != VerificationResult.Success && result.Result != VerificationResult.Error && request.EnableAutoAssignment && byUser)
                {
                    // Self-assignment: an unassigned token open to it that accepts the OTP becomes the user's.
                    List<IToken> open = partition.GetTokens("(&(galtemexSerialNumber=*)(!(galtemexUserID=*)))").OfType<Token>().Where(t => t.AutoAssignmentEnabled).Cast<IToken>().ToList();
                    // userId is passed so that an open token accepting the OTP can be given to
                    // this user. If the user had no tokens and no open token matched, the single
                    // relevant result tells the caller that self-assignment did not succeed.
                    VerifyResult auto = verifier.Verify(open, request.InputWithOTP, withPassword, userId);
                    if (auto.Result == VerificationResult.Success)
                        result = auto;
                    else if (result.Result == VerificationResult.NoTokens)
                        result.RelevantTokens = new[] { new VerifyResultForToken { Result = TokenVerificationResult.ErrorSelfAssignmentNotEnabled } };
                }
                // SMS comes last, after tokens and self-assignment. It can turn the result into
                // success, or add a note that a code was sent.
                if (result.Result != VerificationResult.Success && request.EnableSMS)
                    result = VerifyBySms(key, userId, request.InputWithOTP, result);
                // The lockout uses the final result, so a success by SMS also clears the count.
                if (result.Result == VerificationResult.Success)
                    LockoutManager.ClearLockout(lockoutKey);
                else if (result.Result == VerificationResult.TokenErrors)
                    LockoutManager.SetLockout(lockoutKey);
                // On failure, InputWithoutOTP carries the whole input unchanged.
                if (result.Result != VerificationResult.Success)
                    result.InputWithoutOTP = request.InputWithOTP;
                return result;
            }
            catch (FaultException)
            {
                // Faults raised inside the method reach the client as they are. Any other
                // exception is traced and replaced by InternalErrorFault, which carries no
                // internal detail.
                throw;
            }
            catch (Exception ex)
            {
                _traceSource.TraceEvent(TraceEventType.Error, 0, "VerifyOTP: {0}", ex);
                throw new InternalErrorFault();
            }
        }

        /// <summary>
        /// SMS as second factor for VerifyOTP: a code sent earlier to the user is accepted at the end
        /// of the input; without one pending, a new code is sent to the user's phone.
        /// </summary>
        private VerifyResult VerifyBySms(string username, string userGuid, string input, VerifyResult result)
        {
            // The key has CodeKey's "user:" form for the lower-cased lookup key, so a code that
            // sendSMS sent for the same name is accepted here too.
            string key = "user:" + username.ToLowerInvariant();
            Pending code;
            // The pending code must end the input. The pair-based Remove takes the code only if it
            // is still the same entry, so two concurrent requests cannot both use one code. For
            // example, input "secret123456" with code "123456" succeeds with InputWithoutOTP
            // "secret".
            if (s_codes.TryGetValue(key, out code) && input != null && input.EndsWith(code.Value, StringComparison.Ordinal)
                && ((ICollection<KeyValuePair<string, Pending>>)s_codes).Remove(new KeyValuePair<string, Pending>(key, code)))
                return new VerifyResult { Result = VerificationResult.Success, Details = "SMS", InputWithoutOTP = input.Substring(0, input.Length - code.Value.Length), RelevantTokens = result.RelevantTokens };
            // A new code is sent only when none is pending. A pending code that did not match
            // leaves the token failure as it was.
            if (code == null)
            {
                string error = SendCode(key, null, userGuid);
                // SendCode's error text, if any, replaces the details; otherwise the caller is
                // told a code went out.
                result.Details = error ?? "An OTP was sent by SMS";
            }
            return result;
        }
        #endregion

        #region SMS and generated codes
        /// <summary>
        /// The public setting "SMS-settings" (016's Two-Phase page): key|value lines.
        /// </summary>
        private static Dictionary<string, string[]> SmsSettings()
        {
            // Each line is split on '|'. The first field is the key and the whole array is kept:
            // "Timeout|300" gives settings["Timeout"] = {"Timeout", "300"}. Lines with fewer than
            // two fields are dropped, a later line with the same key wins, and trailing NULs are
            // trimmed first. A missing setting gives an empty map, so every default applies.
            Dictionary<string, string[]> settings = new Dictionary<string, string[]>();
            byte[] data = ConfigSet.GetPublicSetting("SMS-settings");
            if (data == null)
                return settings;
            foreach (string line in Encoding.UTF8.GetString(data).TrimEnd('\0').Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = line.Split('|');
                if (fields.Length >= 2)
                    settings[fields[0]] = fields;
            }
            return settings;
        }

        /// <summary>
        /// "NULL" and the empty string count as not set. For example, "HTTPAPI|NULL" makes the
        /// gateway null, and SendCode falls through to the other endpoints.
        /// </summary>
        private static string Setting(Dictionary<string, string[]> settings, string key, string defaultValue)
        {
            string[] fields;
            if (!settings.TryGetValue(key, out fields) || fields[1] == "NULL" || fields[1] == "")
                return defaultValue;
            return fields[1];
        }

        /// <summary>
        /// Makes a code of GenerateOtpLen() digits and keeps it under key for the SMS timeout;
        /// with a phone number or a user GUID it is also sent by SMS. Returns null or the error.
        /// </summary>
        private static string SendCode(string key, string phone, string userGuid)
        {
            // A timeout that does not parse falls back to 120 seconds. With neither a phone nor a
            // user, the code is only stored, which is the generateOTP path.
            Dictionary<string, string[]> settings = SmsSettings();
            string code = GalteMex.ActiveDirectory.Library.Utils.RandomDigits(ConfigurationSettings.GenerateOtpLen());
            int timeout;
            if (!int.TryParse(Setting(settings, "Timeout", "120"), out timeout))
                timeout = 120;
            if (phone == null && userGuid == null)
            {
                Remember(s_codes, key, new Pending { Value = code }, timeout);
                return null;
            }
            // Enabled must be exactly "True"; any other spelling leaves SMS off.
            if (Setting(settings, "Enabled", "False") != "True")
                return "SMS is not enabled";
            string[] format;
            // A format line is "SMSFormat|text|[attribute]". {OTP} in the text becomes the code,
            // and the bracketed third field names the AD attribute that holds the phone number,
            // "mobile" by default.
            if (!settings.TryGetValue("SMSFormat", out format))
                format = new[] { "SMSFormat", "Your OTP is {OTP}.", "[mobile]" };
            string text = format[1].Replace("{OTP}", code);
            string phoneAttribute = format.Length > 2 ? format[2].Trim('[', ']') : "mobile";
            if (userGuid != null)
            {
                // [attribute] in the text and the phone come from the user's AD entry.
                List<string> names = new List<string> { phoneAttribute };
                int start;
                // Collects each "[name]" in the text as an attribute to read. "Hi [givenName],
                // your OTP is {OTP}" adds givenName, and the scan resumes after each '['. names[0]
                // is the phone attribute, so Skip(1) later replaces only text placeholders. A
                // missing attribute becomes empty text.
                for (int i = 0; (start = text.IndexOf('[', i)) >= 0 && text.IndexOf(']', start) > 0; i = start + 1)
                    names.Add(text.Substring(start + 1, text.IndexOf(']', start) - start - 1));
                SearchResultEntry user = FindUserEntry(userGuid, names.Distinct().ToArray());
                if (user == null)
                    return "Unknown user";
                foreach (string name in names.Skip(1))
                    text = text.Replace("[" + name + "]", DirectoryUtils.GetSingleOptionalStringAttribute(user, name) ?? "");
                // A phone given by the caller takes precedence over the directory value. A user
                // with neither gets an error and no code is stored.
                phone = phone ?? DirectoryUtils.GetSingleOptionalStringAttribute(user, phoneAttribute);
                if (string.IsNullOrEmpty(phone))
                    return "The user has no phone number";
            }
            // An HTTP gateway takes precedence: the message is posted form-encoded with the
            // configured user and password, and a null answer counts as refused. Otherwise the
            // FileOutput endpoint appends a "phone|text" line to the file named by EndpointData.
            string gateway = Setting(settings, "HTTPAPI", null);
            if (gateway != null)
            {
                string form = "username=" + Uri.EscapeDataString(Setting(settings, "HTTPUser", "")) + "&password=" + Uri.EscapeDataString(Setting(settings, "HTTPPass", ""))
                    + "&to=" + Uri.EscapeDataString(phone) + "&text=" + Uri.EscapeDataString(text);
                if (Helpers.LoadURLPOST(gateway, form) == null)
                    return "The SMS gateway did not accept the message";
            }
            else if (Setting(settings, "Endpoint", "") == "FileOutput" && Setting(settings, "EndpointData", null) != null)
            {
                File.AppendAllText(Setting(settings, "EndpointData", null), phone + "|" + text + Environment.NewLine);
            }
            else
            {
                return "No SMS gateway is configured";
            }
            // The code is stored only after delivery, so a failed send leaves no pending code and
            // a later VerifyBySms tries to send again.
            Remember(s_codes, key, new Pending { Value = code }, timeout);
            return null;
        }

        /// <summary>The key a pending code is kept under: the phone number, else the user.</summary>
        private static string CodeKey(NameValueCollection items)
        {
            // A phone takes precedence over a username. Usernames are lower-cased, so "Ann" and
            // "ann" share one code, while phone numbers are kept as typed.
            if (!string.IsNullOrEmpty(items["phone"]))
                return "phone:" + items["phone"];
            if (!string.IsNullOrEmpty(items["username"]))
                return "user:" + items["username"].ToLowerInvariant();
            return null;
        }

        public virtual Stream sendSMS(NameValueCollection items)
        {
            return Run(APIFunctionID.sendSMS, items, Access.Authentication, session =>
            {
                // With a phone, the code goes there directly and no user is resolved. Without one,
                // the user must be a directory user, and the phone comes from their AD entry.
                string key = CodeKey(items);
                if (key == null)
                    return Fail("A phone or username is required", HttpStatusCode.BadRequest);
                string userGuid = null;
                if (string.IsNullOrEmpty(items["phone"]))
                {
                    User user = ResolveUser(items["username"], items["usertype"]);
                    if (user == null || !user.IsDomainUser)
                        return Fail("Unknown user", HttpStatusCode.BadRequest);
                    userGuid = user.Id;
                }
                string error = SendCode(key, string.IsNullOrEmpty(items["phone"]) ? null : items["phone"], userGuid);
                return error == null ? Ok("SMS sent") : Fail(error, HttpStatusCode.InternalServerError);
            });
        }

        public virtual Stream phoneVerify(NameValueCollection items)
        {
            return Run(APIFunctionID.phoneVerify, items, Access.Authentication, session =>
            {
                // A missing or expired code gives "No OTP is pending". A wrong code adds to the
                // lockout for the code's key. The lockout is checked only after a correct code; a
                // correct code while locked out is refused and stays pending until it expires. On
                // success the code is taken, so it works only once.
                string key = CodeKey(items);
                Pending code;
                string otp = items["otp"];
                if (key == null || otp == null || !s_codes.TryGetValue(key, out code))
                    return Fail("No OTP is pending", HttpStatusCode.Unauthorized);
                if (code.Value != otp)
                {
                    LockoutManager.SetLockout(key);
                    return Fail("Incorrect OTP", HttpStatusCode.Unauthorized);
                }
                if (LockoutManager.IsLockout(key))
                    return Fail("Locked out", HttpStatusCode.Unauthorized);
                s_codes.TryRemove(key, out code);
                LockoutManager.ClearLockout(key);
                return Ok("OTP accepted");
            });
        }

        public virtual Stream generateOTP(NameValueCollection items)
        {
            return Run(APIFunctionID.generateOTP, items, Access.Authentication, session =>
            {
                // With no phone and no user, SendCode only stores the code, so s_codes[key] holds
                // it right afterwards. The caller then delivers it, and the reply uses the SOAP
                // OTP builder instead of the JSON frame.
                string key = CodeKey(items);
                if (key == null)
                    return Module1.BuildSoapOtpResponse("A phone or username is required", false);
                // The caller delivers the code itself; phoneVerify checks it as for sendSMS.
                SendCode(key, null, null);
                return Module1.BuildSoapOtpResponse(s_codes[key].Value, true);
            });
        }
        #endregion

        #region API sessions
        private static ApiClient FindSymmetricClient(string name)
        {
            // Only clients marked for symmetric keys and holding a key can open sessions. If
            // several share a name, the first one wins.
            return ConfigSet.ApiClients.FirstOrDefault(c => c.SymmetricCert && c.SymmetricKey != null && c.SymmetricName == name);
        }

        /// <summary>
        /// A random challenge for the named symmetric-key client, valid for a minute.
        /// </summary>
        public virtual Stream getchallenge(NameValueCollection items)
        {
            // An open call. A challenge is issued only for a known client name, and it replaces
            // any challenge still pending for that name.
            return Run(APIFunctionID.getchallenge, items, Access.None, session =>
            {
                string name = items["name"];
                if (string.IsNullOrEmpty(name) || FindSymmetricClient(name) == null)
                    return Fail("Unknown API client", HttpStatusCode.Unauthorized);
                string challenge = RandomText(32);
                Remember(s_challenges, name, new Pending { Value = challenge }, ChallengeSeconds);
                return Ok(challenge);
            });
        }

        /// <summary>
        /// response = base64url(HMAC-SHA256(client's SymmetricKey, challenge bytes)); the challenge
        /// is used once. The reply carries the session id the protected calls send as "session".
        /// </summary>
        public virtual Stream newsession(NameValueCollection items)
        {
            return Run(APIFunctionID.newsession, items, Access.None, session =>
            {
                string name = items["name"];
                Pending challenge;
                // The challenge is taken before the response is checked, so a wrong response uses
                // it up and the client must ask for a new one.
                if (string.IsNullOrEmpty(name) || !s_challenges.TryRemove(name, out challenge))
                    return Fail("No challenge is pending", HttpStatusCode.Unauthorized);
                ApiClient client = FindSymmetricClient(name);
                if (client == null)
                    return Fail("Unknown API client", HttpStatusCode.Unauthorized);
                string expected;
                using (HMACSHA256 hmac = new HMACSHA256(client.SymmetricKey))
                    expected = Helpers.URLencode(hmac.ComputeHash(Helpers.URLdecode(challenge.Value)));
                if (items["response"] != expected)
                    return Fail("Challenge response incorrect", HttpStatusCode.Unauthorized);
                // The session id is 24 random bytes in base64url, and Remember drops it after
                // SessionSeconds.
                string id = RandomText(24);
                Remember(s_sessions, id, new ApiSession { Client = client }, SessionSeconds);
                return Ok(id);
            });
        }

        public virtual Stream closesession(NameValueCollection items)
        {
            // Removes the session named by the request at once. Its timer later finds nothing to
            // remove.
            return Run(APIFunctionID.closesession, items, Access.Session, session =>
            {
                ApiSession removed;
                s_sessions.TryRemove(items["session"] ?? "", out removed);
                return Ok("Session closed");
            });
        }

        public virtual Stream whoAmI(NameValueCollection items)
        {
            // The session is null when whoAmI is listed under Skip Verification, hence the check.
            // service is what the configuration connection's WhoAmI reports.
            return Run(APIFunctionID.whoAmI, items, Access.Authentication, session =>
                Ok(new { client = session != null ? session.Client.SymmetricName : null, service = ConfigSet.Connection.WhoAmI() }));
        }
        #endregion

        #region Token management
        /// <summary>
        /// A management frame for calls that name a token. No user is involved, so the token is
        /// searched in the session's partition (isolation partition, else the default chain). A
        /// token that is not found gives 404.
        /// </summary>
        private Stream WithToken(APIFunctionID id, NameValueCollection items, Func<IToken, Stream> work)
        {
            return Run(id, items, Access.Management, session =>
            {
                IToken token = FindToken(PartitionFor(session, null), items["token"]);
                if (token == null)
                    return Fail("Token not found", HttpStatusCode.NotFound);
                return work(token);
            });
        }

        public virtual Stream assign(NameValueCollection items)
        {
            return Run(APIFunctionID.assign, items, Access.Management, session =>
            {
                User user = ResolveUser(items["username"], items["usertype"]);
                if (user == null)
                    return Fail("Unknown user", HttpStatusCode.BadRequest);
                // The token is searched in the user's domain partition unless the client has an
                // isolation partition. A user of another mapped domain therefore gets a token from
                // that domain's partition.
                IToken token = FindToken(PartitionFor(session, user.PartitionDN), items["token"]);
                if (token == null)
                    return Fail("Token not found", HttpStatusCode.NotFound);
                // The id given to AssignTo is the same value that UserFilter later searches for.
                token.AssignTo(user.Id);
                return Ok(Describe(token));
            });
        }

        public virtual Stream unassign(NameValueCollection items)
        {
            return WithToken(APIFunctionID.unassign, items, token => { token.Unassign(); return Ok(Describe(token)); });
        }

        public virtual Stream Delete(NameValueCollection items)
        {
            return WithToken(APIFunctionID.Delete, items, token => { token.Delete(); return Ok("Token deleted"); });
        }

        public virtual Stream deleteUnassigned(NameValueCollection items)
        {
            return WithToken(APIFunctionID.deleteUnassigned, items, token =>
            {
                // Refuses with 409 while the token has a main or an additional user; only
                // unassigned tokens are deleted.
                if (token.AssignedUserId != null || token.AdditionalAssignedUserId != null)
                    return Fail("Token is assigned", HttpStatusCode.Conflict);
                token.Delete();
                return Ok("Token deleted");
            });
        }

        public virtual Stream disable(NameValueCollection items)
        {
            return WithToken(APIFunctionID.disable, items, token =>
            {
                // A default reason is used when the caller gives none.
                token.Disable(string.IsNullOrEmpty(items["reason"]) ? "Disabled through the API" : items["reason"]);
                return Ok(Describe(token));
            });
        }

        public virtual Stream enable(NameValueCollection items)
        {
            return WithToken(APIFunctionID.enable, items, token => { token.Enable(); return Ok(Describe(token)); });
        }

        public virtual Stream setPIN(NameValueCollection items)
        {
            return WithToken(APIFunctionID.setPIN, items, token =>
            {
                // An empty or missing pin clears the PIN. Otherwise the ReversableEncryptionPINs
                // public setting is passed to SetPin to choose how the PIN is stored.
                if (string.IsNullOrEmpty(items["pin"]))
                    token.ClearPin();
                else
                    token.SetPin(items["pin"], PublicSettingOn("ReversableEncryptionPINs"));
                return Ok(Describe(token));
            });
        }

        public virtual Stream list(NameValueCollection items)
        {
            return Run(APIFunctionID.list, items, Access.Management, session =>
            {
                // Without a username, every token in the partition is listed. With one, only that
                // user's tokens are listed, in the user's domain partition.
                if (string.IsNullOrEmpty(items["username"]))
                    return Ok(PartitionFor(session, null).GetTokens().Select(Describe).ToList());
                User user = ResolveUser(items["username"], items["usertype"]);
                if (user == null)
                    return Fail("Unknown user", HttpStatusCode.BadRequest);
                return Ok(TokensOf(PartitionFor(session, user.PartitionDN), user, items["usertype"]).Select(Describe).ToList());
            });
        }

        public virtual Stream listunassigned(NameValueCollection items)
        {
            return Run(APIFunctionID.listunassigned, items, Access.Management, session =>
            {
                int count;
                // The filter selects tokens that have a serial and no main user. GetTokenListing
                // returns JSON text, which is parsed back so Ok sends it as structured details
                // instead of one quoted string.
                string listing = PartitionFor(session, null).GetTokenListing("(&(galtemexSerialNumber=*)(!(galtemexUserID=*)))", GalteMexPartition.ListingFormat.NameAndSerial, out count);
                return Ok(new JavaScriptSerializer().DeserializeObject(listing));
            });
        }

        public virtual Stream findSerial(NameValueCollection items)
        {
            return Run(APIFunctionID.findSerial, items, Access.Management, session =>
            {
                if (string.IsNullOrEmpty(items["serial"]))
                    return Fail("A serial is required", HttpStatusCode.BadRequest);
                int count;
                // The serial is escaped before it goes into the filter, so characters such as * or
                // ( match literally. A count of zero gives 404.
                string listing = PartitionFor(session, null).GetTokenListing("(galtemexSerialNumber=" + GalteMex.ActiveDirectory.Library.Utils.EscapeLdapFilterValue(items["serial"]) + ")", GalteMexPartition.ListingFormat.NameAndSerial, out count);
                return count == 0 ? Fail("Token not found", HttpStatusCode.NotFound) : Ok(new JavaScriptSerializer().DeserializeObject(listing));
            });
        }

        /// <summary>
        /// A mobile soft token in the partition's mobile container: version 4 returns its
        /// provisioning link, version 5 pushes its key to the device registered under init.
        /// </summary>
        public virtual Stream createsofttoken(NameValueCollection items)
        {
            return Run(APIFunctionID.createsofttoken, items, Access.Management, session =>
            {
                GalteMexPartition partition = PartitionFor(session, null);
                // Only the exact version "5" takes the push path using init. Any other or missing
                // version makes a version 4 token, and url is filled by ref.
                if (items["version"] == "5")
                {
                    string serial5 = Helpers.makev5Token(partition, items["init"]);
                    return serial5 == null ? Fail("Soft token could not be created", HttpStatusCode.InternalServerError) : Ok(new { serial = serial5 });
                }
                string url = null;
                string serial = Helpers.makev4Token(partition, ref url);
                return serial == null ? Fail("Soft token could not be created", HttpStatusCode.InternalServerError) : Ok(new { serial = serial, url = url });
            });
        }
        #endregion

        #region Directory and status information
        public virtual Stream groups(NameValueCollection items)
        {
            // Groups exist only for directory users; raw and token names are refused with 400.
            return Run(APIFunctionID.groups, items, Access.Authentication, session =>
            {
                User user = ResolveUser(items["username"], items["usertype"]);
                if (user == null || !user.IsDomainUser)
                    return Fail("Unknown user", HttpStatusCode.BadRequest);
                return Ok(GroupsOf(user.Id).Select(g => new { name = g.Key, sid = g.Value }).ToList());
            });
        }

        public virtual Stream AnonGetGroupSID(NameValueCollection items)
        {
            return Run(APIFunctionID.AnonGetGroupSID, items, Access.None, session =>
            {
                User user = ResolveUser(items["username"], items["usertype"]);
                if (user == null || !user.IsDomainUser)
                    return Fail("Unknown user", HttpStatusCode.BadRequest);
                // The open variant of groups, answering with SID strings only (null for a group
                // without a SID).
                return Ok(GroupsOf(user.Id).Select(g => g.Value).ToList());
            });
        }

        public virtual Stream checkUser(NameValueCollection items)
        {
            return Run(APIFunctionID.checkUser, items, Access.Authentication, session =>
            {
                User user = ResolveUser(items["username"], items["usertype"]);
                // An unknown user is an error reply with 404, but keeps the same details shape,
                // with exists set to false.
                if (user == null)
                    return Fail(new { exists = false, tokens = 0 }, HttpStatusCode.NotFound);
                // The count includes disabled tokens, as in TokensOf.
                return Ok(new { exists = true, tokens = TokensOf(PartitionFor(session, user.PartitionDN), user, items["usertype"]).Count });
            });
        }

        public virtual Stream getVersion(NameValueCollection items)
        {
            // Reports the version of the assembly that contains this class.
            return Run(APIFunctionID.getVersion, items, Access.Authentication, session =>
                Ok(typeof(GalteMexAuthenticationServiceImpl).Assembly.GetName().Version.ToString()));
        }

        public virtual Stream getLicenseStatus(NameValueCollection items)
        {
            return Run(APIFunctionID.getLicenseStatus, items, Access.Authentication, session =>
            {
                // Reads the licensing status as stored; the number of users with tokens is not
                // recounted here.
                LicensingStatus status = new GalteMex.ActiveDirectory.Library.Licensing.Licensing(ConfigSet).GetStoredLicensingStatus();
                return Ok(new { state = status.State.ToString(), valid = status.IsLicenseConsideredValid(), message = status.Message, users = status.ActualUniqueUsersWithTokens });
            });
        }

        /// <summary>
        /// Tokens counted by when they last changed (a verification stores the counter, so this is
        /// their last use): today, this week, this month, older, never.
        /// </summary>
        public virtual Stream tokenLastUsedGraph(NameValueCollection items)
        {
            return Run(APIFunctionID.tokenLastUsedGraph, items, Access.Management, session =>
            {
                // Buckets tokens by days since Changed, compared in local time: under 1, under 7,
                // under 30, else older, and no Changed counts as never. A token changed 3.5 days
                // ago lands in week (index 1).
                DateTime now = DateTime.Now;
                int[] counts = new int[5];
                foreach (IToken token in PartitionFor(session, null).GetTokens())
                {
                    double days = token.Changed.HasValue ? (now - token.Changed.Value.ToLocalTime()).TotalDays : double.NaN;
                    counts[double.IsNaN(days) ? 4 : days < 1 ? 0 : days < 7 ? 1 : days < 30 ? 2 : 3]++;
                }
                return Ok(new { day = counts[0], week = counts[1], month = counts[2], older = counts[3], never = counts[4] });
            });
        }
        #endregion

        #region Desktop login
        /// <summary>
        /// The OTP cache for the desktop login: SHA-1 hashes of the user's future OTPs (the next
        /// totpSteps time steps of each time token, the next hotpSteps counters of each event
        /// token), 20 bytes each after a 4-byte count. Version 5 (OtpCacheV5) encrypts it with
        /// AES-CBC under a random key that is RSA-OAEP encrypted with the client's key (exp, mod).
        /// Null unless the public setting AllowTokenCaching is on.
        /// </summary>
        private object BuildOtpCache(User user, string usertype, ApiSession session, NameValueCollection items)
        {
            // Request values totpSteps and hotpSteps override the public settings
            // TokenCachingTOTPCount and TokenCachingHOTPCount. A missing setting gives 0, which
            // adds no hashes for that kind of token.
            if (!PublicSettingOn("AllowTokenCaching") || string.IsNullOrEmpty(items["exp"]) || string.IsNullOrEmpty(items["mod"]))
                return null;
            int totpSteps, hotpSteps;
            if (!int.TryParse(items["totpSteps"], out totpSteps))
                totpSteps = SettingInt("TokenCachingTOTPCount");
            if (!int.TryParse(items["hotpSteps"], out hotpSteps))
                hotpSteps = SettingInt("TokenCachingHOTPCount");
            // The client's key and step counts are recorded for the user before the cache is
            // built.
            Module1.WriteKeyFile(user.Name, items["exp"], items["mod"], totpSteps, hotpSteps);
            OtpVerifier verifier = new OtpVerifier(ConfigSet);
            List<byte[]> hashes = new List<byte[]>();
            using (SHA1 sha = SHA1.Create())
            {
                // Disabled tokens, tokens that are neither event- nor time-based, and tokens whose
                // seed cannot be read add nothing.
                foreach (IToken token in TokensOf(PartitionFor(session, user.PartitionDN), user, usertype).Where(t => !t.IsDisabled))
                {
                    OtpVerifier.Kind kind = OtpVerifier.KindOf(token);
                    OtpVerifier.Stored stored = kind == OtpVerifier.Kind.Event || kind == OtpVerifier.Kind.Time ? verifier.Read(token) : null;
                    if (stored == null || stored.Seed == null)
                        continue;
                    // For time tokens, the first step is the current step plus the stored drift.
                    // For event tokens, it is the counter after the stored one, or 0 when none is
                    // stored. An event token at counter 41 with hotpSteps 3 hashes the OTPs for
                    // 42, 43 and 44.
                    long first = kind == OtpVerifier.Kind.Time
                        ? OtpVerifier.TimeStepAt(DateTime.UtcNow, OtpVerifier.EpochOf(token), OtpVerifier.StepOf(token)) + stored.Drift
                        : (stored.HasCounter ? stored.Counter + 1 : 0);
                    int count = kind == OtpVerifier.Kind.Time ? totpSteps : hotpSteps;
                    // Each OTP is computed with 6 digits, and its ASCII text is hashed with SHA-1,
                    // so the cache holds only 20-byte hashes and no OTPs.
                    for (long c = first; c < first + count; c++)
                        hashes.Add(sha.ComputeHash(Encoding.ASCII.GetBytes(OtpVerifier.Hotp(stored.Seed, c, 6))));
                }
            }
            // The layout is a 4-byte little-endian count followed by the hashes back to back: 5
            // hashes give 4 + 100 = 104 bytes.
            byte[] cache = new byte[4 + 20 * hashes.Count];
            byte[] countBytes = new byte[4];
            Module1.WriteIntLittleEndian(hashes.Count, ref countBytes);
            Array.Copy(countBytes, cache, 4);
            for (int i = 0; i < hashes.Count; i++)
                Array.Copy(hashes[i], 0, cache, 4 + 20 * i, 20);
            // Unless version 5 is configured, the cache goes out unencrypted, in base64url.
            if (!ConfigurationSettings.OtpCacheV5())
                return new { version = 4, cache = Helpers.URLencode(cache) };
            // Each AesManaged instance makes a fresh random key and IV, with CBC mode and PKCS7
            // padding by default. The AES key is RSA-encrypted with OAEP (the true argument) under
            // the client's public key, so only the holder of the matching private key can read the
            // cache.
            using (AesManaged aes = new AesManaged())
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(ClientKey(items));
                byte[] encrypted = aes.CreateEncryptor().TransformFinalBlock(cache, 0, cache.Length);
                return new { version = 5, cache = Helpers.URLencode(encrypted), key = Helpers.URLencode(rsa.Encrypt(aes.Key, true)), iv = Helpers.URLencode(aes.IV) };
            }
        }

        /// <summary>The client's RSA public key for the version 5 cache: exp and mod, base64url.</summary>
        private static RSAParameters ClientKey(NameValueCollection items)
        {
            // Exponent and Modulus are the base64url-decoded bytes, in the big-endian order
            // RSAParameters expects.
            return new RSAParameters { Exponent = Helpers.URLdecode(items["exp"]), Modulus = Helpers.URLdecode(items["mod"]) };
        }

        /// <summary>
        /// False when BuildOtpCache would encrypt version 5 for a client key (exp, mod) that can't be
        /// decoded; checked before the OTP, so such a request doesn't use the OTP up.
        /// </summary>
        private static bool ClientKeyDecodes(NameValueCollection items)
        {
            // Returns true whenever BuildOtpCache would not reach the RSA step: version 4, caching
            // off, or no client key given.
            if (!ConfigurationSettings.OtpCacheV5() || !PublicSettingOn("AllowTokenCaching") || string.IsNullOrEmpty(items["exp"]) || string.IsNullOrEmpty(items["mod"]))
                return true;
            try
            {
                // A trial import on a throwaway provider, the same import BuildOtpCache performs.
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                    rsa.ImportParameters(ClientKey(items));
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        private static int SettingInt(string name)
        {
            byte[] value = ConfigSet.GetPublicSetting(name);
            // Reads the first four bytes as an Int32 in the machine's byte order. A missing or
            // shorter value gives 0.
            return value != null && value.Length >= 4 ? BitConverter.ToInt32(value, 0) : 0;
        }

        /// <summary>
        /// Sets a new random password on the user's AD account and hands it back, for the desktop
        /// login to log on with (public setting AuthWithDynamicPassword).
        /// </summary>
        private static string DynamicPassword(User user)
        {
            // 18 random bytes in base64url, followed by a fixed suffix that adds a symbol, a digit
            // and a lower-case letter whatever the random part holds.
            string password = RandomText(18) + "!9a";
            // Uses a context for the machine's domain and finds the account by the GUID stored as
            // the user's Id. SetPassword replaces the account's password with the new one.
            using (PrincipalContext context = new PrincipalContext(ContextType.Domain))
            using (UserPrincipal principal = UserPrincipal.FindByIdentity(context, IdentityType.Guid, user.Id))
                principal.SetPassword(password);
            return password;
        }

        /// <summary>
        /// The user of a request for an OTP cache, once the OTP verified; else null, with the reply:
        /// unknown user, a client key that can't be decoded (checked first, so the OTP isn't used up),
        /// or the OTP's result.
        /// </summary>
        private User UserWithVerifiedOtp(NameValueCollection items, out Stream failure)
        {
            // VerifyUserOtp runs here without a session, so the partition comes from the user's
            // domain or the default chain, not from a client's isolation.
            failure = null;
            User user = ResolveUser(items["username"], items["usertype"]);
            if (user == null)
                failure = Fail("Unknown user", HttpStatusCode.Unauthorized);
            else if (!ClientKeyDecodes(items))
                failure = Fail("The client key (exp, mod) cannot be decoded", HttpStatusCode.BadRequest);
            else
            {
                VerifyResult result = VerifyUserOtp(null, user, items["usertype"], items["otp"]);
                if (result.Result != VerificationResult.Success)
                    failure = VerifyReply(result);
            }
            return failure == null ? user : null;
        }

        public virtual Stream anonVerifyOTPEx(NameValueCollection items)
        {
            return Run(APIFunctionID.anonVerifyOTPEx, items, Access.None, session =>
            {
                Stream failure;
                User user = UserWithVerifiedOtp(items, out failure);
                if (user == null)
                    return failure;
                // GenerateBypassBlob fills bypass by ref, and a null leaves it out of the reply.
                // The cache is null when caching is off, and a password is set only for domain
                // users when AuthWithDynamicPassword is on.
                byte[] bypass = null;
                GenerateBypassBlob(ref bypass);
                return Ok(new
                {
                    message = "OTP accepted",
                    bypass = bypass == null ? null : Helpers.URLencode(bypass),
                    cache = BuildOtpCache(user, items["usertype"], session, items),
                    password = PublicSettingOn("AuthWithDynamicPassword") && user.IsDomainUser ? DynamicPassword(user) : null
                });
            });
        }

        public virtual Stream AnonVerifyOTPCached(NameValueCollection items)
        {
            return Run(APIFunctionID.AnonVerifyOTPCached, items, Access.None, session =>
            {
                Stream failure;
                User user = UserWithVerifiedOtp(items, out failure);
                if (user == null)
                    return failure;
                // By this point the OTP has been verified and used up. If caching then turns out
                // to be off, the reply is 403.
                object cache = BuildOtpCache(user, items["usertype"], session, items);
                return cache == null ? Fail("Token caching is not allowed", HttpStatusCode.Forbidden) : Ok(cache);
            });
        }
        #endregion

        #region BLE tokens
        private BLEToken FindBleToken(NameValueCollection items)
        {
            // Searched in the default partition chain with no session. A token of another kind
            // gives null through the as cast.
            return FindToken(PartitionFor(null, null), items["token"]) as BLEToken;
        }

        private static string BleHash(byte[] seed, string tag, string challenge)
        {
            // The tag ("S" for the server, "R" for the device) makes the two hashes differ for the
            // same challenge. With challenge "abc", the server signs "Sabc" and the device must
            // answer with the HMAC of "Rabc".
            using (HMACSHA1 hmac = new HMACSHA1(seed))
                return Helpers.URLencode(hmac.ComputeHash(Encoding.ASCII.GetBytes(tag + challenge)));
        }

        /// <summary>
        /// Pairing: a fresh challenge for a BLE token and hash = base64url(HMAC-SHA1(seed, "S" +
        /// challenge)), by which the device knows the server holds its key.
        /// </summary>
        public virtual Stream AnonGenerateBLEHash(NameValueCollection items)
        {
            return Run(APIFunctionID.AnonGenerateBLEHash, items, Access.None, session =>
            {
                BLEToken token = FindBleToken(items);
                if (token == null || token.IsDisabled)
                    return Fail("BLE token not found", HttpStatusCode.NotFound);
                // The seed comes from the token's stored data. Storing the challenge by token id
                // means a new request replaces any earlier pending challenge.
                OtpVerifier.Stored stored = new OtpVerifier(ConfigSet).Read(token);
                string challenge = RandomText(16);
                Remember(s_bleChallenges, token.TokenId, new Pending { Value = challenge }, ChallengeSeconds);
                return Ok(new { challenge = challenge, hash = BleHash(stored.Seed, "S", challenge) });
            });
        }

        /// <summary>
        /// The device's answer: response = base64url(HMAC-SHA1(seed, "R" + challenge)), once.
        /// </summary>
        public virtual Stream AnonVerifyBLEHashResponse(NameValueCollection items)
        {
            return Run(APIFunctionID.AnonVerifyBLEHashResponse, items, Access.None, session =>
            {
                BLEToken token = FindBleToken(items);
                Pending challenge;
                // The challenge is removed before the response is checked, so each challenge
                // allows one attempt.
                if (token == null || !s_bleChallenges.TryRemove(token.TokenId, out challenge))
                    return Fail("No challenge is pending", HttpStatusCode.Unauthorized);
                OtpVerifier.Stored stored = new OtpVerifier(ConfigSet).Read(token);
                if (items["response"] != BleHash(stored.Seed, "R", challenge.Value))
                    return Fail("Response incorrect", HttpStatusCode.Unauthorized);
                return Ok("BLE token paired");
            });
        }
        #endregion

        #region Self-assignment
        /// <summary>
        /// Opens a self-assignment under the caller's session id; baseUname is the domain (NETBIOS
        /// name) the user names of this session belong to, or empty.
        /// </summary>
        public virtual Stream AnonAutoInit(string session, string baseUname)
        {
            // Any non-empty session string opens a state. Calling init again with the same string
            // replaces the state and starts a new timer. baseUname is also put under "username" so
            // Run's log line shows it.
            NameValueCollection items = new NameValueCollection { { "username", baseUname } };
            return Run(APIFunctionID.AnonAutoInit, items, Access.None, none =>
            {
                if (string.IsNullOrEmpty(session))
                    return Fail("A session is required", HttpStatusCode.BadRequest);
                Remember(s_autoSessions, session, new Pending { Value = "initialised", Extra = baseUname ?? "" }, AutoSessionSeconds);
                return Ok("initialised");
            });
        }

        /// <summary>
        /// The user of the session proves an unassigned token open to self-assignment with its OTP;
        /// the token is then assigned to the user.
        /// </summary>
        public virtual Stream AnonAutoRequest(string session, string username, string otp)
        {
            NameValueCollection items = new NameValueCollection { { "username", username } };
            return Run(APIFunctionID.AnonAutoRequest, items, Access.None, none =>
            {
                Pending state;
                if (string.IsNullOrEmpty(session) || !s_autoSessions.TryGetValue(session, out state))
                    return Fail("Unknown session", HttpStatusCode.Unauthorized);
                // The domain from AnonAutoInit becomes the usertype, so a bare name is qualified
                // with it. An empty domain leaves the usertype null.
                User user = ResolveUser(username, string.IsNullOrEmpty(state.Extra) ? null : state.Extra);
                if (user == null || !user.IsDomainUser)
                {
                    // The state is updated in place so AnonStatus can report the outcome until the
                    // timer removes it.
                    state.Value = "failed: unknown user";
                    return Fail("Unknown user", HttpStatusCode.Unauthorized);
                }
                GalteMexPartition partition = PartitionFor(null, user.PartitionDN);
                string lockoutKey = LockoutKey(partition, user.Id);
                if (LockoutManager.IsLockout(lockoutKey))
                    return Fail("The user has been locked out", HttpStatusCode.Unauthorized);
                // The same open-token filter as VerifyOTP's self-assignment: a serial, no main
                // user, and auto-assignment enabled.
                List<IToken> open = partition.GetTokens("(&(galtemexSerialNumber=*)(!(galtemexUserID=*)))").OfType<Token>().Where(t => t.AutoAssignmentEnabled).Cast<IToken>().ToList();
                // Passing user.Id lets the verifier assign the token that accepts the OTP to this
                // user.
                VerifyResult result = new OtpVerifier(ConfigSet).Verify(open, otp, false, user.Id);
                if (result.Result != VerificationResult.Success)
                {
                    if (result.Result == VerificationResult.TokenErrors)
                        LockoutManager.SetLockout(lockoutKey);
                    state.Value = "failed: " + result.Result;
                    return VerifyReply(result);
                }
                LockoutManager.ClearLockout(lockoutKey);
                // The assigned token's serial is taken from the last per-token result the verifier
                // returned.
                state.Value = "assigned " + result.RelevantTokens.Last().TokenSerial;
                return Ok(state.Value);
            });
        }

        public virtual Stream AnonStatus(string session)
        {
            // Returns the current status text ("initialised", "assigned <serial>" or "failed:
            // ..."), or 404 once the state has expired.
            return Run(APIFunctionID.AnonStatus, new NameValueCollection(), Access.None, none =>
            {
                Pending state;
                if (string.IsNullOrEmpty(session) || !s_autoSessions.TryGetValue(session, out state))
                    return Fail("Unknown session", HttpStatusCode.NotFound);
                return Ok(state.Value);
            });
        }
        #endregion
    }
}
