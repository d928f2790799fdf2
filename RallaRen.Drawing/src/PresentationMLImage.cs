using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Presentation;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;
using PresentationMlGraphicFrame = DocumentFormat.OpenXml.Presentation.GraphicFrame;
using PresentationMlGroupShape = DocumentFormat.OpenXml.Presentation.GroupShape;
using PresentationMlGroupShapeProperties = DocumentFormat.OpenXml.Presentation.GroupShapeProperties;
using Table = DocumentFormat.OpenXml.Drawing.Table;
using TransformGroup = DocumentFormat.OpenXml.Drawing.TransformGroup;
namespace RallaRen
{
    /// <summary>
    /// Represents image from a PresentationML document in the DrawingML form.
    /// </summary>
    internal class PresentationMLImage : DrawingElementBase
    {
        /// <summary>
        /// Shape contained in the element.
        /// </summary>
        private OpenXmlDrawingShapes.DrawingMLPicture m_picture;

        private bool m_isInDiagram;
        /// <summary>
        /// Initializes a new instance of the PresentationMLImage class.
        /// </summary>
        /// <param name="_rootDrawingElement">
        /// Root drawing element, which will be encapsulated in this group shape.
        /// </param>
        /// <param name="picture"> DrawingML picture object.</param>
        /// <param name="_foreignDocumentHandler">
        /// Handler for the document content in the foreign document format. It manages external resources and
        /// raw foreign content.
        /// </param>
        public PresentationMLImage(OpenXmlElement _rootDrawingElement, OpenXmlDrawingShapes.DrawingMLPicture picture, IHostDocumentContentHandler _foreignDocumentHandler, bool isInDiagram)
            : base(_rootDrawingElement, _foreignDocumentHandler)
        {
            // Reads the handler from the document handler, so that argument must not be null.
            HyperlinkHandler = _foreignDocumentHandler.HyperlinkHandler;
            m_isInDiagram = isInDiagram;
            // When no picture is passed one is built from the root element; if the result is not a
            // picture, m_picture is null and Convert and Draw do nothing.
            m_picture = picture != null ? picture : OpenXmlDrawingShapes.DrawingMLElement.Create(_rootDrawingElement, _foreignDocumentHandler) as OpenXmlDrawingShapes.DrawingMLPicture;
        }

        #region IDrawingElement Members

        /// <summary>
        /// Convert the OpenXML drawing element into low-level drawing XML description accepted by the conversion
        /// engine.
        /// </summary>
        public override void Convert()
        {
            // Group properties are set up before the validity check, so they exist even when the
            // picture is skipped.
            InitializeGroupProperties(RootDrawingElement);

            if (m_picture == null || m_picture.IsValid == false)
            {
                return;
            }

            // The group adjustment must come before Convert so that the picture is converted with
            // group-relative position and size.
            m_picture.AdjustToGroup(0, m_grpPrLst);
            m_picture.Convert();

            if (m_picture.NonVisualShapeProperties != null && m_picture.NonVisualShapeProperties.HasHyperlink)
            {
                HyperlinkHandler.Process(m_picture.NonVisualShapeProperties.HyperlinkOnClick, ForeignDocumentHandler.ResourcesHandler);
            }

            // Remember the bounding box. Here we will use also the extended width and height as the crop rectangle
            // can be outside the actual boundaries of the image.

            float width = m_picture.Width;
            // When a clip path exists its size replaces the picture size, because the crop area
            // can extend past the image.
            if (m_picture.ClipPath != null)
            {
                width = m_picture.ClipPath.Width;
            }

            float height = m_picture.Height;
            if (m_picture.ClipPath != null)
            {
                height = m_picture.ClipPath.Height;
            }

            // The box is anchored at 0,0; the position itself is written through the drawing
            // attributes.
            BoundingBox = new RectangleF(0, 0, width, height);
        }

        /// <summary>
        /// Draw element content.
        /// </summary>
        /// <param name="pen">
        /// XmlWriter object to which the drawing XML description of the drawing element will be written.
        /// </param>
        public override void Draw(System.Xml.XmlWriter pen)
        {
            if (m_picture == null ||
                m_picture.IsValid == false)
            {
                return;
            }

            // Inside a diagram the attributes go straight onto the current element of the pen;
            // otherwise they are built as a separate drawing-attributes document.
            if (m_isInDiagram)
            {
                WriteDrawingAttributes(pen);
            }
            else
            {
                WriteDrawingAttributes();
            }

            m_picture.Draw(pen);
        }

