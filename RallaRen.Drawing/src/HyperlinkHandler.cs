using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;

namespace RallaRen
{
    /// <summary>
    /// Base class for the per-format hyperlink handlers. Subclasses fill the protected href and key
    /// fields. The two write methods emit one of these fields as an "href" attribute and skip it
    /// when it is empty. Process does nothing unless a subclass overrides it.
    /// </summary>
    public abstract class HyperlinkHandler
    {
        protected string _hyperlinkKey = string.Empty;
        protected string _href = string.Empty;
        protected bool _isExternalDestination;

        public void WriteHrefAttribute(XmlWriter xmlWriter)
        {
            if (!string.IsNullOrEmpty(_href))
            {
                xmlWriter.WriteAttributeString("href", _href);
            }
        }

        public void WriteHrefAttributeAsKey(XmlWriter xmlWriter)
        {
            if (!string.IsNullOrEmpty(_hyperlinkKey))
            {
                xmlWriter.WriteAttributeString("href", _hyperlinkKey);
            }
        }

        public virtual void Process(HyperlinkOnClick hyperlinkOnClick, IDocumentResourceHandler resourceHandler)
        {
        }
    }
}
