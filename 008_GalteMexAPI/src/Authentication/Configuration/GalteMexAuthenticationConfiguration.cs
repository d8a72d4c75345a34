using System;
using System.Configuration;
using System.ServiceModel.Configuration;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Security.Authentication;

namespace GalteMex.API.Authentication.Configuration
{
    public class GalteMexAuthenticationClientSection : ConfigurationSection
    {
        /// <summary>
        /// Gets the System.Configuration.ConfigurationSection instance for "galtemexAuthentication".
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        internal const string GalteMexAuthenticationClientSectionSectionName = "galtemexAuthentication";

        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        public static GalteMexAuthenticationClientSection Instance
        {
            get
            {
                return (GalteMexAuthenticationClientSection)ConfigurationManager.GetSection(GalteMexAuthenticationClientSectionSectionName);
            }
        }

        /// <summary>
        /// Gets a System.String that contains the xmlns.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        [ConfigurationProperty(XmlnsPropertyName, IsRequired = false, IsKey = false, IsDefaultCollection = false)]
        public string Xmlns
        {
            get
            {
                return ((string)(base[XmlnsPropertyName]));
            }
        }

        /// <summary>
        /// Gets or sets an indicating if the System.Configuration.ConfigurationSection
        ///  is read only.  This property cannot be set.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        public override bool IsReadOnly()
        {
            return false;
        }

        /// <summary>
        /// The>xmlns</code> property name.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        internal const string XmlnsPropertyName = "xmlns";

        /// <summary>
        /// Gets or sets the Policy Property.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        [Description("The policy.")]
        [ConfigurationProperty(policyPropertyName, IsRequired = false, IsKey = false, IsDefaultCollection = false)]        
        public GalteMex.API.Authentication.Configuration.Policy policy
        {
            get
            {
                return ((GalteMex.API.Authentication.Configuration.Policy)(base[policyPropertyName]));
            }
            set
            {
                base[policyPropertyName] = value;
            }
        }

        /// <summary>
        /// The>policy</code> property name.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        internal const string policyPropertyName = "policy";

        /// <summary>
        /// Gets or sets the HttpsEndpoint Property.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        [Description("The httpsEndpoint.")]
        [ConfigurationProperty(httpsEndpointPropertyName, IsRequired = false, IsKey = false, IsDefaultCollection = false)]        
        public GalteMex.API.Authentication.Configuration.Endpoint httpsEndpoint
        {
            get
            {
                return ((GalteMex.API.Authentication.Configuration.Endpoint)(base[httpsEndpointPropertyName]));
            }
            set
            {
                base[httpsEndpointPropertyName] = value;
            }
        }

        /// <summary>
        /// The>httpsEndpoint</code> property name.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        internal const string httpsEndpointPropertyName = "httpsEndpoint";

        /// <summary>
        /// Gets or sets the HttpEndpoint Property.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        [Description("The httpEndpoint.")]
        [ConfigurationProperty(httpEndpointPropertyName, IsRequired = false, IsKey = false, IsDefaultCollection = false)]        
        public GalteMex.API.Authentication.Configuration.Endpoint httpEndpoint
        {
            get
            {
                return ((GalteMex.API.Authentication.Configuration.Endpoint)(base[httpEndpointPropertyName]));
            }
            set
            {
                base[httpEndpointPropertyName] = value;
            }
        }

        /// <summary>
        /// The>httpEndpoint</code> property name.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        internal const string httpEndpointPropertyName = "httpEndpoint";
    }

    public class Policy : ConfigurationElement
    {
        /// <summary>
        /// The >enableSms</code> property name.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        internal const string EnableSmsPropertyName = "enableSms";

        /// <summary>
        /// The >enableAutoAssignment</code> property name.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        internal const string EnableAutoAssignmentPropertyName = "enableAutoAssignment";

        /// <summary>
        /// The >maxTokensToConsider</code> property name.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        internal const string MaxTokensToConsiderPropertyName = "maxTokensToConsider";

        /// <summary>
        /// The >ensureInputIsOtpOnly</code> property name.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        internal const string EnsureInputIsOtpOnlyPropertyName = "ensureInputIsOtpOnly";

        /// <summary>
        /// The >tokenLookupKeyType</code> property name.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        internal const string TokenLookupKeyTypePropertyName = "tokenLookupKeyType";

        /// <summary>
        /// Gets or sets an indicating if the System.Configuration.ConfigurationSection
        ///  is read only.  This property cannot be set.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        public override bool IsReadOnly()
        {
            return false;
        }

        /// <summary>
        /// Gets or sets the EnableSms Property.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        [Description("Allows server to attempt authentication using the user's Active Directory mobile phone number")]
        [DisplayName("Enable SMS authentication")]
        [ConfigurationProperty(EnableSmsPropertyName, IsRequired = false, IsKey = false, IsDefaultCollection = false, DefaultValue = false)]        
        public bool EnableSms
        {
            get
            {
                return ((bool)(base[EnableSmsPropertyName]));
            }
            set
            {
                base[EnableSmsPropertyName] = value;
            }
        }

