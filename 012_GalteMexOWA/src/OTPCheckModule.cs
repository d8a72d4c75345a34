/*
 * Gates Outlook Web App logon posts behind a one-time-password check, running as an ASP.NET HTTP
 * module on each request's BeginRequest event. OnBeginRequest filters to POSTs to /owa/auth.owa
 * and lets local health-mailbox monitoring probes through. It then validates the otp, destination,
 * username and password form fields, converts a UPN to its SAM account name, and hands the result
 * to verifyOTP. verifyOTP asks ApiClient to check the code and records failures in the static
 * lockouts_s dictionary, which every module instance and request thread shares, keyed by the
 * lower-cased username. A passing request continues to the mailbox; a failing one is redirected to
 * the logon page or ended with a 400 or 500 status.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Web;
using GalteMex.API.Library;

namespace GalteMex.OWA
{
    public class OTPCheckModule : IHttpModule
    {
        /// <summary>
        /// Stops the setting watcher that Init started; runs when ASP.NET disposes this module
        /// instance.
        /// </summary>
        public void Dispose()
        {
            Utility.StopSettingWatcher();
        }

        /// <summary>
        /// Starts the setting watcher and then hooks OnBeginRequest, so each request passes through
        /// the OTP gate before any handler runs.
        /// </summary>
        public void Init(HttpApplication context)
        {
            Utility.StartSettingWatcher();
            context.BeginRequest += OnBeginRequest;
        }

        #region Private members

        private void OnBeginRequest(object source, EventArgs e)
        {
            var METHOD = "RequestVerification";

            var app = source as HttpApplication;
            var context = app?.Context;
            var request = context?.Request;

            try
            {
                // Only POSTs whose path ends in "/owa/auth.owa" are checked. The path match
                // ignores case, as IIS does, and every other request passes through untouched.
                bool isProcessRequired = request.Path.EndsWith("/owa/auth.owa", StringComparison.OrdinalIgnoreCase) &&
                                            String.Equals(request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase);
                if (!isProcessRequired)
                {
                    // we only verify OTPs for OWA logon requests
                    return;
                }

                // A probe counts only when the user agent, the HealthMailbox username prefix and a
                // local client address all match, so a matching user agent from a non-local
                // address still goes through the OTP check.
                if (isECP_Or_OWACtpProbeRequest(request))
                {
                    // skip checks for ECP and OWA Ctp probe sessions 
                    return;
                }

                // While Utility reports the module as not operational, logons are refused with 500
                // rather than passed on unchecked.
                if (!Utility.IsOperational)
                {
                    Utility.Log(ModuleConfig.LogLevel.Error, className_s, METHOD, "Not operational, skipping request");
                    context.Response.StatusCode = 500;
                    app.CompleteRequest();
                    return;
                }

                Utility.Log(ModuleConfig.LogLevel.Info, className_s, METHOD, "Starting request processing");

                // A missing otp field ends the request with 400; an empty one gets past here and
                // is judged later by verifyOTP.
                var otp = request.Form["otp"];
                if (otp == null)
                {
                    Utility.Log(ModuleConfig.LogLevel.Warning, className_s, METHOD,
                        $"Invalid request (no OTP provided):{Environment.NewLine}{getRequestDetails(request)}");
                    context.Response.StatusCode = 400;
                    app.CompleteRequest();
                    return;
                }

                var destination = request.Form["destination"];
                // The destination must be an absolute URL with the same host and scheme as this
                // request, since it is later placed into the failure redirect.
                if (!isValidDestination(destination, request.Url))
                {
                    Utility.Log(ModuleConfig.LogLevel.Warning, className_s, METHOD,
                        $"Invalid request (destination invalid):{Environment.NewLine}{getRequestDetails(request)}");
                    context.Response.StatusCode = 400;
                    app.CompleteRequest();
                    return;
                }

                // failedDetails stays null while every check passes and collects text for each
                // failure, e.g. a bad username and a blank password give "Invalid username No
                // password", while a blank password alone gives "No password" because
                // concatenating null yields the other operand.
                string failedDetails = null;
                var username = request.Form["username"];
                var password = request.Form["password"];
                if (!isValidUsername(username))
                {
                    failedDetails = $"Invalid username ";
                }
                if (!isValidPassword(password))
                {
                    failedDetails += "No password";
                }

                var isupn = failedDetails == null && username.Contains('@');
                if (isupn)
                {
                    var samAccountName = Utility.UpnToSamAccountName(username);
                    if (string.IsNullOrWhiteSpace(samAccountName))
                    {
                        Utility.Log(ModuleConfig.LogLevel.Warning, className_s, METHOD,
                            $"Failed to process UPN for user {username}");
                        failedDetails = "UPN processing failure";
                    }
                    else
                        username = samAccountName;
                }

                // Once an earlier check has failed, verifyOTP is not called, so a malformed
                // request neither reaches the OTP service nor touches the lockout counters.
                var success = failedDetails == null
                    ? verifyOTP(username, otp, out failedDetails)
                    : false;

                if (success)
                {
                    Utility.Log(ModuleConfig.LogLevel.Info, className_s, METHOD,
                        $"OTP verification succeeded for user {username}");

                    // let the request live its life to the mailbox...
                }
                else
                {
                    // failedDetails is empty when the service simply rejected the code, so the log
                    // line then ends with just the period.
                    Utility.Log(ModuleConfig.LogLevel.Warning, className_s, METHOD,
                        $"OTP verification failed for user {username}. {failedDetails ?? string.Empty}");

                    // redirect to sign in page with the destination encoded as query string parameter
                    var url = $"{"/owa/auth/logon.aspx"}?url={Uri.EscapeDataString(destination)}&reason=2";
                    // The destination is percent-escaped into the url parameter of the logon page
                    // with reason=2; Redirect is called with endResponse false and CompleteRequest
                    // skips the rest of the pipeline instead of aborting the thread.
                    context.Response.Redirect(url, false);
                    app.CompleteRequest();
                    return;
                }
            }
            catch (Exception exc)
            {
                // Any unexpected exception fails the logon with 500 instead of letting the
                // unchecked request continue.
                Utility.Log(ModuleConfig.LogLevel.Error, className_s, METHOD,
                    $"Exception caused by request:{Environment.NewLine}{getRequestDetails(request)}");
                Utility.Log(ModuleConfig.LogLevel.Error, exc);

                context.Response.StatusCode = 500;
                app.CompleteRequest();
            }
        }

        /// <summary>
        /// Checks run cheapest first: OTP length, then the lockout table, and only then the remote
        /// ApiClient.CheckOtp call. A success clears the user's lockout entry. A failure reports
        /// "Network connectivity problem" when ApiClient.Connectivity is false; otherwise it leaves
        /// failedDetails empty and counts toward lockout when isdenied is false.
        /// </summary>
        private bool verifyOTP(string username, string otp, out string failedDetails)
        {
            if (!isValidOTP(otp))
            {
                failedDetails = "Invalid OTP";
                return false;
            }

            if (isLockout(username))
            {
                failedDetails = "The user has been locked out";
                return false;
            }

            bool isdenied;
            if (ApiClient.CheckOtp(username, otp, out isdenied))
            {
                failedDetails = String.Empty;
                clearLockout(username);
                return true;
            }
            else if (!ApiClient.Connectivity) // connectivity problem of data handling issues
            {
                failedDetails = "Network connectivity problem";
            }
            else // network and logic worked
            {
                failedDetails = String.Empty;
                if (!isdenied)
                    setLockout(username);
            }
            return false;
        }

        /// <summary>
        /// Returns empty for null or whitespace input and otherwise cuts it to maxLength
        /// characters, e.g. "abcdef" with 4 gives "abcd".
        /// </summary>
        private string sanitize(string input, int maxLength)
        {
            if(string.IsNullOrWhiteSpace(input))
                return string.Empty;
            if (input.Length > maxLength)
                return input.Substring(0, maxLength);

            return input;
        }

        /// <summary>
        /// Any exception while reading the form or the address is logged and treated as not a
        /// probe, so the request gets the normal OTP checks.
        /// </summary>
        private bool isECP_Or_OWACtpProbeRequest(HttpRequest request)
        {
            var METHOD = "RequestCheck";

            try
            {
                var username = request.Form["username"];

                return !string.IsNullOrWhiteSpace(request.UserAgent) &&
                        request.UserAgent.Contains("MSEXCHMON; ACTIVEMONITORING") &&
                        !string.IsNullOrWhiteSpace(username) &&
                        username.StartsWith("HealthMailbox", StringComparison.OrdinalIgnoreCase) &&
                        Utility.IsLocalIPAddress(request.UserHostAddress);
            }
            catch (Exception exc)
            {
                Utility.Log(ModuleConfig.LogLevel.Error, className_s, METHOD,
                    $"Exception caused by request:{Environment.NewLine}{getRequestDetails(request)}");
                Utility.Log(ModuleConfig.LogLevel.Error, exc);
                return false;
            }
        }

        /// <summary>
        /// Only an upper bound of 64 characters is enforced; OnBeginRequest has already rejected a
        /// null otp before this can run.
        /// </summary>
        private bool isValidOTP(string otp)
        {
            return otp.Length <= 64;
        }

        private bool isValidPassword(string password)
        {
            return !String.IsNullOrWhiteSpace(password);
        }

        private bool isValidUsername(string username)
        {
            // max length for SAM account is 20. For UPN 64.
            return !string.IsNullOrWhiteSpace(username) && username.Length <= 64 &&
                // Username cannot contain the following characters: " ; = > < ,
                // The following are allowed: @ _ - % $ ` ' ( ) ~ ! # . & { } 
                !username.Contains('\"') && !username.Contains(';') && !username.Contains('=') &&
                !username.Contains('>') && !username.Contains('<') && !username.Contains(',');
        }

        private bool isValidDestination(string destination, Uri reqUrl)
        {
            if (string.IsNullOrWhiteSpace(destination))
                return false;

            Uri uri = null;
            if (Uri.TryCreate(destination, UriKind.Absolute, out uri))
            {
                if (reqUrl.Host == uri.Host &&
                    reqUrl.Scheme == uri.Scheme)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a multi-line diagnostic string from the URL, referrer, method, client host and
        /// user agent, plus only the username and destination form fields. On any exception it
        /// returns a description of that exception instead of throwing, so the catch blocks that
        /// call it do not throw again.
        /// </summary>
        private string getRequestDetails(HttpRequest req)
        {
            var METHOD = "GetRequestDetails";

            if (req == null)
                return "Null request";
            try
            {
                var sb = new StringBuilder();
                sb.Append("Request Details = {");
                var message = " {0}={1},\n";
                sb.AppendFormat(message, "RawUrl", req.RawUrl);
                sb.AppendFormat(message, "Url", req.Url);
                sb.AppendFormat(message, "UrlReferrer", getUrlReferrer(req));
                sb.AppendFormat(message, "HttpMethod", req.HttpMethod);

                sb.AppendFormat(message, "UserHostAddress", req.UserHostAddress);
                sb.AppendFormat(message, "UserHostName", req.UserHostName);
                sb.AppendFormat(message, "UserAgent", req.UserAgent);

                foreach (var parameter in new[]
                {
                    "username",
                    "destination"
                })                
                    sb.AppendFormat(message, "Form_" + parameter, req.Form[parameter]);

                sb.Append("}");

                return sb.ToString();
            }
            catch (Exception exc)
            {
                Utility.Log(ModuleConfig.LogLevel.Error, className_s, METHOD, "Exception caught");
                Utility.Log(ModuleConfig.LogLevel.Error, exc);
                return $"Failed getting request details ({exc.GetType().FullName}: {exc.Message ?? "no description"})";
            }
        }

        /// <summary>
        /// Reading UrlReferrer parses the Referer header and can throw UriFormatException; that
        /// case returns "&lt;Invalid Uri&gt;", and a request without a referrer returns null.
        /// </summary>
        private string getUrlReferrer(HttpRequest req)
        {
            var METHOD = "GetUrlReferrer";
            try
            {
                if (req.UrlReferrer != null)
                {
                    return req.UrlReferrer.ToString();
                }
            }
            catch (UriFormatException exc)
            {
                Utility.Log(ModuleConfig.LogLevel.Error, className_s, METHOD, "Exception caught");
                Utility.Log(ModuleConfig.LogLevel.Error, exc);
                return "<Invalid Uri>";
            }
            return null;
        }

        /// <summary>
        /// Looks up the lower-cased name, so "JDoe" and "jdoe" share one entry; a user with no
        /// entry, or with a null entry, is not locked out.
        /// </summary>
        private bool isLockout(string username)
        {
            Lockout l = null;
            bool exists = lockouts_s.TryGetValue(username.ToLower(), out l);
            if (!exists)
                return false;
            return l != null && l.First.Exceeded();
        }

        /// <summary>
        /// GetOrAdd either stores newLockout or returns the entry another request already stored
        /// for the same lower-cased name.
        /// </summary>
        private void setLockout(string username)
        {
            Lockout newLockout = new Lockout(new AttemptCount());

            Lockout actualLockout = lockouts_s.GetOrAdd(username.ToLower(), newLockout);

            // The reference test means only the request whose instance was actually stored starts
            // a timer, so concurrent first failures start just one.
            if (ReferenceEquals(newLockout, actualLockout))
            {
                // this was the first failure for this user so let's set the timer
                newLockout.SetTimer(username.ToLower(), lockouts_s);
            }
            // Incrementing the stored instance rather than newLockout keeps every failure on the
            // single shared entry.
            actualLockout.First.Increment();
        }

        /// <summary>
        /// Removes the entry if present; TryRemove just returns false when nothing is stored for
        /// that name.
        /// </summary>
        private void clearLockout(string username)
        {
            Lockout l;
            lockouts_s.TryRemove(username.ToLower(), out l);
        }

        #endregion

        #region Static fields

        private static readonly string className_s = "OTPCheck";
        /// <summary>
        /// Static, so failure counts persist across requests and module instances for the life of
        /// the application domain; ConcurrentDictionary lets parallel requests update it without
        /// extra locking.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lockout> lockouts_s = new ConcurrentDictionary<string, Lockout>();

        #endregion
    }

}
