  using System;
  using System.IdentityModel.Selectors;
  using System.IdentityModel.Tokens;
  using System.Linq;
  using System.Security.Principal;
  using System.ServiceModel;
  using System.ServiceModel.Activation;
  using GalteMex.ActiveDirectory.Library;
  
  namespace GalteMex.ActiveDirectory.WCF.Utils
  {
      /// <summary>
      /// This class will give us the ApiClient for the current request
      /// (cached in the OperationContext for later use in the same request)
      /// </summary>
      public static class ApiClientContext
      {
          private static GalteMexConfigurationSet ConfigSet { get; set; }
          public static ApiClient Current
          {
              get
              {
                  var ctx = OperationContext.Current;
                  // The client is looked up once per request and kept as an extension of the
                  // operation context, so later calls within the same request skip the certificate
                  // and directory lookup.
                  CachedApiClient client = ctx.Extensions.Find<CachedApiClient>();
                  if (client == null)
                  {
                      //we don't have a cached ApiClient, create one now
                      var sc = System.ServiceModel.ServiceSecurityContext.Current;
                      // A missing security context, authorization context or claim sets leaves
                      // only the message's supporting tokens (where Mono puts the caller's
                      // certificate); with no certificate there either, the request fails with a
                      // sender fault.
                      // SingleOrDefault throws if more than one certificate claim set is present,
                      // so only a request with exactly one certificate reaches the lookup.
                      var cert = (sc == null || sc.AuthorizationContext == null || sc.AuthorizationContext.ClaimSets == null) ? null
                          : sc.AuthorizationContext.ClaimSets.OfType<System.IdentityModel.Claims.X509CertificateClaimSet>().SingleOrDefault();
                      var certificate = cert != null ? cert.X509Certificate : GetSupportingTokenCertificate(ctx);
                      if (certificate == null)
                          throw new NoClientCertificateFault();
  
                      // The directory server setting is read again from the registry on each request
                      // that has no cached client, so a change to it is picked up without a restart.
                      GetConfigSet();
                      var newClient = ConfigSet.ApiClients.GetClient(certificate);
                      // A valid certificate that no configured API client matches gets its own
                      // fault, which tells the caller how to add it.
                      if (newClient == null)
                          throw new ClientCertificateNotFoundFault();
                      client = new CachedApiClient(newClient);
                      // Adding the wrapper to the context's extensions is what makes the next read
                      // of Current hit the cache.
                      ctx.Extensions.Add(client);
                  }
                  return client.ApiClient;
              }
          }
  
          private static System.Security.Cryptography.X509Certificates.X509Certificate2 GetSupportingTokenCertificate(OperationContext ctx)
          {
              var security = ctx.IncomingMessageProperties.Security;
              if (security == null || security.IncomingSupportingTokens == null)
                  return null;
              var token = security.IncomingSupportingTokens.Select(t => t.SecurityToken).OfType<X509SecurityToken>().SingleOrDefault();
              return token == null ? null : token.Certificate;
          }

          private class CachedApiClient : IExtension<OperationContext>
          {
              public ApiClient ApiClient { get; set; }
              public CachedApiClient(ApiClient client) { ApiClient = client; }
              /// <summary>
              /// Attach and Detach are left empty because the wrapper only carries the client and
              /// holds nothing that would need setting up or releasing.
              /// </summary>
              public void Attach(OperationContext owner) { }
              public void Detach(OperationContext owner) { }
          }
  
          private static void GetConfigSet()
          {
              var configKey = @"SOFTWARE\GalteMex\API Service";
              using (var subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(configKey, false))
              {
                  // Both a missing key and an empty directory server value throw, so a client
                  // lookup never runs against an empty server string.
                  if (subKey == null)
                      throw new Exception("Could not open registry key " + configKey);
                  var adamServerString = subKey.GetValue("ADAM server") as string;
                  if (string.IsNullOrEmpty(adamServerString))
                      throw new Exception("Could not open registry key " + configKey);
                  if (ConfigSet == null || ConfigSet.HostAndPort != adamServerString)
                      ConfigSet = new GalteMexConfigurationSet(adamServerString);
              }
          }
      }
  
      /// <summary>
      /// This fault means there was no client certificate to authorize
      /// </summary>
      public class NoClientCertificateFault : System.ServiceModel.FaultException
      {
          public NoClientCertificateFault()
              : base(new FaultReason(new FaultReasonText("Client not authenticated with a client certificate")),
              System.ServiceModel.FaultCode.CreateSenderFaultCode("NoClientCertificateFault", "http://vendor.example/schemas/API"))
          {
          }
      }
  
      /// <summary>
      /// This fault means there is no configuration in the database for the provided client
      /// certificate. It may need to be created via the AD Users & Computers tool.
      /// </summary>
      public class ClientCertificateNotFoundFault : System.ServiceModel.FaultException
      {
          public ClientCertificateNotFoundFault()
              : base(new FaultReason(new FaultReasonText("This client's certificate was not found in the database. It may need to be added via AD Users & Computers --> Tokens --> Properties --> API Clients.")),
              System.ServiceModel.FaultCode.CreateSenderFaultCode("ClientCertificateNotFoundFault", "http://vendor.example/schemas/API"))
          {
          }
      }
  
      /// <summary>
      /// This fault means the client does not have authorization to perform this operation
      /// </summary>
      public class ClientUnauthorizedFault : System.ServiceModel.FaultException
      {
          public ClientUnauthorizedFault()
              : base(new FaultReason(new FaultReasonText("The settings for this API client do not allow it to perform this operation")),
              System.ServiceModel.FaultCode.CreateSenderFaultCode("ClientUnauthorizedFault", "http://vendor.example/schemas/API"))
          {
          }
      }
  
      /// <summary>
      /// This fault means the client does not have authorization to perform a user lookup
      /// </summary>
      public class ClientUnauthorizedForUserLookupFault : System.ServiceModel.FaultException
      {
          public ClientUnauthorizedForUserLookupFault()
              : base(new FaultReason(new FaultReasonText("This client is not allowed to look up tokens from Active Directory (i.e. to use TokenLookupKeyType.DirectoryUsername).")),
              System.ServiceModel.FaultCode.CreateSenderFaultCode("ClientUnauthorizedForUserLookupFault", "http://vendor.example/schemas/API"))
          {
          }
      }
  
      /// <summary>
      /// This fault means this Api client is not isolated to a particular partition, which is required for management functions.
      /// </summary>
      public class NoPartitionForManagementFault : System.ServiceModel.FaultException
      {
          public NoPartitionForManagementFault()
              : base(new FaultReason(new FaultReasonText("For management operations, the settings for an API client must isolate it to a particular partition.")),
              System.ServiceModel.FaultCode.CreateSenderFaultCode("NoPartitionForManagementFault", "http://vendor.example/schemas/API"))
          {
          }
      }
  
      /// <summary>
      /// This fault means this Api client is not isolated to a particular partition, which is required for directly looking up tokens.
      /// </summary>
      public class NoPartitionForAuthenticationFault : System.ServiceModel.FaultException
      {
          public NoPartitionForAuthenticationFault()
              : base(new FaultReason(new FaultReasonText("For directly looking up tokens, the settings for an API client must isolate it to a particular partition.")),
              System.ServiceModel.FaultCode.CreateSenderFaultCode("NoPartitionForAuthenticationFault", "http://vendor.example/schemas/API"))
          {
          }
      }
  
      /// <summary>
      /// This fault means there was an attempt to set EnableSMS without setting TokenLookupSource to DirectoryUsername
      /// </summary>
      public class SmsNotSupportedFault : System.ServiceModel.FaultException
      {
          public SmsNotSupportedFault()
              : base(new FaultReason(new FaultReasonText("EnableSMS can't be set unless TokenLookupKeyType is DirectoryUsername.")),
              System.ServiceModel.FaultCode.CreateSenderFaultCode("SmsNotSupportedFault", "http://vendor.example/schemas/API"))
          {
          }
      }
  
      /// <summary>
      /// This fault means there was an internal error
      /// </summary>
      public class InternalErrorFault : System.ServiceModel.FaultException
      {
          public InternalErrorFault()
              : base(new FaultReason(new FaultReasonText("Internal error.")),
              System.ServiceModel.FaultCode.CreateSenderFaultCode("InternalErrorFault", "http://vendor.example/schemas/API"))
          {
          }
      }
  
      /// <summary>
      /// Add this as a service extension to get the GalteMexConfigurationSet
      /// </summary>
      public class GalteMexConfigurationExtension : System.ServiceModel.IExtension<System.ServiceModel.ServiceHostBase>
      {
          #region members
          private static bool _dummy;
          public static GalteMexConfigurationSet ConfigSet { get; private set; }
          public static string AdamServer { get; private set; }
          #endregion
  
          #region construction
          /// <summary>
          /// Runs once per application domain. If the registry key is missing, the exception
          /// surfaces as a type initialization error on first use, and every later use of the type
          /// fails the same way.
          /// </summary>
          static GalteMexConfigurationExtension()
          {
              var configKey = @"SOFTWARE\GalteMex\API Service";
              using (var subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(configKey, false))
              {
                  if (subKey == null)
                      throw new Exception("Could not open registry key " + configKey);
                  // Unlike GetConfigSet, an empty or missing value is not checked here before the
                  // configuration set is built.
                  AdamServer = (string)subKey.GetValue("ADAM server");
                  ConfigSet = new GalteMexConfigurationSet(AdamServer);
              }
          }
  
          public GalteMexConfigurationExtension()
          {
              // Reading the static field makes sure the static constructor has run, so the
              // configuration is loaded by the time an instance exists.
              var id = _dummy;
          }
          #endregion
          #region IExtension Members
          void System.ServiceModel.IExtension<System.ServiceModel.ServiceHostBase>.Attach(System.ServiceModel.ServiceHostBase owner)
          {
          }
          void System.ServiceModel.IExtension<System.ServiceModel.ServiceHostBase>.Detach(System.ServiceModel.ServiceHostBase owner)
          {
          }
          #endregion
      }
  
      /// <summary>
      /// This is a parameter inspector that ensures the calling client is allowed
      /// to perform management operations
      /// </summary>
      internal class EnsureAllowedToManage : System.ServiceModel.Dispatcher.IParameterInspector
      {
          public EnsureAllowedToManage() { }
  
          #region IParameterInspector Members
          object System.ServiceModel.Dispatcher.IParameterInspector.BeforeCall(string operationName, object[] inputs)
          {
              // Runs before every operation this inspector is attached to. Reading Current may
              // itself throw a certificate fault, and a client without management rights is
              // stopped before the operation body runs.
              if (!ApiClientContext.Current.AllowManagementCalls) throw new ClientUnauthorizedFault();
              return null;
          }
  
          void System.ServiceModel.Dispatcher.IParameterInspector.AfterCall(string operationName, object[] outputs, object returnValue, object correlationState)
          {
          }
          #endregion
      }
  
  
      /// <summary>
      /// This is a parameter inspector for authentication operations; it performs no checks
      /// </summary>
      internal class EnsureAllowedToAuthenticate : System.ServiceModel.Dispatcher.IParameterInspector
      {
          #region IParameterInspector Members
          /// <summary>
          /// Returning null means no correlation state is needed, and AfterCall has nothing to do.
          /// </summary>
          object System.ServiceModel.Dispatcher.IParameterInspector.BeforeCall(string operationName, object[] inputs)
          {
              return null;
          }
  
          void System.ServiceModel.Dispatcher.IParameterInspector.AfterCall(string operationName, object[] outputs, object returnValue, object correlationState)
          {
          }
          #endregion
      }
  }
