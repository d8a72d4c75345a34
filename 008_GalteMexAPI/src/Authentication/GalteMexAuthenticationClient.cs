/*
 * Builds a WCF client that sends OTP verification requests to the authentication service over a
 * WSHttpBinding secured with certificates. The static factory reads the client configuration
 * section twice, once for the binding and once for the address. Both reads use the same rule: the
 * http endpoint wins when it has an address, and otherwise the https endpoint is used. The client
 * then presents a certificate taken from the local machine's personal store. VerifyOTP forwards
 * each request to the channel.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using GalteMex.API.Authentication.Configuration;

namespace GalteMex.API.Authentication {
  public class GalteMexAuthenticationClient : ClientBase<IGalteMexAuthentication>, IGalteMexAuthentication {

    public static GalteMexAuthenticationClient CreateBasedOnGalteMexConfiguration() {
      // The binding property is read before the address property, so when neither endpoint is
      // configured the exception comes from the binding getter.
      var client = new GalteMexAuthenticationClient(GetConfiguredBinding, GetConfiguredEndpoint);
      client.ClientCredentials.ClientCertificate.SetCertificate(StoreLocation.LocalMachine, StoreName.My, X509FindType.FindBySubjectName, "GalteMex API Client");
      return client;
    }

    private static Binding GetConfiguredBinding {
      get {
        var config = GalteMexAuthenticationClientSection.Instance;
        // An endpoint element counts as configured when it has an address; https carries the
        // same certificate-signed messages over TLS.
        if (IsConfigured(config.httpEndpoint) || IsConfigured(config.httpsEndpoint)) {
          // can't use basicHttpBinding because its security framework doesn't interop well with WCF messages that are labelled wsse
          return new WSHttpBinding {
            ReliableSession = { Enabled = false },
            Security = {
              Mode = IsConfigured(config.httpEndpoint) ? SecurityMode.Message : SecurityMode.TransportWithMessageCredential,
              Message = {
                ClientCredentialType = MessageCredentialType.Certificate,
                // As the service's binding (007 App.config) and the help page's client sample: no
                // secure-conversation session, which Mono's WCF lacks (IRequestSessionChannel).
                EstablishSecurityContext = false,
                NegotiateServiceCredential = false
              }
            }
          };
        }
        throw new System.Configuration.ConfigurationErrorsException("Neither httpEndpoint nor httpsEndpoint are configured");
      }
    }

    private static EndpointAddress GetConfiguredEndpoint {
      get {
        var config = GalteMexAuthenticationClientSection.Instance;
        // When both addresses are set, http is chosen and the binding uses message security to
        // match; https is used only when http has no address.
        var endpoint = IsConfigured(config.httpEndpoint) ? config.httpEndpoint : config.httpsEndpoint;
        if (!IsConfigured(endpoint)) {
          throw new System.Configuration.ConfigurationErrorsException("Neither httpEndpoint nor httpsEndpoint are configured");
        }
        // A malformed address throws here rather than on the first call.
        Uri uri = new Uri(endpoint.address);
        // A serverCert value sets the service identity the client expects; without it the address
        // carries no explicit identity.
        if (!String.IsNullOrEmpty(endpoint.serverCert)) {
          // The value must be a certificate's bytes in Base64; invalid Base64 throws
          // FormatException while the address is being built.
          X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(endpoint.serverCert));
          return new EndpointAddress(uri, EndpointIdentity.CreateX509CertificateIdentity(cert));
        }
        return new EndpointAddress(uri);
      }
    }

    private static bool IsConfigured(Endpoint endpoint) {
      // A null element and a null or empty address both count as unconfigured.
      return endpoint != null && !String.IsNullOrEmpty(endpoint.address);
    }

    public GalteMexAuthenticationClient(string endpointConfigurationName) : base(endpointConfigurationName) { }

    public GalteMexAuthenticationClient(string endpointConfigurationName, string remoteAddress) : base(endpointConfigurationName, remoteAddress) { }

    public GalteMexAuthenticationClient(string endpointConfigurationName, EndpointAddress remoteAddress) : base(endpointConfigurationName, remoteAddress) { }

    public GalteMexAuthenticationClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

    public VerifyResult VerifyOTP(VerifyRequest request) {
      return Channel.VerifyOTP(request);
    }
  }
}
