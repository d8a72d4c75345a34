/*
 * Serves the authentication web endpoints as thin adapters. Each operation has one entry point per
 * HTTP verb, and each entry point gathers the request parameters into a NameValueCollection and
 * passes it to the operation method of the same name. GET entry points take the parameters from
 * the URI query string, while the other verbs take them from a base64 body that holds a
 * URL-encoded form. A few operations are answered here directly: an echo ping, a fixed error reply
 * for one endpoint, and a check of whether a user may go without an OTP. Helper methods resolve
 * the username a token is stored under and pick up bypass data from the central configuration set.
 */
using System;
using System.Linq;
using System.Text;

using System.ServiceModel;
using System.ServiceModel.Web;
using GalteMex.API.Authentication;
using GalteMex.API.Library;
using System.DirectoryServices.AccountManagement;


using System.IO;
using System.ServiceModel.Channels;
using System.Collections.Specialized;
using System.Web;
using System.Net;
using System.Threading;
using GalteMex.ActiveDirectory.WCF.Utils;
using GalteMex.ActiveDirectory.Library;
using System.Diagnostics;
using msclr.interop;


namespace GalteMex.ActiveDirectory.WCF.Server
{
    [ServiceBehavior(InstanceContextMode=InstanceContextMode.Single, ConcurrencyMode=ConcurrencyMode.Multiple, UseSynchronizationContext=false)]
    public partial class GalteMexAuthenticationServiceImpl : IGalteMexAuthentication, IGalteMexAuthenticationOverRawHttp, IDisposable
    {
        protected virtual void Dispose(bool disposing) {
            // The domain access (the global catalog connection) is static, so disposing any
            // instance releases it for all of them.
            if (disposing) {
                ReleaseDomainAccess();
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The service behavior uses InstanceContextMode.Single with ConcurrencyMode.Multiple, so
        /// WCF runs every request on this one instance at the same time, and instance fields like
        /// this trace source are shared by concurrent calls.
        /// </summary>
        private TraceSource _traceSource;

        private static bool _dummy;
        private static ManualResetEvent s_dummyEvent;

        #region Interface Functions

        /// <summary>
        /// Every g-prefixed entry point reads the query string through convertGetRequest, and every
        /// p, u and d entry point reads the body through convertPostRequest. Apart from that they
        /// are identical, so a change in behavior belongs in the operation method and not in the
        /// four variants.
        /// </summary>
        public virtual System.IO.Stream gverify()
        {
            return verify(convertGetRequest());
        }

        public virtual System.IO.Stream pverify()
        {
            return verify(convertPostRequest());
        }

        public virtual System.IO.Stream uverify()
        {
            return verify(this.convertPostRequest());
        }

        public virtual System.IO.Stream dverify()
        {
            return verify(this.convertPostRequest());
        }

        public virtual System.IO.Stream gphoneVerify()
        {
            return phoneVerify(convertGetRequest());
        }

        public virtual System.IO.Stream pphoneVerify()
        {
            return phoneVerify(this.convertPostRequest());
        }

        public virtual System.IO.Stream uphoneVerify()
        {
            return phoneVerify(this.convertPostRequest());
        }

        public virtual System.IO.Stream dphoneVerify()
        {
            return phoneVerify(this.convertPostRequest());
        }

        public virtual System.IO.Stream gsendSMS()
        {
            return sendSMS(convertGetRequest());
        }

        public virtual System.IO.Stream psendSMS()
        {
            return sendSMS(convertPostRequest());
        }

        public virtual System.IO.Stream usendSMS()
        {
            return sendSMS(this.convertPostRequest());
        }

        public virtual System.IO.Stream dsendSMS()
        {
            return sendSMS(convertPostRequest());
        }

        public virtual System.IO.Stream ggenerateOTP()
        {
            return generateOTP(convertGetRequest());
        }

        public virtual System.IO.Stream pgenerateOTP()
        {
            return generateOTP(convertPostRequest());
        }

        public virtual System.IO.Stream ugenerateOTP()
        {
            return generateOTP(this.convertPostRequest());
        }

        public virtual System.IO.Stream dgenerateOTP()
        {
            return generateOTP(convertPostRequest());
        }

        public virtual System.IO.Stream gassign()
        {
            return assign(convertGetRequest());
        }

        public virtual System.IO.Stream passign()
        {
            return assign(convertPostRequest());
        }

        public virtual System.IO.Stream uassign()
        {
            return assign(convertPostRequest());
        }

        public virtual System.IO.Stream dassign()
        {
            return assign(convertPostRequest());
        }

        public virtual System.IO.Stream gcreatesofttoken()
        {
            return createsofttoken(convertGetRequest());
        }

        public virtual System.IO.Stream pcreatesofttoken()
        {
            return createsofttoken(convertPostRequest());
        }

        public virtual System.IO.Stream ucreatesofttoken()
        {
            return createsofttoken(this.convertPostRequest());
        }

        public virtual System.IO.Stream dcreatesofttoken()
        {
            return createsofttoken(this.convertPostRequest());
        }

        public virtual System.IO.Stream gDelete()
        {
            return Delete(convertGetRequest());
        }

        public virtual System.IO.Stream pDelete()
        {
            return Delete(convertPostRequest());
        }

        public virtual System.IO.Stream uDelete()
        {
            return Delete(convertPostRequest());
        }

        public virtual System.IO.Stream dDelete()
        {
            return Delete(convertPostRequest());
        }

        public virtual System.IO.Stream glist()
        {
            return list(convertGetRequest());
        }

        public virtual System.IO.Stream plist()
        {
            return list(convertPostRequest());
        }

        public virtual System.IO.Stream ulist()
        {
            return list(convertPostRequest());
        }

        public virtual System.IO.Stream dlist()
        {
            return list(convertPostRequest());
        }

        public virtual System.IO.Stream glistunassigned()
        {
            return listunassigned(convertGetRequest());
        }

        public virtual System.IO.Stream plistunassigned()
        {
            return listunassigned(convertPostRequest());
        }

        public virtual System.IO.Stream ulistunassigned()
        {
            return listunassigned(convertPostRequest());
        }

        public virtual System.IO.Stream dlistunassigned()
        {
            return listunassigned(convertPostRequest());
        }

        public virtual System.IO.Stream gunassign()
        {
            return unassign(convertGetRequest());
        }

        public virtual System.IO.Stream punassign()
        {
            return unassign(convertPostRequest());
        }

        public virtual System.IO.Stream uunassign()
        {
            return unassign(this.convertPostRequest());
        }

        public virtual System.IO.Stream dunassign()
        {
            return unassign(this.convertPostRequest());
        }

        public virtual System.IO.Stream gdisable()
        {
            return disable(convertGetRequest());
        }

        public virtual System.IO.Stream pdisable()
        {
            return disable(convertPostRequest());
        }

        public virtual System.IO.Stream udisable()
        {
            return disable(this.convertPostRequest());
        }

        public virtual System.IO.Stream ddisable()
        {
            return disable(this.convertPostRequest());
        }

        public virtual System.IO.Stream genable()
        {
            return enable(convertGetRequest());
        }

        public virtual System.IO.Stream penable()
        {
            return enable(convertPostRequest());
        }

        public virtual System.IO.Stream uenable()
        {
            return enable(this.convertPostRequest());
        }

        public virtual System.IO.Stream denable()
        {
            return enable(this.convertPostRequest());
        }

        public virtual System.IO.Stream ggroups()
        {
            return groups(convertGetRequest());
        }

        public virtual System.IO.Stream pgroups()
        {
            return groups(convertPostRequest());
        }

        public virtual System.IO.Stream ugroups()
        {
            return groups(this.convertPostRequest());
        }

        public virtual System.IO.Stream dgroups()
        {
            return groups(this.convertPostRequest());
        }

        public virtual System.IO.Stream gsetPIN()
        {
            return setPIN(convertGetRequest());
        }

        public virtual System.IO.Stream psetPIN()
        {
            return setPIN(convertPostRequest());
        }

        public virtual System.IO.Stream usetPIN()
        {
            return setPIN(convertPostRequest());
        }

        public virtual System.IO.Stream dsetPIN()
        {
            return setPIN(convertPostRequest());
        }

        public virtual System.IO.Stream ggetchallenge()
        {
            return getchallenge(convertGetRequest());
        }

        public virtual System.IO.Stream pgetchallenge()
        {
            return getchallenge(convertPostRequest());
        }

        public virtual System.IO.Stream ugetchallenge()
        {
            return getchallenge(convertPostRequest());
        }

        public virtual System.IO.Stream dgetchallenge()
        {
            return getchallenge(convertPostRequest());
        }

        public virtual System.IO.Stream gnewsession()
        {
            return newsession(convertGetRequest());
        }

        public virtual System.IO.Stream pnewsession()
        {
            return newsession(convertPostRequest());
        }

        public virtual System.IO.Stream unewsession()
        {
            return newsession(convertPostRequest());
        }

        public virtual System.IO.Stream dnewsession()
        {
            return newsession(convertPostRequest());
        }

        public virtual System.IO.Stream gclosesession()
        {
            return closesession(convertGetRequest());
        }

        public virtual System.IO.Stream pclosesession()
        {
            return closesession(this.convertPostRequest());
        }

        public virtual System.IO.Stream uclosesession()
        {
            return closesession(this.convertPostRequest());
        }

        public virtual System.IO.Stream dclosesession()
        {
            return closesession(this.convertPostRequest());
        }

        public virtual System.IO.Stream gAnonVerifyOTPCached()
        {
            return AnonVerifyOTPCached(convertGetRequest());
        }

        public virtual System.IO.Stream pAnonVerifyOTPCached()
        {
            return AnonVerifyOTPCached(convertPostRequest());
        }

        public virtual System.IO.Stream uAnonVerifyOTPCached()
        {
            return AnonVerifyOTPCached(this.convertPostRequest());
        }

        public virtual System.IO.Stream dAnonVerifyOTPCached()
        {
            return AnonVerifyOTPCached(this.convertPostRequest());
        }

        public virtual System.IO.Stream gAnonGetGroupSID()
        {
            return AnonGetGroupSID(convertGetRequest());
        }

        public virtual System.IO.Stream pAnonGetGroupSID()
        {
            return AnonGetGroupSID(convertPostRequest());
        }

        public virtual System.IO.Stream uAnonGetGroupSID()
        {
            return AnonGetGroupSID(convertPostRequest());
        }

        public virtual System.IO.Stream dAnonGetGroupSID()
        {
            return AnonGetGroupSID(this.convertPostRequest());
        }

        public virtual System.IO.Stream gcheckUser()
        {
            return checkUser(convertGetRequest());
        }

        public virtual System.IO.Stream pcheckUser()
        {
            return checkUser(convertPostRequest());
        }

        public virtual System.IO.Stream ucheckUser()
        {
            return checkUser(convertPostRequest());
        }

        public virtual System.IO.Stream dcheckUser()
        {
            return checkUser(convertPostRequest());
        }

        public virtual System.IO.Stream ggetVersion()
        {
            return getVersion(convertGetRequest());
        }

        public virtual System.IO.Stream pgetVersion()
        {
            return getVersion(convertPostRequest());
        }

        public virtual System.IO.Stream ugetVersion()
        {
            return getVersion(convertPostRequest());
        }

        public virtual System.IO.Stream dgetVersion()
        {
            return getVersion(convertPostRequest());
        }

        public virtual System.IO.Stream gdeleteUnassigned()
        {
            return deleteUnassigned(convertGetRequest());
        }

        public virtual System.IO.Stream pdeleteUnassigned()
        {
            return deleteUnassigned(convertPostRequest());
        }

        public virtual System.IO.Stream udeleteUnassigned()
        {
            return deleteUnassigned(this.convertPostRequest());
        }

        public virtual System.IO.Stream ddeleteUnassigned()
        {
            return deleteUnassigned(this.convertPostRequest());
        }

        public virtual System.IO.Stream gfindSerial()
        {
            return findSerial(convertGetRequest());
        }

        public virtual System.IO.Stream pfindSerial()
        {
            return findSerial(convertPostRequest());
        }

        public virtual System.IO.Stream ufindSerial()
        {
            return findSerial(this.convertPostRequest());
        }

        public virtual System.IO.Stream dfindSerial()
        {
            return findSerial(convertPostRequest());
        }

        /// <summary>
        /// Echoes the input back as UTF-8 text/plain with status 200. It does no parameter parsing
        /// and no session or user checks, so it only shows that the host answers.
        /// </summary>
        public virtual Stream AnonPing(String input)
        {
            OutgoingWebResponseContext response = WebOperationContext.Current.OutgoingResponse;
            response.StatusCode = HttpStatusCode.OK;
            response.StatusDescription = "OK";

            MemoryStream output = new MemoryStream(Encoding.UTF8.GetBytes(input));
            output.Position = 0;
            response.ContentType = "text/plain";
            return output;
        }

        public virtual System.IO.Stream ggetLicenseStatus()
        {
            return getLicenseStatus(convertGetRequest());
        }

        public virtual System.IO.Stream pgetLicenseStatus()
        {
            return getLicenseStatus(convertPostRequest());
        }

        public virtual System.IO.Stream ugetLicenseStatus()
        {
            return getLicenseStatus(convertPostRequest());
        }

        public virtual System.IO.Stream dgetLicenseStatus()
        {
            return getLicenseStatus(convertPostRequest());
        }

        public virtual System.IO.Stream gtokenLastUsedGraph()
        {
            return tokenLastUsedGraph(convertGetRequest());
        }

        public virtual System.IO.Stream ptokenLastUsedGraph()
        {
            return tokenLastUsedGraph(convertPostRequest());
        }

        public virtual System.IO.Stream utokenLastUsedGraph()
        {
            return tokenLastUsedGraph(convertPostRequest());
        }

        public virtual System.IO.Stream dtokenLastUsedGraph()
        {
            return tokenLastUsedGraph(convertPostRequest());
        }

        ///<summary>Extracts the query parameters from a GET request as NameValueCollection</summary>
        public virtual NameValueCollection  convertGetRequest() {
            // UriTemplateMatch is filled by the web dispatcher for the matched URI template, and
            // QueryParameters holds the decoded query string. When a name repeats, as in
            // ?username=a&username=b, the indexer returns the values joined as "a,b".
            WebOperationContext current = WebOperationContext.Current;
            return current.IncomingRequest.UriTemplateMatch.QueryParameters;
        }

    
        ///<summary>Extracts the query parameters from a POST request as NameValueCollection</summary>
        public virtual NameValueCollection  convertPostRequest() {
            OperationContext current = OperationContext.Current;
            // A request with no body yields an empty collection, so an operation then sees null
            // for every parameter instead of an exception.
            if (current.RequestContext.RequestMessage.IsEmpty) {
                return new NameValueCollection();
            }
            var readerAtBodyContents = OperationContext.Current.RequestContext.RequestMessage.GetReaderAtBodyContents();
            // Mono hands over the reader before its first node; this positions it on the element
            // (on .NET it is already there).
            readerAtBodyContents.MoveToContent();
            // The body element's inner XML is read as text and must be base64. Any whitespace, or
            // XML other than base64 text, reaches Convert.FromBase64String unchanged.
            String s = readerAtBodyContents.ReadInnerXml();
            if (string.IsNullOrEmpty(s)) {
                return new NameValueCollection();
            }
            // Decoded bytes are read as UTF-8, the same on every platform.
            // Text that is not valid base64 makes Convert.FromBase64String throw FormatException.
            return HttpUtility.ParseQueryString(Encoding.UTF8.GetString(Convert.FromBase64String(s)));
        }
        #endregion

        #region POC
        public virtual System.IO.Stream gPOCGenerateOTPCache()
        {
            return POCGenerateOTPCache(this.convertGetRequest());
        }

        public virtual System.IO.Stream pPOCGenerateOTPCache()
        {
            return POCGenerateOTPCache(convertPostRequest());
        }

        public virtual System.IO.Stream uPOCGenerateOTPCache()
        {
            return POCGenerateOTPCache(convertPostRequest());
        }

        public virtual System.IO.Stream dPOCGenerateOTPCache()
        {
            return POCGenerateOTPCache(convertPostRequest());
        }
        
        /// <summary>
        /// Ignores the parameters. Every call gets the fixed error text with status 200 through
        /// Module1.WriteWebResponseText, so a caller can tell the outcome only from the body.
        /// </summary>
        public virtual Stream POCGenerateOTPCache(NameValueCollection items) {
            Stream output;
            using (marshal_context ctx = new marshal_context())
            {
                output = Module1.WriteWebResponseText("{'result' : 'error', 'details' : 'Endpoint now longer allowed.'}", HttpStatusCode.OK);
            }
            return output;
        }
        #endregion

        public virtual System.IO.Stream ganonVerifyBlankOTP()
        {
            return anonVerifyBlankOTP(convertGetRequest());
        }

        public virtual System.IO.Stream panonVerifyBlankOTP()
        {
            return anonVerifyBlankOTP(convertPostRequest());
        }

        public virtual System.IO.Stream uanonVerifyBlankOTP()
        {
            return anonVerifyBlankOTP(convertPostRequest());
        }

        public virtual System.IO.Stream danonVerifyBlankOTP()
        {
            return anonVerifyBlankOTP(convertPostRequest());
        }

        /// <summary>
        /// Decides whether the user may authenticate with no OTP at all. It answers 200 with a
        /// success body when NoOtpVerify allows it, and 401 with an error body when it does not.
        /// </summary>
        public virtual Stream anonVerifyBlankOTP(NameValueCollection items) {
            using (marshal_context ctx = new marshal_context()) {
                OutgoingWebResponseContext response;
                String body;
                response = WebOperationContext.Current.OutgoingResponse;
                response.StatusCode = HttpStatusCode.OK;
                response.StatusDescription = "OK";
                String username = items["username"];
                String userType = items["usertype"];
                // The comparison is case-sensitive. A missing or empty usertype, or exactly "AD",
                // counts as a domain user; "ad" or "raw" does not.
                Boolean isDomainUser = string.IsNullOrEmpty(userType) || userType == "AD";
                response.StatusCode = HttpStatusCode.Unauthorized;
                // The status code is set again in both branches, so the 401 assigned above only
                // matters if NoOtpVerify throws before a branch runs.
                if (this.NoOtpVerify(username, isDomainUser)) {
                    body = "{'result' : 'success', 'details' : 'User is allowed without an OTP'}";
                    response.StatusCode = HttpStatusCode.OK;
                } else {
                    body = "{'result' : 'error', 'details' : 'User is not allowed without an OTP'}";
                    response.StatusCode = HttpStatusCode.Unauthorized;
                }
                // The single quotes in the fixed texts become double quotes, which makes the body
                // valid JSON. This works because neither text holds any other apostrophe.
                body = body.Replace("'", "\"");
                MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(body));
                memoryStream.Position = 0L;
                response.ContentType = "text/plain";
                return memoryStream;
            }
        }

        public virtual Stream ganonVerifyOTPEx()
        {
            return anonVerifyOTPEx(convertGetRequest());
        }

        public virtual Stream panonVerifyOTPEx()
        {
            return anonVerifyOTPEx(convertPostRequest());
        }

        public virtual Stream uanonVerifyOTPEx()
        {
            return anonVerifyOTPEx(convertPostRequest());
        }

        public virtual Stream danonVerifyOTPEx()
        {
            return anonVerifyOTPEx(convertPostRequest());
        }

        /// <summary>
        /// The whoAmI entry points do not follow the g/p/u/d naming, but they keep the same split:
        /// GetWhoAmI reads the query string, and pwhoAmI, PutWhoAmI and dwhoAmI read the body.
        /// </summary>
        public virtual Stream GetWhoAmI()
        {
            return whoAmI(convertGetRequest());
        }

        public virtual Stream pwhoAmI()
        {
            return whoAmI(convertPostRequest());
        }

        public virtual Stream PutWhoAmI()
        {
            return whoAmI(convertPostRequest());
        }

        public virtual Stream dwhoAmI()
        {
            return whoAmI(convertPostRequest());
        }

        public virtual Stream gAnonGenerateBLEHash()
        {
            return AnonGenerateBLEHash(convertGetRequest());
        }

        public virtual Stream pAnonGenerateBLEHash()
        {
            return AnonGenerateBLEHash(convertPostRequest());
        }

        public virtual Stream uAnonGenerateBLEHash()
        {
            return AnonGenerateBLEHash(convertPostRequest());
        }

        public virtual Stream dAnonGenerateBLEHash()
        {
            return AnonGenerateBLEHash(convertPostRequest());
        }

        public virtual Stream gAnonVerifyBLEHashResponse()
        {
            return AnonVerifyBLEHashResponse(convertGetRequest());
        }

        public virtual Stream pAnonVerifyBLEHashResponse()
        {
            return AnonVerifyBLEHashResponse(convertPostRequest());
        }

        public virtual Stream uAnonVerifyBLEHashResponse()
        {
            return AnonVerifyBLEHashResponse(convertPostRequest());
        }

        public virtual Stream dAnonVerifyBLEHashResponse()
        {
            return AnonVerifyBLEHashResponse(convertPostRequest());
        }
    }

