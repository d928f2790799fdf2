/*
 * Abstracts listing the type names of the available SharePoint service proxies.
 */
using System.Collections.Generic;

namespace RallaRen.LongitudePreviewServices.DocumentPreview.SharePointApi
{
    public interface ISharePointTopologyService
    {
        List<string> GetInstalledServicesTypes();
    }
}
