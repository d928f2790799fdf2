/*
 * Abstract base of the output nodes. It keeps the attribute dictionary, the parent link, the flip
 * flags and a size, and it offers key checks and lookups on the attributes plus style helpers that
 * pass them on. Write is left to each subclass.
 */
using System.Collections.Generic;
using System.Xml;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    /// <summary>
    /// Basic class of any HTML converter engine's nodes.
    /// </summary>
    public abstract class HtmlElement
    {
        #region Constructors
        /// <summary>
        /// Leaves the attribute dictionary null, so every key check answers false.
        /// </summary>
        protected HtmlElement()
        {
            ElementId = 0;
        }
        protected HtmlElement(Dictionary<string, string> attributes, HtmlElement parent)
        {
            // The dictionary is kept as the same instance, not copied.
            m_attributes = attributes;
            m_parent = parent;
        }
        #endregion

        protected Dictionary<string, string> m_attributes;
        protected bool m_flipX;
        protected bool m_flipY;
        protected double m_height;
        protected HtmlElement m_parent;
        protected double m_width;

        public bool FlipX
        {
            get
            {
                return m_flipX;
            }
        }

        public bool FlipY
        {
            get
            {
                return m_flipY;
            }
        }

        public HtmlElement Parent
        {
            get
            {
                return m_parent;
            }
        }

        public double Width
        {
            get
            {
                return m_width;
            }
            set
            {
                m_width = value;
            }
        }

        public double Height
        {
            get
            {
                return m_height;
            }
            set
            {
                m_height = value;
            }
        }

        public int ElementId { get; set; }

        /// <summary>
        /// Walks up from the parent, not from this element, and returns the nearest ancestor of
        /// type T, or null if there is none.
        /// </summary>
        public T GetAncestor<T>() where T : HtmlElement
        {
            HtmlElement parent = m_parent;
            while (parent != null && !(parent is T))
            {
                parent = parent.Parent;
            }
            return parent as T;
        }
        /// <summary>
        /// Returns false rather than throwing when there are no attributes.
        /// </summary>
        internal bool CheckAttributeKey(string key)
        {
            if (m_attributes == null)
                return false;

            return m_attributes.ContainsKey(key);
            
        }

        /// <summary>
        /// Indexes the dictionary directly, so callers check the key first; a missing key throws
        /// KeyNotFoundException.
        /// </summary>
        internal string GetAttributeValue(string key)
        {
            return m_attributes[key];

        }

        protected string MarginInfoToString( int defaultValue )
        {
            return XmlWriterHelper.MarginInfoToString( m_attributes, defaultValue );
        }

        protected string BorderInfoToString()
        {
            return XmlWriterHelper.BorderInfoToString( m_attributes );
        }

        protected string DimensionsToString()
        {
            return XmlWriterHelper.DimensionsToString( m_attributes );
        }

        protected void WriteMissingElementPlaceholder( XmlWriter xmlWriter, string name )
        {
            XmlWriterHelper.WriteMissingElementPlaceholder( xmlWriter, m_attributes, name ); 
        }

        public abstract void Write(XmlWriter xmlWriter, HtmlRenderingContext hctx);
    }
}
