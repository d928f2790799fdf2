/*
 * Stores string attributes by name for a layout object. Reads return empty, false or 0 for missing
 * names instead of throwing. Writes either add or replace a value, or only replace an existing
 * one. The same map can be written to an XmlWriter as attributes, one name at a time or all at
 * once.
 */
using System.Collections.Generic;
using System.Xml;

namespace RallaRen.LayoutEngine
{
    public class Properties
    {
        Dictionary<string, string> _properties = new Dictionary<string, string>(10);

        public Properties()
        {
            
        }

        /// <summary>
        /// Keeps a reference to the caller's dictionary, so later changes through either reference
        /// are seen by both.
        /// </summary>
        public Properties(Dictionary<string, string> properties)
        {
            _properties = properties;
        }

        public Dictionary<string, string> GetProperties { get { return _properties; } }
        /// <summary>
        /// Adds or overwrites, so setting a name twice keeps only the last value.
        /// </summary>
        public void AddNewProperty(string name, string value)
        {
            if (_properties.ContainsKey(name))
            {
                _properties[name] = value;
            }
            else
            {
                _properties.Add(name, value);
            }
        }

        /// <summary>
        /// Returns false without writing when the name is absent, which lets callers fall back to
        /// another object's value.
        /// </summary>
        public bool WriteProperty(string name, XmlWriter pen)
        {
            if (_properties.Count == 0 || !_properties.ContainsKey(name))
            {
                return false;
            }

            pen.WriteAttributeString(name, _properties[name]);
            return true;
        }

        /// <summary>
        /// Every key comes from the map itself, so each WriteProperty call succeeds and all keys
        /// except "xmlns" are written.
        /// </summary>
        public void WriteAllProperties(XmlWriter pen)
        {
            foreach (string prop in _properties.Keys)
            {
                if(prop == "xmlns")
                {
                    continue;
                }
                if (!WriteProperty(prop, pen))
                {
                    return;
                }
            }
        }

        public string GetProperty(string name)
        {
            if (!_properties.ContainsKey(name))
            {
                return string.Empty;
            }
            return _properties[name];
        }

        /// <summary>
        /// A missing name returns the default; a present value goes through Convert.ToBoolean,
        /// which throws FormatException for text other than "true" or "false" in any case.
        /// </summary>
        public bool GetPropertyAsBoolean(string name, bool defaultValue = false)
        {
            if (!_properties.ContainsKey(name))
            {
                return defaultValue;
            }
            return System.Convert.ToBoolean(_properties[name]);
        }

        /// <summary>
        /// A missing name returns 0; a present value is parsed with the current culture's number
        /// format.
        /// </summary>
        public float GetPropertyAsSingle(string name)
        {
            if (!_properties.ContainsKey(name))
            {
                return 0;
            }
            return System.Convert.ToSingle(_properties[name]);
        }

        /// <summary>
        /// Unlike AddNewProperty, this does nothing when the name is absent.
        /// </summary>
        public void ModifyPropertyValue(string name, string newValue)
        {
            if (_properties.ContainsKey(name))
            {
                _properties[name] = newValue;
            }
        }
    }
}
