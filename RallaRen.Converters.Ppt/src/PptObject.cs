using System.Xml;

namespace RallaRen
{
    /// <summary>
    /// A part of the presentation in the conversion tree (document, slide, drawing, paragraph,
    /// run): it is parsed, then written, and finds its owners through Parent.
    /// </summary>
    internal abstract class PptObject
    {
        protected PptObject m_parent;

        public PptObject Parent
        {
            get { return m_parent; }
            set { m_parent = value; }
        }

        /// <summary>The nearest owner of type T, or null.</summary>
        public T GetParent<T>() where T : PptObject
        {
            for (PptObject owner = m_parent; owner != null; owner = owner.m_parent)
            {
                if (owner is T)
                {
                    return (T)owner;
                }
            }
            return null;
        }

        public abstract void Parse();

        public abstract void Write(XmlWriter xmlWriter);
    }

    /// <summary>A drawing of a slide: a shape, text box, picture, table or group, with its place and z-order.</summary>
    internal abstract class DrawingObject : PptObject
    {
        protected long m_zIndex;

        public virtual PptObjectAnchor Anchor { get; set; }

        public long ZIndex
        {
            get { return m_zIndex; }
            set { m_zIndex = value; }
        }
    }
}
