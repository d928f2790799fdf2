/*
 * Holds one named, typed value as a mutable record. QueryRow builds these from data reader columns
 * and copies incoming IPropertyValue instances into them, so the stored Type comes from the source
 * and is never checked against Value.
 */
using System;

namespace RallaRen.LongitudePreviewServices.Search
{
    public class PropertyValue : IPropertyValue
    {
        // Private fields
        private string m_name;
        private object m_Value;
        private Type m_Type;

        public PropertyValue(string propName, Type type, object value)
        {
            m_name = propName;
            m_Type = type;
            m_Value = value;
        }

        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public object Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        public Type Type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }
    }
}
