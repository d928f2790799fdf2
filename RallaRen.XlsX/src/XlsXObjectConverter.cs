using System;
using System.Collections.Generic;
using System.Text;
using DocumentFormat.OpenXml;
using System.Xml;

namespace RallaRen
{
    /// <summary>
    /// Base converter for XLSX format. A converter is made with several object converters.
    /// </summary>
    internal class XlsXObjectConverter : IXlsXObjectConverter
    {
        protected IXlsXObjectConverter m_parent = null;
        protected OpenXmlElement m_element = null;
        protected List<IXlsXObjectConverter> m_children = new List<IXlsXObjectConverter>();
        protected bool m_valid = true;

        /// <summary>
        /// Constructor
        /// </summary>
        public XlsXObjectConverter(OpenXmlElement element)
        {
            m_element = element;
        }

        /// <summary>
        /// Add an element to add to the current conversion
        /// </summary>
        public virtual void AddChildren(OpenXmlElement child)
        {
            // Element types not listed here are dropped silently with no converter and no error.
            switch (XlsXUtil.GetElementType(child))
            {
                case OpenXmlElementType.LineBreak: AddChildren(new BreakConverter(child)); break;
                case OpenXmlElementType.Paragraph: AddChildren(new ParagraphConverter(child)); break;
                case OpenXmlElementType.Run: AddChildren(new RunConverter(child)); break;
                case OpenXmlElementType.Row: AddChildren(new RowConverter(child)); break;
                case OpenXmlElementType.Cell: AddChildren(new CellConverter(child)); break;
                case OpenXmlElementType.TextBody: AddChildren(new TextBodyConverter(child)); break;
                case OpenXmlElementType.SheetData: AddChildren(new SheetDataConverter(child)); break;
                case OpenXmlElementType.OneCellAnchor:
                // One-cell and two-cell anchors share a single converter.
                case OpenXmlElementType.TwoCellAnchor: AddChildren(new CellAnchorConverter(child)); break;
                case OpenXmlElementType.Worksheet: AddChildren(new WorksheetConverter(child)); break;
                case OpenXmlElementType.OleObj: AddChildren(new OleObjConverter(child)); break;
            }
        }

        /// <summary>
        /// Child list
        /// </summary>
        public List<IXlsXObjectConverter> Children
        {
            get
            {
                return m_children;
            }
        }

        /// <summary>
        /// Add a child elemen
        /// </summary>
        public virtual void AddChildren(IXlsXObjectConverter child)
        {
            // The parent link is set before adding, so GetResources and GetParent work from the
            // child as soon as it is attached.
            child.Parent = this;
            m_children.Add(child);
        }

        /// <summary>
        /// Validity information. False if the conversion detect an issue
        /// </summary>
        public bool Valid
        {
            get
            {
                return m_valid;
            }
        }

        /// <summary>
        /// Convert and write information
        /// </summary>
        public virtual void ConvertAndWrite(System.Xml.XmlWriter pen)
        {
            // Convert converts the children and Write writes them inside this node, so each child
            // is converted and written once.
            Convert();
            Write(pen);
        }

        /// <summary>
        /// Same as the single-argument overload; converters that use the sheet info list
        /// override it.
        /// </summary>
        public virtual void ConvertAndWrite(System.Xml.XmlWriter pen, List<SpreadSheetInfo> spreadSheetInfoList)
        {
            Convert();
            Write(pen);
        }

        /// <summary>
        /// Void
        /// </summary>
        public virtual void Convert()
        {
            foreach (IXlsXObjectConverter converter in m_children)
            {
                converter.Convert();
            }
        }

        /// <summary>
        /// Convert and write
        /// </summary>
        public virtual void Write(XmlWriter xmlWriter)
        {
            foreach (IXlsXObjectConverter converter in m_children)
            {
                converter.Write(xmlWriter);
            }
        }

        /// <summary>
        /// Return conversion resources
        /// </summary>
        public virtual XlsXResources GetResources()
        {
            // Only the root has no parent. Resources come from the first ancestor that overrides
            // this method, or null if none does.
            if (m_parent == null)
            {
                return null;
            }
            else
            {
                return m_parent.GetResources();
            }
        }

        /// <summary>
        /// Accessor
        /// </summary>
        public IXlsXObjectConverter Parent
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

        /// <summary>
        /// Get a parent with a type
        /// </summary>
        public T GetParent<T>() where T : XlsXObjectConverter
        {
            IXlsXObjectConverter current = m_parent;
            while (current != null)
            {
                // The type must match exactly, so an ancestor of a type derived from T is skipped.
                if (current.GetType() == typeof(T))
                {
                    return (T)current;
                }

                current = current.Parent;

            }

            // Null means no ancestor has exactly type T.
            return null;
        }

        /// <summary>
        /// Accessor
        /// </summary>
        public OpenXmlElement OpenXmlElementBase
        {
            get
            {
                return m_element;
            }
        }
    }
}
