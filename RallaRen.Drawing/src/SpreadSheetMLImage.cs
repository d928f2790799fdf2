/*
 * Converts a spreadsheet drawing that holds a picture into output by handing the work to a
 * DrawingML picture object. Convert must run before Draw. It builds the picture, fits it to the
 * group transforms, records its size, offset and drawing id, and passes any click hyperlink to the
 * handler. Draw then writes the position attributes and lets the picture write itself.
 * GetTransformGroupList supplies the group transforms by walking up through spreadsheet group
 * shapes, innermost first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Packaging;
using System.Xml;
using System.Xml.Linq;
using System.Diagnostics;
using System.Drawing;

using DocumentFormat.OpenXml;

using RallaRen.DocumentConversion.Output;
using RallaRen.DocumentConversion.Output.Xml;

using X = DocumentFormat.OpenXml.Drawing.Spreadsheet;
using A = DocumentFormat.OpenXml.Drawing;

using RallaRen.OpenXmlDrawingShapes;

namespace RallaRen
{
    internal class SpreadSheetMLImage : DrawingElementBase
    {
        /// <summary>
        /// Set by Convert and left null when the root element does not yield a DrawingML picture;
        /// Draw checks it, so calling Draw before Convert writes nothing.
        /// </summary>
        protected DrawingMLPicture m_picture;

        public SpreadSheetMLImage(OpenXmlElement _rootDrawingElement, IHostDocumentContentHandler _foreignDocumentHandler)
            : base(_rootDrawingElement, _foreignDocumentHandler)
        {
            // With no host handler the hyperlink handler stays unset, and the hyperlink steps in
            // Convert and in the attribute writer are then skipped.
            if (_foreignDocumentHandler != null)
            {
                HyperlinkHandler = _foreignDocumentHandler.HyperlinkHandler;
            }
        }

        #region Public methods

        /// <summary>
        /// Group transforms must be collected before the picture is adjusted to them. An invalid
        /// picture leaves the bounds and Id unset.
        /// </summary>
        public override void Convert()
        {
            InitializeGroupProperties(RootDrawingElement);

            // The as-cast turns any result that is not a picture into null, which the next check
            // treats like an invalid picture.
            m_picture = DrawingMLElement.Create(RootDrawingElement, m_foreignDocumentHandler) as DrawingMLPicture;
            if (m_picture == null || !m_picture.IsValid)
            {
                return;
            }

            // Passes a zero as the first argument together with the group transform list, and this
            // must come before the picture's own Convert.
            m_picture.AdjustToGroup(0.0f, m_grpPrLst);

            m_picture.Convert();

            if (m_picture.NonVisualShapeProperties != null)
            {
                if (m_picture.NonVisualShapeProperties.HasHyperlink && HyperlinkHandler != null)
                {
                    // HyperlinkHandler comes only from the host handler, so it is null when the
                    // host handler is null.
                    HyperlinkHandler.Process(m_picture.NonVisualShapeProperties.HyperlinkOnClick, ForeignDocumentHandler.ResourcesHandler);
                }
            }

            // The box starts at the origin and carries only the size, while the offset goes to
            // Anchor. For example, a 200 by 100 picture at 50, 30 gives box 0, 0, 200, 100 and
            // anchor 50, 30.
            BoundingBox = new RectangleF(0, 0, m_picture.Width, m_picture.Height);
            Anchor = new PointF(m_picture.OffsetX, m_picture.OffsetY);

            // Takes the first non-visual picture properties in document order anywhere under the
            // root; when there are none, Id keeps its previous value.
            X.NonVisualPictureProperties NvPicPr = RootDrawingElement.Descendants<X.NonVisualPictureProperties>().FirstOrDefault();

            if (NvPicPr != null)
            {
                Id = NvPicPr.NonVisualDrawingProperties.Id;
            }
        }

        public override void Draw(XmlWriter pen)
        {
            // Guards the same way as Convert, so an unconverted or invalid instance writes
            // nothing.
            if (m_picture == null || !m_picture.IsValid)
            {
                return;
            }
            // The attributes are built before the picture writes its content.
            WriteDrawingAttributes();

            m_picture.Draw(pen);
        }

        #endregion

        #region Overridden Methods

        protected override A.TransformGroup GetTransformGroup(OpenXmlElement groupShape)
        {
            // The type comparison is exact, so only a spreadsheet group shape qualifies, and a
            // null result ends the upward walk in GetTransformGroupList.
            if (groupShape.GetType() != typeof(X.GroupShape))
            {
                return null;
            }

            // Descendants searches the whole subtree, and First takes the earliest match in
            // document order, then the earliest transform group inside it.
            var groupShapeProperties = groupShape.Descendants<X.GroupShapeProperties>();

            if (groupShapeProperties.Count() != 0)
            {
                var transformGroups = groupShapeProperties.First().Descendants<A.TransformGroup>();

                if (transformGroups.Count() != 0)
                {
                    return transformGroups.First();
                }
            }

            return null;
        }

        /// <summary>
        /// Walks up from the parent and collects the innermost group first. It stops at the first
        /// ancestor that is not a spreadsheet group shape.
        /// </summary>
        protected override List<A.TransformGroup> GetTransformGroupList(OpenXmlElement drawing)
        {
            List<A.TransformGroup> transformGroup = new List<A.TransformGroup>();

            // Starts at the parent, so the drawing's own transform is never included. For example,
            // a picture in group B inside group A yields B then A, and a picture directly under a
            // non-group yields an empty list.
            OpenXmlElement OOGroupShape = drawing.Parent;

            while (OOGroupShape != null)
            {
                A.TransformGroup tGroup = GetTransformGroup(OOGroupShape);

                if (tGroup == null)
                {
                    break;
                }

                transformGroup.Add(tGroup);

                OOGroupShape = OOGroupShape.Parent;
            }

            return transformGroup;
        }

        #endregion

        #region Attributes

        /// <summary>
        /// Builds the attribute element in memory and exposes it as a reader, rewound to the start,
        /// for the base class to consume.
        /// </summary>
        private void WriteDrawingAttributes()
        {
            // The stream is not disposed here because the reader stored at the end keeps reading
            // from it.
            MemoryStream ms = new MemoryStream();

            XmlWriter pen = DrawingWriter.CreateXmlWriter(ms);
            pen.WriteStartElement("drawing-attributes");

            pen.WriteAttributeString("pos", "absolute");

            // Invariant culture keeps a dot as the decimal separator whatever the thread locale,
            // so 12.5 is never written as 12,5.
            pen.WriteAttributeString("x", m_picture.OffsetX.ToString(System.Globalization.CultureInfo.InvariantCulture));
            pen.WriteAttributeString("y", m_picture.OffsetY.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // The rotation centre is half the size. For example, width 200 gives center-x 100.
            pen.WriteAttributeString("center-x", (m_picture.Width / 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
            pen.WriteAttributeString("center-y", (m_picture.Height / 2).ToString(System.Globalization.CultureInfo.InvariantCulture));

            pen.WriteAttributeString("rot", m_picture.Rotation.ToString(System.Globalization.CultureInfo.InvariantCulture));
            pen.WriteAttributeString("dml-id", m_picture.ShapeName);

            if (m_picture.NonVisualShapeProperties != null)
            {
                if (m_picture.NonVisualShapeProperties.HasHyperlink && HyperlinkHandler != null)
                {
                    // Written under the same conditions that made Convert process the hyperlink.
                    HyperlinkHandler.WriteHrefAttributeAsKey(pen);
                }
            }

            pen.WriteEndElement();
            // Flushing pushes the buffered element into the stream; without it the reader could
            // see incomplete XML.
            pen.Flush();

            // Rewinding is required because writing left the position at the end, where the reader
            // would find nothing.
            ms.Seek(0, System.IO.SeekOrigin.Begin);
            m_drawingAttributes = XmlReader.Create(ms);
        }

        #endregion
    }
}
