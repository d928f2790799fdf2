/*
 * WCF endpoint behavior that attaches an AuthorizationInspector bound to one tenant endpoint, on
 * the client side only, so each outgoing request passes through it. The binding, dispatch and
 * validation hooks do nothing.
 */
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using SmartPreviewAppWeb.Proxy;

namespace SmartPreviewAppWeb.Authorization
{
    public class AuthorizationEndpointBehavior : IEndpointBehavior
    {
        private TenantEndpoint _tenant;

        public AuthorizationEndpointBehavior(TenantEndpoint tenantEndpoint)
        {
            _tenant = tenantEndpoint;
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // Each client runtime gets its own inspector instance, and all of them share the same
            // TenantEndpoint.
            clientRuntime.MessageInspectors.Add(new AuthorizationInspector(_tenant));
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {   
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}
