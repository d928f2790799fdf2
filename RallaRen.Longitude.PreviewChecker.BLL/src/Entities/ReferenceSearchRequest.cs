/*
 * Request to search references for a document URI, optionally finding all of them.
 */
namespace RallaRen.Longitude.PreviewChecker.BLL.Entities
{
    public class ReferenceSearchRequest
    {
        public string DocumentUri { get; set; }

        public bool FindAllReferences { get; set; }

        public ReferenceSearchRequest(string documentUri)
        {
            DocumentUri = documentUri;
        }
    }
}
