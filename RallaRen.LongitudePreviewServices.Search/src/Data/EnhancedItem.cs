/*
 * Extends a search result with Longitude data: a SharePoint item id, a popularity score, key
 * concepts, rating statistics and linked documents. It writes that data as a LongitudeResults
 * element. An item is either built from an existing NonEnhancedItem, sharing its
 * SharePointItemState, or parsed from XML whose LongitudeResults paths match the names
 * WriteLongitudeResults writes. GetXml and AppendCustomResults both funnel into
 * WriteLongitudeResults, which subclasses extend with their own elements. Constructors that take
 * documents link each EnhancedDocument back to this item.
 */
using System.Collections.ObjectModel;
using System.Xml;
using System.Xml.XPath;
using RallaRen.Library.Entities;
using RallaRen.Longitude.Logging;
using RallaRen.Longitude.Logging.SharePoint;

namespace RallaRen.LongitudePreviewServices.Search.Data
{
    public abstract class EnhancedItem : SharePointItem
    {
        private long m_SharePointItemId;
        private int m_Popularity;
        private DocumentRatingStatistics m_Rating;
        private ReadOnlyCollection<string> m_KeyConcepts;
        /// <summary>
        /// Protected so a subclass that parses XML can fill it after the base constructor returns;
        /// the XML constructor here leaves it unset.
        /// </summary>
        protected ReadOnlyCollection<EnhancedDocument> m_Documents;
        /// <summary>
        /// Assigned only by the XML constructor; while it is null no PopularityProxyUrl element is
        /// written.
        /// </summary>
        private IDownloadProxyUrlBuilder m_DownloadProxyUrlBuilder;


        /// <summary>
        /// The base constructor reuses the wrapped item's SharePointItemState object rather than
        /// copying it. ReadOnlyCollection wraps the keyConcepts array without copying, so a null
        /// array throws ArgumentNullException and later changes to the array show through.
        /// </summary>
        protected EnhancedItem(NonEnhancedItem sharePointItem, long sharePointItemId, 
                               string[] keyConcepts, int popularity) :
            base(sharePointItem)
        {
            m_SharePointItemId = sharePointItemId;
            m_Popularity = popularity;
            m_KeyConcepts = new ReadOnlyCollection<string>(keyConcepts);
        }

        /* This constructor is obsolete. The client
         * will see empty rating values if this one is used. 
         * */
        protected EnhancedItem(NonEnhancedItem sharePointItem, long sharePointItemId, 
                               EnhancedDocument[] documents, string[] keyConcepts, int popularity) :
            this(sharePointItem, sharePointItemId, keyConcepts, popularity)
        {
            // Each document gets this item as its SharePointItem before the collection is exposed.
            InitializeEnhancedDocuments(documents);
            m_Documents = new ReadOnlyCollection<EnhancedDocument>(documents);
            m_Rating = new DocumentRatingStatistics();

        }

        /// <summary>
        /// The caller's rating statistics are stored as given and back the Rating and ReviewsCount
        /// getters.
        /// </summary>
        protected EnhancedItem(NonEnhancedItem sharePointItem, long sharePointItemId,
                               EnhancedDocument[] documents, string[] keyConcepts, int popularity, DocumentRatingStatistics rating) :
            this(sharePointItem, sharePointItemId, keyConcepts, popularity)
        {
            InitializeEnhancedDocuments(documents);
            m_Documents = new ReadOnlyCollection<EnhancedDocument>(documents);
            m_Rating = rating;
        }

        /// <summary>
        /// Every path read below must exist or the helpers throw ApplicationException, and text
        /// that cannot convert, such as an empty PopularityScore, throws from Convert.ChangeType.
        /// The document is loaded without PreserveWhitespace, so whitespace between Concept
        /// elements is dropped and ReadArrayResult sees only element children. m_Documents is not
        /// set here; SingleDocumentItem fills it.
        /// </summary>
        protected EnhancedItem(string xmlString, IDownloadProxyUrlBuilder downloadProxyUrlBuilder) :
            base(xmlString)
        {
            var requestXml = new XmlDocument();
            requestXml.LoadXml(xmlString);

            m_Popularity = SharePointItemState.ReadSimpleResult<int>(requestXml, "/Root/All_Results/Result/LongitudeResults/PopularityScore");
            m_KeyConcepts = new ReadOnlyCollection<string>(SharePointItemState.ReadArrayResult<string>(requestXml, "/Root/All_Results/Result/LongitudeResults/KeyConcepts"));
            m_SharePointItemId = SharePointItemState.ReadSimpleResult<long>(requestXml, "/Root/All_Results/Result/LongitudeResults/SharePointItemId");
            m_DownloadProxyUrlBuilder = downloadProxyUrlBuilder;
            // Rating is read back as a double, so a written average like 3.5 parses back
            // through Convert.ChangeType.
            m_Rating = new DocumentRatingStatistics();
            m_Rating.AverageRating = SharePointItemState.ReadSimpleResult<double>(requestXml, "/Root/All_Results/Result/LongitudeResults/Rating");
            m_Rating.ReviewsCount = SharePointItemState.ReadSimpleResult<int>(requestXml, "/Root/All_Results/Result/LongitudeResults/ReviewsCount");
        }
     

