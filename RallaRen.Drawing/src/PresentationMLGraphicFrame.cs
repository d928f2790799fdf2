using RallaRen;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Presentation;
using System;
using System.Collections.Generic;
using System.IO;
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
    /// Represents a PresentatiomML graphic frame element, which contain graphical data for the presentation.
    /// </summary>
    internal class PresentationMLGraphicFrame : GraphicFrameBase
    {
        /// <summary>
        /// Initializes a new instance of the PresentationMLGraphicFrame class.
        /// </summary>
        /// <param name="_rootDrawingElement">
        /// Root drawing element, which will be encapsulated in this group shape.
        /// </param> 
        /// <param name="_foreignDocumentHandler">
        /// Handler for the document content in the foreign document format. It manages external resources and
        /// raw foreign content.
        /// </param>
        public PresentationMLGraphicFrame(OpenXmlElement _rootDrawingElement, IHostDocumentContentHandler _foreignDocumentHandler)
            : base(_rootDrawingElement, _foreignDocumentHandler)
        {
        }

        /// <summary>
        /// Convert the OpenXML drawing element into low-level drawing XML description accepted by the conversion
        /// engine.
        /// </summary>
        /// <remarks>
        /// The method prepares low-level drawing XML and the low-level drawing attributes XML. The low-level
        /// drawing resources XML is not producted, because the graphic frames do not have any resources.
        /// </remarks>
        public override void Convert()
        {
            try
            {
                InitializeGroupProperties(RootDrawingElement);

                base.Convert();

                // Reaching here with an unknown data type means the base conversion found no
                // usable graphic data, so no position or size is extracted.
                if (m_data.DataType == GraphicDataType.Unknown)
                {
                    // Data type has not been initialized, the element contains no valid diagram.
                    return;
                }

                ExtractProperties();
            }
            catch (System.Exception ex)
            {
                // Every failure, including those of the base conversion, is rethrown wrapped with
                // the original as the inner exception.
                throw new UnexpectedErrorException("PPT drawing converter ", ex);
            }
        }

        /// <summary>
        /// Draw element content.
        /// </summary>
        /// <param name="pen">
        /// XmlWriter object to which the drawing XML description of the drawing element will be written.
        /// </param>
        public override void Draw(XmlWriter pen)
        {
            base.Draw(pen);
        }

        /// <summary>
        /// Gets the transform group XML element of a PresentationML GroupShape element.
        /// </summary>
        /// <param name="groupShapeElement">GroupShape element from which to extract the TransformGroup element.</param>
        /// <returns>Extracted PresentationML TransformGroup element.</returns>
        /// <remarks>
        /// If the specified element is not a GroupShape element, this method will return null. If the specified element
        /// is a GroupShape, but if it does not define a XfrmGroup element, this method will return null.
        /// </remarks>
        protected override TransformGroup GetTransformGroup(OpenXmlElement groupShapeElement)
        {
            if (groupShapeElement.GetType() != typeof(PresentationMlGroupShape))
            {
                return null;
            }

            TransformGroup transformGroup = null;
            var groupShapePropertiesQuery =
                from sp in groupShapeElement.Descendants<PresentationMlGroupShapeProperties>()
                select sp;

            if (groupShapePropertiesQuery.Count() != 0)
            {
                var xfrmGroupElementQuery =
                    from xfrmgrp in groupShapePropertiesQuery.First().Descendants<TransformGroup>()
                    select xfrmgrp;
                if (xfrmGroupElementQuery.Count() != 0)
                {
                    transformGroup = xfrmGroupElementQuery.First();
                }
            }

            return transformGroup;
        }

        /// <summary>
        /// Gets the transform group list in root to leaf order relevant to the graphic frame XML.
        /// </summary>
        /// <param name="drawing">Drawing XML for which transform group list is retrieved.</param>
        /// <returns>List of transform group elements.</returns>
        protected override List<TransformGroup> GetTransformGroupList(OpenXmlElement drawing)
        {
            List<TransformGroup> transformGroupList = new List<TransformGroup>();
            OpenXmlElement parentElement = drawing.Parent;
            while (parentElement != null)
            {
                // Get group shape transform group, if any.
                TransformGroup groupShapeTransformGroup = GetTransformGroup(parentElement);

                // If no group shape transform group found, we have exhausted all containing group shapes.
                if (groupShapeTransformGroup == null)
                {
                    break;
                }

                transformGroupList.Add(groupShapeTransformGroup);
                parentElement = parentElement.Parent;
            }

            return transformGroupList;
        }

        /// <summary>
        /// Extracts the DrawingML Graphic element from the drawing XML. If the drawing does not contain a Graphic element,
        /// the method returns null.
        /// </summary>
        /// <returns>DrawingML Graphic element. </returns>
        protected override Graphic ExtractGraphic()
        {
            if (RootDrawingElement == null)
            {
                return null;
            }

            return RootDrawingElement.GetFirstChild<Graphic>();
        }

        /// <summary>
        /// Writes the picture XML description suitable as the low level drawing attribute XML
        /// to the m_drawingAttributes stream.
        /// </summary>
        protected override void WriteDrawingAttributes()
        {
            // Create a memory stream to which the DrawingAttributesWriter will
            // produce the drawing attributes XML.
            MemoryStream drawingAttributesStream = new MemoryStream();

            // Create the writer to layout engine XML.
            XmlWriter layoutXmlWriter = DrawingWriter.CreateXmlWriter(drawingAttributesStream);
            layoutXmlWriter.WriteStartElement("drawing-attributes");

            // With invalid data the element is written empty, without position or size attributes.
            if (m_data.IsValid == true)
            {
                // Write the picture XML description suitable as the low level drawing attribute XML.
                layoutXmlWriter.WriteAttributeString("pos", "absolute");
                // The Anchor and BoundingBox values are written as already adjusted to enclosing
                // groups in ExtractProperties.
                layoutXmlWriter.WriteAttributeString("x", Anchor.X.ToString(System.Globalization.CultureInfo.InvariantCulture));
                layoutXmlWriter.WriteAttributeString("y", Anchor.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));

                // Unconditionally write the shape dimensions as the layout engine XML expects them to be
                // always present.
                // Coordinates of the center of the Diagram in a SmartArt
                layoutXmlWriter.WriteAttributeString("center-x", (BoundingBox.Width / 2f).ToString(System.Globalization.CultureInfo.InvariantCulture));
                layoutXmlWriter.WriteAttributeString("center-y", (BoundingBox.Height / 2f).ToString(System.Globalization.CultureInfo.InvariantCulture));

                if (m_data.DataType == GraphicDataType.GraphicFrameChildren)
                {
                    m_data.Data.WriteAdditionalInfo(layoutXmlWriter);
                }
            }

            layoutXmlWriter.WriteEndElement();
            layoutXmlWriter.Flush();
            // The stream is rewound so the reader created next starts at the beginning of the
            // written XML.
            drawingAttributesStream.Seek(0, SeekOrigin.Begin);

            // Create XML reader from the stream.
            m_drawingAttributes = System.Xml.XmlReader.Create(drawingAttributesStream);
        }

        /// <summary>
        /// Handles the transformation of geometry property for PresentationML document type.
        /// Note: Extracting the rotation, flip info from XML will not work for powerpoint graphics,
        /// because powerpoint graphics are exported as a group shape and the descendants of the 
        /// group shape will hold the rotation property applied to the group shape.
        /// </summary>
        private void ExtractProperties()
        {
            // Any other root element keeps the anchor and box from the base conversion.
            if (!(RootDrawingElement is PresentationMlGraphicFrame))
            {
                return;
            }

            Transform2DProperties trObj = new Transform2DProperties(((PresentationMlGraphicFrame)RootDrawingElement).Transform);

            // Offsets and extents from the frame transform are EMUs and are converted to pixels
            // before group scaling is applied.
            Anchor.X = DrawingUtil.EMUToPixel(trObj.OffsetX);
            Anchor.Y = DrawingUtil.EMUToPixel(trObj.OffsetY);

            this.BoundingBox.Width = DrawingUtil.EMUToPixel(trObj.ExtentsWdith);
            this.BoundingBox.Height = DrawingUtil.EMUToPixel(trObj.ExtentsHeight);

            // Must run after the pixel values are set, because the group adjustment scales and
            // shifts those values.
            this.AdjustToGroup(m_grpPrLst);
        }

        /// <summary>
        /// Adjusts the Anchor and <see cref="BoundingBox"/> relavtive to the group shape it belongs
        /// under same slide cordinates
        /// </summary>
        /// <param name="grpPrLst"></param>
        public void AdjustToGroup(List<GroupProperties> grpPrLst)
        {
            // Each group scales first and then translates, applied in list order. For example an
            // anchor x of 10 with a scale of 2 and a shift of 5 becomes 25. The size is scaled but
            // never translated.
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

        /// <summary>
        /// Checks if the smartart graphic has diagram
        /// </summary>
        public static bool IsValidGraphicFrame(PresentationMlGraphicFrame graphic)
        {
            // Any table found under the frame, at any depth, makes it invalid for this converter.
            IEnumerable<DocumentFormat.OpenXml.Drawing.Table> tableQuery =
                from c in graphic.Descendants<Table>()
                select c;

            if (tableQuery.Count<DocumentFormat.OpenXml.Drawing.Table>() > 0)
            {
                return false;
            }

            return true;
        }
    }
}
