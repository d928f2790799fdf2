using System.Collections.Generic;
using System.Xml;
using DocumentFormat.OpenXml;
using RallaRen.LayoutEngine;

namespace RallaRen
{
    /// <summary>
    /// Collects the resources of a Word document while its body is written (fonts, hyperlinks,
    /// headers and footers) and writes them into the flow document's resources element. Each key is
    /// kept once, in the order first added.
    /// </summary>
    internal class DocXResourceHandler : IDocxResourceHandler
    {
        private readonly List<string> m_fontKeys = new List<string>();
        private readonly List<string> m_hyperlinks = new List<string>();
        private readonly List<KeyValuePair<string, OpenXmlElement>> m_headersAndFooters = new List<KeyValuePair<string, OpenXmlElement>>();

        public void AddFont(string key)
        {
            if (!m_fontKeys.Contains(key))
                m_fontKeys.Add(key);
        }

        public void AddHyperlink(string hyperlinkKey)
        {
            if (!m_hyperlinks.Contains(hyperlinkKey))
                m_hyperlinks.Add(hyperlinkKey);
        }

        /// <summary>
        /// Registers a header or footer part's content under its relationship id, which the section
        /// names in its header-/footer- attributes.
        /// </summary>
        public void AddHeaderOrFooter(string id, OpenXmlElement content)
        {
            if (!m_headersAndFooters.Exists(hf => hf.Key == id))
                m_headersAndFooters.Add(new KeyValuePair<string, OpenXmlElement>(id, content));
        }

        public void Write(XmlWriter xmlWriter, DocXContentHandler contentHandler)
        {
            // Headers and footers go first: writing them can add fonts and hyperlinks.
            foreach (KeyValuePair<string, OpenXmlElement> headerOrFooter in m_headersAndFooters)
            {
                // The part is prepared as the body was: properties extracted, styles expanded, cascaded.
                OpenXmlElement content = headerOrFooter.Value;
                contentHandler.ExtractProperties(content);
                contentHandler.ExpandStyle(content);
                contentHandler.CascadeTableProperties(content, WordDocument.InitTable());
                contentHandler.CascadeParaProperties(content, contentHandler.Document.InitParagraph());
                contentHandler.CascadeRunProperties(content, contentHandler.Document.InitRunCache());

                xmlWriter.WriteStartElement("header-footer-resource");
                xmlWriter.WriteAttributeString("key", headerOrFooter.Key);
                if (contentHandler.WriteBody(content, xmlWriter))
                    xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
            }
            foreach (string fontKey in m_fontKeys)
                ResourcesUtil.WriteFontReasourceFromKey(fontKey, xmlWriter);
            foreach (string hyperlinkKey in m_hyperlinks)
                ResourcesUtil.WriteHyperlinkFromString(hyperlinkKey, xmlWriter);
        }
    }
}
