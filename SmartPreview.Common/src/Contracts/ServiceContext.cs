/*
 * Carries per-call key/value pairs from a WCF client to a service as HTTP headers. On the client,
 * the attribute registers itself as a message inspector, and BeforeSendRequest copies the non-null
 * items of ServiceContext.Current into headers named with a prefix. On the service, it registers
 * as an instance context initializer, and Initialize builds a new extension from those headers and
 * attaches it to the instance context. ServiceContext.Current then finds that extension there.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace SmartPreview.Common.Contracts
{
    /// <summary>
    /// Values of the current service call, such as "UserId" or "TenantId"; a missing key reads as null.
    /// </summary>
    public class ServiceContextExtension : IExtension<InstanceContext>
    {
        /// <summary>
        /// Keys ignore case, so a value that arrived as header "ServiceContext-userid" answers a
        /// lookup of "UserId".
        /// </summary>
        private readonly Dictionary<string, object> m_Items = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string key]
        {
            get { return m_Items.TryGetValue(key, out var value) ? value : null; }
            // A null value is stored but never sent, since BeforeSendRequest skips null items.
            set { m_Items[key] = value; }
        }

        internal IEnumerable<KeyValuePair<string, object>> Items => m_Items;

        /// <summary>
        /// The extension keeps no reference to its owner, so attaching needs no work.
        /// </summary>
        public void Attach(InstanceContext owner)
        {
        }

        public void Detach(InstanceContext owner)
        {
        }
    }

    /// <summary>
    /// The context of the call being served. Outside a call it is a new, empty context.
    /// </summary>
    public static class ServiceContext
    {
        /// <summary>
        /// Outside a call, each read returns a different empty instance, so values set there are
        /// lost.
        /// </summary>
        public static ServiceContextExtension Current =>
            OperationContext.Current?.InstanceContext?.Extensions.Find<ServiceContextExtension>() ?? new ServiceContextExtension();
    }

    /// <summary>
    /// Put on a service contract: a client of the contract sends the values of its current context as
    /// HTTP headers "ServiceContext-key", and the service puts them into the context of the call.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
    public class ServiceContextAttribute : Attribute, IContractBehavior, IClientMessageInspector, IInstanceContextInitializer
    {
        private const string HeaderPrefix = "ServiceContext-";

        public void AddBindingParameters(ContractDescription contractDescription, ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.ClientMessageInspectors.Add(this);
        }

        public void ApplyDispatchBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, DispatchRuntime dispatchRuntime)
        {
            dispatchRuntime.InstanceContextInitializers.Add(this);
        }

        public void Validate(ContractDescription contractDescription, ServiceEndpoint endpoint)
        {
        }

        /// <summary>
        /// For header "ServiceContext-TenantId: 7", the prefix is stripped and context["TenantId"]
        /// becomes the string "7"; values always arrive as strings.
        /// </summary>
        public void Initialize(InstanceContext instanceContext, Message message)
        {
            var context = new ServiceContextExtension();
            // A message without an HTTP request property still gets an empty context attached, so
            // Current finds it.
            if (message.Properties.TryGetValue(HttpRequestMessageProperty.Name, out var property))
            {
                var headers = ((HttpRequestMessageProperty)property).Headers;
                foreach (string name in headers.AllKeys)
                {
                    if (name.StartsWith(HeaderPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        context[name.Substring(HeaderPrefix.Length)] = headers[name];
                    }
                }
            }
            instanceContext.Extensions.Add(context);
        }

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            HttpRequestMessageProperty httpRequest;
            // Reuses an existing HTTP property so headers already set on the request are kept.
            if (request.Properties.TryGetValue(HttpRequestMessageProperty.Name, out var property))
            {
                httpRequest = (HttpRequestMessageProperty)property;
            }
            else
            {
                httpRequest = new HttpRequestMessageProperty();
                request.Properties.Add(HttpRequestMessageProperty.Name, httpRequest);
            }
            // Inside a service call this is the incoming call's context, so its values flow on to
            // downstream calls.
            foreach (var item in ServiceContext.Current.Items)
            {
                if (item.Value != null)
                {
                    httpRequest.Headers[HeaderPrefix + item.Key] = item.Value.ToString();
                }
            }
            return null;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
        }
    }
}
