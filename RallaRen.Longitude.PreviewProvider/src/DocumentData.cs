/*
 * Holds one cached page of a preview: the downloaded page data, the page built from it and its
 * resource map.
 */
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.DocumentPreview.WebServices.DTO;

namespace RallaRen.Longitude.PreviewProvider
{
    public class DocumentData
    {
        public DocumentPageData DocumentPageData { get; set; }
        public Page Page { get; set; }
        public ResourceMap ResourceMap { get; set; }
    }
}
