/*
 * Base of the converter tree: each converter wraps one Open XML element, keeps a parent link and
 * an ordered child list, and by default converts and then writes its children in that order.
 * Children are built from elements by dispatching on their type and inherit the parent's content
 * handler when they have none. A converter can search upward for an ancestor converter of an exact
 * type or for the nearest element of a type. Subclasses clear m_valid when they are handed the
 * wrong kind of element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


using A = DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml;
using RallaRen.DocumentConversion;
using System.Xml;


namespace RallaRen
{
    internal class PptXObjectConverter : IPptXObjectConverter
    {
        protected IPptXObjectConverter m_parent;
        protected OpenXmlElement m_element;
        /// <summary>
        /// Running id base for drawing objects created under this converter; AddChildren shows how
        /// it advances.
        /// </summary>
        protected Int64 m_drawingObjectIdCounter = 0;
        protected PptXContentHandler m_pptxContentHandler;
        protected A.FontReference m_fontReference;

        public PptXContentHandler ContentHandler
        {
            get { return m_pptxContentHandler; }
            set { m_pptxContentHandler = value; }
        }

        /// <summary>
        /// Children in insertion order, which is the order in which Convert and Write visit them.
        /// </summary>
        protected List<IPptXObjectConverter> m_children = new List<IPptXObjectConverter>();
        protected bool m_valid = true;

        public PptXObjectConverter(OpenXmlElement element, IPptXObjectConverter parent)
        {
            m_element = element;
            m_parent = parent;
        }

        public virtual void AddChildren(OpenXmlElement child)
        {
            // Elements of a type not listed below are ignored and get no converter.
            OpenXmlElementType type = OpenXmlUtil.GetElementType(child);
            switch (type)
            {
                case OpenXmlElementType.Paragraph:
                    {
                        AddChildren(new ParagraphConverter(child, this));
                        break;
                    }
                case OpenXmlElementType.Field:
                    {
                        AddChildren(new FieldConverter(child, this));
                        break;
                    }
                case OpenXmlElementType.GraphicFrame:
                    {
                        // A graphic frame or a group receives the current counter, and the counter
                        // then moves past it by its number of direct child elements. With the
                        // counter at 0, a group with 3 child elements gets 0 and the next one gets
                        // 3. Shapes, pictures and connection shapes take the current value without
                        // advancing it.
                        AddChildren(new GraphicFrameConverter(child, m_drawingObjectIdCounter, this));
                        m_drawingObjectIdCounter += child.Elements().Count();
                    }
                    break;
                case OpenXmlElementType.GroupShape:
                    {
                        AddChildren(new GroupShapeConverter(child, m_drawingObjectIdCounter, this));
                        m_drawingObjectIdCounter += child.Elements().Count();
                    }
                    break;
                case OpenXmlElementType.Run:
                    {
                        AddChildren(new RunConverter(child, this));
                    }
                    break;
                case OpenXmlElementType.LineBreak:
                    {
                        AddChildren(new LineBreakConverter(child, this));
                    }
                    break;
                case OpenXmlElementType.Shape:
                case OpenXmlElementType.Picture:
                case OpenXmlElementType.ConnectionShape:
                    {
                        AddChildren(new ShapeConverter(child, m_drawingObjectIdCounter, this));
                    }
                    break;
                case OpenXmlElementType.Slide:
                    {
                        AddChildren(new SlideConverter(child, this));
                    }
                    break;
                case OpenXmlElementType.Table:
                    {
                        AddChildren(new TableConverter(child, this));
                    }
                    break;
                case OpenXmlElementType.TableRow:
                    {
                        AddChildren(new TableRowConverter(child, this));
                    }
                    break;
                case OpenXmlElementType.TableCell:
                    {
                        // Table cells created here get an empty size.
                        AddChildren(new TableCellConverter(child, new System.Drawing.SizeF(), this));
                    }
                    break;
                case OpenXmlElementType.PresentationTextBody:
                    {
                        AddChildren(new TextBodyConverter(child, false, this));
                        break;
                    }
                case OpenXmlElementType.DrawingTextBody:
                    {
                        AddChildren(new TextBodyConverter(child, false, this));
                        break;
                    }
            }
        }

        public virtual void AddChildren(IPptXObjectConverter child)
        {
            // The child must derive from PptXObjectConverter, or the casts below throw. A handler
            // the child already has is kept; only a child without one inherits this converter's
            // handler.
            child.Parent = this as IPptXObjectConverter;
            if(((PptXObjectConverter)child).ContentHandler == null)
                ((PptXObjectConverter)child).ContentHandler = this.ContentHandler;
            m_children.Add(child);
        }

        public IPptXObjectConverter Parent
        {
            get { return m_parent; }
            set { m_parent = value; }
        }

        public List<IPptXObjectConverter> Children
        {
            get { return m_children;}
        }

        public T GetParent<T> ()where T:PptXObjectConverter
        {
            IPptXObjectConverter parent = m_parent;
            while (parent != null)
            {
                // The match is on the exact runtime type, so a subclass of T is not found. The
                // search starts at the parent, not at this converter, and returns null when no
                // ancestor matches.
                if (parent.GetType() == typeof(T))
                {
                    return (T)parent;
                }
                parent = parent.Parent;
            }
            return null;
        }

        /// <summary>
        /// The element of type T that this converter or the nearest converter above it converts
        /// (the slide, the presentation...), or null.
        /// </summary>
        protected T Find<T>() where T : OpenXmlElement
        {
            // Unlike GetParent, this starts at this converter itself and uses a type test, so
            // elements of types derived from T also match.
            for (IPptXObjectConverter converter = this; converter != null; converter = converter.Parent)
            {
                if (converter.OpenXmlElement is T)
                {
                    return (T)converter.OpenXmlElement;
                }
            }
            return null;
        }

        public OpenXmlElement OpenXmlElement
        {
            get { return m_element; }
        }

        public bool Valid
        {
            get { return m_valid; }
        }

        public virtual void Convert()
        {
            foreach (IPptXObjectConverter child in m_children)
            {
                // Run children get this converter's handler before converting, replacing any they
                // had; other children keep their own.
                if (child is RunConverter)
                    ((RunConverter)child).ContentHandler = m_pptxContentHandler;
                child.Convert();
            }
        }

        public virtual void Write(XmlWriter xmlWriter)
        {
            foreach (IPptXObjectConverter child in m_children)
            {
                child.Write(xmlWriter);
            }
        }

    }
}