    #region C# Helper fns
    public partial class GalteMexAuthenticationServiceImpl {
        /// <summary>
        /// Turns a request's username and usertype into the name a token is stored under. The raw
        /// and token user types keep the name as given and clear partitionDN. Every other type is
        /// resolved through GetADUsername, which gets the same partitionDN reference, after a bare
        /// name has been qualified with the usertype as its domain.
        /// </summary>
        private String GetTokenUsername(String username, String userType, ref String partitionDN)
        {
            Boolean forceRawmode = true;
            // Raw mode applies only when usertype is null or empty and the registry's "Raw Mode
            // Default" switch is on. An explicit usertype is never overridden.
            if (String.IsNullOrEmpty(userType) && ConfigurationSettings.RawModeDefault() == forceRawmode)
                userType = "raw";

            // "raw" and "token" are matched case-sensitively, so "Raw" takes the directory path
            // below.
            if (userType != "raw" && userType != "token")
            {
                // Example: username "jdoe" with usertype "CORP" becomes "CORP\jdoe". The same name
                // with usertype "domain" or an empty usertype stays "jdoe". A name already holding
                // a backslash or an @, such as "jdoe@corp", is never prefixed.
                if (username.IndexOf('\\') == -1 && username.IndexOf('@') == -1 && !String.IsNullOrEmpty(userType) && userType != "domain")
                    username = userType + "\\" + username;

                return GetADUsername(username, ref partitionDN);
            }
            else
            {
                // Clearing the reference ensures that a raw or token user never carries a
                // partition from an earlier lookup back to the caller.
                partitionDN = String.Empty;
                return username;
            }
        }

        /// <summary>
        /// Replaces the caller's array only when the central setting "UseCentralBypass" exists and
        /// its first byte is 1. In every other case bBypassData keeps whatever the caller put in
        /// it, so the caller's initial value is the fallback.
        /// </summary>
        private static void GenerateBypassBlob(ref byte[] bBypassData) {
            GalteMexConfigurationSet cSet = GalteMexConfigurationExtension.ConfigSet;

            byte[] UseCentralBypass = cSet.GetPublicSetting("UseCentralBypass");
            // The char literal casts to byte 1. A missing setting is screened by the null check,
            // so only a present setting whose first byte is 1 switches to the central
            // "BypassHashTable", which may itself come back null.
            if (UseCentralBypass != null && UseCentralBypass[0] == (byte) '\x0001') {
                bBypassData =  cSet.GetPublicSetting("BypassHashTable");
            }
        }
    }
    #endregion
}
