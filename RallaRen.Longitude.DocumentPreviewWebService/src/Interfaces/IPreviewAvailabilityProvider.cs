/*
 * Declares the preview-existence contract; DocumentViewerService implements GetItemsPreviewExist
 * by forwarding to the JSON web method CheckForPreviews.
 */
using System.Web.Services;

namespace RallaRen.Longitude.DocumentPreviewWebService.Interfaces
{
    public interface IPreviewAvailabilityProvider
    {
        string GetItemsPreviewExist(string[] itemUrls);

        [WebMethod]
        [System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Json)]
        string CheckForPreviews(string[] ItemUrls);
    }
}
