  /*
   * Wraps the invoker of each dispatch operation of a WCF service host so that a parameter
   * inspector runs before the real call. Either attribute, placed on a service class as an
   * IServiceBehavior, gives InspectorBehavior.AddToEveryOperation a factory for its inspector when
   * the host applies dispatch behaviours. The helper walks channel dispatchers, endpoints and
   * operations and replaces each operation's invoker with an InspectingInvoker that keeps the
   * previous one. On the synchronous path the inspector's AfterCall then follows the call.
   */
  using System;
  using System.Collections.ObjectModel;
  using System.ServiceModel;
  using System.ServiceModel.Channels;
  using System.ServiceModel.Description;
  using System.ServiceModel.Dispatcher;
  
  namespace GalteMex.ActiveDirectory.WCF.Utils
  {
      /// <summary>
      /// Service behaviour that puts an EnsureAllowedToAuthenticate inspector on every operation of
      /// the service it is added to.
      /// </summary>
      public class EnsureAllowedToAuthenticateAttribute : Attribute, IServiceBehavior
      {
          /// <summary>
          /// Nothing is added to the bindings; the behaviour acts only when dispatch behaviours are
          /// applied.
          /// </summary>
          void IServiceBehavior.AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters) { }
  
          void IServiceBehavior.ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
          {
              // The factory runs once per operation, so each operation gets its own
              // EnsureAllowedToAuthenticate instance.
              InspectorBehavior.AddToEveryOperation(serviceHostBase, () => new EnsureAllowedToAuthenticate());
          }
  
          void IServiceBehavior.Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) { }
      }
  
      /// <summary>
      /// Service behaviour that puts an EnsureAllowedToManage inspector on every operation of the
      /// service it is added to, so a client without management rights is refused.
      /// </summary>
      public class EnsureAllowedToManageAttribute : Attribute, IServiceBehavior
      {
          void IServiceBehavior.AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters) { }
  
          void IServiceBehavior.ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
          {
              InspectorBehavior.AddToEveryOperation(serviceHostBase, () => new EnsureAllowedToManage());
          }
  
          void IServiceBehavior.Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) { }
      }
  
      /// <summary>
      /// The inspector runs through each operation's invoker rather than
      /// DispatchOperation.ParameterInspectors, because Mono's dispatcher never calls the latter;
      /// this way it runs once before every operation on every platform.
      /// </summary>
      internal static class InspectorBehavior
      {
          internal static void AddToEveryOperation(ServiceHostBase serviceHostBase, Func<IParameterInspector> inspector)
          {
              // Only the dispatchers, endpoints and operations present at the time of the call are
              // visited. Each wrapper keeps the operation's current invoker as its inner one, so
              // that invoker still does the real call. Running this twice wraps each invoker
              // again, and the inspector then runs twice per call.
              foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
                  foreach (EndpointDispatcher endpointDispatcher in channelDispatcher.Endpoints)
                      foreach (DispatchOperation operation in endpointDispatcher.DispatchRuntime.Operations)
                          operation.Invoker = new InspectingInvoker(operation.Name, operation.Invoker, inspector());
          }
  
          private class InspectingInvoker : IOperationInvoker
          {
              private readonly string _operationName;
              private readonly IOperationInvoker _inner;
              private readonly IParameterInspector _inspector;
  
              public InspectingInvoker(string operationName, IOperationInvoker inner, IParameterInspector inspector)
              {
                  _operationName = operationName;
                  _inner = inner;
                  _inspector = inspector;
              }
  
              /// <summary>
              /// Reporting the inner invoker's mode makes the dispatcher choose Invoke or
              /// InvokeBegin/InvokeEnd just as it would without the wrapper.
              /// </summary>
              public bool IsSynchronous { get { return _inner.IsSynchronous; } }
              public object[] AllocateInputs() { return _inner.AllocateInputs(); }
  
              public object Invoke(object instance, object[] inputs, out object[] outputs)
              {
                  // BeforeCall's return value is the correlation state handed to AfterCall. If
                  // BeforeCall throws, the inner invoker is never reached, which is how an
                  // inspector refuses a call. If the inner call throws, AfterCall does not run.
                  object state = _inspector.BeforeCall(_operationName, inputs);
                  object result = _inner.Invoke(instance, inputs, out outputs);
                  _inspector.AfterCall(_operationName, outputs, result, state);
                  return result;
              }
  
              public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
              {
                  // A BeforeCall that throws stops the operation before the inner invoker begins
                  // it.
                  _inspector.BeforeCall(_operationName, inputs);
                  return _inner.InvokeBegin(instance, inputs, callback, state);
              }
  
              public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
              {
                  return _inner.InvokeEnd(instance, out outputs, result);
              }
          }
      }
  }
