// Stand-in for the <wsHttpBinding> configuration handler of System.ServiceModel (WSHttpBindingElement
// .OnApplyConfiguration), which throws NotImplementedException under Mono, so a named wsHttpBinding
// configuration can't be used by a service host or a client. Registered in a configuration file in
// place of the framework's handler (<extensions><bindingExtensions>, name "wsHttpBinding"), it reads
// the same elements and applies what the API service and its clients configure: the security mode,
// the message credential type, negotiation, the security context, the algorithm suite, and the
// reliable session switch.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;

namespace WcfConfig.StandIn
{
    public class WSHttpBindingCollectionElement : StandardBindingCollectionElement<WSHttpBinding, WSHttpBindingConfigurationElement>
    {
    }

    public class WSHttpBindingConfigurationElement : WSHttpBindingElement
    {
        protected override void OnApplyConfiguration(Binding binding)
        {
            var ws = (WSHttpBinding)binding;
            ws.AllowCookies = AllowCookies;
            ws.ReliableSession.Enabled = ReliableSession.Enabled;
            ws.Security.Mode = Security.Mode;
            ws.Security.Message.ClientCredentialType = Security.Message.ClientCredentialType;
            ws.Security.Message.NegotiateServiceCredential = Security.Message.NegotiateServiceCredential;
            ws.Security.Message.EstablishSecurityContext = Security.Message.EstablishSecurityContext;
            ws.Security.Message.AlgorithmSuite = Security.Message.AlgorithmSuite;
        }
    }
}
