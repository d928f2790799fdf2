/*
 * Turns a hyperlink into the inherited href and key fields and registers the key with a resource
 * handler. The hyperlink can come from a click element, resolved through the document part's
 * hyperlink relationships, or from a raw href string. Both paths strip a leading "#" and then
 * build the key as the href plus "|external" or "|internal". The document part is fetched once, in
 * the constructor.
 */
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;

namespace RallaRen
{
    public class DocxHyperlinkHandler : HyperlinkHandler
    {
        private MainDocumentPart _documentPart;
        private IHostDocumentContentHandler _hostDocumentContentHandler;

        public DocxHyperlinkHandler(IHostDocumentContentHandler hostDocumentContentHandler)
        {
            _hostDocumentContentHandler = hostDocumentContentHandler;
            // The click overload looks up its hyperlink relationships in this part.
            _documentPart = hostDocumentContentHandler.GetDocumentPart();
        }

        public void ProcessHyperlinkAndAddAsResource(HyperlinkOnClick hyperlinkOnClick, IDocumentResourceHandler contentHandler)
        {
            if (!string.IsNullOrEmpty(hyperlinkOnClick.Id))
            {
                // If no relationship matches or it has no Uri, uriString stays empty and
                // isExternal stays false, so MakeHyperlinkKey changes nothing.
                var hyperlinkRelation = _documentPart.HyperlinkRelationships.FirstOrDefault(p => p.Id == hyperlinkOnClick.Id);
                bool isExternal=false;
                string uriString=string.Empty;
                if(hyperlinkRelation !=null && hyperlinkRelation.Uri !=null)
                {
                    isExternal=hyperlinkRelation.IsExternal;
                    uriString=hyperlinkRelation.Uri.OriginalString;
                }
                SanitizeHref(ref uriString);

                MakeHyperlinkKey(isExternal, uriString);

                if (!string.IsNullOrEmpty(_hyperlinkKey))
                {
                    contentHandler.AddHyperlink(_hyperlinkKey);
                }

                _href = uriString;
            }
        }

        public void ProcessHyperlinkAndAddAsResource(string href, IDocumentResourceHandler contentHandler)
        {
            if (string.IsNullOrEmpty(href))
            {
                return;
            }
            SanitizeHref(ref href);

            bool isExternal = false;
            var hrefUri = new Uri(href, UriKind.RelativeOrAbsolute);
            // An absolute URI, a rooted path or a path with an extension counts as external. For
            // example, "#Intro" is stripped to "Intro", which is relative and has no extension, so
            // its key is "Intro|internal". "report.docx" counts as external.
            isExternal = IsExternalReference(href, hrefUri) ? true : false;

            MakeHyperlinkKey(isExternal, href);

            if (!string.IsNullOrEmpty(_hyperlinkKey))
            {
                contentHandler.AddHyperlink(_hyperlinkKey);
            }
            _href = href;
        }

        /// <summary>
        /// Only one leading "#" is removed.
        /// </summary>
        private void SanitizeHref(ref string href)
        {
            if (href.StartsWith("#"))
            {
                href = href.Substring(1);
            }
        }

        private bool IsExternalReference(string href, Uri uri)
        {
            if (uri.IsAbsoluteUri || System.IO.Path.IsPathRooted(href) || System.IO.Path.HasExtension(href))
            {
                return true;
            }
            return false;
        }

        private void MakeHyperlinkKey(bool isExternalDestination, string href)
        {
            // An empty href leaves _hyperlinkKey as it was.
            if (string.IsNullOrEmpty(href))
            {
                return;
            }

            _hyperlinkKey = href;

            if (isExternalDestination)
            {
                _hyperlinkKey += "|external";
            }
            else
            {
                _hyperlinkKey += "|internal";
            }
        }
    }
}
