/*
 * Exposes two resource paths: the web part's ClassResourcePath and a fixed ~layouts-prefixed path,
 * which WebPartResourceWrapper uses as its URL base.
 */
using Microsoft.SharePoint.WebPartPages;

namespace RallaRen.Longitude.WebParts.SearchWebParts
{
    public class ResourceProviderWebPart : WebPart
    {
        public string WebPartClassResourcePath
        {
            get
            {
                return ClassResourcePath;
            }
        }

        public string WebPartClassRelativeResourcePath
        {
            get
            {
                return "~layouts/RallaRen.Longitude.WebPartsSps2013/5.0.0.0__27b9aebdaffcdfdf";
            }
        }
    }
}
