using RallaRen.LayoutEngine;
using System.Xml;

namespace RallaRen 
{
    /// <summary>
    /// Represents font reasource which existed on the page
    /// </summary>
    class FontResource 
    {
        /// <summary>
        /// Set once in the constructor and never changed afterwards.
        /// </summary>
        private string m_key;

        /// <summary>
        /// Gets the key of the font resource.
        /// </summary>
        public string Key 
        {
            get { return m_key; }
        }

        /// <summary>
        /// Initializes a new instance of FontResource class.
        /// </summary>
        public FontResource(string key)
        {
            m_key = key;
        }

        /// <summary>
        /// Writes the resource to stream.
        /// </summary>
        /// <param name="xmlWriter">Output writer.</param>
        public void Write(XmlWriter xmlWriter)
        {
            // All output for this font comes from the key alone; ResourcesUtil turns it into the
            // description, so the key must be one that helper can resolve.
            ResourcesUtil.WriteFontReasourceFromKey(m_key, xmlWriter);
        }
    }
}
