/*
 * Builds an id-keyed table of DocXStyle wrappers from a styles part and serves lookups on it.
 * Styles are wrapped in document order, and each reads its parent from the table as it is built.
 * RemoveInheritance later flattens every entry; since each entry flattens its parent first, the
 * table's iteration order does not matter.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Collections;
using System.Linq;

namespace RallaRen
{
    internal class DocXStyleCollection : Styles
    {
        public Hashtable m_styles;

        private DocDefaults m_docDefaults;

        public DocDefaults DocDefault
        {
            get
            {
                return m_docDefaults;
            }
        }

        public DocXStyleCollection(Styles styles)
        {
            m_styles = new Hashtable();
            if (styles.Descendants<DocDefaults>().Count() > 0)
            {
                m_docDefaults = styles.Descendants<DocDefaults>().First();
            }
            // Only direct children whose type is exactly Style are wrapped. When two styles share
            // an id, the first is kept, though the later one is still constructed.
            foreach (OpenXmlElement item in styles)
            {
                if (item is DocDefaults || item.GetType() != typeof(Style))
                {
                    continue;
                }
                DocXStyle docXStyle = new DocXStyle((Style)item, m_docDefaults, this);
                if (!m_styles.Contains(((Style)item).StyleId.Value))
                {
                    m_styles.Add(((Style)item).StyleId.Value, docXStyle);
                }
            }
        }

        public void RemoveInheritance()
        {
            foreach (object value in m_styles.Values)
            {
                ((DocXStyle)value).RemoveInheritance();
            }
        }

        /// <summary>
        /// Looks up the same id-keyed table, so the argument is matched against style ids.
        /// </summary>
        public DocXStyle GetStyleByName(string name)
        {
            if (!m_styles.ContainsKey(name))
            {
                return null;
            }
            return m_styles[name] as DocXStyle;
        }

        public DocXStyle GetStyleByID(string styleID)
        {
            if (styleID == null)
            {
                return null;
            }
            if (m_styles.ContainsKey(styleID))
            {
                return (DocXStyle)m_styles[styleID];
            }
            return null;
        }
    }
}
