/*
 * Adds a one-time-password check in front of the Active Directory membership check. Initialize
 * builds a VerifyRequest template from the galtemexAuthentication section defaults plus the
 * provider's own attributes, and records the endpoint name. ValidateUser sends a copy of that
 * template to the verification service and, only on success, passes the service's InputWithoutOTP
 * to the base provider as the directory password. Initialize must run before ValidateUser, because
 * the template and endpoint name are set only there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Security;
using System.Diagnostics;
using System.ServiceModel;
using System.Security.Authentication;

namespace GalteMex.API.Authentication
{
    public class ActiveDirectoryMembershipProviderWithGalteMex : System.Web.Security.ActiveDirectoryMembershipProvider
    {
        /// <summary>
        /// Named after this class's namespace and open to every level, so listeners configured for
        /// that name receive the verbose messages below.
        /// </summary>
        private TraceSource _traceSource = new TraceSource(typeof(GalteMex.API.Authentication.ActiveDirectoryMembershipProviderWithGalteMex).Namespace, SourceLevels.All);

        /// <summary>
        /// Filled once by Initialize and never changed afterwards; each ValidateUser call works on
        /// a clone.
        /// </summary>
        VerifyRequest _requestTemplate;
        /// <summary>
        /// Kept between calls and reused while it stays open.
        /// </summary>
        GalteMexAuthenticationClient _client;

        string _endpointConfigurationName;

        public override bool ValidateUser(string username, string password)
        {
            // The per-user fields below are set on the copy, so the shared template keeps only the
            // configured policy values.
            VerifyRequest request = _requestTemplate.Clone();
            request.TokenLookupKey = username;
            request.InputWithOTP = password;
            // Always false here, whatever the policy says, so the input may carry characters
            // before the OTP; those come back as InputWithoutOTP for the directory check.
            request.EnsureInputIsOtpOnly = false;

            // A client that is absent or not in the Opened state, for example closed or faulted,
            // is replaced with a new one for the configured endpoint.
            if (_client == null || _client.State != CommunicationState.Opened)
            {
                _client = new GalteMexAuthenticationClient(_endpointConfigurationName);
            }

            // Exceptions from the service call are not caught here and leave ValidateUser.
            VerifyResult result = _client.VerifyOTP(request);
            // The guard skips building the message, since VerifyResult.ToString serializes the
            // whole result to XML.
            if (_traceSource.Switch.ShouldTrace(TraceEventType.Verbose))
            {
                _traceSource.TraceEvent(TraceEventType.Verbose, 3, "received response: {0}", result);
            }
            // The && short-circuits, so Active Directory is asked only after the OTP succeeds. For
            // example, input "pw" followed by an OTP yields InputWithoutOTP "pw", which is then
            // checked against the directory.
            return (result.Result == VerificationResult.Success && base.ValidateUser(username, result.InputWithoutOTP));
        }

        public override void Initialize(string name, System.Collections.Specialized.NameValueCollection config)
        {
            // Starts from the section's policy values; the attributes read below override them.
            _requestTemplate = VerifyRequest.CreateWithConfiguredDefaults();

            // The catch rewraps every failure, including the missing-value exception thrown
            // inside, as a ProviderException.
            try
            {
                string tokenLookupKeyType = config["tokenLookupKeyType"];
                if (string.IsNullOrEmpty(tokenLookupKeyType))
                {
                    throw new System.Configuration.ConfigurationErrorsException("ActiveDirectoryMembershipProviderWithGalteMex configuration doesn't include tokenLookupKeyType");
                }    
                // The parse ignores case, so "userid" yields UserId.
                _requestTemplate.TokenLookupKeyType = (TokenLookupKeyType)
                    Enum.Parse(typeof(TokenLookupKeyType), tokenLookupKeyType, true);
            }
            catch (Exception)
            {
                throw new System.Configuration.Provider.ProviderException(
                    "ActiveDirectoryMembershipProviderWithGalteMex tokenLookupKeyType configuration field is missing or has an incorrect value");
            }

            // Settings left absent or empty keep the defaults from the galtemexAuthentication
            // section.
            bool? enableSms = GetConfigBool("enableSms", config);
            // An absent or empty attribute leaves the section's value in place.
            if (enableSms.HasValue)
                _requestTemplate.EnableSMS = enableSms.Value;

            bool? enableAutoAssignment = GetConfigBool("enableAutoAssignment", config);
            if (enableAutoAssignment.HasValue)
                _requestTemplate.EnableAutoAssignment = enableAutoAssignment.Value;

            int? maxTokensToConsider = GetConfigInt("maxTokensToConsider", config);
            if (maxTokensToConsider.HasValue)
                _requestTemplate.MaxTokensToConsider = maxTokensToConsider.Value;

            // Required; it names a WCF endpoint configuration that is handed to the client
            // constructor.
            _endpointConfigurationName = config["endpointConfigurationName"];
            if (string.IsNullOrEmpty(_endpointConfigurationName))
            {
                throw new System.Configuration.ConfigurationErrorsException("ActiveDirectoryMembershipProviderWithGalteMex configuration doesn't include endpointConfigurationName");
            }
            
            if (_traceSource.Switch.ShouldTrace(TraceEventType.Verbose))
            {
                _traceSource.TraceEvent(TraceEventType.Verbose, 1, "ActiveDirectoryMembershipProviderWithGalteMex.Initialize created request template: {0}", _requestTemplate);
            }

            // The base provider rejects attributes it does not recognise, so the ones handled here
            // are removed before it sees the collection.
            config.Remove("enableSms");
            config.Remove("enableAutoAssignment");
            config.Remove("maxTokensToConsider");
            config.Remove("tokenLookupKeyType");
            config.Remove("endpointConfigurationName");
            base.Initialize(name, config);
        }

        /// <summary>
        /// Returns null for a missing or empty value so the caller keeps its default. bool.TryParse
        /// accepts "true" or "False" in any case but not "1", which raises a ProviderException.
        /// </summary>
        private bool? GetConfigBool(string name, System.Collections.Specialized.NameValueCollection config)
        {
            string raw = config[name];
            if (string.IsNullOrEmpty(raw))
                return null;

            bool b;
            if (!bool.TryParse(raw, out b))
                throw new System.Configuration.Provider.ProviderException("ActiveDirectoryMembershipProviderWithGalteMex configuration field is not boolean: " + name);

            return b;
        }

        /// <summary>
        /// Returns null for a missing or empty value. Text that is not a number, or one outside the
        /// Int32 range, raises a ProviderException.
        /// </summary>
        private int? GetConfigInt(string name, System.Collections.Specialized.NameValueCollection config)
        {
            string raw = config[name];
            if (string.IsNullOrEmpty(raw))
                return null;

            int i;
            if (!int.TryParse(raw, out i))
                throw new System.Configuration.Provider.ProviderException("ActiveDirectoryMembershipProviderWithGalteMex configuration field is not an integer: " + name);

            return i;
        }
    }
}