        public long SharePointItemId { get { return m_SharePointItemId; } }

        public int Popularity { get { return m_Popularity; } }

        /// <summary>
        /// m_Rating holds empty statistics when the constructor without a rating is used, so these
        /// getters return empty values in that case.
        /// </summary>
        public double Rating { get { return m_Rating.AverageRating; } }

        public int ReviewsCount { get { return m_Rating.ReviewsCount; } }

        public ReadOnlyCollection<string> KeyConcepts { get { return m_KeyConcepts; } }

        public bool ContainsDocument(string longitudeId)
        {
            return LongitudeIdentifier.ContainsGuid(longitudeId);
        }

        #region XML Representation

        /// <summary>
        /// The base copies the given element into a new document. The navigator then moves from the
        /// document node to its root element, so LongitudeResults is appended as that element's
        /// last child. The appended content is committed when the writer is closed at the end of
        /// the using block, so doc is returned only after it.
        /// </summary>
        public override XmlDocument GetXml(XmlElement sharePointItemXmlNavigator)
        {
            XmlDocument doc = base.GetXml(sharePointItemXmlNavigator);

            //Append the extension element, which is not part of the original search results.
            var extensionXpath = doc.CreateNavigator();
            extensionXpath.MoveToChild(XPathNodeType.Element);

            using (var extensionsWriter = extensionXpath.AppendChild())
            {

                extensionsWriter.WriteStartElement("LongitudeResults");
                WriteLongitudeResults(extensionsWriter);
                extensionsWriter.WriteEndElement();

            }
            return doc;
        }

        /// <summary>
        /// ToXML calls this on a copy of the stored Result element, so LongitudeResults lands
        /// directly under resultElement. SharePointItemState strips any earlier LongitudeResults
        /// from the stored XML, so the output holds just one.
        /// </summary>
        protected override void AppendCustomResults(XmlElement resultElement)
        {
            base.AppendCustomResults(resultElement);

            //Append the extension element, which is not part of the original search results.
            var extensionXpath = resultElement.CreateNavigator();

            using (var extensionsWriter = extensionXpath.AppendChild())
            {
                extensionsWriter.WriteStartElement("LongitudeResults");
                WriteLongitudeResults(extensionsWriter);
                extensionsWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// The element names match the paths the XML constructor reads under
        /// Result/LongitudeResults. Numbers are written with ToString in the current culture, the
        /// culture Convert.ChangeType uses when reading them back.
        /// </summary>
        protected virtual void WriteLongitudeResults(XmlWriter extensionsWriter)
        {
            extensionsWriter.WriteElementString("longitudeidentifier", LongitudeIdentifier.ToString());
            extensionsWriter.WriteElementString("SharePointItemId", this.m_SharePointItemId.ToString());
            extensionsWriter.WriteElementString("PopularityScore", this.Popularity.ToString());
            extensionsWriter.WriteStartElement("KeyConcepts");
            // With no key concepts an empty KeyConcepts element is still written, and it reads
            // back as an empty list.
            foreach (string concept in this.KeyConcepts)
            {
                extensionsWriter.WriteElementString("Concept", concept);
            }
            extensionsWriter.WriteEndElement();
            extensionsWriter.WriteElementString("Rating", Rating.ToString());
            extensionsWriter.WriteElementString("ReviewsCount", ReviewsCount.ToString());

            if (m_DownloadProxyUrlBuilder != null)
            {
                string popularityProxyUrl = m_DownloadProxyUrlBuilder.BuildUrlForItem(this);
                extensionsWriter.WriteElementString("PopularityProxyUrl", popularityProxyUrl);
            }
        }
        /// <summary>
        /// Sets the back-reference from each document to this item; a null array or a null entry
        /// ends in a NullReferenceException.
        /// </summary>
        protected void InitializeEnhancedDocuments(EnhancedDocument[] documents)
        {
            foreach (var document in documents)
            {
                document.SharePointItem = this;
            }
        }

        #endregion
    }
}
