// Stand-in for the <clientCredentials> endpoint-behaviour configuration handler of System.ServiceModel
// (ClientCredentialsElement.ApplyConfiguration), which under Mono always fails: it throws
// NotImplementedException unless httpDigest's impersonationLevel is None, and then builds an identity
// from the empty certificate of issuedToken/localIssuer ("Certificate instance is empty"). Registered
// in a configuration file in place of the framework's handler (<extensions><behaviorExtensions>, name
// "clientCredentials"), it applies what the API clients configure to the endpoint's client credentials:
// the client certificate (store lookup) and the service certificate's default certificate and
// validation mode. Mono also drops the <identity> of a configured client endpoint; with message
// security and no negotiation the client needs the server's certificate, so the endpoint's configured
// certificate identity serves as it.
using System;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace WcfConfig.StandIn
{
    public class ClientCredentialsConfigurationElement : ClientCredentialsElement
    {
        protected override object CreateBehavior()
        {
            return new ConfiguredClientCredentials(this);
        }
    }

    public class ConfiguredClientCredentials : IEndpointBehavior
    {
        private readonly ClientCredentialsElement _config;

        public ConfiguredClientCredentials(ClientCredentialsElement config) { _config = config; }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
            var credentials = endpoint.Behaviors.Find<ClientCredentials>();
            if (credentials == null)
                endpoint.Behaviors.Add(credentials = new ClientCredentials());

            var client = _config.ClientCertificate;
            if (credentials.ClientCertificate.Certificate == null && !string.IsNullOrEmpty(client.FindValue))
                credentials.ClientCertificate.SetCertificate(client.StoreLocation, client.StoreName, client.X509FindType, client.FindValue);
            var service = _config.ServiceCertificate;
            credentials.ServiceCertificate.Authentication.CertificateValidationMode = service.Authentication.CertificateValidationMode;
            if (credentials.ServiceCertificate.DefaultCertificate != null)
                return;
            if (!string.IsNullOrEmpty(service.DefaultCertificate.FindValue))
            {
                credentials.ServiceCertificate.SetDefaultCertificate(service.DefaultCertificate.StoreLocation, service.DefaultCertificate.StoreName, service.DefaultCertificate.X509FindType, service.DefaultCertificate.FindValue);
                return;
            }
            var section = (ClientSection)ConfigurationManager.GetSection("system.serviceModel/client");
            var configured = section == null ? null : section.Endpoints.Cast<ChannelEndpointElement>().FirstOrDefault(e =>
                e.Address == endpoint.Address.Uri && e.Contract == endpoint.Contract.ConfigurationName);
            if (configured != null && !string.IsNullOrEmpty(configured.Identity.Certificate.EncodedValue))
                credentials.ServiceCertificate.DefaultCertificate = new X509Certificate2(Convert.FromBase64String(configured.Identity.Certificate.EncodedValue));
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }
        public void Validate(ServiceEndpoint endpoint) { }
    }
}
