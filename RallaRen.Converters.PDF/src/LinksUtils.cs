using System;
using System.Collections.Generic;
using System.Text;

using RallaRen.DocumentConversion.InMemoryOutput;

namespace RallaRen
{
    class LinksUtils
    {
        private const string EXTERNAL_HYPERLINK = "external";
        private const string INTERNAL_HYPERLINK = "internal";
        private const string HYPERLINK_RESOURCE = "hyperlink-resource";

        private const string DEFAULT_PROTOCOL = "http://";
        private const string WWW = "www.";
        private const string MAILTO = "mailto:";

        public static int? HandlePlainTextAsHyperlink(string text, Document document, ResourcesHandler resourcesHandler, int pageIndex)
        {
            int? result = null;
            if (RegexUtils.IsValidUrl(text))
            {
                result = LinksUtils.HandleExternalHyperlink(document, resourcesHandler, text, pageIndex);
            }
            else if (RegexUtils.IsValidEmail(text.Trim()))
            {
                text = text.Trim();

                StringBuilder sb = new StringBuilder();
                if (!text.StartsWith(MAILTO))
                {
                    sb.Append(MAILTO);
                }
                sb.Append(text);
                result = LinksUtils.HandleExternalHyperlink(document, resourcesHandler, sb.ToString(), pageIndex);
            }
            else if (text.StartsWith(WWW))
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(DEFAULT_PROTOCOL);
                sb.Append(text.Trim());
                if (Uri.IsWellFormedUriString(sb.ToString(), UriKind.Absolute))
                {
                    result = LinksUtils.HandleExternalHyperlink(document, resourcesHandler, sb.ToString(), pageIndex);
                }
            }

            return result;
        }

        public static int? HandleInternalHyperlink(Document document, ResourcesHandler resourcesHandler, string destination, int pageIndex)
        {
            if (string.IsNullOrEmpty(destination))
            {
                return null;
            }

            StringBuilder key = StringUtils.GetHyperlinkKey(destination, INTERNAL_HYPERLINK);
            Dictionary<string, string> attributes = StringUtils.GetHyperlinkResourceAttributes(destination, INTERNAL_HYPERLINK, key);
            int resourceKey = resourcesHandler.GetOrCreateResourceKey(key.ToString());
            document.AddNewResource(resourceKey.ToString(), ResourceType.Hyperlink, HYPERLINK_RESOURCE, attributes);
            // A page lists each resource key at most once, even when the same link appears several
            // times on it.
            if (!resourcesHandler.PageResourceIds[pageIndex].Contains(resourceKey))
            {
                resourcesHandler.PageResourceIds_Add(pageIndex, resourceKey);
            }

            return resourceKey;
        }

        private static int? HandleExternalHyperlink(Document document, ResourcesHandler resourcesHandler, string textUri, int pageIndex)
        {
            if (string.IsNullOrEmpty(textUri))
            {
                return null;
            }

            // The key and attributes are built from the value returned by CleanEndingPunctuation,
            // not from the raw text.
            textUri = RegexUtils.CleanEndingPunctuation(textUri);
            StringBuilder key = StringUtils.GetHyperlinkKey(textUri, EXTERNAL_HYPERLINK);
            Dictionary<string, string> attributes = StringUtils.GetHyperlinkResourceAttributes(textUri, EXTERNAL_HYPERLINK, key);

            int resourceKey = resourcesHandler.GetOrCreateResourceKey(key.ToString());
            document.AddNewResource(resourceKey.ToString(), ResourceType.Hyperlink, HYPERLINK_RESOURCE, attributes);
            if (!resourcesHandler.PageResourceIds[pageIndex].Contains(resourceKey))
            {
                resourcesHandler.PageResourceIds_Add(pageIndex, resourceKey);
            }

            return resourceKey;
        }
    }
}
