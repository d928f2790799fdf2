/*
 * LayoutPart holds a mutable position, size and target page number for placed output.
 * InlineLayoutPart adds the inline metrics, the XmlObject that produced the part and a bidi index.
 * It also flags the first part created in each LayoutPartContainer and has helpers that match text
 * against font and hyperlink resources. DrawingLayoutPart writes a DrawingObject as nested drawing
 * elements. It derives the part's position from the object's attributes and stores it back as a
 * translation transform, both when the part is created and again each time it is written.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;
using RallaRen.DocumentConversion;

namespace RallaRen.LayoutEngine
{
    class DrawingLayoutPart : InlineLayoutPart
    {
        /// <summary>
        /// GeneratingObject is set before ParsePosition because ParsePosition reads the drawing
        /// from it.
        /// </summary>
        public DrawingLayoutPart(InlineMetrics inlineMetrics, SizeF size, DrawingObject generatingObject, LayoutPartContainer container)
            : base(inlineMetrics, size, container)
        {
            GeneratingObject = generatingObject;
            ParsePosition();
        }

        public override void WriteXml(XmlWriter pen, Resources res)
        {
            pen.WriteStartElement("drawing");
            // Parsing again at write time makes the transform match the Position of a relatively
            // placed drawing as it is now. The old transform is removed first, so the repeated
            // Dictionary.Add does not hit a duplicate key.
            ParsePosition();
            WriteDrawingData((DrawingObject)GeneratingObject, pen);
            pen.WriteEndElement();
        }

        /// <summary>
        /// Attributes go first because XmlWriter accepts attributes only before any content of the
        /// open element. A drawing with Data writes that data and ignores its children. One without
        /// Data writes each non-null child recursively as a nested drawing element, to any depth.
        /// </summary>
        private static void WriteDrawingData(DrawingObject drawingObj, XmlWriter pen)
        {
            foreach (KeyValuePair<string, string> kvp in drawingObj.Attributes)
            {
                pen.WriteAttributeString(kvp.Key, kvp.Value);
            }

            if (drawingObj.Data == null)
            {
                foreach (DrawingObject child in drawingObj.Children)
                {
                    if (child != null)
                    {
                        pen.WriteStartElement("drawing");
                        WriteDrawingData(child, pen);
                        pen.WriteEndElement();
                    }
                }
                return;
            }

            // WriteRaw does no escaping, so Data has to be well-formed markup for the output to
            // stay valid XML.
            pen.WriteRaw(drawingObj.Data);
        }

        /// <summary>
        /// Only the exact, case-sensitive wrap values "top-and-bottom" and "square" count as
        /// floating; a missing wrap attribute means not floating.
        /// </summary>
        public override bool IsFloatingContent
        {
            get
            {
                DrawingObject drawing = (DrawingObject)this.GeneratingObject;
                if (drawing.Attributes.ContainsKey("wrap"))
                {
                    string wrap = drawing.Attributes["wrap"];
                    return wrap == "top-and-bottom" || wrap == "square";
                }
                return false;
            }
        }

        /// <summary>
        /// Overlayed requires not floating, so a part never reports both.
        /// </summary>
        public override bool IsOverlayedContent
        {
            get
            {
                return (((DrawingObject)this.GeneratingObject).IsAbsolutePositioned && !this.IsFloatingContent);
            }
        }

        /// <summary>
        /// For a relatively placed drawing, a coordinate that is still 0 is taken from the x or y
        /// attribute (invariant culture, 0 if unparsable), and a non-zero one is kept. Example:
        /// Position (0, 0) with x="12.5" and y="30" gives Position (12.5, 30) and transform "1, 0,
        /// 0, 1, 12.5, 30". An absolutely positioned drawing copies its X and Y into Position and
        /// keeps its attributes.
        /// </summary>
        private void ParsePosition()
        {
            DrawingObject drawing = (DrawingObject)this.GeneratingObject;
            if (!drawing.IsAbsolutePositioned)
            {
                if (drawing.Attributes.ContainsKey("transform"))
                {
                    drawing.Attributes.Remove("transform");
                }

                if (this.Position.X == 0)
                {
                    float val = 0;
                    if (drawing.Attributes.ContainsKey("x"))
                    {
                        this.Position.X = float.TryParse(drawing.Attributes["x"], NumberStyles.Float, CultureInfo.InvariantCulture, out val) ? val : 0;
                    }
                }
                if (this.Position.Y == 0)
                {
                    float val = 0;
                    if (drawing.Attributes.ContainsKey("y"))
                    {
                        this.Position.Y = float.TryParse(drawing.Attributes["y"], NumberStyles.Float, CultureInfo.InvariantCulture, out val) ? val : 0;
                    }
                }

                drawing.Attributes.Add("transform", string.Format(CultureInfo.InvariantCulture, "1, 0, 0, 1, {0}, {1}", Position.X, Position.Y));
            }
            else
            {
                this.Position = new PointF(drawing.X, drawing.Y);
            }
        }
    }

    /// <summary>
    /// Base for parts laid out within a line; each subclass serializes itself through WriteXml with
    /// access to the document's resources.
    /// </summary>
    abstract class InlineLayoutPart : LayoutPart
    {
        private LayoutPartContainer _container;
        private XmlObject m_generatingObject;
        private InlineMetrics m_inlineMetrics;
        public abstract void WriteXml(XmlWriter pen, Resources res);
        /// <summary>
        /// Stays -1 until a value is assigned through BidiIndex.
        /// </summary>
        protected int m_bidiIndex = -1;

        public InlineLayoutPart(InlineMetrics inlineMetrics, System.Drawing.SizeF size, LayoutPartContainer container)
            : base(size)
        {
            m_inlineMetrics = inlineMetrics;
            this.Container = container;
            this.TrackContainer(container);
        }

        public InlineLayoutPart(InlineMetrics inlineMetrics, System.Drawing.PointF position, System.Drawing.SizeF size, LayoutPartContainer container)
            : base(position, size)
        {
            m_inlineMetrics = inlineMetrics;
            this.Container = container;
            this.TrackContainer(container);
        }

        public LayoutPartContainer Container
        {
            get { return _container; }
            set
            {
                _container = value;
                TrackContainer(value);
            }
        }
        public bool IsFirstContainerElement { get; protected set; }

        public InlineMetrics InlineMetrics
        {
            get { return m_inlineMetrics; }
        }

        public XmlObject GeneratingObject
        {
            get { return m_generatingObject; }
            set { m_generatingObject = value; }
        }

        public int BidiIndex
        {
            get { return m_bidiIndex; }
            set { m_bidiIndex = value; }
        }

        public virtual bool IsFloatingContent { get { return false; } }

        public virtual bool IsOverlayedContent { get { return false; } }

        /// <summary>
        /// p must be a FontResource; the match is an exact key comparison.
        /// </summary>
        protected bool MatchFontResourceKey(FontResource fr, XmlObject p)
        {
            return (p as FontResource).Key == fr.Key;
        }

        /// <summary>
        /// Resource keys have the form val|target. Example: href "a" matches key "a|b", but never
        /// matches a key without '|', since that key splits into fewer than two parts.
        /// </summary>
        protected bool MatchFirstPartOfResourceKey(String objHref, String resourceKey)
        {
            String[] items = resourceKey.Split('|');
            if (items.Length > 1 && objHref == items[0])
            {
                return true;
            }
            return false;
        }

        protected bool IsOfType(XmlObject p, Type type)
        {
            return p.GetType() == type;
        }

        /// <summary>
        /// Returns false when the text has no href or p is not a HyperlinkResource; otherwise the
        /// href is compared with the part of the resource key before the first '|'.
        /// </summary>
        protected bool MatchHyperlinkReference(Text obj, XmlObject p)
        {
            string objHref = obj.Properties.GetProperty("href");
            if (String.IsNullOrEmpty(objHref))
                return false;
            if (!(p is HyperlinkResource))
                return false;
            HyperlinkResource hr = (p as HyperlinkResource);
            string key = hr.Properties.GetProperty("key");
            return MatchFirstPartOfResourceKey(objHref, key);
        }

        /// <summary>
        /// The first part attached to a container marks it as having elements and flags itself as
        /// first. Later parts find HasElements already true and keep IsFirstContainerElement false.
        /// A null container is ignored, and assigning Container runs this check for the new
        /// container.
        /// </summary>
        private void TrackContainer(LayoutPartContainer container)
        {
            if (container == null)
                return;
            if (!container.HasElements)
            {
                container.HasElements = true;
                IsFirstContainerElement = true;
            }
        }
    }

    /// <summary>
    /// Base of every layout part: where it goes, how big it is and which page it is written to.
    /// </summary>
    abstract class LayoutPart
    {
        private int m_currentPageNumber;

        /// <summary>
        /// Public fields rather than properties, so callers can change Position.X or Size.Width in
        /// place on the part itself.
        /// </summary>
        public PointF Position;
        public SizeF Size;

        /// <summary>
        /// Without a position, Position starts at (0, 0), which DrawingLayoutPart.ParsePosition
        /// treats as not yet set.
        /// </summary>
        public LayoutPart(SizeF size)
        {
            Size = size;
        }

        public LayoutPart(PointF position, SizeF size)
        {
            Position = position;
            Size = size;
        }

        /// <summary>
        /// Gets or sets the number of the page where this layout part will be written.
        /// </summary>
        public int CurrentPageNumber
        {
            get
            {
                return m_currentPageNumber;
            }
            set
            {
                m_currentPageNumber = value;
            }
        }
    }
}
