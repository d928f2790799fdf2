/*
 * Holds a tenant's service endpoint address together with an X.509 certificate.
 */
using System;
using System.Security.Cryptography.X509Certificates;
namespace SmartPreviewAppWeb.Proxy
{
    public class TenantEndpoint
    {
        public Uri Endpoint { get; set; }

        public X509Certificate2 Certificate
        {
            get;
            set;
        }
    }
}
