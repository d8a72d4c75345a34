// Stand-in for the <serviceCredentials> service-behaviour configuration handler of System.ServiceModel
// (ServiceCredentialsElement.ApplyConfiguration), which under Mono ignores <clientCertificate> and
// <serviceCertificate>. Registered in a configuration file in place of the framework's handler
// (<extensions><behaviorExtensions>, name "serviceCredentials"), it applies what the API service
// configures: the validation mode of client certificates, and a service certificate from a store.
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;

namespace WcfConfig.StandIn
{
    public class ServiceCredentialsConfigurationElement : ServiceCredentialsElement
    {
        protected override object CreateBehavior()
        {
            var credentials = new ServiceCredentials();
            credentials.ClientCertificate.Authentication.CertificateValidationMode = ClientCertificate.Authentication.CertificateValidationMode;
            var service = ServiceCertificate;
            if (!string.IsNullOrEmpty(service.FindValue))
                credentials.ServiceCertificate.SetCertificate(service.StoreLocation, service.StoreName, service.X509FindType, service.FindValue);
            return credentials;
        }
    }
}
