/*
 * Immutable pairing of a preview database container id with its document URI, built by
 * DocumentContainerRepository from each query row; the constructor sets both values once.
 */
using RallaRen.Library.Entities;

namespace RallaRen.Longitude.PreviewChecker.BLL.ReferenceFinders.DatabaseReferenceFinders
{
    public class DocumentContainer : BaseEntity
    {
        public DocumentContainer(int documentContainerId, string documentUri)
        {
            DocumentContainerId = documentContainerId;
            DocumentUri = documentUri;
        }

        public int DocumentContainerId { get; private set; }
        public string DocumentUri { get; private set; }
    }
}
