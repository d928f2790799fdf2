/*
 * Holds an XML string property that has a default value. The setter turns null or empty input back
 * into the default. The serialization check returns true only when the current value differs from
 * the default as XML. The comparison reads both strings with XmlReaders that skip comments,
 * processing instructions and whitespace, and walks them node by node. Formatting differences
 * don't count, but any change in node type, name, value or attribute does.
 */
using System.IO;
using System.Xml;

namespace RallaRen.Longitude.WebParts.Business
{
    internal class SerializedXmlProperty
    {
        private string m_DefaultValue;
        private string m_Value;

        public SerializedXmlProperty(string defaultValue)
        {
            m_DefaultValue = defaultValue;
            m_Value = m_DefaultValue;
        }

        public string GetterImplementation()
        {
            return m_Value;
        }

        public void SetterImplementation(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                m_Value = m_DefaultValue;
            }
            else
            {
                m_Value = value;
            }
        }

        /// <summary>
        /// Returns false whenever the value equals the default as XML, for example after the setter
        /// received an empty string.
        /// </summary>
        public bool ShouldSerializeImplementation()
        {
            return !AreXmlPropertyValuesTheSame(m_Value, m_DefaultValue);
        }

        private static bool AreXmlPropertyValuesTheSame(string value1, string value2)
        {
            if (value1 == null && value2 == null)
            {
                return true;
            }

            if (value1 == null || value2 == null)
            {
                return false;
            }

            // If either value is malformed XML, XmlReader.Read throws XmlException, and nothing
            // here catches it.
            XmlReaderSettings xrs = new XmlReaderSettings();
            xrs.IgnoreComments = true;
            xrs.IgnoreProcessingInstructions = true;
            xrs.IgnoreWhitespace = true;

            using (XmlReader xr1 = XmlReader.Create(new StringReader(value1), xrs),
                xr2 = XmlReader.Create(new StringReader(value2), xrs))
            {
                // Both readers advance in lockstep, and the loop stops as soon as either one runs
                // out; the check after the loop then catches documents of different length.
                bool moreNodes1 = xr1.Read();
                bool moreNodes2 = xr2.Read();
                while (moreNodes1 && moreNodes2)
                {
                    // If the 2 nodes aren't the same, return false.
                    if (xr1.NodeType != xr2.NodeType ||
                        xr1.Name != xr2.Name ||
                        xr1.Value != xr2.Value ||
                        xr1.AttributeCount != xr2.AttributeCount)
                    {
                        return false;
                    }

                    // Compare the attributes of the 2 nodes position by position.
                    for (int i = 0; i < xr1.AttributeCount; i++)
                    {
                        // Attributes are matched by index, so the same attributes in another
                        // order, x="1" y="2" against y="2" x="1", count as different.
                        xr1.MoveToAttribute(i);
                        xr2.MoveToAttribute(i);

                        if (xr1.Name != xr2.Name || xr1.Value != xr2.Value)
                        {
                            return false;
                        }
                    }

                    if (xr1.AttributeCount > 0)
                    {
                        // MoveToAttribute(...) moves the reader to the attribute node so move back to element.
                        xr1.MoveToElement();
                        xr2.MoveToElement();
                    }

                    moreNodes1 = xr1.Read();
                    moreNodes2 = xr2.Read();
                }

                // We've made it to the end so if one thinks there are more nodes and the other doesn't, then they aren't the same.
                    if (moreNodes1 != moreNodes2)
                    {
                        return false;
                    }
            }

            return true;
        }
    }
}
