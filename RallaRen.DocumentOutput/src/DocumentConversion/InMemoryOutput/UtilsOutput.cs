/*
 * Small XML helpers: removing elements by tag name, writing one empty fixed-document element to a
 * stream, and replacing one control character in attribute values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;

namespace RallaRen.DocumentConversion.InMemoryOutput
{
    public static class UtilsOutput
    {
        public static void RemoveNodeTypes(this XmlDocument xmlDoc, string nodeType, Func<XmlNode, bool> condition = null)
        {
            // The live node list is copied before any removal, so deleting nodes cannot skip
            // matches. With no condition, every element with that name is removed.
            xmlDoc.GetElementsByTagName(nodeType).Cast<XmlNode>().ToList().ForEach(node =>
            {
                if ((condition != null && condition(node)) || condition == null)
                    if (node.ParentNode != null)
                        node.ParentNode.RemoveChild(node);
            });
        }

        public static void WriteFixedDocumentXmlFragment(string elementName, Dictionary<string, string> attributes,
            Stream outStream)
        {
            var settings = new XmlWriterSettings
            {
                ConformanceLevel = ConformanceLevel.Fragment
            };

            var writer = XmlWriter.Create(outStream, settings);

            // The xmlns value itself is ignored, and the key is removed from the caller's
            // dictionary. Reusing the same dictionary therefore yields an element without the
            // namespace.
            if (attributes.ContainsKey("xmlns"))
            {
                writer.WriteStartElement(elementName, GlobalConstants.FixedDocumentNamespace);
                attributes.Remove("xmlns");
            }
            else
                writer.WriteStartElement(elementName);

            foreach (var att in attributes)
                writer.WriteAttributeString(att.Key, ReplaceHexadecimalValues(att.Value));

            writer.WriteEndElement();
            writer.Flush();
            writer.Close();
        }

        public static string ReplaceHexadecimalValues(string value)
        {
            // Character code 0x0007 becomes a space, since XML 1.0 does not allow it and XmlWriter
            // rejects it by default.
            if (!string.IsNullOrEmpty(value) && value.Contains((char)0x0007))
            {
                return value.Replace((char)0x0007, ' ');
            }

            return value;
        }
    }
}
