/*
 * Defines the WCF contract for one-time-password verification and the data it exchanges. A
 * VerifyRequest built from the configured policy goes through IGalteMexAuthentication.VerifyOTP
 * and comes back as a VerifyResult, which can list VerifyResultForToken entries. Both result types
 * carry their status as a string on the wire and convert it in serialization callbacks. A status
 * name this assembly does not know therefore maps to UnrecognisedValue_PleaseUpgradeClientAssembly
 * instead of failing deserialization. The ToString overrides render XML through DiagnosticUtils
 * for tracing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace GalteMex.API.Authentication
{
    /// <summary>
    /// Tells the service what kind of identifier VerifyRequest.TokenLookupKey holds.
    /// </summary>
    [DataContract(Namespace = NS.Authentication)]
    public enum TokenLookupKeyType
    {
        [EnumMember]
        DirectoryUsername,
        [EnumMember]
        UserId,
        [EnumMember]
        TokenSerial,
        [EnumMember]
        TokenId
    }

    [ServiceContract(Namespace = NS.Authentication)]
    public interface IGalteMexAuthentication
    {
        [OperationContract]
        VerifyResult VerifyOTP(VerifyRequest request); 
    }

    /// <summary>
    /// IExtensibleDataObject keeps members this assembly does not know so they survive a round
    /// trip.
    /// </summary>
    [DataContract(Namespace = NS.Authentication)]
    public class VerifyRequest : IExtensibleDataObject
    {
        public virtual ExtensionDataObject ExtensionData { get; set; }

        [DataMember(IsRequired = true)]
        public string InputWithOTP { get; set; }

        [DataMember(IsRequired = true)]
        public string TokenLookupKey { get; set; }

        [DataMember(IsRequired = true)]
        public TokenLookupKeyType TokenLookupKeyType { get; set; }

        [DataMember]
        public bool EnableSMS { get; set; }

        [DataMember]
        public bool EnableAutoAssignment { get; set; }

        /// <summary>
        /// Nullable; it stays null when no policy section is configured.
        /// </summary>
        [DataMember]
        public int? MaxTokensToConsider { get; set; }

        [DataMember]
        public bool EnsureInputIsOtpOnly { get; set; }

        /// <summary>
        /// If the section or its policy element is absent, the request keeps type defaults: false
        /// flags, null MaxTokensToConsider and DirectoryUsername, the first enum member.
        /// </summary>
        public static VerifyRequest CreateWithConfiguredDefaults()
        {
            VerifyRequest r = new VerifyRequest();

            var section = Configuration.GalteMexAuthenticationClientSection.Instance;
            if (section != null)
            {
                var policy = section.policy;
                if (policy != null)
                {
                    r.EnableSMS = policy.EnableSms;
                    r.EnableAutoAssignment = policy.EnableAutoAssignment;
                    r.MaxTokensToConsider = policy.MaxTokensToConsider;
                    r.EnsureInputIsOtpOnly = policy.EnsureInputIsOtpOnly;
                    r.TokenLookupKeyType = policy.TokenLookupKeyType;
                }
            }

            return r;
        }

        public VerifyRequest Clone()
        {
            // A shallow copy: string and value-type members are copied as they are, and
            // ExtensionData refers to the same object as the original.
            return (VerifyRequest)(this.MemberwiseClone());
        }

        public override string ToString()
        {
            return DiagnosticUtils.DumpObject<VerifyRequest>(this);
        }
    }

    public enum VerificationResult : int
    {
        Success,
        TokenErrors,
        InvalidUsername,
        NotFound,
        AdDomainNotFound,
        AdDomainNotEnabled,
        NoTokens,
        NoPassword,
        Error,
        Lockout,
        UnrecognisedValue_PleaseUpgradeClientAssembly
    }

    [DataContract(Namespace = NS.Authentication)]
    public class VerifyResult : IExtensibleDataObject
    {
        public virtual ExtensionDataObject ExtensionData { get; set; }

        /// <summary>
        /// Not a data member itself; it travels on the wire through ResultAsString.
        /// </summary>
        public VerificationResult Result { get; set; }

        [DataMember]
        public string Details { get; set; }

        [DataMember]
        public string InputWithoutOTP { get; set; }

        [DataMember]
        public IEnumerable<VerifyResultForToken> RelevantTokens { get; set; }

        /// <summary>
        /// Serialized under the name "Result", so the wire format holds the enum name as text.
        /// </summary>
        [DataMember(Name = "Result", IsRequired = true)]
        private string ResultAsString { get; set; }

        /// <summary>
        /// Runs after deserialization. The parse ignores case. A missing or unknown name maps to
        /// the Unrecognised value, and the raw text is kept in Details unless Details already holds
        /// something.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        private void SetResult(StreamingContext c)
        {
            try
            {
                this.Result = (VerificationResult)Enum.Parse(typeof(VerificationResult), ResultAsString, true);
            }
            catch (Exception)
            {
                this.Result = VerificationResult.UnrecognisedValue_PleaseUpgradeClientAssembly;
                if (String.IsNullOrEmpty(this.Details))
                {
                    this.Details = ResultAsString;
                }
            }
        }

        /// <summary>
        /// Runs before serialization and writes the enum name, for example "NoTokens".
        /// </summary>
        [System.Runtime.Serialization.OnSerializing]
        private void SetResultAsString(StreamingContext c)
        {
            ResultAsString = Result.ToString();
        }

        public override string ToString()
        {
            //  InputWithoutOTP can be a copy of the Windows password that's used for AD authentication.
            //  We deliberately mask it in this debug output to avoid any chance of it ending up in log files.
            string actual_input_without = InputWithoutOTP;
            if (InputWithoutOTP is null)
            {
                InputWithoutOTP = "(null)";
            }
            else if (InputWithoutOTP.Length == 0)
            {
                InputWithoutOTP = "(blank)";
            }
            else
            {
                InputWithoutOTP = "(windows-password)";
            }

            string result = DiagnosticUtils.DumpObject<VerifyResult>(this);

            // The real value is put back after the dump, so the object leaves ToString as it
            // entered.
            InputWithoutOTP = actual_input_without;

            return result;
        }
    }

    /// <summary>
    /// Per-token outcome, reported inside VerifyResult.RelevantTokens.
    /// </summary>
    public enum TokenVerificationResult : int
    {
        Success,
        TokenNotActivated,
        Disabled,
        ErrorInvalidPin,
        ErrorInvalidPinBlock,
        ErrorIncorrectOTP,
        ErrorSelfAssignmentNotEnabled,
        ErrorAlreadyAssigned,
        Error,
        UnrecognisedValue_PleaseUpgradeClientAssembly
    }

    [DataContract(Namespace = NS.Authentication)]
    public class VerifyResultForToken : IExtensibleDataObject
    {
        public virtual ExtensionDataObject ExtensionData { get; set; }

        public TokenVerificationResult Result { get; set; }

        [DataMember]
        public string Details { get; set; }

        [DataMember]
        public bool AutoAssigned { get; set; }

        [DataMember]
        public string TokenName { get; set; }

        [DataMember]
        public string TokenId { get; set; }

        [DataMember]
        public string TokenSerial { get; set; }

        [DataMember(Name = "Result", IsRequired = true)]
        private string ResultAsString { get; set; }

        /// <summary>
        /// Same mapping as VerifyResult.SetResult: an unknown or missing name becomes the
        /// Unrecognised value, and its text goes to Details when Details is empty.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        private void SetResult(StreamingContext c)
        {
            try
            {
                this.Result = (TokenVerificationResult)Enum.Parse(typeof(TokenVerificationResult), ResultAsString, true);
            }
            catch (Exception)
            {
                this.Result = TokenVerificationResult.UnrecognisedValue_PleaseUpgradeClientAssembly;
                if (String.IsNullOrEmpty(this.Details))
                {
                    this.Details = ResultAsString;
                }
            }
        }

        [System.Runtime.Serialization.OnSerializing]
        private void SetResultAsString(StreamingContext c)
        {
            ResultAsString = Result.ToString();
        }

        public override string ToString()
        {
            return DiagnosticUtils.DumpObject<VerifyResultForToken>(this);
        }
    }

    public class NS
    {
        /// <summary>
        /// Shared by every contract here; the service must use the same namespace for messages to
        /// match.
        /// </summary>
        public const string Authentication = "http://vendor.example/schemas/API/2010/09/01/Authentication";
    }
}
