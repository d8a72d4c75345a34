using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.ServiceModel;
using GalteMex.API.Authentication;
using GalteMex.API.Management;

namespace Security.Tests.Service
{
    /// <summary>
    /// The 008/010 clients as an application uses them: in an AppDomain whose configuration file
    /// holds the client endpoints (the config-help page's sample, plus the stand-in extensions Mono
    /// needs), the membership provider's connection string and the galtemexAuthentication section.
    /// </summary>
    public class ClientSide : MarshalByRefObject
    {
        public static ClientSide InDomain(string configFile, out AppDomain domain)
        {
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile };
            domain = AppDomain.CreateDomain("client-" + Guid.NewGuid().ToString("N"), null, setup);
            return (ClientSide)domain.CreateInstanceAndUnwrap(typeof(ClientSide).Assembly.FullName, typeof(ClientSide).FullName);
        }

        /// <summary>VerifyOTP through the named endpoint, or with none through CreateBasedOnGalteMexConfiguration.</summary>
        public string[] Verify(string endpoint, string user, string input)
        {
            var client = endpoint == null ? GalteMexAuthenticationClient.CreateBasedOnGalteMexConfiguration() : new GalteMexAuthenticationClient(endpoint);
            try
            {
                VerifyResult result = client.VerifyOTP(new VerifyRequest { TokenLookupKey = user, TokenLookupKeyType = TokenLookupKeyType.DirectoryUsername, InputWithOTP = input, EnsureInputIsOtpOnly = false });
                return new[] { result.Result.ToString(), result.InputWithoutOTP };
            }
            finally
            {
                client.Abort();
            }
        }

        /// <summary>
        /// Runs each management call once, leaving the token assigned as it was: returns what each gave.
        /// </summary>
        public string Manage(string endpoint, string userName, string tokenSerial)
        {
            var log = new StringWriter();
            using (var client = new GalteMexManagementClient(endpoint))
            try
            {
                string userId = client.GetUserGUID(userName);
                log.WriteLine("guid " + userId);
                log.WriteLine("list " + string.Join(",", client.ListTokens().Select(t => t.TokenSerial + "=" + t.AssignedUserId)));
                client.UnassignToken(tokenSerial);
                log.WriteLine("unassigned " + string.Join(",", client.ListTokensForUser(userId).Select(t => t.TokenSerial)));
                client.AssignToken(tokenSerial, userId);
                log.WriteLine("user " + string.Join(",", client.ListTokensForUser(userId).Select(t => t.TokenSerial)));
                NewSoftTokenInfo soft = client.CreateSoftToken();
                log.WriteLine("soft " + soft.Token.TokenSerial + " " + soft.DownloadUrl);
                client.DeleteToken(soft.Token.TokenSerial);
                log.WriteLine("after delete " + client.ListTokens().Any(t => t.TokenSerial == soft.Token.TokenSerial));
            }
            catch (FaultException fault)
            {
                // Mono can't carry a FaultException across AppDomains: its text goes back instead.
                log.WriteLine("fault " + fault.Message);
            }
            return log.ToString();
        }

        /// <summary>Any management call; the fault's reason when the service refuses it.</summary>
        public string TryListTokens(string endpoint)
        {
            using (var client = new GalteMexManagementClient(endpoint))
            {
                try
                {
                    return "listed " + client.ListTokens().Count();
                }
                catch (FaultException fault)
                {
                    return fault.Message;
                }
            }
        }

        public bool ValidateUser(NameValueCollection providerConfig, string user, string password)
        {
            var provider = new ActiveDirectoryMembershipProviderWithGalteMex();
            provider.Initialize("GalteMexMembership", providerConfig);
            return provider.ValidateUser(user, password);
        }

        /// <summary>The binding and address CreateBasedOnGalteMexConfiguration builds from the section.</summary>
        public string ConfiguredClient()
        {
            var client = GalteMexAuthenticationClient.CreateBasedOnGalteMexConfiguration();
            var binding = (WSHttpBinding)client.Endpoint.Binding;
            return binding.Security.Mode + " " + client.Endpoint.Address.Uri;
        }
    }
}
