/*
 * Outcome of a document check: its URI, its status and the references found. Both constructors
 * create the reference list, so it never starts null.
 */
using System.Collections.Generic;

namespace RallaRen.Longitude.PreviewChecker.BLL.Entities
{
    public class DocumentSearchResult
    {
        public string DocumentUri { get; set; }
        public DocumentStatus Status { get; set; }

        public List<DocumentReference> References { get; private set; }

        /// <summary>
        /// Status keeps its default, PreviewAvailable, here; only the URI constructor sets
        /// NotFound.
        /// </summary>
        public DocumentSearchResult()
        {
            References = new List<DocumentReference>();
        }

        public DocumentSearchResult(string uri)
            : this()
        {
            DocumentUri = uri;
            Status = DocumentStatus.NotFound;
        }
    }
}
