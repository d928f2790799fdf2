using System;
using System.Web;
using RallaRen.Longitude.PreviewChecker.BLL.Entities;

namespace RallaRen.Longitude.PreviewChecker.BLL.Helpers
{
    public static class UriHelper
    {
        /// <summary>
        /// Cuts the uri after its scheme and authority, keeping the path and query exactly as
        /// written rather than as Uri re-encodes them.
        /// </summary>
        public static string GetPathAndQueryWithoutEncoding(string uri)
        {
            var uriInstance = new Uri(uri, UriKind.Absolute);
            var hostPart = uriInstance.GetLeftPart(UriPartial.Authority);

            return uri.Substring(hostPart.Length);
        }
    }
}
