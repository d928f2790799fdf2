/*
 * An enhanced item that always carries one EnhancedDocument. Each constructor wraps the document
 * in a one-element array, so Document can read index zero. Its serialized results are marked as
 * single-file.
 */
using System.Collections.ObjectModel;
using System.Xml;
using RallaRen.Library.Entities;

namespace RallaRen.LongitudePreviewServices.Search.Data
{
    /* For objects that have a single document, such as file URIs
     * */
    public class SingleDocumentItem : EnhancedItem
    {
        public SingleDocumentItem(NonEnhancedItem sharePointItem,
                                  long sharePointItemId,
                                  EnhancedDocument document,
                                  string[] keyConcepts, int popularity) :
                                  base(sharePointItem, sharePointItemId, new[] { document }, keyConcepts, popularity)

        { }
        public SingleDocumentItem(NonEnhancedItem sharePointItem,
                                  long sharePointItemId,
                                  EnhancedDocument document,
                                  string[] keyConcepts, int popularity, DocumentRatingStatistics rating) :
                                  base(sharePointItem, sharePointItemId, new[] { document }, keyConcepts, popularity, rating)

        { }

        /// <summary>
        /// The base constructor has already read the Longitude values and built m_SharePointState,
        /// whose identifier's Guid names the one document. That document is linked back to this
        /// item before m_Documents is set.
        /// </summary>
        public SingleDocumentItem(string xmlString, IDownloadProxyUrlBuilder downloadProxyUrlBuilder)
            : base(xmlString, downloadProxyUrlBuilder)
        {
            var doc = new XmlDocument {PreserveWhitespace = true};
            doc.LoadXml(xmlString);
            var document = new EnhancedDocument(m_SharePointState.LongitudeIdentifier.Guid);
            var documents = new[] {document};
            InitializeEnhancedDocuments(documents);
            m_Documents = new ReadOnlyCollection<EnhancedDocument>(documents);
        }

        public EnhancedDocument Document { get { return m_Documents[0]; } }

        protected override void WriteLongitudeResults(XmlWriter extensionsWriter)
        {
            base.WriteLongitudeResults(extensionsWriter);
            // Written after all base elements, including any PopularityProxyUrl.
            extensionsWriter.WriteElementString("IsMultiFile", "False");
        }
    }
}
