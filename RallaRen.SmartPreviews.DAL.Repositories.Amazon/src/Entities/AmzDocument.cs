/*
 * Plain data record for one document: its id, its container's id, a Lucene document id, file name,
 * page count, a root flag and a stemmer byte.
 */
using System.Data.SqlTypes;

namespace RallaRen.SmartPreviews.DAL.Repositories.Amazon.Entities
{
    public class AmzDocument
    {
        public int DocumentId { get; set; }

        public int DocumentContainerId { get; set; }

        public int LuceneDocumentId { get; set; }

        public string FileName { get; set; }

        public int PageCount { get; set; }

        public bool IsRootDocument { get; set; }

        public byte DocumentStemmer { get; set; }

    }
}
