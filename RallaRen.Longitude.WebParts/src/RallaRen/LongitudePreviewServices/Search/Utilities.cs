/*
 * Adds three script includes to a page, keyed by name, and skips null pages and client callbacks.
 */
using System.Web;
using System.Web.UI;

namespace RallaRen.LongitudePreviewServices.Search
{
    internal static class Utilities
    {
        public static void RegisterViewerScripts(Page currentPage)
        {
            // During a client callback the page does not render its full output, so includes
            // registered then would not reach the browser.
            if ((currentPage == null) || currentPage.IsCallback)
            {
                return;
            }
            // The includes are emitted in the order they are registered, so the core script comes
            // before the document viewer and preview scripts that follow it.
            if (!currentPage.ClientScript.IsClientScriptIncludeRegistered("RallaRen.Longitude"))
            {
                // ClientScriptManager ignores a second registration with the same type and key, so
                // repeated calls on one request add the script once.
                currentPage.ClientScript.RegisterClientScriptInclude(currentPage.GetType(), "RallaRen.Longitude", RallaRen.Longitude.WebParts.Business.Resources.ResourceContext.WebPartResources.RallaRenLongitudeJavaScriptUrl);
            }
            if (!currentPage.ClientScript.IsClientScriptIncludeRegistered("RallaRen.DocumentViewer"))
            {
                currentPage.ClientScript.RegisterClientScriptInclude(currentPage.GetType(), "RallaRen.DocumentViewer", RallaRen.Longitude.WebParts.Business.Resources.ResourceContext.WebPartResources.RallaRenDocumentViewerJavaScriptUrl);
            }
            if (!currentPage.ClientScript.IsClientScriptIncludeRegistered("RallaRen.PreviewAPI"))
            {
                currentPage.ClientScript.RegisterClientScriptInclude(currentPage.GetType(), "RallaRen.PreviewAPI", RallaRen.Longitude.WebParts.Business.Resources.ResourceContext.WebPartResources.RallaRenPreviewAPIScriptUrl);
            }
        }
    }
}
