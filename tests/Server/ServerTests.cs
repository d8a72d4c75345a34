/*
 * Tests of the authentication REST service: they call it over HTTP through the ServerFixture
 * shared by the whole class, and they set up tokens, API clients, settings and registry values
 * directly through the fixture's Remote object in the server's AppDomain. Token attributes are
 * then read back the same way to check what each call changed. Helpers build base64url values,
 * read the "details" field of JSON replies and open sessions by an HMAC challenge-response. A
 * nested local listener plays the outside sites the server calls. Lockouts, API clients and the
 * licensing state persist from one test to the next, so some tests clear a lockout first or
 * restore a setting in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Xunit;

namespace Security.Tests.Server
{
    /// <summary>
    /// The REST API of 006 through GalteMexAuthenticationServiceImpl as WCF hosts it,
    /// on the installed directory stand-in.
    /// </summary>
    [Collection("Serial")]
    public class ServerTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// A 20-byte ASCII seed shared by the HOTP and TOTP vector tests, so the fixed expected
        /// codes below match.
        /// </summary>
        private static readonly byte[] RfcSeed = Encoding.ASCII.GetBytes("12345678901234567890");
        private readonly ServerFixture server;

        /// <summary>
        /// xUnit builds one ServerFixture per test class and passes the same instance to every
        /// test, so all tests talk to one running server.
        /// </summary>
        public ServerTests(ServerFixture server)
        {
            this.server = server;
        }

        #region helpers
        private static long UnixNow
        {
            // Whole seconds since the Unix epoch, truncated by the cast. The soft-token test
            // divides this by 30 to get the current time step.
            get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }
        }

        private static string B64u(byte[] data)
        {
            // Base64url without padding: '+' becomes '-', '/' becomes '_' and the trailing '=' are
            // dropped. A 32-byte HMAC, for example, gives 43 characters instead of 44.
            return Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').Replace("=", "");
        }

        private static byte[] FromB64u(string text)
        {
            // Undoes B64u. Padding is restored to a multiple of 4 before decoding, so a
            // 43-character value gets one '=' and a 42-character value gets two.
            text = text.Replace('-', '+').Replace('_', '/');
            while (text.Length % 4 != 0)
                text += "=";
            return Convert.FromBase64String(text);
        }

        private static Dictionary<string, object> Json(Reply reply)
        {
            // JavaScriptSerializer maps a JSON object to Dictionary<string, object>, an array to
            // object[] and a small whole number to int. This is why the tests cast "details" to
            // those types and compare numbers with int literals.
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(reply.Body);
        }

        private static object Details(Reply reply)
        {
            // Replies carry their payload under "details". It can be a string, an object or an
            // array, depending on the call.
            return Json(reply)["details"];
        }

        private static string Q(string value)
        {
            // Percent-encodes a value for a query string. A non-ASCII name such as the one in
            // TokenManagementOverRest goes out as its UTF-8 bytes, for example "ë" as %C3%AB.
            return Uri.EscapeDataString(value);
        }

        /// <summary>getchallenge then newsession with the client's key; returns the session id.</summary>
        private string OpenSession(string client, byte[] key)
        {
            // The challenge comes back base64url-encoded. The proof is HMAC-SHA256 over the
            // decoded challenge bytes under the client's key, sent back base64url-encoded. The
            // challenge must be requested first, so that newsession has a pending challenge to
            // check against.
            string challenge = (string)Details(server.Get("getchallenge?name=" + client));
            string response = B64u(new HMACSHA256(key).ComputeHash(FromB64u(challenge)));
            // newsession is sent as a POST, so the form travels base64-wrapped inside the XML body
            // built by ServerFixture.Post.
            Reply reply = server.Post("newsession", "name=" + client + "&response=" + response);
            Assert.Equal(200, reply.Status);
            return (string)Details(reply);
        }

        private string ManagementSession()
        {
            byte[] key = TestOtp.RandomBytes(32);
            string name = "manager-" + Guid.NewGuid().ToString("N");
            // A new random name and key for every call, so tests never share a client. The third
            // argument grants token management; with the fourth left out, the client may also
            // verify, as the verify calls made on these sessions show.
            server.Remote.AddApiClient(name, key, true);
            return OpenSession(name, key);
        }

        /// <summary>A local HTTP site on 127.0.0.1 that records each request and answers it.</summary>
        private sealed class Site : IDisposable
        {
            /// <summary>
            /// Each request is recorded as "METHOD pathAndQuery body". Tests split this string on
            /// spaces to recover the body.
            /// </summary>
            private readonly HttpListener listener = new HttpListener();
            public readonly List<string> Requests = new List<string>();
            public readonly string Url;

            public Site(Func<HttpListenerRequest, string, string> answer)
            {
                // Listens on a free port of its own, so several sites and the server can run side
                // by side.
                Url = "http://127.0.0.1:" + TestNet.FreePort() + "/";
                listener.Prefixes.Add(Url);
                listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            // GetContext blocks until a request arrives. After Dispose closes the
                            // listener it throws, which ends the loop through the empty catch.
                            HttpListenerContext context = listener.GetContext();
                            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                            // Adds happen on the listener thread, so they are made under a lock on
                            // the list.
                            lock (Requests)
                                Requests.Add(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " " + body);
                            // Whatever the answer callback returns is sent back as ASCII, with the
                            // default status of 200.
                            byte[] reply = Encoding.ASCII.GetBytes(answer(context.Request, body));
                            context.Response.OutputStream.Write(reply, 0, reply.Length);
                            context.Response.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Closing the listener also stops the background thread, because its pending
            /// GetContext call fails.
            /// </summary>
            public void Dispose()
            {
                listener.Close();
            }
        }
        #endregion

        [Fact]
        public void AnonPingEchoesItsInput()
        {
            // %20 in the query is decoded by the server, so the echo holds a real space.
            Reply reply = server.Get("AnonPing?input=hello%20there");
            Assert.Equal(200, reply.Status);
            Assert.Equal("hello there", reply.Body);
        }

        [Fact]
        public void RetiredPocEndpointAnswersItsFixedError()
        {
            // Even this fixed error comes back with HTTP 200; the failure shows only in the JSON
            // "result" field.
            Reply reply = server.Get("POCGenerateOTPCache");
            Assert.Equal(200, reply.Status);
            Assert.Equal("error", Json(reply)["result"]);
        }

        /// <summary>
        /// RFC 4226 vectors through AnonVerifyOTP: counter 0, a jump inside the look-ahead window,
        /// a replayed older counter refused, then the lockout after 3 failures (one count for every
        /// spelling of the user, none shared with another user) refuses even a good OTP.
        /// </summary>
        [Fact]
        public void AnonVerifyOtpHotpVectorsWindowReplayAndLockout()
        {
            // The token is linked by the user's directory GUID, not by name. That lets the same
            // count cover the plain, down-level and UPN spellings of the name.
            server.Remote.AddToken("galtemexHOTPToken", "hotp-alice", RfcSeed, "galtemexUserID", server.Remote.UserGuid("alice"));
            // 755224 is the vector code for counter 0, and it stores counter 0 as last used.
            Assert.Equal(200, server.Get("AnonVerifyOTP?username=alice&otp=755224").Status);
            Assert.Equal("0", server.Remote.TokenAttribute("hotp-alice", "galtemexLastUsedCounter"));
            // 359152 is counter 2. It skips counter 1 but is still within the look-ahead window,
            // so the stored counter jumps to 2.
            Assert.Equal(200, server.Get("AnonVerifyOTP?username=GALTEMEX%5Calice&otp=359152").Status);
            Assert.Equal("2", server.Remote.TokenAttribute("hotp-alice", "galtemexLastUsedCounter"));
            // 287082 is counter 1, now behind the stored counter 2, so it counts as a replay. It
            // is the first of three failures, each using a different spelling of the same user.
            Assert.Equal(401, server.Get("AnonVerifyOTP?username=alice&otp=287082").Status);
            Assert.Equal(401, server.Get("AnonVerifyOTP?username=GALTEMEX%5Calice&otp=000000").Status);
            Assert.Equal(401, server.Get("AnonVerifyOTP?username=alice%40galtemex.test&otp=000001").Status);
            // 969429 is counter 3, the next valid code. It is refused only because the three
            // failures before it locked the user out.
            Reply locked = server.Get("AnonVerifyOTP?username=GALTEMEX%5Calice&otp=969429");
            Assert.Equal(401, locked.Status);
            Assert.Contains("locked out", (string)Details(locked));
            // One failure for the other user: it is refused, but not as a lockout, which shows the
            // count is kept per user. It also adds a failure to that user's count, which later
            // tests clear first.
            Assert.DoesNotContain("locked out", (string)Details(server.Get("AnonVerifyOTP?username=bob&otp=000000")));
            // The refused counter 3 did not advance the token.
            Assert.Equal("2", server.Remote.TokenAttribute("hotp-alice", "galtemexLastUsedCounter"));
            // A valid code for an unknown user is still refused.
            Assert.Equal(401, server.Get("AnonVerifyOTP?username=nobody&otp=969429").Status);
        }

        /// <summary>
        /// RFC 6238 (SHA-1, 8 digits, T = 1234567890 s): the token's clock runs one step ahead, so
        /// the code is accepted in the window and the drift is stored; the same step is not reused.
        /// </summary>
        [Fact]
        public void TotpVectorWithEpochDriftAndReplay()
        {
            // Clears failures left by other tests, such as the wrong code sent for this user in
            // the HOTP test, which would otherwise lock the user out.
            server.Remote.ClearLockout("bob");
            // The token's clock (now minus epoch) then reads 1234567890 + 30 seconds. With a
            // 30-second step that is step 41152264, one past the vector's step 41152263
            // (1234567890 / 30).
            long epoch = UnixNow - 1234567890 - 30;
            server.Remote.AddToken("galtemexTOTPToken", "totp-bob", RfcSeed, "galtemexUserID", server.Remote.UserGuid("bob"),
                "galtemexTimeStep", "30", "galtemexEpoch", epoch.ToString());
            // 89005924 is the 8-digit code for step 41152263. It is found one step behind the
            // current step, so the stored drift is -1 and the stored counter is 41152263.
            Assert.Equal(200, server.Get("AnonVerifyOTP?username=bob&otp=89005924").Status);
            Assert.Equal("-1", server.Remote.TokenAttribute("totp-bob", "galtemexDriftSteps"));
            Assert.Equal("41152263", server.Remote.TokenAttribute("totp-bob", "galtemexLastUsedCounter"));
            // The same step is already marked as used, so the same code is refused.
            Assert.Equal(401, server.Get("AnonVerifyOTP?username=bob&otp=89005924").Status);
        }

        [Fact]
        public void BlankOtpAllowedOnlyForUsersWithoutTokens()
        {
            // The token is linked to a raw user name rather than a directory GUID. That makes this
            // raw user count as having a token.
            server.Remote.AddToken("galtemexHOTPToken", "hotp-blank", TestOtp.RandomBytes(20), "galtemexUserID", "raw-with-token");
            // The directory user here has no token, so a blank OTP is accepted.
            Assert.Equal(200, server.Get("anonVerifyBlankOTP?username=Administrator").Status);
            Assert.Equal(401, server.Get("anonVerifyBlankOTP?username=raw-with-token&usertype=raw").Status);
            Assert.Equal(200, server.Get("anonVerifyBlankOTP?username=raw-without-token&usertype=raw").Status);
            // An unknown user is refused, even though it has no token.
            Assert.Equal(401, server.Get("anonVerifyBlankOTP?username=nobody").Status);
        }

        /// <summary>
        /// The session handshake (newsession over POST); a protected call needs the session, a wrong
        /// response gets none, a closed session is refused; a client without authentication rights
        /// still closes its own session.
        /// </summary>
        [Fact]
        public void SessionsGuardProtectedCalls()
        {
            byte[] key = TestOtp.RandomBytes(32);
            server.Remote.AddApiClient("client-a", key, false);
            // Without a session the call is refused with 403, and the reason is carried in the
            // HTTP status description.
            Reply refused = server.Get("getVersion");
            Assert.Equal(403, refused.Status);
            Assert.Equal("Valid session required", refused.Description);
            // A challenge is issued only to a registered client name.
            Assert.Equal(401, server.Get("getchallenge?name=unknown").Status);
            // Requests a challenge so that the wrong response on the next line is checked against
            // a pending challenge.
            server.Get("getchallenge?name=client-a");
            // 32 zero bytes have the length of an HMAC-SHA256 but not its value, so no session is
            // issued.
            Assert.Equal(401, server.Get("newsession?name=client-a&response=" + B64u(new byte[32])).Status);
            string session = OpenSession("client-a", key);
            Assert.Equal(200, server.Get("getVersion?session=" + session).Status);
            // An authentication-only client may not manage tokens.
            Assert.Equal(401, server.Get("list?session=" + session).Status);
            Assert.Equal(200, server.Get("closesession?session=" + session).Status);
            Assert.Equal(403, server.Get("getVersion?session=" + session).Status);
            byte[] managerKey = TestOtp.RandomBytes(32);
            // Management rights without authentication rights: this session can close itself but
            // cannot call getVersion.
            server.Remote.AddApiClient("client-m", managerKey, true, false);
            string managed = OpenSession("client-m", managerKey);
            Assert.Equal(401, server.Get("getVersion?session=" + managed).Status);
            Assert.Equal(200, server.Get("closesession?session=" + managed).Status);
            // After closing, the session is gone: calls get 403, meaning no valid session, rather
            // than 401 for missing rights.
            Assert.Equal(403, server.Get("list?session=" + managed).Status);
            Assert.Equal(403, server.Get("closesession?session=" + managed).Status);
        }

        [Fact]
        public void VerifyChecksOtpAndDomainPassword()
        {
            byte[] seed = TestOtp.RandomBytes(20);
            server.Remote.AddToken("galtemexHOTPToken", "hotp-carol", seed, "galtemexUserID", server.Remote.UserGuid("carol"));
            // Verification with a session opened by a management client. The API client and its
            // rights are separate from the user being verified.
            string session = ManagementSession();
            Assert.Equal(200, server.Get("verify?session=" + session + "&username=carol&otp=" + TestOtp.Hotp(seed, 0) + "&password=" + Q("Carol#2024")).Status);
            // Counter 1 is used together with a wrong password. The error names the password, so
            // the OTP step was not the reason for the refusal.
            Reply wrong = server.Get("verify?session=" + session + "&username=carol&otp=" + TestOtp.Hotp(seed, 1) + "&password=wrong");
            Assert.Equal(401, wrong.Status);
            Assert.Equal("Invalid password", Details(wrong));
            // With no password given, only the OTP is checked. Counter 2 is accepted after counter
            // 1 was used in the failed call.
            Assert.Equal(200, server.Get("verify?session=" + session + "&username=carol&usertype=GALTEMEX&otp=" + TestOtp.Hotp(seed, 2)).Status);
            // The same call without a session is refused with 403 before anything is checked.
            Assert.Equal(403, server.Get("verify?username=carol&otp=" + TestOtp.Hotp(seed, 3)).Status);
        }

        [Fact]
        public void TokenManagementOverRest()
        {
            string s = "session=" + ManagementSession();
            byte[] seed = TestOtp.RandomBytes(20);
            // Added with no user attribute, so the token is unassigned and shows up in
            // listunassigned.
            server.Remote.AddToken("galtemexHOTPToken", "hotp-managed", seed);
            server.Remote.AddToken("galtemexHOTPToken", "hotp-spare", TestOtp.RandomBytes(20));
            Assert.Contains("hotp-managed", server.Get("listunassigned?" + s).Body);
            Assert.Contains("hotp-managed", server.Get("findSerial?" + s + "&serial=hotp-managed").Body);
            Assert.Equal(404, server.Get("findSerial?" + s + "&serial=none").Status);

            // Assigned with usertype raw, the name is stored verbatim as the token's user ID
            // rather than resolved to a directory GUID.
            Assert.Equal(200, server.Get("assign?" + s + "&token=hotp-managed&username=" + Q("zoë") + "&usertype=raw").Status);
            Assert.Equal("zoë", server.Remote.TokenAttribute("hotp-managed", "galtemexUserID"));
            // A POST body is UTF-8: the raw name comes back as assigned.
            Assert.Contains("hotp-managed", server.Post("list", s + "&username=" + Q("zoë") + "&usertype=raw").Body);
            Assert.DoesNotContain("hotp-managed", server.Get("listunassigned?" + s).Body);

            // Every verify below uses counter 0. Each refused attempt must therefore leave the
            // counter unused for the final accepted call at 366.
            string verify = "verify?" + s + "&username=" + Q("zoë") + "&usertype=raw&otp=";
            Assert.Equal(200, server.Get("disable?" + s + "&token=hotp-managed&reason=lost").Status);
            Assert.Contains("Disabled", (string)Details(server.Get(verify + TestOtp.Hotp(seed, 0))));
            Assert.Equal(200, server.Get("enable?" + s + "&token=hotp-managed").Status);
            Assert.Equal(200, server.Get("setPIN?" + s + "&token=hotp-managed&pin=4711").Status);
            // With a PIN set, the OTP field is the PIN followed by the code. A wrong PIN fails as
            // a PIN error before the code is used.
            Assert.Contains("ErrorInvalidPin", (string)Details(server.Get(verify + "1234" + TestOtp.Hotp(seed, 0))));
            Assert.Equal(200, server.Get(verify + "4711" + TestOtp.Hotp(seed, 0)).Status);

            // An assigned token cannot be deleted through deleteUnassigned, which answers 409
            // Conflict.
            Assert.Equal(409, server.Get("deleteUnassigned?" + s + "&token=hotp-managed").Status);
            Assert.Equal(200, server.Get("unassign?" + s + "&token=hotp-managed").Status);
            Assert.Null(server.Remote.TokenAttribute("hotp-managed", "galtemexUserID"));
            Assert.Equal(200, server.Get("deleteUnassigned?" + s + "&token=hotp-managed").Status);
            // deleteUnassigned keeps the entry but overwrites its serial number with this marker.
            Assert.Equal("(no token)", server.Remote.TokenAttribute("hotp-managed", "galtemexSerialNumber"));
            // Delete removes the entry itself, so a second Delete finds nothing and answers 404.
            Assert.Equal(200, server.Get("Delete?" + s + "&token=hotp-spare").Status);
            Assert.Equal(404, server.Get("Delete?" + s + "&token=hotp-spare").Status);
        }

        /// <summary>
        /// createsofttoken: version 4 gives a provisioning link; version 5 pushes the token key,
        /// RSA-encrypted for the device, to the provisioning site, and that key verifies.
        /// </summary>
        [Fact]
        public void CreateSoftTokenV4AndV5()
        {
            string s = "session=" + ManagementSession();
            // A 1024-bit key gives a 128-byte modulus. The private half stays here to decrypt what
            // the server pushes to the provisioning site.
            var device = new RSACryptoServiceProvider(1024);
            RSAParameters pub = device.ExportParameters(false);
            // Layout sent by the site on GET: a 4-byte modulus length, a 4-byte exponent length,
            // then the modulus bytes and the exponent bytes, in that order.
            byte[] payload = new byte[8 + pub.Modulus.Length + pub.Exponent.Length];
            BitConverter.GetBytes(pub.Modulus.Length).CopyTo(payload, 0);
            BitConverter.GetBytes(pub.Exponent.Length).CopyTo(payload, 4);
            pub.Modulus.CopyTo(payload, 8);
            pub.Exponent.CopyTo(payload, 8 + pub.Modulus.Length);
            // GET requests are answered with "s" plus the base64url payload; any other method gets
            // just "s".
            using (var site = new Site((request, body) => "s" + (request.HttpMethod == "GET" ? B64u(payload) : "")))
            {
                // The server reads the provisioning site's address from this registry value, so
                // version 5 talks to the local Site.
                server.Remote.SetRegistry("Mobile Provisioning Site", site.Url);
                Reply v4 = server.Get("createsofttoken?" + s + "&version=4");
                Assert.Equal(200, v4.Status);
                var created = (Dictionary<string, object>)Details(v4);
                Assert.False(string.IsNullOrEmpty((string)created["url"]));
                // The serial number returned is the name of a stored token whose serial attribute
                // equals that name.
                Assert.Equal((string)created["serial"], server.Remote.TokenAttribute((string)created["serial"], "galtemexSerialNumber"));

                Reply v5 = server.Get("createsofttoken?" + s + "&version=5&init=ABCDEFGH");
                Assert.Equal(200, v5.Status);
                string serial = (string)((Dictionary<string, object>)Details(v5))["serial"];
                // Exactly one POST must have reached the site. The version 4 call made none.
                string post = site.Requests.Single(r => r.StartsWith("POST"));
                // The recorded string is "POST path body". The search for a space starts at 5 to
                // skip the space after "POST", so the body starts after the space that ends the
                // path.
                string data = HttpUtility.ParseQueryString(post.Substring(post.IndexOf(' ', 5) + 1))["data"];
                // The token key was encrypted with OAEP padding (the true argument) under the
                // device's public key.
                byte[] seed = device.Decrypt(FromB64u(data), true);
                Assert.Equal(200, server.Get("assign?" + s + "&token=" + serial + "&username=softuser&usertype=raw").Status);
                // A soft token is time-based with a 30-second step, so the current Unix time
                // divided by 30 gives the counter to compute.
                Assert.Equal(200, server.Get("verify?" + s + "&username=softuser&usertype=raw&otp=" + TestOtp.Hotp(seed, UnixNow / 30)).Status);
                // The provisioning site's id must be 8 characters.
                Assert.Equal(500, server.Get("createsofttoken?" + s + "&version=5&init=short").Status);
            }
        }
        /// <summary>
        /// sendSMS sends a code through the gateway of the SMS-settings to the user's AD mobile;
        /// phoneVerify accepts it once. generateOTP hands the code back in its SOAP reply instead.
        /// </summary>
        [Fact]
        public void SmsCodesAndGeneratedOtp()
        {
            string s = "session=" + ManagementSession();
            using (var gateway = new Site((request, body) => "OK"))
            {
                // The gateway URL is set through this text, so the server sends the SMS to the
                // local Site. The text is given as UTF-8 bytes.
                server.Remote.SetPublicSetting("SMS-settings", Encoding.UTF8.GetBytes(
                    "Enabled|True\r\nSMSFormat|Good day [givenName], your OTP is {OTP}.|[mobile]|[email]\r\nTimeout|120\r\nHTTPAPI|" + gateway.Url + "sms\r\nHTTPUser|gw\r\nHTTPPass|NULL\r\n"));
                Assert.Equal(200, server.Get("sendSMS?" + s + "&username=alice").Status);
                // The third part of the recorded request is the form body sent to the gateway.
                var sent = HttpUtility.ParseQueryString(gateway.Requests.Single().Split(new[] { ' ' }, 3)[2]);
                Assert.Equal("+1 555 0101", sent["to"]);
                Assert.Equal("gw", sent["username"]);
                // The six characters after the fixed greeting are the code. The next assert checks
                // that nothing but the final period follows it.
                string code = sent["text"].Substring("Good day Alice, your OTP is ".Length, 6);
                Assert.Equal("Good day Alice, your OTP is " + code + ".", sent["text"]);
                // The wrong code is chosen to differ from the real one, even if the real one is
                // "000000".
                Assert.Equal(401, server.Get("phoneVerify?" + s + "&username=alice&otp=" + (code == "000000" ? "111111" : "000000")).Status);
                Assert.Equal(200, server.Get("phoneVerify?" + s + "&username=alice&otp=" + code).Status);
                // An SMS code is accepted only once.
                Assert.Equal(401, server.Get("phoneVerify?" + s + "&username=alice&otp=" + code).Status);
            }
            // Runs after the gateway is disposed, because this call returns the code in its reply
            // instead of sending it.
            Reply generated = server.Get("generateOTP?" + s + "&phone=555");
            Assert.Equal("text/xml", generated.ContentType);
            XElement envelope = XElement.Parse(generated.Body);
            Assert.Equal("success", envelope.Descendants("resCode").Single().Value);
            string otp = envelope.Descendants("OTP").Single().Value;
            Assert.Equal(6, otp.Length);
            Assert.Equal(200, server.Get("phoneVerify?" + s + "&phone=555&otp=" + otp).Status);
            // Without a phone number the SOAP reply reports failure, still as an XML envelope.
            Assert.Equal("failure", XElement.Parse(server.Get("generateOTP?" + s).Body).Descendants("resCode").Single().Value);
        }

        [Fact]
        public void GroupsSidsUserCheckAndWhoAmI()
        {
            string s = "session=" + ManagementSession();
            string domainSid = "S-1-5-21-1004336348-1177238915-682003330-";
            Reply groups = server.Get("groups?" + s + "&username=alice");
            // Single() requires exactly one group for this user.
            var helpdesk = ((object[])Details(groups)).Cast<Dictionary<string, object>>().Single();
            Assert.Equal("Helpdesk", helpdesk["name"]);
            Assert.Equal(domainSid + "1110", helpdesk["sid"]);
            // A UPN spelling of the name is accepted. The reply is a JSON array, so it is compared
            // as object[].
            Assert.Equal(new object[] { domainSid + "1111" }, (object[])Details(server.Get("AnonGetGroupSID?username=" + Q("bob@galtemex.test"))));
            server.Remote.AddToken("galtemexHOTPToken", "hotp-check", TestOtp.RandomBytes(20), "galtemexUserID", "checked-user");
            var check = (Dictionary<string, object>)Details(server.Get("checkUser?" + s + "&username=checked-user&usertype=raw"));
            // The user exists because a token is assigned to the raw name, and the count is that
            // one token.
            Assert.Equal(true, check["exists"]);
            Assert.Equal(1, check["tokens"]);
            Assert.Equal(404, server.Get("checkUser?" + s + "&username=nobody").Status);
            var who = (Dictionary<string, object>)Details(server.Get("whoAmI?" + s));
            Assert.StartsWith("manager-", (string)who["client"]);
            Assert.Contains("Administrator", (string)who["service"]);
        }

        /// <summary>
        /// getVersion, getLicenseStatus and tokenLastUsedGraph; once the licensing status is computed
        /// (no vendor-signed licence: UNLICENSED) verification is refused.
        /// </summary>
        [Fact]
        public void VersionLicenceAndUsageGraph()
        {
            string s = "session=" + ManagementSession();
            // Version.Parse throws unless the reply is a valid version string.
            Version.Parse((string)Details(server.Get("getVersion?" + s)));
            var licence = (Dictionary<string, object>)Details(server.Get("getLicenseStatus?" + s));
            Assert.Equal(true, licence["valid"]);
            byte[] seed = TestOtp.RandomBytes(20);
            server.Remote.AddToken("galtemexHOTPToken", "hotp-graph", seed, "galtemexUserID", "graph-user");
            server.Remote.AddToken("galtemexHOTPToken", "hotp-unused", TestOtp.RandomBytes(20));
            var before = (Dictionary<string, object>)Details(server.Get("tokenLastUsedGraph?" + s));
            // Puts at least a second between the first graph reading and the verify that marks the
            // token as used.
            Thread.Sleep(1100);
            Assert.Equal(200, server.Get("verify?" + s + "&username=graph-user&usertype=raw&otp=" + TestOtp.Hotp(seed, 0)).Status);
            var after = (Dictionary<string, object>)Details(server.Get("tokenLastUsedGraph?" + s));
            // The one verify moves the token from the never-used count into the past-day count, so
            // each count changes by exactly one.
            Assert.Equal((int)before["day"] + 1, after["day"]);
            Assert.Equal((int)before["never"] - 1, after["never"]);
            try
            {
                // The computed state persists in the shared server. The finally block switches it
                // back, so later tests can still verify.
                server.Remote.ComputeLicensingStatus(true);
                licence = (Dictionary<string, object>)Details(server.Get("getLicenseStatus?" + s));
                Assert.Equal("UNLICENSED", licence["state"]);
                Assert.Equal(false, licence["valid"]);
                Assert.Equal(401, server.Get("verify?" + s + "&username=graph-user&usertype=raw&otp=" + TestOtp.Hotp(seed, 1)).Status);
            }
            finally
            {
                server.Remote.ComputeLicensingStatus(false);
            }
            // Counter 1 is accepted here after being refused while unlicensed, so the refusal did
            // not use up the counter.
            Assert.Equal(200, server.Get("verify?" + s + "&username=graph-user&usertype=raw&otp=" + TestOtp.Hotp(seed, 1)).Status);
        }

        /// <summary>
        /// The desktop-login packet: central bypass table, version 5 OTP cache for the client's RSA
        /// key (key file written) and a dynamic AD password; a key that can't be decoded is refused
        /// before the OTP is used; the cache refresh alone; no caching when the setting is off.
        /// </summary>
        [Fact]
        public void DesktopLoginPacketAndOtpCache()
        {
            // Clears failures that other tests may have left for this user, because the OTP calls
            // below must not hit the lockout.
            server.Remote.ClearLockout("bob");
            byte[] seed = TestOtp.RandomBytes(20);
            server.Remote.AddToken("galtemexHOTPToken", "hotp-desktop", seed, "galtemexUserID", server.Remote.UserGuid("bob"));
            // A 12-byte table whose second int holds 12, the table's own length.
            byte[] table = new byte[12];
            BitConverter.GetBytes(1398100034).CopyTo(table, 0);
            BitConverter.GetBytes(12).CopyTo(table, 4);
            server.Remote.SetPublicSetting("BypassHashTable", table);
            foreach (string setting in new[] { "UseCentralBypass", "AllowTokenCaching", "AuthWithDynamicPassword" })
                server.Remote.SetPublicSetting(setting, new byte[] { 1 });
            RSACryptoServiceProvider client = new RSACryptoServiceProvider(1024);
            RSAParameters key = client.ExportParameters(false);
            string rsa = "&exp=" + B64u(key.Exponent) + "&mod=" + B64u(key.Modulus);

            // Counter 0 is used here. With hotpSteps=3 the cache should hold the hashes of the
            // next three codes.
            Reply reply = server.Get("anonVerifyOTPEx?username=bob&otp=" + TestOtp.Hotp(seed, 0) + rsa + "&totpSteps=5&hotpSteps=3");
            Assert.Equal(200, reply.Status);
            var packet = (Dictionary<string, object>)Details(reply);
            // The bypass table is returned base64url-encoded, byte for byte as stored.
            Assert.Equal(B64u(table), packet["bypass"]);
            var cache = (Dictionary<string, object>)packet["cache"];
            Assert.Equal(5, cache["version"]);
            byte[] hashes = FromB64u((string)cache["cache"]);
            // The AES key comes RSA-OAEP-encrypted for the client's key, and the IV comes in
            // clear. Both are needed to decrypt the hash list.
            using (var aes = new AesManaged { Key = client.Decrypt(FromB64u((string)cache["key"]), true), IV = FromB64u((string)cache["iv"]) })
                hashes = aes.CreateDecryptor().TransformFinalBlock(hashes, 0, hashes.Length);
            // bob's other tokens add their own entries; this token's next 3 codes are among them.
            Assert.Equal(4 + 20 * BitConverter.ToInt32(hashes, 0), hashes.Length);
            // The decrypted list is a 4-byte entry count followed by 20-byte SHA-1 entries, so 3
            // entries take 4 + 60 = 64 bytes.
            var entries = Enumerable.Range(0, (hashes.Length - 4) / 20).Select(i => Convert.ToBase64String(hashes, 4 + 20 * i, 20)).ToList();
            foreach (int counter in new[] { 1, 2, 3 })
                Assert.Contains(Convert.ToBase64String(new SHA1Managed().ComputeHash(Encoding.ASCII.GetBytes(TestOtp.Hotp(seed, counter)))), entries);
            // Counter 4 lies beyond the three steps after counter 0, so its hash must not be in
            // the cache.
            Assert.DoesNotContain(Convert.ToBase64String(new SHA1Managed().ComputeHash(Encoding.ASCII.GetBytes(TestOtp.Hotp(seed, 4)))), entries);
            // The dynamic password returned in the packet must pass a directory password check for
            // the user.
            Assert.True(server.Remote.ValidateCredentials("bob", (string)packet["password"]));
            string keyFile = Path.Combine(server.Remote.WorkingDirectory, "GalteMex", "GalteMex Desktop Login", "Keys", "bob.key");
            byte[] written = File.ReadAllBytes(keyFile);
            // The key file holds 24 bytes besides the exponent and modulus, so its size follows
            // from the key lengths.
            Assert.Equal(24 + key.Exponent.Length + key.Modulus.Length, written.Length);

            // "!!!" is not valid base64url, so the exponent cannot be decoded.
            Reply malformed = server.Get("AnonVerifyOTPCached?username=bob&otp=" + TestOtp.Hotp(seed, 1) + "&exp=!!!" + "&mod=" + B64u(key.Modulus));
            Assert.Equal(400, malformed.Status);
            Assert.Equal("error", Json(malformed)["result"]);
            // The refused call left the key file unchanged. The next call, with a good key, can
            // therefore still use counter 1, because the malformed call was refused before the OTP
            // was used.
            Assert.Equal(written, File.ReadAllBytes(keyFile));
            Reply refresh = server.Get("AnonVerifyOTPCached?username=bob&otp=" + TestOtp.Hotp(seed, 1) + rsa + "&totpSteps=5&hotpSteps=2");
            Assert.Equal(200, refresh.Status);
            Assert.Equal(5, ((Dictionary<string, object>)Details(refresh))["version"]);
            // Turning this setting off makes cache requests answer 403, even with a valid next
            // code (counter 2).
            server.Remote.SetPublicSetting("AllowTokenCaching", new byte[] { 0 });
            Assert.Equal(403, server.Get("AnonVerifyOTPCached?username=bob&otp=" + TestOtp.Hotp(seed, 2) + rsa).Status);
        }

        [Fact]
        public void BlePairingChallengeAndResponse()
        {
            byte[] seed = TestOtp.RandomBytes(20);
            server.Remote.AddToken("galtemexBLEToken", "ble-1", seed);
            var first = (Dictionary<string, object>)Details(server.Get("AnonGenerateBLEHash?token=ble-1"));
            string challenge = (string)first["challenge"];
            // The server proves itself with HMAC-SHA1 of "S" plus the challenge under the token
            // seed. The client answers with the same HMAC over "R" plus the challenge.
            Assert.Equal(B64u(new HMACSHA1(seed).ComputeHash(Encoding.ASCII.GetBytes("S" + challenge))), first["hash"]);
            string response = B64u(new HMACSHA1(seed).ComputeHash(Encoding.ASCII.GetBytes("R" + challenge)));
            Assert.Equal(200, server.Get("AnonVerifyBLEHashResponse?token=ble-1&response=" + response).Status);
            // A response is accepted only once.
            Assert.Equal(401, server.Get("AnonVerifyBLEHashResponse?token=ble-1&response=" + response).Status);
            // A new challenge replaces the old one, so the old response stays invalid.
            server.Get("AnonGenerateBLEHash?token=ble-1");
            Assert.Equal(401, server.Get("AnonVerifyBLEHashResponse?token=ble-1&response=" + response).Status);
            Assert.Equal(404, server.Get("AnonGenerateBLEHash?token=none").Status);
        }

        /// <summary>
        /// Self-assignment: only an unassigned token open to it is taken, by the OTP it shows.
        /// </summary>
        [Fact]
        public void AnonAutoAssignmentFlow()
        {
            server.Remote.ClearLockout("bob");
            byte[] open = TestOtp.RandomBytes(20), closed = TestOtp.RandomBytes(20);
            server.Remote.AddToken("galtemexHOTPToken", "hotp-self", open, "galtemexEnableSelfAssignment", "1");
            server.Remote.AddToken("galtemexHOTPToken", "hotp-closed", closed);
            // Before AnonAutoInit the session does not exist, so even the open token's valid code
            // is refused.
            Assert.Equal(401, server.Get("AnonAutoRequest?session=s1&username=bob&otp=" + TestOtp.Hotp(open, 0)).Status);
            Assert.Equal(200, server.Get("AnonAutoInit?session=s1&baseUname=GALTEMEX").Status);
            Assert.Equal("initialised", Details(server.Get("AnonStatus?session=s1")));
            // A valid code from a token without the self-assignment flag is refused, and the token
            // stays unassigned.
            Assert.Equal(401, server.Get("AnonAutoRequest?session=s1&username=bob&otp=" + TestOtp.Hotp(closed, 0)).Status);
            Assert.Null(server.Remote.TokenAttribute("hotp-closed", "galtemexUserID"));
            Assert.Equal(200, server.Get("AnonAutoRequest?session=s1&username=bob&otp=" + TestOtp.Hotp(open, 0)).Status);
            Assert.Equal("assigned hotp-self", Details(server.Get("AnonStatus?session=s1")));
            // Self-assignment links the token to the user's directory GUID, the same way tokens
            // added by GUID elsewhere in these tests are linked.
            Assert.Equal(server.Remote.UserGuid("bob"), server.Remote.TokenAttribute("hotp-self", "galtemexUserID"));
            Assert.Equal(404, server.Get("AnonStatus?session=unknown").Status);
        }
    }
}
