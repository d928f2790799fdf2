/*
 * Holds one result row as property values keyed by name, compared case-insensitively under the
 * invariant culture, so "Rank" and "rank" are one key. A row is filled either from every column of
 * an IDataReader's current record or one value at a time through Add. Both paths store new
 * PropertyValue objects and throw on a repeated name.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace RallaRen.LongitudePreviewServices.Search
{
    public class QueryRow
    {
        private const int MaxRank = 1000;

        private Dictionary<string, PropertyValue> m_PropertyValues;

        public QueryRow()
        {
            m_PropertyValues = new Dictionary<string, PropertyValue>(StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Reads only the reader's current record, so the caller must already have advanced the
        /// reader onto a row.
        /// </summary>
        public QueryRow(IDataReader reader)
        {
            m_PropertyValues = new Dictionary<string, PropertyValue>(StringComparer.InvariantCultureIgnoreCase);
            FillProperties(reader);
        }

        private void FillProperties(IDataReader reader)
        {
            for (var i = 0; i < reader.FieldCount; i++)
            {
                string propertyName = reader.GetName(i);
                Type propertytype = reader.GetFieldType(i);
                object propertyvalue = reader.GetValue(i);

                if (propertyvalue != null)
                {
                    // A column named rank, in any letter case, is capped at MaxRank: a value of
                    // 1500 is stored as 1000, while 800 is kept as read.
                    if ((String.Compare(propertyName, "rank", true) == 0) && (MaxRank < (long)propertyvalue))            
                        propertyvalue = MaxRank;
                }

                m_PropertyValues.Add(propertyName, new PropertyValue(propertyName, propertytype, propertyvalue));
            }
        }

        public IEnumerable<PropertyValue> GetValues()
        {
            foreach (var pv in m_PropertyValues.Values)
            {
                yield return pv;
            }
        }

        public PropertyValue GetValue(string propertyName)
        {
            // The dictionary indexer throws KeyNotFoundException for an unknown name, so call
            // HaveProperty first when a column may be absent.
            return m_PropertyValues[propertyName];
        }

        public bool HaveProperty(string propertyName)
        {
            return m_PropertyValues.ContainsKey(propertyName);
        }

        public void Add(IPropertyValue pv)
        {
            if (m_PropertyValues.ContainsKey(pv.Name))
            {
                throw new ApplicationException(string.Format("Already contains '{0}' in the row", pv.Name));
            }
            // Copies the name, type and value into a new PropertyValue rather than keeping the
            // caller's object.
            m_PropertyValues.Add(pv.Name, new PropertyValue(pv.Name, pv.Type, pv.Value));
        }
    }
}
