/*
 * Declares the WCF contract for an HTTP endpoint in which every operation returns a raw Stream, so
 * the implementing class writes the response body itself instead of having WCF serialize a result.
 * The first five operations take string arguments. Because they declare no UriTemplate, WCF binds
 * each argument from the query-string variable of the same name, under a path equal to the
 * operation name. Every later operation takes no parameters and appears four times under one
 * literal UriTemplate: GET through WebGet, POST as the WebInvoke default, and DELETE and PUT set
 * explicitly. The order of the two attributes on a member has no effect.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.IO;

namespace GalteMex.ActiveDirectory.WCF.Server
{
    /// <summary>
    /// Each UriTemplate and Method pair here is the exact URL and verb that clients must use. If
    /// two members share both the template and the method, WCF rejects the contract when the host
    /// opens.
    /// </summary>
    [ServiceContract]
    public interface IGalteMexAuthenticationOverRawHttp
    {
		/// <summary>
		/// With no UriTemplate, the path is AnonVerifyOTP and both arguments come from the query
		/// string. For example, AnonVerifyOTP?username=a&amp;otp=123456 binds "a" and "123456". A
		/// variable left off the URL arrives as null, so the implementation must cope with null for
		/// either argument.
		/// </summary>
		[WebGet]
		[OperationContract]
		Stream AnonVerifyOTP(string username, string otp);
		/// <summary>
		/// Follows the same default binding: the path is AnonPing and input is read from the query
		/// variable named input.
		/// </summary>
		[OperationContract]
		[WebGet]
		Stream AnonPing(string input);

		/// <summary>
		/// AnonAutoInit, AnonAutoRequest and AnonStatus each take a query variable named session.
		/// Nothing in this contract links those calls or enforces an order between them, so any
		/// sequencing must be kept by the implementation.
		/// </summary>
		[WebGet]
		[OperationContract]
        Stream AnonAutoInit(string session, string baseUname);

		/// <summary>
		/// Three query variables are bound here. Any variable missing from the request gives a null
		/// argument rather than a failed match.
		/// </summary>
		[WebGet]
		[OperationContract]
        Stream AnonAutoRequest(string session, string username, string otp);

		[OperationContract]
		[WebGet]
		Stream AnonStatus(string session);
		/// <summary>
		/// AnonVerifyOTPCached is a separate literal path from the default AnonVerifyOTP template
		/// above, so the two do not collide even though one name begins with the other.
		/// </summary>
		[OperationContract]
		[WebGet(UriTemplate="AnonVerifyOTPCached")]
        Stream gAnonVerifyOTPCached();
		/// <summary>
		/// WebInvoke without a Method argument means POST, so this member and the GET above share
		/// the path but answer different verbs.
		/// </summary>
		[WebInvoke(UriTemplate="AnonVerifyOTPCached")]
		[OperationContract]
		Stream pAnonVerifyOTPCached();
		/// <summary>
		/// With no parameters on these members, whatever request data the implementation needs
		/// cannot arrive through its signature.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate="AnonVerifyOTPCached", Method="DELETE")]
		Stream dAnonVerifyOTPCached();
		[WebInvoke(UriTemplate="AnonVerifyOTPCached", Method="PUT")]
		[OperationContract]
		Stream uAnonVerifyOTPCached();

        /// <summary>
        /// From here on, every path repeats the same four-verb pattern. A request whose path
        /// matches but whose verb has no member gets a 405 response from WCF rather than reaching
        /// any of these methods.
        /// </summary>
        [WebGet(UriTemplate = "verify")]
		[OperationContract]
        Stream gverify();

        /// <summary>
        /// POST member for verify. It is reached by the same URL as gverify and is told apart only
        /// by the HTTP method.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "verify")]
        Stream pverify();

        [OperationContract]
        [WebInvoke(UriTemplate = "verify", Method = "DELETE")]
        Stream dverify();

        [WebInvoke(UriTemplate = "verify", Method = "PUT")]
        [OperationContract]
        Stream uverify();

        /// <summary>
        /// Same four-verb block for the phoneVerify path. The method names differ from the path
        /// only by their leading letter.
        /// </summary>
        [WebGet(UriTemplate = "phoneVerify")]
        [OperationContract]
        Stream gphoneVerify();

        [OperationContract]
        [WebInvoke(UriTemplate = "phoneVerify")]
        Stream pphoneVerify();

        [WebInvoke(UriTemplate = "phoneVerify", Method = "DELETE")]
        [OperationContract]
        Stream dphoneVerify();

        [WebInvoke(UriTemplate = "phoneVerify", Method = "PUT")]
        [OperationContract]
        Stream uphoneVerify();

        /// <summary>
        /// sendSMS follows the same layout. Removing one of the four members stops only that verb
        /// from being served on the path.
        /// </summary>
        [OperationContract]
		[WebGet(UriTemplate="sendSMS")]
        Stream gsendSMS();
		
		[WebInvoke(UriTemplate="sendSMS")]
		[OperationContract]
		Stream psendSMS();

		[OperationContract]
		[WebInvoke(UriTemplate="sendSMS", Method="DELETE")]
		Stream dsendSMS();
		
		[WebInvoke(UriTemplate="sendSMS", Method="PUT")]
		[OperationContract]
		Stream usendSMS();

		/// <summary>
		/// generateOTP block. Like the others, no argument carries request input into these
		/// operations.
		/// </summary>
		[WebGet(UriTemplate = "generateOTP")]
		[OperationContract]
		Stream ggenerateOTP();

		[OperationContract]
		[WebInvoke(UriTemplate = "generateOTP")]
		Stream pgenerateOTP();

		[WebInvoke(UriTemplate = "generateOTP", Method = "DELETE")]
		[OperationContract]
		Stream dgenerateOTP();

		[WebInvoke(UriTemplate = "generateOTP", Method = "PUT")]
		[OperationContract]
		Stream ugenerateOTP();

        /// <summary>
        /// assign and unassign further down are separate literal paths, so neither matches a
        /// request meant for the other.
        /// </summary>
        [OperationContract]
		[WebGet(UriTemplate="assign")]
		Stream gassign();
		[OperationContract]
		[WebInvoke(UriTemplate="assign")]
		Stream passign();
		[WebInvoke(UriTemplate="assign", Method="DELETE")]
		[OperationContract]
		Stream dassign();
		[OperationContract]
		[WebInvoke(UriTemplate ="assign", Method="PUT")]
		Stream uassign();

		/// <summary>
		/// Four members for createsofttoken, one per HTTP method.
		/// </summary>
		[WebGet(UriTemplate="createsofttoken")]
		[OperationContract]
		Stream gcreatesofttoken();
		[OperationContract]
		[WebInvoke(UriTemplate="createsofttoken")]
		Stream pcreatesofttoken();
		[OperationContract]
		[WebInvoke(UriTemplate="createsofttoken", Method="DELETE")]
		Stream dcreatesofttoken();
		[OperationContract]
		[WebInvoke(UriTemplate="createsofttoken", Method="PUT")]
		Stream ucreatesofttoken();

		/// <summary>
		/// The literal path Delete is unrelated to the HTTP DELETE method. dDelete answers a DELETE
		/// sent to Delete, and gDelete answers a GET sent to the same path.
		/// </summary>
		[WebGet(UriTemplate="Delete")]
		[OperationContract]
		Stream gDelete();
		[OperationContract]
		[WebInvoke(UriTemplate="Delete")]
		Stream pDelete();
		[WebInvoke(UriTemplate="Delete", Method="DELETE")]
		[OperationContract]
		Stream dDelete();
		[WebInvoke(UriTemplate="Delete", Method="PUT")]
		[OperationContract]
		Stream uDelete();

		/// <summary>
		/// list and listunassigned are distinct literal segments. A request for one never matches
		/// the other's template.
		/// </summary>
		[WebGet(UriTemplate="list")]
		[OperationContract]
		Stream glist();
		[OperationContract]
		[WebInvoke(UriTemplate="list")]
		Stream plist();
		[OperationContract]
		[WebInvoke(UriTemplate="list", Method="DELETE")]
		Stream dlist();
		[WebInvoke(UriTemplate="list", Method="PUT")]
		[OperationContract]
		Stream ulist();

		[WebGet(UriTemplate="listunassigned")]
		[OperationContract]
		Stream glistunassigned();
		[OperationContract]
		[WebInvoke(UriTemplate="listunassigned")]
		Stream plistunassigned();
		[WebInvoke(UriTemplate="listunassigned", Method="DELETE")]
		[OperationContract]
		Stream dlistunassigned();
		[WebInvoke(UriTemplate="listunassigned", Method="PUT")]
		[OperationContract]
		Stream ulistunassigned();

		[WebGet(UriTemplate="unassign")]
		[OperationContract]
		Stream gunassign();
		[OperationContract]
		[WebInvoke(UriTemplate="unassign")]
        Stream punassign();
		[WebInvoke(UriTemplate="unassign", Method="DELETE")]
		[OperationContract]
		Stream dunassign();
		[WebInvoke(UriTemplate="unassign", Method="PUT")]
		[OperationContract]
		Stream uunassign();

		/// <summary>
		/// disable and enable follow as two separate four-verb blocks.
		/// </summary>
		[OperationContract]
		[WebGet(UriTemplate="disable")]
        Stream gdisable();
		[OperationContract]
		[WebInvoke(UriTemplate="disable")]
		Stream pdisable();
		[WebInvoke(UriTemplate="disable", Method="DELETE")]
		[OperationContract]
		Stream ddisable();
		[OperationContract]
		[WebInvoke(UriTemplate="disable", Method="PUT")]
		Stream udisable();

		[OperationContract]
		[WebGet(UriTemplate="enable")]
		Stream genable();
		[OperationContract]
		[WebInvoke(UriTemplate="enable")]
		Stream penable();
		[WebInvoke(UriTemplate="enable", Method="DELETE")]
		[OperationContract]
		Stream denable();
		[OperationContract]
		[WebInvoke(UriTemplate="enable", Method="PUT")]
		Stream uenable();

		/// <summary>
		/// Four members for groups. Every verb routes to its own method even though the path is
		/// shared.
		/// </summary>
		[WebGet(UriTemplate="groups")]
		[OperationContract]
		Stream ggroups();
		[OperationContract]
		[WebInvoke(UriTemplate="groups")]
		Stream pgroups();
		[WebInvoke(UriTemplate="groups", Method="DELETE")]
		[OperationContract]
		Stream dgroups();
		[OperationContract]
		[WebInvoke(UriTemplate="groups", Method="PUT")]
		Stream ugroups();

		/// <summary>
		/// getchallenge, newsession and closesession each get the same four-verb treatment. The
		/// contract does not require them to be called in any particular order.
		/// </summary>
		[WebGet(UriTemplate="getchallenge")]
		[OperationContract]
		Stream ggetchallenge();
		[WebInvoke(UriTemplate="getchallenge")]
		[OperationContract]
		Stream pgetchallenge();
		[WebInvoke(UriTemplate="getchallenge", Method="DELETE")]
		[OperationContract]
		Stream dgetchallenge();
		[WebInvoke(UriTemplate="getchallenge", Method="PUT")]
		[OperationContract]
		Stream ugetchallenge();

		[WebGet(UriTemplate="newsession")]
		[OperationContract]
		Stream gnewsession();
		[OperationContract]
		[WebInvoke(UriTemplate="newsession")]
		Stream pnewsession();
		[WebInvoke(UriTemplate="newsession", Method="DELETE")]
		[OperationContract]
		Stream dnewsession();
		[OperationContract]
		[WebInvoke(UriTemplate="newsession", Method="PUT")]
		Stream unewsession();

		[OperationContract]
		[WebGet(UriTemplate="closesession")]
		Stream gclosesession();
		[OperationContract]
		[WebInvoke(UriTemplate="closesession")]
		Stream pclosesession();
		[WebInvoke(UriTemplate="closesession", Method="DELETE")]
		[OperationContract]
		Stream dclosesession();
		[OperationContract]
		[WebInvoke(UriTemplate="closesession", Method="PUT")]
		Stream uclosesession();

		/// <summary>
		/// Four members for getLicenseStatus.
		/// </summary>
		[WebGet(UriTemplate="getLicenseStatus")]
		[OperationContract]
		Stream ggetLicenseStatus();

		[OperationContract]
		[WebInvoke(UriTemplate="getLicenseStatus")]
		Stream pgetLicenseStatus();

		[WebInvoke(UriTemplate="getLicenseStatus", Method="DELETE")]
		[OperationContract]
		Stream dgetLicenseStatus();

		[WebInvoke(UriTemplate="getLicenseStatus", Method="PUT")]
		[OperationContract]
		Stream ugetLicenseStatus();

		/// <summary>
		/// Four members for tokenLastUsedGraph.
		/// </summary>
		[WebGet(UriTemplate="tokenLastUsedGraph")]
		[OperationContract]
		Stream gtokenLastUsedGraph();
		[OperationContract]
		[WebInvoke(UriTemplate="tokenLastUsedGraph")]
		Stream ptokenLastUsedGraph();
		[WebInvoke(UriTemplate="tokenLastUsedGraph", Method="DELETE")]
		[OperationContract]
		Stream dtokenLastUsedGraph();
		[OperationContract]
		[WebInvoke(UriTemplate="tokenLastUsedGraph", Method="PUT")]
		Stream utokenLastUsedGraph();

		/// <summary>
		/// Same four-verb block for POCGenerateOTPCache.
		/// </summary>
		[WebGet(UriTemplate = "POCGenerateOTPCache")]
		[OperationContract]
		Stream gPOCGenerateOTPCache();
		[OperationContract]
		[WebInvoke(UriTemplate="POCGenerateOTPCache")]
		Stream pPOCGenerateOTPCache();
		[WebInvoke(UriTemplate="POCGenerateOTPCache", Method="DELETE")]
		[OperationContract]
		Stream dPOCGenerateOTPCache();
		[OperationContract]
		[WebInvoke(UriTemplate="POCGenerateOTPCache", Method="PUT")]
		Stream uPOCGenerateOTPCache();

		/// <summary>
		/// anonVerifyBlankOTP and anonVerifyOTPEx are literal paths. Neither takes query-bound
		/// arguments, unlike AnonVerifyOTP at the top.
		/// </summary>
		[OperationContract]
		[WebGet(UriTemplate="anonVerifyBlankOTP")]
		Stream ganonVerifyBlankOTP();
		[WebInvoke(UriTemplate="anonVerifyBlankOTP")]
		[OperationContract]
		Stream panonVerifyBlankOTP();
		[WebInvoke(UriTemplate="anonVerifyBlankOTP", Method="DELETE")]
		[OperationContract]
		Stream danonVerifyBlankOTP();
		[OperationContract]
		[WebInvoke(UriTemplate="anonVerifyBlankOTP", Method="PUT")]
		Stream uanonVerifyBlankOTP();

		[WebGet(UriTemplate = "anonVerifyOTPEx")]
		[OperationContract]
		Stream ganonVerifyOTPEx();
		[OperationContract]
		[WebInvoke(UriTemplate="anonVerifyOTPEx")]
		Stream panonVerifyOTPEx();
		[WebInvoke(UriTemplate="anonVerifyOTPEx", Method="DELETE")]
		[OperationContract]
		Stream danonVerifyOTPEx();
		[OperationContract]
		[WebInvoke(UriTemplate="anonVerifyOTPEx", Method="PUT")]
		Stream uanonVerifyOTPEx();

		/// <summary>
		/// The GET and PUT members for whoAmI are named GetWhoAmI and PutWhoAmI rather than
		/// following the single-letter prefix used elsewhere. A search by that prefix will miss
		/// them, but routing depends only on the attributes.
		/// </summary>
		[WebGet(UriTemplate = "whoAmI")]
		[OperationContract]
		Stream GetWhoAmI();
		[OperationContract]
		[WebInvoke(UriTemplate="whoAmI")]
		Stream pwhoAmI();
		[WebInvoke(UriTemplate="whoAmI", Method="DELETE")]
		[OperationContract]
		Stream dwhoAmI();
		[OperationContract]
		[WebInvoke(UriTemplate="whoAmI", Method="PUT")]
		Stream PutWhoAmI();

		/// <summary>
		/// Four members for setPIN.
		/// </summary>
		[WebGet(UriTemplate = "setPIN")]
		[OperationContract]
		Stream gsetPIN();
		[OperationContract]
		[WebInvoke(UriTemplate="setPIN")]
		Stream psetPIN();
		[WebInvoke(UriTemplate="setPIN", Method="DELETE")]
		[OperationContract]
		Stream dsetPIN();
		[OperationContract]
		[WebInvoke(UriTemplate="setPIN", Method="PUT")]
		Stream usetPIN();

		/// <summary>
		/// AnonGetGroupSID takes no parameters, so anything it needs from the request cannot come
		/// through its signature.
		/// </summary>
		[WebGet(UriTemplate = "AnonGetGroupSID")]
		[OperationContract]
		Stream gAnonGetGroupSID();
		[OperationContract]
		[WebInvoke(UriTemplate="AnonGetGroupSID")]
		Stream pAnonGetGroupSID();
		[WebInvoke(UriTemplate="AnonGetGroupSID", Method="DELETE")]
		[OperationContract]
		Stream dAnonGetGroupSID();
		[OperationContract]
		[WebInvoke(UriTemplate="AnonGetGroupSID", Method="PUT")]
		Stream uAnonGetGroupSID();

		/// <summary>
		/// AnonGenerateBLEHash and AnonVerifyBLEHashResponse are two separate literal paths, each
		/// with its own set of four verbs.
		/// </summary>
		[WebGet(UriTemplate = "AnonGenerateBLEHash")]
		[OperationContract]
		Stream gAnonGenerateBLEHash();
		[WebInvoke(UriTemplate="AnonGenerateBLEHash")]
		[OperationContract]
		Stream pAnonGenerateBLEHash();
		[OperationContract]
		[WebInvoke(UriTemplate="AnonGenerateBLEHash", Method="DELETE")]
		Stream dAnonGenerateBLEHash();
		[OperationContract]
		[WebInvoke(UriTemplate="AnonGenerateBLEHash", Method="PUT")]
		Stream uAnonGenerateBLEHash();

		[WebGet(UriTemplate = "AnonVerifyBLEHashResponse")]
		[OperationContract]
		Stream gAnonVerifyBLEHashResponse();
		[WebInvoke(UriTemplate="AnonVerifyBLEHashResponse")]
		[OperationContract]
		Stream pAnonVerifyBLEHashResponse();
		[OperationContract]
		[WebInvoke(UriTemplate="AnonVerifyBLEHashResponse", Method="DELETE")]
		Stream dAnonVerifyBLEHashResponse();
		[OperationContract]
		[WebInvoke(UriTemplate="AnonVerifyBLEHashResponse", Method="PUT")]
		Stream uAnonVerifyBLEHashResponse();

		/// <summary>
		/// Four members for checkUser, one per verb.
		/// </summary>
		[WebGet(UriTemplate = "checkUser")]
		[OperationContract]
		Stream gcheckUser();
		[WebInvoke(UriTemplate="checkUser")]
		[OperationContract]
		Stream pcheckUser();
		[WebInvoke(UriTemplate="checkUser", Method="DELETE")]
		[OperationContract]
		Stream dcheckUser();
		[OperationContract]
		[WebInvoke(UriTemplate="checkUser", Method="PUT")]
		Stream ucheckUser();

		/// <summary>
		/// getVersion follows the same layout as every other literal path in the contract.
		/// </summary>
		[WebGet(UriTemplate = "getVersion")]
		[OperationContract]
		Stream ggetVersion();
		[WebInvoke(UriTemplate="getVersion")]
		[OperationContract]
		Stream pgetVersion();
		[OperationContract]
		[WebInvoke(UriTemplate="getVersion", Method="DELETE")]
		Stream dgetVersion();
		[OperationContract]
		[WebInvoke(UriTemplate="getVersion", Method="PUT")]
		Stream ugetVersion();

		/// <summary>
		/// deleteUnassigned is a separate segment from Delete and listunassigned, so its requests
		/// never match those templates.
		/// </summary>
		[WebGet(UriTemplate = "deleteUnassigned")]
		[OperationContract]
		Stream gdeleteUnassigned();
		[OperationContract]
		[WebInvoke(UriTemplate="deleteUnassigned")]
		Stream pdeleteUnassigned();
		[OperationContract]
		[WebInvoke(UriTemplate="deleteUnassigned", Method="DELETE")]
		Stream ddeleteUnassigned();
		[OperationContract]
		[WebInvoke(UriTemplate="deleteUnassigned", Method="PUT")]
		Stream udeleteUnassigned();

		/// <summary>
		/// findSerial closes the contract. Any new path added after it needs a member for each verb
		/// clients should be able to use; other verbs get the 405 response.
		/// </summary>
		[WebGet(UriTemplate = "findSerial")]
		[OperationContract]
		Stream gfindSerial();
		[WebInvoke(UriTemplate="findSerial")]
		[OperationContract]
		Stream pfindSerial();
		[OperationContract]
		[WebInvoke(UriTemplate="findSerial", Method="DELETE")]
		Stream dfindSerial();
		[WebInvoke(UriTemplate="findSerial", Method="PUT")]
		[OperationContract]
		Stream ufindSerial();
	}
}
