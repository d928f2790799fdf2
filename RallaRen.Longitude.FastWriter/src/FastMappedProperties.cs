using System;
using System.Collections.Generic;
using System.IO;

namespace RallaRen.Longitude.FastWriter {
    /// <summary>
    /// Ordered list of crawled-property mappings for one document. FastXmlWriter writes them in
    /// insertion order, one CrawledProperty element per entry.
    /// </summary>
    public class FastMappedProperties {
        /// <summary>
        /// Each entry identifies the property either by name (PropertyId stays 0) or by numeric id
        /// (PropertyName is null). It carries its value either as a string or as a stream, never
        /// both.
        /// </summary>
        internal class FastMappedPropertyInfo {
            public FastMappedPropertyInfo(Guid propertySet, string propertyName, string propertyValue, int varType) {
                this.PropertySet = propertySet;
                this.PropertyName = propertyName;
                this.PropertyId = 0;
                this.PropertyValue = propertyValue;
                this.PropertyVarType = varType;
            }

            /// <summary>
            /// Id-based entry. Persist writes only the propertyName attribute, never PropertyId, so
            /// the output for this entry has no name.
            /// </summary>
            public FastMappedPropertyInfo(Guid propertySet, int propertyId, string propertyValue, int varType) {
                this.PropertySet = propertySet;
                this.PropertyName = null;
                this.PropertyId = propertyId;
                this.PropertyValue = propertyValue;
                this.PropertyVarType = varType;
            }

            /// <summary>
            /// Stream-valued entry, with PropertyValue left null. Persist reads and disposes the
            /// stream, so the caller gives up ownership and the stream is read only once.
            /// </summary>
            public FastMappedPropertyInfo(Guid propertySet, string propertyName, Stream propertyValue, int varType) {
                this.PropertySet = propertySet;
                this.PropertyName = propertyName;
                this.PropertyId = 0;
                this.PropertyValueStream = propertyValue;
                this.PropertyVarType = varType;
            }
            public Guid PropertySet { get; private set; }
            public int PropertyId { get; private set; }
            public string PropertyName { get; private set; }
            public string PropertyValue { get; private set; }
            public int PropertyVarType { get; private set; }
            public Stream PropertyValueStream { get; private set; }
        }

        /// <summary>
        /// Duplicates are not merged: adding the same set and name twice yields two elements in the
        /// output.
        /// </summary>
        private List<FastMappedPropertyInfo> m_Mappings = new List<FastMappedPropertyInfo>();

        internal List<FastMappedPropertyInfo> Mappings {
            get {
                return this.m_Mappings;
            }
            set {
                this.m_Mappings = value;
            }
        }

        /// <summary>
        /// Adds a FAST Crawled property mapping. This method is used in the presence of an Adaptor such as an Outside-In SDK Adaptor
        /// </summary>
        /// <param name="propertySet">The Guid of the Property set</param>
        /// <param name="propertyName">The Name of the property</param>
        /// <param name="propertyValue">The value of the property</param>
        /// <param name="varType">The data type for the property</param>
        public void AddCrawledPropertyMapping(Guid propertySet, string propertyName, string propertyValue, int varType) {
            this.m_Mappings.Add(new FastMappedPropertyInfo(propertySet, propertyName, propertyValue, varType));
        }

        /// <summary>
        /// Adds a FAST Crawled property mapping. This method is used in the presence of an Adaptor such as an Outside-In SDK Adaptor
        /// </summary>
        /// <param name="propertySet">The Guid of the Property set</param>
        /// <param name="propertyId">The Id of the property</param>
        /// <param name="propertyValue">The value of the property</param>
        /// <param name="varType">The data type for the property</param>
        public void AddCrawledPropertyMapping(Guid propertySet, int propertyId, string propertyValue, int varType) {
            this.m_Mappings.Add(new FastMappedPropertyInfo(propertySet, propertyId, propertyValue, varType));
        }

        /// <summary>
        /// Adds a FAST Crawled property mapping. This method is used in the presence of an Adaptor such as an Outside-In SDK Adaptor
        /// </summary>
        /// <param name="propertySet">The Guid of the Property set</param>
        /// <param name="propertyName">The Name of the property</param>
        /// <param name="propertyValue">The Stream which contains the value of the property</param>
        /// <param name="varType">The data type for the property</param>
        public void AddCrawledPropertyMapping(Guid propertySet, string propertyName, Stream propertyValue, int varType) {
            this.m_Mappings.Add(new FastMappedPropertyInfo(propertySet, propertyName, propertyValue, varType));
        }

    }
}