        /// <summary>
        /// Gets or sets the EnableAutoAssignment Property.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        [Description("If the user has no physical tokens assigned, this setting allows the server to automatically assign the first YubiKey that the user successfully authenticates with.")]
        [ConfigurationProperty(EnableAutoAssignmentPropertyName, IsRequired = false, IsKey = false, IsDefaultCollection = false, DefaultValue = false)]        
        public bool EnableAutoAssignment
        {
            get
            {
                return ((bool)(base[EnableAutoAssignmentPropertyName]));
            }
            set
            {
                base[EnableAutoAssignmentPropertyName] = value;
            }
        }

        /// <summary>
        /// Gets or sets the MaxTokensToConsider Property.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        [Description("For example, if set to 1, user's with multiple tokens will not be successfully authenticated.")]
        [IntegerValidator(ExcludeRange = false, MaxValue = int.MaxValue, MinValue = 1)]
        [ConfigurationProperty(MaxTokensToConsiderPropertyName, IsRequired = false, IsKey = false, IsDefaultCollection = false, DefaultValue = 100)]        
        public int MaxTokensToConsider
        {
            get
            {
                return ((int)(base[MaxTokensToConsiderPropertyName]));
            }
            set
            {
                base[MaxTokensToConsiderPropertyName] = value;
            }
        }

        /// <summary>
        /// Gets or sets the EnsureInputIsOtpOnly Property.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        [Description("Raises an error if the input contains characters before the one-time-password. These characters are sometimes needed to hold the Windows password.")]
        [ConfigurationProperty(EnsureInputIsOtpOnlyPropertyName, IsRequired = false, IsKey = false, IsDefaultCollection = false, DefaultValue = false)]        
        public bool EnsureInputIsOtpOnly
        {
            get
            {
                return ((bool)(base[EnsureInputIsOtpOnlyPropertyName]));
            }
            set
            {
                base[EnsureInputIsOtpOnlyPropertyName] = value;
            }
        }

        /// <summary>
        /// Gets or sets the TokenLookupKeyType Property.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        [Description("The TokenLookupKeyType.")]
        [ConfigurationProperty(TokenLookupKeyTypePropertyName, IsRequired = false, IsKey = false, IsDefaultCollection = false, DefaultValue = GalteMex.API.Authentication.TokenLookupKeyType.DirectoryUsername)]        
        public TokenLookupKeyType TokenLookupKeyType
        {
            get
            {
                return ((TokenLookupKeyType)(base[TokenLookupKeyTypePropertyName]));
            }
            set
            {
                base[TokenLookupKeyTypePropertyName] = value;
            }
        }
    }

    public class Endpoint : ConfigurationElement
    {
        /// <summary>
        /// The >address</code> property name.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        internal const string addressPropertyName = "address";

        /// <summary>
        /// The >serverCert</code> property name.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        internal const string serverCertPropertyName = "serverCert";

        /// <summary>
        /// Gets or sets an indicating if the System.Configuration.ConfigurationSection
        ///  is read only.  This property cannot be set.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        public override bool IsReadOnly()
        {
            return false;
        }

        /// <summary>
        /// Gets or sets the Address Property.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        [Description("URL for the GalteMex web service endpoint")]
        [CallbackValidator(Type = typeof(EnsureValidUrlCallbackValidatorClass), CallbackMethodName = "EnsureValidUrlCallback")]        
        [ConfigurationProperty(addressPropertyName, IsRequired = false, IsKey = false, IsDefaultCollection = false)]        
        public string address
        {
            get
            {
                return ((string)(base[addressPropertyName]));
            }
            set
            {
                base[addressPropertyName] = value;
            }
        }

        /// <summary>
        /// Gets or sets the ServerCert Property.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        [Description("Server's security certificate encoded in Base64")]
        [ConfigurationProperty(serverCertPropertyName, IsRequired = false, IsKey = false, IsDefaultCollection = false)]        
        public string serverCert
        {
            get
            {
                return ((string)(base[serverCertPropertyName]));
            }
            set
            {
                base[serverCertPropertyName] = value;
            }
        }
    }

    public class EnsureValidUrlCallbackValidatorClass
    {
        /// <summary>
        /// A callback method for validating the >ensureValidUrl</code> property.
        /// </summary>
        [GeneratedCode("ConfigurationSectionDesigner.CsdFileGenerator", "1.6.1.0")]
        public static void EnsureValidUrlCallback(object value)
        {
            EnsureValidUrl(value);
        }

        /// <summary>
        /// User code for validating the >ensureValidUrl</code> property.
        /// </summary>
        public static void EnsureValidUrl(object value)
        {
            if( value == null)
                return;

            if( value.GetType() != typeof(string))
                throw new ArithmeticException("expected value of type \'string\'");

            string urlstring = (string)value;
            if (urlstring.Length == 0) return;
            Uri url;
            if (false == Uri.TryCreate(urlstring, UriKind.Absolute, out url))
                throw new ArgumentException("could not convert text to a URI: " + urlstring);
        }
    }
}
