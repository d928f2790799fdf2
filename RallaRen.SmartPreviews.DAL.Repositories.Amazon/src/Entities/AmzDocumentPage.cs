/*
 * Plain data record for one page, keyed by container id, document id and page number, with the
 * page XML held as raw bytes.
 */
using System.Data.SqlTypes;

namespace RallaRen.SmartPreviews.DAL.Repositories.Amazon.Entities
{
    public class AmzDocumentPage
    {
        public int DocumentContainerId { get; set; }

        public int DocumentId { get; set; }

        public int PageNumber { get; set; }

        public byte[] PageXml { get; set; }

    }
}
