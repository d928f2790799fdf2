/*
 * Builds WCF REST client channels for a tenant. GetForTenant pairs the stored preview service URL
 * with the tenant certificate. Build resolves a service's relative endpoint against that URL,
 * creates a ChannelFactory with a WebHttpBinding, adds web-HTTP and authorization behaviours and
 * returns a new channel. Binding limits come from a basicHttpBinding entry named "hybridBinding"
 * when one is configured, and from fixed defaults otherwise.
 */
using SmartPreview.Common.Contracts;
using System;
using System.Configuration;
using SmartPreviewAppWeb.Proxy;
using System.ServiceModel;
using SmartPreviewAppWeb.Authorization;
using System.ServiceModel.Configuration;
using SmartPreviewAppWeb.Utilities;

namespace SmartPreviewAppWeb.Managers
{
    public class EndpointManager
    {
        public static SmartPreviewAppWeb.Proxy.TenantEndpoint GetForTenant(SmartPreviewAppWeb.Authorization.SecurityContext securityContext)
        {            
            var config = new ConfigManager(securityContext).LoadConfiguration();
            // Holds the configured preview service URL, not a certificate.
            var previewCertificateString = config.previewService;

            // No configured URL means no endpoint, so callers get null.
            if (string.IsNullOrEmpty(previewCertificateString))
                return null;

            // A value that is not an absolute URI throws UriFormatException here.
            var uri = new Uri(previewCertificateString);
            
            return new SmartPreviewAppWeb.Proxy.TenantEndpoint
            {
                Certificate = CertificateManager.Load(securityContext),
                Endpoint = uri
            };
        }

        public static TServiceType Build<TServiceType>(IService instance, TenantEndpoint tenantEndpoint)
        {
            var endpointAddress = new EndpointAddress(new Uri(tenantEndpoint.Endpoint, instance.Endpoint));
            var customChannelFactory = new ChannelFactory<TServiceType>(GetCustomBinding(tenantEndpoint.Endpoint), endpointAddress);
            var hostUri = customChannelFactory.Endpoint.Address.Uri;
            customChannelFactory.Endpoint.Behaviors.Add(new System.ServiceModel.Description.WebHttpBehavior()
            {
                HelpEnabled = false
            });
            // Added after WebHttpBehavior; this behaviour receives the tenant endpoint, including
            // its certificate.
            customChannelFactory.Endpoint.Behaviors.Add(new AuthorizationEndpointBehavior(tenantEndpoint));
            customChannelFactory.Faulted += channel_Faulted;
            return customChannelFactory.CreateChannel();
        }

        private static void channel_Faulted(object sender, EventArgs e)
        {

        }

        private static System.ServiceModel.Channels.Binding GetCustomBinding(Uri endpoint)
        {
            var section = ConfigurationManager.GetSection("system.serviceModel/bindings") as BindingsSection;
            if(section.BasicHttpBinding.Bindings.Count > 0)
            {
                foreach(var binding in section.BasicHttpBinding.Bindings)
                {
                    if (((BasicHttpBindingElement)binding).Name != "hybridBinding")
                        continue;

                    // https endpoints get transport security and any other scheme gets none. Size,
                    // timeout and transfer-mode values are copied from the named configuration
                    // entry.
                    return new WebHttpBinding(endpoint.Scheme == "https" ? WebHttpSecurityMode.Transport : WebHttpSecurityMode.None)
                    {
                        MaxReceivedMessageSize = ((BasicHttpBindingElement)binding).MaxReceivedMessageSize,
                        MaxBufferSize = ((BasicHttpBindingElement)binding).MaxBufferSize,
                        MaxBufferPoolSize = ((BasicHttpBindingElement)binding).MaxBufferPoolSize,
                        CloseTimeout = ((BasicHttpBindingElement)binding).CloseTimeout,
                        OpenTimeout = ((BasicHttpBindingElement)binding).OpenTimeout,
                        ReceiveTimeout = ((BasicHttpBindingElement)binding).ReceiveTimeout,
                        SendTimeout = ((BasicHttpBindingElement)binding).SendTimeout,
                        TransferMode = ((BasicHttpBindingElement)binding).TransferMode
                    };
                }
            }

            // Fallback when no "hybridBinding" entry exists: message sizes up to Int32.MaxValue,
            // two-minute open and close timeouts, twenty-minute send and receive timeouts, and the
            // default transfer mode.
            return new WebHttpBinding(endpoint.Scheme == "https" ? WebHttpSecurityMode.Transport : WebHttpSecurityMode.None)
            {
                MaxReceivedMessageSize = Int32.MaxValue,
                MaxBufferSize = Int32.MaxValue,
                MaxBufferPoolSize = Int32.MaxValue,
                CloseTimeout = TimeSpan.FromMinutes(2),
                OpenTimeout = TimeSpan.FromMinutes(2),
                ReceiveTimeout = TimeSpan.FromMinutes(20),
                SendTimeout = TimeSpan.FromMinutes(20)
            };
        }
    }
}