        /// <summary>
        /// Gets the transform group XML element of a PresentationML GroupShape element.
        /// </summary>
        /// <param name="groupShape">GroupShape element from which to extract the TransformGroup element.</param>
        /// <returns>Extracted PresentationML TransformGroup element.</returns>
        /// <remarks>
        /// If the specified element is not a GroupShape element, this method will return null. If the specified element
        /// is a GroupShape, but if it does not define a XfrmGroup element, this method will return null.
        /// </remarks>
        protected override TransformGroup GetTransformGroup(OpenXmlElement groupShape)
        {
            if (groupShape.GetType() != typeof(PresentationMlGroupShape))
            {
                return null;
            }

            TransformGroup xfrmGroup = null;
            var groupShapePropertiesQuery =
                from sp in groupShape.Descendants<PresentationMlGroupShapeProperties>()
                select sp;

            if (groupShapePropertiesQuery.Count() != 0)
            {
                var xfrmGroupElementQuery =
                    from xfrmgrp in groupShapePropertiesQuery.First().Descendants<TransformGroup>()
                    select xfrmgrp;
                if (xfrmGroupElementQuery.Count() != 0)
                {
                    xfrmGroup = xfrmGroupElementQuery.First();
                }
            }

            return xfrmGroup;
        }

        /// <summary>
        /// Gets the transform group list in root to leaf order relevant to the given Ole Drawing XML.
        /// </summary>
        /// <param name="drawing">Drawing XML for which transform group list is retrieved.</param>
        /// <returns>List of transform group elements.</returns>
        protected override List<TransformGroup> GetTransformGroupList(OpenXmlElement drawing)
        {
            List<TransformGroup> transformGroupList = new List<TransformGroup>();
            // Starts from the parent, so the drawing element itself is never treated as a group.
            OpenXmlElement curElement = drawing.Parent;
            while (curElement != null)
            {
                // Get group shape transform group, if any.
                TransformGroup groupShapeTransformGroup = GetTransformGroup(curElement);

                // If no group shape transform group found, we have exhausted all containing group shapes.
                if (groupShapeTransformGroup == null)
                {
                    break;
                }

                transformGroupList.Add(groupShapeTransformGroup);
                curElement = curElement.Parent;
            }

            return transformGroupList;
        }

        /// <summary>
        /// Writes the picture XML description suitable as the low level drawing attribute XML.
        /// </summary>
        private void WriteDrawingAttributes()
        {
            // Create a memory stream to which the DrawingAttributesWriter will
            // produce the drawing attributes XML.
            System.IO.MemoryStream drawingAttributesStream = new System.IO.MemoryStream();

            // Create the writer to layout engine XML.
            XmlWriter layoutXmlWriter = DrawingWriter.CreateXmlWriter(drawingAttributesStream);
            layoutXmlWriter.WriteStartElement("drawing-attributes");

            WriteDrawingAttributes(layoutXmlWriter);

            layoutXmlWriter.WriteEndElement();
            layoutXmlWriter.Flush();
            // The stream is rewound so the reader starts at the beginning of the written XML.
            drawingAttributesStream.Seek(0, System.IO.SeekOrigin.Begin);

            // Create XML reader from the stream.
            m_drawingAttributes = System.Xml.XmlReader.Create(drawingAttributesStream);
        }

        /// <summary>
        /// Writes drawing attributes to xml writer
        /// </summary>
        /// <param name="penDrAttr"></param>
        private void WriteDrawingAttributes(System.Xml.XmlWriter penDrAttr)
        {
            penDrAttr.WriteAttributeString("pos", "absolute");
            penDrAttr.WriteAttributeString("x", m_picture.OffsetX.ToString(System.Globalization.CultureInfo.InvariantCulture));
            penDrAttr.WriteAttributeString("y", m_picture.OffsetY.ToString(System.Globalization.CultureInfo.InvariantCulture));
            penDrAttr.WriteAttributeString("center-x", (m_picture.Width / 2f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            penDrAttr.WriteAttributeString("center-y", (m_picture.Height / 2f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Rotation and flips are written from the picture, with the flips in lowercase, as
            // "true" or "false".
            penDrAttr.WriteAttributeString("rot", m_picture.Rotation.ToString(System.Globalization.CultureInfo.InvariantCulture));
            penDrAttr.WriteAttributeString("dml-id", m_picture.ShapeName);
            penDrAttr.WriteAttributeString("flip-h", m_picture.FlipH.ToString().ToLowerInvariant());
            penDrAttr.WriteAttributeString("flip-v", m_picture.FlipV.ToString().ToLowerInvariant());

            // The href key is written only when a hyperlink handler exists.
            if (HyperlinkHandler != null)
            {
                HyperlinkHandler.WriteHrefAttributeAsKey(penDrAttr);
            }
        }

        /// <summary>
        /// Adjusts the Anchor and <see cref="BoundingBox"/> relavtive to the group shape it belongs
        /// under same slide cordinates
        /// </summary>
        /// <param name="grpPrLst"></param>
        public void AdjustExtents(float rot, List<GroupProperties> grpPrLst)
        {
            // Same scale-then-translate order as group adjustment. rot is not used in the loop.
            for (int i = 0; i < grpPrLst.Count; i++)
            {
                this.Anchor.X *= grpPrLst[i].Scale.X;
                this.Anchor.Y *= grpPrLst[i].Scale.Y;
                this.BoundingBox.Width *= grpPrLst[i].Scale.X;
                this.BoundingBox.Height *= grpPrLst[i].Scale.Y;

                this.Anchor.X += grpPrLst[i].Translation.X;
                this.Anchor.Y += grpPrLst[i].Translation.Y;
            }
        }
        #endregion
    }
}
