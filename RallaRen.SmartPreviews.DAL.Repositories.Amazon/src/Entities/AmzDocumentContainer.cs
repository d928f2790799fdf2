/*
 * Plain data record for a document container: its id, a full-text catalog held as raw bytes, and a
 * URI.
 */
using System.Data.SqlTypes;

namespace RallaRen.SmartPreviews.DAL.Repositories.Amazon.Entities
{
    public class AmzDocumentContainer
    {
        public int DocumentContainerId { get; set; }

        public byte[] DocumentFullTextCatalog { get; set; }

        public string DocumentUri { get; set; }

    }
}
