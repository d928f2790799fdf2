/*
 * Buffers one element's name, attributes and namespace declarations, then writes them to an
 * XmlWriter in two calls. StartTag opens the element and writes each declaration as xmlns:prefix
 * before the attributes, and EndTag closes it. Anything written between the two calls, such as
 * WriteRawData output, lands inside the element.
 */
using System;
using System.Collections.Generic;

using System.Xml;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    /// <summary>
    ///  Class representing a Html element.
    /// </summary>
    public class HtmlTag
    {
        private Dictionary<string, string> m_attributes = new Dictionary<string, string>();
        private Dictionary<string, string> _namespaces = new Dictionary<string, string>();
        private string m_name = "";

        private HtmlTag()
        {

        }
        /// <param name="name"> Name of the html element</param>
        public HtmlTag(string name)
        {
            if (name != null)
            {
                m_name = name;
            }
        }

        /// <summary>
        /// The given dictionary is stored by reference, not copied, so later AddAttribute calls
        /// also change the caller's dictionary.
        /// </summary>
        public HtmlTag(string name, Dictionary<string, string> attributes)
        {
            if (name != null)
            {
                m_name = name;
            }
            if (attributes != null)
            {
                m_attributes = attributes;
            }

        }

        public Dictionary<string, string> Attributes
        {
            get { return m_attributes; }
            set { m_attributes = value; }
        }

        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException when the same attribute name is added twice.
        /// </summary>
        public void AddAttribute(string name, string value)
        {
            Attributes.Add(name, value);
        }

        /// <summary>
        /// Declaring a prefix again replaces its URI.
        /// </summary>
        public void AddNamespaceDeclaration(string localNs, string nsUrl)
        {
            _namespaces[localNs] = nsUrl;
        }

        public void StartTag(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(Name);

            foreach (var ns in _namespaces)
            {
                xmlWriter.WriteAttributeString("xmlns", ns.Key, null, ns.Value);
            }

            foreach (string attr in m_attributes.Keys)
            {
                // Write attribute with namespace prefix e.g. xlink:href
                if (attr.Contains(":"))
                {
                    var parts = attr.Split(':');
                    xmlWriter.WriteAttributeString(parts[1], _namespaces[parts[0]], m_attributes[attr]);
                }
                else
                {                    
                    xmlWriter.WriteAttributeString(attr, m_attributes[attr]);
                }
            }
        }

        public void EndTag(XmlWriter xmlWriter)
        {
            // Always writes an explicit closing tag, so an empty element becomes "<x></x>" and
            // never "<x />".
            xmlWriter.WriteFullEndElement();
        }

        public void WriteRawData(XmlWriter xmlWriter , string data)
        {
            // The data is written unescaped, so markup characters in it pass through as markup.
            xmlWriter.WriteRaw(data);
        }

    }
}
