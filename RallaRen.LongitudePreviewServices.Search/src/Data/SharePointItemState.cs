/*
 * Holds the identity of one search result, read either from a Result XML document or from a
 * QueryRow: its URL, Longitude identifier, content class and, on the XML path, a copy of the
 * Result fragment. The static ReadSimpleResult and ReadArrayResult helpers pull typed values from
 * XPath locations, and EnhancedItem uses them too.
 */
using System.Xml.XPath;

namespace RallaRen.LongitudePreviewServices.Search.Data
{
    using System;
    using System.Collections.Generic;
    using System.Xml;

    /// <summary>
    /// Retrieve information about SharePoint item from query result raw XML fragment.
    /// </summary>
    public sealed class SharePointItemState
    {
        private string m_Url;
        private LongitudeIdentifier m_LongitudeIdentifier;
        private string m_ContentClass; 
        private XmlDocument m_XmlRepresentation;

        /// <summary>
        /// Reads the identifier from the caller's document, then works on a clone, so deleting
        /// LongitudeResults leaves the caller's XML intact. Only the first LongitudeResults is
        /// removed, so later serialization adds one fresh copy. A missing /Result/url throws, and
        /// ContentClass stays unset on this path.
        /// </summary>
        public SharePointItemState(XmlDocument xmlRepresentation)
        {
            string uniqueIdXZString = ReadSimpleResult<string>(xmlRepresentation, "/Result/longitudeidentifier");
            this.m_LongitudeIdentifier = LongitudeIdentifier.FromString(uniqueIdXZString);
            this.m_XmlRepresentation = (XmlDocument)xmlRepresentation.Clone();
            XPathNavigator fnavigator = this.m_XmlRepresentation.CreateNavigator();
            XPathNodeIterator selector = fnavigator.Select("/Result/LongitudeResults");
            if (selector.MoveNext())
                selector.Current.DeleteSelf();

            XPathNavigator urlNavigator = fnavigator.SelectSingleNode("/Result/url");
            m_Url = urlNavigator.Value;
        }

        /// <summary>
        /// Each column is optional: DBNull or null leaves the field null, and a null Url makes
        /// SharePointItemFactory return an InvalidSharePointItem. ContentClass is read only when
        /// the row has the property, and XmlRepresentation stays null on this path.
        /// </summary>
        public SharePointItemState(QueryRow row)
        {
            // Longitude Unique ID must be defined for valid document
            PropertyValue value = row.GetValue("longitudeidentifier");
            if ((!(value.Value is DBNull)) && (value.Value != null))
            {
                this.m_LongitudeIdentifier = LongitudeIdentifier.FromString((string)value.Value);
            }

            value = row.GetValue("path");
            if ((!(value.Value is DBNull)) && (value.Value != null) )
            {
                this.m_Url = (string)value.Value;
            }

            if (row.HaveProperty("ContentClass"))
            {
                value = row.GetValue("ContentClass");
                if ((!(value.Value is DBNull)) && (value.Value != null))
                {
                    this.m_ContentClass = (string)value.Value;
                }
            }
        }

        public string Url { get { return m_Url; } }

        public string ContentClass { get { return m_ContentClass; } }
        
        public LongitudeIdentifier LongitudeIdentifier { get { return m_LongitudeIdentifier; } }

        public XmlDocument XmlRepresentation
        {
            get { return m_XmlRepresentation; }
        }

        /// <summary>
        /// Uses only the first match. A missing node throws ApplicationException, and text that
        /// cannot convert to T, such as an empty string for int, makes Convert.ChangeType throw.
        /// </summary>
        public static T ReadSimpleResult<T>(XmlDocument document, string elementPath)
        {
            XmlNode extensionsElement = document.SelectSingleNode(String.Format("{0}", elementPath));
            if (extensionsElement == null)
            {
                throw new ApplicationException(String.Format("No {0} element found in xml for the document.", elementPath));
            }

            return (T)Convert.ChangeType(extensionsElement.InnerText, typeof(T));
        }

        /// <summary>
        /// Converts each child's text in order. The foreach casts every child to XmlElement, so a
        /// text or comment child fails with InvalidCastException. An element with no children
        /// yields an empty list.
        /// </summary>
        public static List<T> ReadArrayResult<T>(XmlDocument document, string arrayElementPath)
        {
            XmlElement extensionsElement = (XmlElement)document.SelectSingleNode(String.Format("{0}", arrayElementPath));
            if (extensionsElement == null)
            {
                throw new ApplicationException(String.Format("No {0} element found in xml for the document.", arrayElementPath));
            }
            var items = new List<T>();
            foreach (XmlElement subElement in extensionsElement.ChildNodes)
            {
                items.Add((T)Convert.ChangeType(subElement.InnerText,typeof(T)));
            }
            return items;
        }

    }
}
