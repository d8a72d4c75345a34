/*
 * Wraps a WCF channel to a token and user management service, forwarding each call unchanged
 * through the channel that ClientBase builds from a named endpoint configuration or an explicit
 * binding and address. Disposal closes the connection gracefully when possible and otherwise
 * aborts it, so callers can hold the client in a using block.
 */
namespace GalteMex.API.Management {
    using System.Collections.Generic;
    using System.ServiceModel;
    
    
    public class GalteMexManagementClient : System.ServiceModel.ClientBase<GalteMex.API.Management.IGalteMexManagement>, GalteMex.API.Management.IGalteMexManagement, System.IDisposable {
        
        public GalteMexManagementClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public GalteMexManagementClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public GalteMexManagementClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <summary>
        /// Uses the given binding and address directly, so no endpoint is read from configuration.
        /// </summary>
        public GalteMexManagementClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }


        /// <summary>
        /// Each forwarding method blocks on the remote call, and service faults or communication
        /// errors surface to the caller as exceptions.
        /// </summary>
        public System.Collections.Generic.IEnumerable<GalteMex.API.Management.TokenInfo> ListTokens() {
            return base.Channel.ListTokens();
        }
        
        public System.Collections.Generic.IEnumerable<GalteMex.API.Management.TokenInfo> ListTokensForUser(string userId) {
            return base.Channel.ListTokensForUser(userId);
        }

        public void AssignToken(string tokenId, string userId) {
            base.Channel.AssignToken(tokenId, userId);
        }

        public void UnassignToken(string tokenId) {
            base.Channel.UnassignToken(tokenId);
        }

        public void DeleteToken(string tokenId) {
            base.Channel.DeleteToken(tokenId);
        }

        public string GetUserGUID(string userName) {
            return base.Channel.GetUserGUID(userName);
        }
        
        public GalteMex.API.Management.NewSoftTokenInfo CreateSoftToken() {
            return base.Channel.CreateSoftToken();
        }

        public void Dispose() {
            // Closing a faulted channel would throw, so Abort tears it down immediately instead.
            if ((this.State == CommunicationState.Faulted)) {
                this.Abort();
            } else {
                try {
                    this.Close();
                }
                catch {
                    this.Abort();
                }
            }
        }
    }
}
