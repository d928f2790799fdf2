/*
 * Tree node shared by the document objects: each keeps a parent link, an ordered child list and a
 * string attribute map. Text children carrying a "bidi-index" attribute are placed in ascending
 * bidi order, and all other children are appended. Write walks the children depth-first, while
 * GetAncestor and GetChild search up or down by type.
 */
using System;
using System.Collections.Generic;
using DocumentFormat.OpenXml;

namespace RallaRen.DocumentAssembly.Engine.Objects
{
    /// <summary>
    /// This is the base class for all document objects.
    /// The parser will contain the structure and methods needed
    /// to convert it to openXML
    /// </summary>
    internal class BaseObject
    {
        protected BaseObject m_parent;
        protected List<BaseObject> m_children = new List<BaseObject>();
        protected Dictionary<String, String> m_attributes = new Dictionary<String, String>();
        
        /// <summary>
        /// The setter replaces the whole map, so the node shares whatever dictionary is passed in.
        /// </summary>
        public Dictionary<string, string> Attributes
        {
            get
            {
                return m_attributes;
            }
            set
            {
                m_attributes = value;
            }
        }

        public virtual void AddChildren(BaseObject child)
        {
            // The parent link is set before placement, so GetAncestor works from the child at
            // once.
            child.m_parent = this;

            //order text children by bidi index for rtl detection
            if(child.Attributes.ContainsKey("bidi-index") && child is TextObject)
            {
                insertChild(child);
            }
            else
            {
                m_children.Add(child);
            }
        }

        /// <summary>
        /// Scans linearly for the first child whose bidi index is not lower; ties go before
        /// existing equal entries. Example: with indexes 1,3,5, a new 3 stops at position 1, ahead
        /// of the old 3.
        /// </summary>
        private void insertChild(BaseObject child)
        {
            int index = 0;
            int childBidiIndex = getBaseObjectBidiIndex(child);
            while(index < m_children.Count && childBidiIndex > getBaseObjectBidiIndex(m_children[index]))
            {
                index++;
            }
            m_children.Insert(index, child);
        }
        private int getBaseObjectBidiIndex(BaseObject child)
        {
            int bidiIndex = 0;
            if (child.Attributes.ContainsKey("bidi-index"))
            {
                // A missing or unparsable value leaves 0, so such children sort first.
                int.TryParse(child.Attributes["bidi-index"], out bidiIndex);
            }
            return bidiIndex;
        }

        /// <summary>
        /// Skips bidi ordering; the index must lie within 0..Count, or List.Insert throws.
        /// </summary>
        public virtual void AddChildren(BaseObject child, int index)
        {
            child.m_parent = this;
            m_children.Insert(index, child);
        }


        public T GetAncestor<T>() where T : BaseObject
        {
            // The search starts at the parent, so this node itself never matches; it returns null
            // when no ancestor is of type T.
            BaseObject parent = m_parent;
            while (parent != null && !(parent is T))
                parent = parent.Parent;
            
            return (T)parent;

        }

        public T GetChild<T>() where T : BaseObject
        {
            // Only direct children are checked; the first match wins, else null.
            foreach (BaseObject c in m_children)
            {
                if (c is T)
                    return (T)c;
            }
            return default(T);

        }

        public BaseObject Parent
        {
            get
            {
                return m_parent;
            }
            set
            {
                m_parent = value;
            }
        }

        public List<BaseObject> Children
        {
            get
            {
                return m_children;
            }
        }

        public virtual void Write(DocumentExportContext ctx, OpenXmlElement xmlElement)
        {
            // Every child writes into the same parent element, in list order.
            foreach (BaseObject child in Children)
                child.Write(ctx, xmlElement);
        }

        /// <summary>
        /// Provides an approximation of the height of an object based on layout content
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public virtual double GetLayoutHeight(DocumentExportContext ctx)
        {
            return 0;
        }
    }
}
