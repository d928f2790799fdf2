/*
 * Models one search result: its SharePointItemState plus query context taken from the surrounding
 * results XML, namely highlighted keywords, requested concepts, stemming flag and content class.
 * It can be built from a state object, from another NonEnhancedItem whose state object is shared,
 * or from a Root/All_Results document whose Result element becomes the state. ToXML builds a copy
 * of the stored Result element and passes it to the AppendCustomResults hook, so subclasses add
 * elements without touching the stored state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using RallaRen.Longitude.Logging;
using RallaRen.Longitude.Logging.SharePoint;

namespace RallaRen.LongitudePreviewServices.Search.Data
{
    public abstract class SharePointItem
    {
        private static readonly ILongitudeLog Logger = new ASLogManager().GetLogger(typeof(PreviewStatusHelper));

        /// <summary>
        /// m_SearchKeywords, m_RequestedConcepts and m_StemmingEnabled are assigned only by the XML
        /// constructor; the other constructors leave them null or false.
        /// </summary>
        protected readonly string m_SearchKeywords;
        protected readonly string m_ContentType;
        protected readonly List<string> m_RequestedConcepts;
        protected readonly bool m_StemmingEnabled;

        protected SharePointItemState m_SharePointState;


        /// <summary>
        /// ContentClass may be null when the query row had no such column, and ContentType then
        /// reads as null.
        /// </summary>
        protected SharePointItem(SharePointItemState sharePointState) : this()
        {
            m_SharePointState = sharePointState;
            m_ContentType = sharePointState.ContentClass;
        }

        /// <summary>
        /// Shares the same state object with sharePointItem, so both report the same Url,
        /// identifier and XML; ContentType is not copied and stays null.
        /// </summary>
        public SharePointItem(NonEnhancedItem sharePointItem) : this()
        {
            m_SharePointState = sharePointItem.m_SharePointState;

        }

        /// <summary>
        /// Expects a Root/All_Results document holding a HighlightedKeywords element and a Result
        /// element with a contentclass child; if either is absent the lookup returns null and
        /// extraction throws. PreserveWhitespace keeps the Result text as sent.
        /// </summary>
        public SharePointItem(string xmlString) : this()
        {
            var requestXml = new XmlDocument();
            requestXml.PreserveWhitespace = true;
            requestXml.LoadXml(xmlString);

            m_SearchKeywords = ExtractSearchKeywords(requestXml);
            m_RequestedConcepts = ExtractRequestedConcepts(requestXml);
            m_StemmingEnabled = ExtractStemmingEnabled(requestXml);
            m_ContentType = ExtractContentType(requestXml);
            var sharePointItemNode = requestXml.SelectSingleNode("Root/All_Results/Result");
            var sharePointItemXml = new XmlDocument();
            sharePointItemXml.PreserveWhitespace = true;
            // Re-parsing the OuterXml gives the state a standalone document whose root is Result,
            // matching the /Result/... paths it reads.
            sharePointItemXml.LoadXml(sharePointItemNode.OuterXml);
            m_SharePointState = new SharePointItemState(sharePointItemXml);

        }

        private SharePointItem()
        {

        }

        public string Url { get { return m_SharePointState.Url; } }

        public string SearchKeywords { get { return m_SearchKeywords; } }
        public bool IsSharepointDocument
        {
            // A content class containing the marker, as in a value like STS_ListItem, gives true;
            // a null or empty type gives false.
            get { return !String.IsNullOrEmpty(ContentType) && ContentType.Contains("STS_"); }
        }

        public string ContentType { get { return m_ContentType; } }

        public string GetExpandedSearchKeywords()
        {
            // With stemming off, a new ThesaurusManager supplies the expanded keywords.
            if (StemmingEnabled) //if stemming is enabled the synonyms should be expanded by the search engine.
            {
                return SearchKeywords;
            }

            var thesaurusManager = new ThesaurusManager();
            return thesaurusManager.GetSynonymsForKeyword(SearchKeywords);
        }

        /// <summary>
        /// AsReadOnly wraps the list, so each call returns a view, not a copy.
        /// </summary>
        public ReadOnlyCollection<string> RequestedConcepts { get { return m_RequestedConcepts.AsReadOnly(); } }

        public bool StemmingEnabled { get { return m_StemmingEnabled; } }
        public XmlDocument XmlRepresentation { get { return m_SharePointState.XmlRepresentation; } }

        private static string ExtractSearchKeywords(XmlDocument coreResultsXml)
        {
            var keywordNode = coreResultsXml.SelectSingleNode("/Root/All_Results/HighlightedKeywords");
            // An empty HighlightedKeywords element has no child and yields an empty string;
            // otherwise only the first child node's value is used.
            if (keywordNode.FirstChild == null)
                return string.Empty;
            return keywordNode.FirstChild.Value;
        }

        private static string ExtractContentType(XmlDocument coreResultsXml)
        {
            var contentNode = coreResultsXml.SelectSingleNode("/Root/All_Results/Result/contentclass");
            // A missing contentclass node throws here, and empty text maps to an empty string.
            if (string.IsNullOrEmpty(contentNode.InnerText))
                return string.Empty;
            return contentNode.InnerText;
        }

        private static List<string> ExtractRequestedConcepts(XmlDocument coreResultsXml)
        {
            var concepts = new List<string>();
            // Each Concept's text is kept in document order, duplicates included; with no matching
            // nodes the list is empty.
            var conceptNodes = coreResultsXml.SelectNodes("/Root/All_Results/KeywordConcepts/Concept");

            foreach (XmlNode conceptNode in conceptNodes)
            {
                concepts.Add(conceptNode.InnerText);
            }
            return concepts;
        }

        private static bool ExtractStemmingEnabled(XmlDocument coreResultsXml)
        {
            var stemmingNode = coreResultsXml.SelectSingleNode("/Root/All_Results/StemmingEnabled");
            if (stemmingNode != null)
                return stemmingNode.InnerText == true.ToString().ToLower();
            return false;
        }

        public virtual LongitudeIdentifier LongitudeIdentifier
        {
            get
            {
                return m_SharePointState.LongitudeIdentifier;
            }
        }

        public virtual XmlDocument GetXml(XmlElement sharePointItemXmlNavigator)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            // Copies the passed element into a fresh document so the result can be changed without
            // touching the source.
            doc.LoadXml(sharePointItemXmlNavigator.OuterXml);

            return doc;
        }

        /// <summary>
        /// Wraps the original Sharepoint search result (xml string) within Root and All_Results tags if wrapInAllResults is true.
        /// Otherwise, the resulting string is returned without the root element.
        /// 
        /// Also adds a "Result" element with the xml extensions enhanced by Longitude's search. 
        /// </summary>
        /// <param name="wrapInAllResults">If true, the results are wrapped within Root/All_Results/ tags. Otherwise, Root and All_Results are removed from the final xml.</param>
        /// <returns>The results xml enhanced with custom results</returns>
        public XmlDocument ToXML(bool wrapInAllResults)
        {
            XmlDocument doc = null;
            XmlElement resultElement = null;

            // Wrapping imports a deep copy of the stored Result under new Root/All_Results
            // elements; otherwise the stored document is cloned. Either way AppendCustomResults
            // writes into a copy, so repeated ToXML calls don't pile extension elements into
            // m_SharePointState.
            if (wrapInAllResults)
            {
                doc = new XmlDocument {PreserveWhitespace = true};
                var rootElement = doc.CreateElement("Root");
                var allResultsElement = doc.CreateElement("All_Results");
                rootElement.AppendChild(allResultsElement);
                doc.AppendChild(rootElement);

                resultElement =
                    (XmlElement) doc.ImportNode(m_SharePointState.XmlRepresentation.DocumentElement, true);

                allResultsElement.AppendChild(resultElement);
            }
            else
            {
                doc = (XmlDocument) m_SharePointState.XmlRepresentation.Clone();
                resultElement = doc.DocumentElement;
            }
            AppendCustomResults(resultElement);
            Logger.Debug("ToXML", "End, xml = " + doc.OuterXml);

            return doc;
        }

        protected virtual void AppendCustomResults(XmlElement resultElement)
        {
        }
    }
}
