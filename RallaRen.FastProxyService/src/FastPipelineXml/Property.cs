/*
 * Returns a document's value for one logical property that may be stored under several crawled
 * properties, trying each mapping in the order it was added. Each mapping pairs a property-set
 * GUID with either a name or a numeric id. GetValue scans the XML's CrawledProperty elements for
 * each mapping and returns the first non-empty match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace RallaRen.FastProxyService.FastPipelineXml
{
    public class Property
    {
        /// <summary>
        /// Order matters: earlier mappings take priority over later ones in GetValue.
        /// </summary>
        private List<PropertyInfo> m_Mappings = new List<PropertyInfo>();

        #region Public interface

        public void AddCrawledPropertyMapping(Guid propertySet, string propertyName)
        {
            m_Mappings.Add(new PropertyInfo(propertySet, propertyName));
        }

        public void AddCrawledPropertyMapping(Guid propertySet, int propertyId)
        {
            m_Mappings.Add(new PropertyInfo(propertySet, propertyId));
        }

       

        /// <summary>
        /// Returns null when there are no mappings or no mapping yields a non-empty value; an empty
        /// match moves on to the next mapping rather than returning "".
        /// </summary>
        public string GetValue(XDocument doc)
        {
            foreach (var mapping in m_Mappings)
            {
                var result = ReadPropertyValueAsString(doc, mapping.PropertySet, mapping.PropertyName, mapping.PropertyId);
                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }
            }
            return null;
        }
        #endregion

        #region Private implementation

        private static string ReadPropertyValueAsString(XDocument doc, Guid propertySet, string propertyName, int propertyId)
        {
            // An element matches when its propertySet attribute parses to the same GUID and either
            // its propertyName equals the name or its propertyId text equals the id's decimal
            // string. A name-based mapping carries id 0, so it also matches an element of that set
            // with propertyId "0". The element's text of the first match is returned, or null.
            return doc.Descendants("CrawledProperty").Where(cp => ( new Guid(cp.Attribute("propertySet").Value).Equals(propertySet)) && ((cp.Attribute("propertyName") != null && (cp.Attribute("propertyName").Value == propertyName)) || (cp.Attribute("propertyId") != null && (cp.Attribute("propertyId").Value == propertyId.ToString())))).Select(cp => cp.Value).FirstOrDefault();
        }


        #endregion
        private class PropertyInfo
        {
            /// <summary>
            /// Name-based mapping; the id is set to 0 and is still compared by the lookup.
            /// </summary>
            public PropertyInfo(Guid propertySet, string propertyName)
            {
                PropertySet = propertySet;
                PropertyName = propertyName;
                PropertyId = 0;
            }

            /// <summary>
            /// Id-based mapping; the null name never equals an attribute value, so only the id can
            /// match.
            /// </summary>
            public PropertyInfo(Guid propertySet, int propertyId)
            {
                PropertySet = propertySet;
                PropertyName = null;
                PropertyId = propertyId;
            }

            public Guid PropertySet { get; private set; }
            public int PropertyId { get; private set; }
            public string PropertyName { get; private set; }
        }
    }
}
