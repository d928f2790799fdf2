/*
 * Plain data record that holds only a document id.
 */
using System.Data.SqlTypes;

namespace RallaRen.SmartPreviews.DAL.Repositories.Amazon.Entities
{
    public class AmzLuceneIndex
    {
        public int DocumentId { get; set; }

    }
}
