/*
 * Reads the proxy group of the current IIS web service application and returns the TypeName of
 * each proxy whose status is Online, in enumeration order. Proxies in any other status are left
 * out, so callers can test the list for a service type to learn whether that service is usable
 * right now.
 */
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;

namespace RallaRen.LongitudePreviewServices.DocumentPreview.SharePointApi
{
    internal class SharePointTopologyService : ISharePointTopologyService
    {
        public List<string> GetInstalledServicesTypes()
        {
            var farmProxies = new List<string>();
            var serviceApplication = SPIisWebServiceApplication.Current.ServiceApplicationProxyGroup;
            foreach (SPServiceApplicationProxy proxy in serviceApplication.Proxies)
            {
                if (proxy.Status == SPObjectStatus.Online)
                {
                    farmProxies.Add(proxy.TypeName);
                }
            }
            return farmProxies;
        }
    }
}
