/*
 * Request to check a document URI, with a flag for finding all references.
 */
namespace RallaRen.Longitude.PreviewChecker.BLL.Entities
{
    public class DocumentSearchRequest
    {
        public string DocumentUri { get; set; }

        public bool FindAllReferences { get; set; }

        public DocumentSearchRequest(string documentUri)
        {
            DocumentUri = documentUri;
        }
    }
}
