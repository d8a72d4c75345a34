using System;
using System.Net;
using System.Runtime.Serialization.Json;
using GalteMex.OWA.Authentication;

namespace GalteMex.OWA
{
    /// <summary>
    /// Verifies OTPs through the GalteMex API service's anonymous AnonVerifyOTP entry point. The
    /// servers of Settings.config are used in turn: one that cannot be reached hands the request
    /// to the next, which then stays the current server.
    /// </summary>
    internal static class ApiClient
    {
        private static readonly string className_s = "ApiClient";
        private static readonly DataContractJsonSerializer serializer_s = new DataContractJsonSerializer(typeof(ApiReply));

        // Per thread, so a request reads the outcome of its own call.
        [ThreadStatic]
        private static bool connectivity_s;

        /// <summary>
        /// Index into the server list of the server asked first; a settings reload resets it.
        /// </summary>
        internal static int CurrentServer { get; set; }

        /// <summary>
        /// True when the last CheckOtp of this thread reached a server and could read its reply.
        /// </summary>
        internal static bool Connectivity
        {
            get { return connectivity_s; }
        }

        /// <summary>
        /// True only when the service accepts the OTP. isdenied is set when the service answered
        /// but refused for another reason than the OTP (any status but 401), so the failure is
        /// not counted toward the lockout.
        /// </summary>
        internal static bool CheckOtp(string username, string otp, out bool isdenied)
        {
            var METHOD = "CheckOtp";

            isdenied = false;
            connectivity_s = false;
            var config = Utility.Config;
            var servers = config.ApiServers;

            for (int tried = 0; tried < servers.Count; tried++)
            {
                int index = CurrentServer % servers.Count;
                var url = new Uri(servers[index], "AnonVerifyOTP?username=" + Uri.EscapeDataString(username) + "&otp=" + Uri.EscapeDataString(otp));
                var request = WebRequest.CreateHttp(url);
                request.Method = APIMethodType.Get.ToString().ToUpperInvariant();
                request.Timeout = config.ApiTimeout;
                request.ReadWriteTimeout = config.ApiTimeout;

                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException exc) when (exc.Response != null)
                {
                    // an error status still carries the service's reply
                    response = (HttpWebResponse)exc.Response;
                }
                catch (WebException exc)
                {
                    Utility.Log(ModuleConfig.LogLevel.Warning, className_s, METHOD,
                        $"API server {servers[index]} not reachable ({exc.Status}), trying the next one");
                    CurrentServer = (index + 1) % servers.Count;
                    continue;
                }

                using (response)
                {
                    ApiReply reply;
                    try
                    {
                        reply = (ApiReply)serializer_s.ReadObject(response.GetResponseStream());
                    }
                    catch (Exception exc)
                    {
                        Utility.Log(ModuleConfig.LogLevel.Error, exc);
                        return false;
                    }
                    if (reply?.Result == null)
                    {
                        Utility.Log(ModuleConfig.LogLevel.Error, className_s, METHOD, $"Unreadable reply from {servers[index]}");
                        return false;
                    }

                    connectivity_s = true;
                    if (reply.Succeeded)
                        return true;

                    isdenied = response.StatusCode != HttpStatusCode.Unauthorized;
                    Utility.Log(ModuleConfig.LogLevel.Info, className_s, METHOD,
                        $"OTP refused for user {username} ({(int)response.StatusCode}): {reply.Details}");
                    return false;
                }
            }

            Utility.Log(ModuleConfig.LogLevel.Error, className_s, METHOD, "No API server could be reached");
            return false;
        }
    }
}
