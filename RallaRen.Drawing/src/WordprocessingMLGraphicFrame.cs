/*
 * Converts a WordprocessingML drawing, whose first child is an inline or anchor element, into
 * layout data and attributes written to an XmlWriter. Convert runs the base conversion and stops
 * if the graphic data type is unknown. Otherwise it reads the doc properties and any click
 * hyperlink, then dispatches on the first child's kind to fill inline or anchor properties, the
 * z-index, the anchor point and the bounding boxes. WriteLayoutInformation then reads m_isInline
 * and m_anchorProperties. For that reason Convert must run before layout is written, so that the
 * anchor properties it reads are already filled.
 */
using System;
using System.Collections.Generic;
using System.Text;


using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;


using RallaRen.DocumentConversion.Output.Xml;
using RallaRen.DocumentConversion.Output;

using RallaRen.VML;
using EMU = System.Int64;

using System.IO;
using System.IO.Packaging;
using System.Xml;
using System.Xml.Linq;
using System.Drawing;


namespace RallaRen
{
    internal class WordprocessingMLGraphicFrame : GraphicFrameBase
    {
        /// <summary>
        /// This holds the doc properties of the inline or anchor child; its click hyperlink is
        /// registered as a resource.
        /// </summary>
        private DrawingMLDocProp m_docPr;
        /// <summary>
        /// This field is set by ExtractProperties. Any first child that is not an Inline counts as
        /// an anchor.
        /// </summary>
        private RootElementType m_rootElementType;

        /// <summary>
        /// This field is only filled for anchored drawings and is read when absolute layout is
        /// written.
        /// </summary>
        private DrawingMLAnchorProperties m_anchorProperties;
        private DrawingMLInlineProperties m_inlineProperties;

        /// <summary>
        /// A hyperlink handler exists only when a host handler is given, and every later use checks
        /// HyperlinkHandler for null.
        /// </summary>
        public WordprocessingMLGraphicFrame(OpenXmlElement _rootDrawingElement, IHostDocumentContentHandler _foreignDocumentHandler)
            : base(_rootDrawingElement, _foreignDocumentHandler)
        {
            if (_foreignDocumentHandler != null)
            {
                HyperlinkHandler = new DocxHyperlinkHandler(_foreignDocumentHandler);
            }
        }

        /// <summary>
        /// Any exception from base conversion or property extraction is rethrown wrapped in
        /// UnexpectedErrorException with a DOCX drawing context message.
        /// </summary>
        public override void Convert()
        {
            try
            {
                base.Convert();

                // When the graphic data type is unknown, no placement properties, z-index or
                // bounding boxes are extracted.
                if (m_data.DataType == GraphicDataType.Unknown)
                {
                    return;
                }

                ExtractProperties();

                // The as-casts yield null when the first child is not the expected type. Both
                // overloads return at once on null, which leaves their properties unset.
                switch (m_rootElementType)
                {
                    case RootElementType.Anchor:
                        ExtractAndProcessProperties(RootDrawingElement.FirstChild as DW.Anchor);
                        break;
                    case RootElementType.Inline:
                        ExtractAndProcessProperties(RootDrawingElement.FirstChild as Inline);
                        break;
                }
            }
            catch (Exception ex)
            {
                throw new UnexpectedErrorException("DOCX drawing converter ", ex);
            }

        }

        public override void Draw(XmlWriter pen)
        {
            base.Draw(pen);
        }

        protected override TransformGroup GetTransformGroup(OpenXmlElement groupShapeElement)
        {
            return base.GetTransformGroup(groupShapeElement);
        }

        protected override List<TransformGroup> GetTransformGroupList(OpenXmlElement drawing)
        {
            return base.GetTransformGroupList(drawing);
        }

        protected override DocumentFormat.OpenXml.Drawing.Graphic ExtractGraphic()
        {
            // Without a first child there is no inline or anchor element to look under, so no
            // graphic is returned.
            if (RootDrawingElement.FirstChild == null)
            {
                return null;
            }

            DocumentFormat.OpenXml.Drawing.Graphic graphic;
            // The graphic is a child of the inline or anchor element, not of the root drawing
            // element itself.
            graphic = RootDrawingElement.FirstChild.GetFirstChild<DocumentFormat.OpenXml.Drawing.Graphic>(); 

            return graphic;
        }


        #region Matter of attributes

        protected override void WriteDrawingAttributes()
        {
            base.WriteDrawingAttributes();
        }

        protected override void WriteLayoutInformation(XmlWriter pen)
        {
            // Inline drawings get only a position mode and a transform flag. Offsets, alignment
            // and wrapping are written only for anchored drawings.
            if (m_isInline)
            {
                pen.WriteAttributeString("pos", "inline");
                pen.WriteAttributeString("use-transform", "true");
            }
            else
            {
                pen.WriteAttributeString("pos", "absolute");

                float offsetX = 0.0f;
                float offsetY = 0.0f;
                HorizontalRelativeTo? hRelativeTo = null;
                VerticalRelativeTo? vRelativeTo = null;
                

                // If simple position is used, then the position specified by the simple position is relative to the page

                if (m_anchorProperties.UseSimplePos)
                {
                    offsetX = Anchor.X;
                    offsetY = Anchor.Y;
                }
                else
                {
                    // Each axis is handled on its own. A missing position leaves that axis at
                    // offset 0 with no relative-to value, unless the table-cell rule below sets
                    // one.
                    if (m_anchorProperties.HorizontalPosition != null)
                    {
                        hRelativeTo = GetHorizontalRelativeTo(m_anchorProperties.HorizontalPosition.RelativeTo);

                        if (!String.IsNullOrEmpty(m_anchorProperties.HorizontalPosition.Alignment))
                        {
                            // Alignment values are written in lower case.
                            pen.WriteAttributeString("h-align", m_anchorProperties.HorizontalPosition.Alignment.ToLower());
                        }

                        offsetX = m_anchorProperties.HorizontalPosition.Offset;
                    }

                    if (m_anchorProperties.VerticalPosition != null)
                    {
                        vRelativeTo = GetVerticalRelativeTo(m_anchorProperties.VerticalPosition.RelativeTo);

                        if (!String.IsNullOrEmpty(m_anchorProperties.VerticalPosition.Alignment))
                        {
                            pen.WriteAttributeString("v-align", m_anchorProperties.VerticalPosition.Alignment.ToLower());
                        }

                        offsetY = m_anchorProperties.VerticalPosition.Offset;
                    }

                    if (m_anchorProperties.WrapTopBottom)
                    {
                        pen.WriteAttributeString("wrap", "top-and-bottom");
                    }

                    if (m_anchorProperties.WrapSquare)
                    {
                        pen.WriteAttributeString("wrap", "square");
                    }

                    // Overlap is reported as allowed only when the anchor both permits overlap and
                    // uses no wrapping. Every other combination writes false.
                    if (m_anchorProperties.AllowOverlap && m_anchorProperties.WrapNone)
                    {
                        pen.WriteAttributeString("allowOverlap", "true");
                    }
                    else
                    {
                        pen.WriteAttributeString("allowOverlap", "false");
                    }
                }

                // If the anchor is laid out in a table cell, the position is relative to the cell
                if (RootDrawingElement.GetAncestor<DocumentFormat.OpenXml.Wordprocessing.TableCell>() != null && m_anchorProperties.LayoutInCell)
                {
                    hRelativeTo = HorizontalRelativeTo.Cell;

                    // A paragraph-relative vertical position is kept inside a cell. Any other
                    // vertical reference, including none, becomes cell-relative.
                    if (vRelativeTo != VerticalRelativeTo.Paragraph)
                    {
                        vRelativeTo = VerticalRelativeTo.Cell;
                    }
                }

                if (hRelativeTo != null)
                {
                    // The enum name is lower-cased, so InsideMargin is written as insidemargin.
                    pen.WriteAttributeString("h-relative-to", hRelativeTo.ToString().ToLower());
                }

                if (vRelativeTo != null)
                {
                    pen.WriteAttributeString("v-relative-to", vRelativeTo.ToString().ToLower());
                }

                // Offsets are written with invariant-culture float formatting.
                pen.WriteAttributeString("x", offsetX.ToString(System.Globalization.CultureInfo.InvariantCulture));
                pen.WriteAttributeString("y", offsetY.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            // The hyperlink attribute is written for both inline and absolute drawings.
            if (HyperlinkHandler != null)
            {
                HyperlinkHandler.WriteHrefAttribute(pen);
            }

        }

        #endregion

        #region Extracting

        protected void ExtractProperties()
        {
            if (RootDrawingElement.FirstChild == null)
            {
                return;
            }

            // Any first child that is not an Inline is treated as an anchor. Convert's as-cast
            // then yields null when the child is not actually an Anchor.
            m_rootElementType = RootDrawingElement.FirstChild is Inline ? RootElementType.Inline : RootElementType.Anchor;

            m_docPr = DrawingMLDocProp.Create(RootDrawingElement.FirstChild.GetFirstChild<DW.DocProperties>());

            if (HyperlinkHandler != null)
            {
                // A click hyperlink is only registered when a handler exists, that is, when a host
                // handler was passed to the constructor.
                if (m_docPr.HyperlinkOnClick != null)
                {
                    (HyperlinkHandler as DocxHyperlinkHandler).ProcessHyperlinkAndAddAsResource(m_docPr.HyperlinkOnClick, ForeignDocumentHandler.ResourcesHandler);
                }
            }
        }

        protected void ExtractAndProcessProperties(Inline inline)
        {
            if (inline == null)
            {
                return;
            }

            // Setting m_isInline steers WriteLayoutInformation onto the inline branch.
            m_inlineProperties = DrawingMLInlineProperties.Create(inline);

            m_isInline = true;

            
            ExtractBoundingBox(m_inlineProperties.Extent, m_inlineProperties.EffectExtent);
        }

        protected void ExtractAndProcessProperties(DW.Anchor anchor)
        {
            if (anchor == null)
            {
                return;
            }

            // This reads the same element as the anchor parameter, since Convert passes
            // RootDrawingElement.FirstChild.
            m_anchorProperties = DrawingMLAnchorProperties.Create(RootDrawingElement.FirstChild as DW.Anchor);

            m_isInline = false;

            // The z-index comes from relativeHeight. A shape behind text is shifted into the very
            // low half of the range, so a relativeHeight of 1000 becomes long.MinValue/2 + 1000
            // and still sorts below any in-front shape.
            if (anchor.RelativeHeight != null && anchor.RelativeHeight.HasValue)
            {
                if (anchor.BehindDoc != null && anchor.BehindDoc == true)
                {
                    // If the shape is behind the text we use a very low base value so the shape will also be behind the 
                    // paragraph background shading
                    ZIndex = long.MinValue/2 + anchor.RelativeHeight.Value;
                }
                else
                {
                    ZIndex = (long)anchor.RelativeHeight.Value;
                }
            }

            // This also applies when no relativeHeight was present and ZIndex still holds zero at
            // this point.
            if (ZIndex == 0)
            {
                // Word use the minimal long value if the z-index is 0 so we do that also to get the right layering
                ZIndex = long.MinValue;
            }

            // The simple position is stored in Anchor, which WriteLayoutInformation reads back as
            // the x and y offsets.
            if (m_anchorProperties.UseSimplePos)
            {
                Anchor.X = m_anchorProperties.SimplePosition.X;
                Anchor.Y = m_anchorProperties.SimplePosition.Y;
            }

            ExtractBoundingBox(m_anchorProperties.Extent, m_anchorProperties.EffectExtent);
        }


        protected void ExtractBoundingBox(DrawingMLExtent extent, DrawingMLEffectExtent effectExtent)
        {

            // Both boxes start at the origin. The extended box adds the effect extents on each
            // side, so a width of 100 with left 5 and right 7 gives 112.
            BoundingBox = new RectangleF(0.0f, 0.0f, extent.Width, extent.Height);
            ExtendedBoundingBox = new RectangleF(0.0f, 0.0f, extent.Width + effectExtent.Left + effectExtent.Right, extent.Height + effectExtent.Top + effectExtent.Bottom);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Values with no matching case return null, so no h-relative-to attribute is written
        /// unless the table-cell rule supplies one.
        /// </summary>
        private HorizontalRelativeTo? GetHorizontalRelativeTo(DocumentFormat.OpenXml.Drawing.Wordprocessing.HorizontalRelativePositionValues officeHRelativeTo)
        {
            switch (officeHRelativeTo)
            {
                case DocumentFormat.OpenXml.Drawing.Wordprocessing.HorizontalRelativePositionValues.Character:
                    return HorizontalRelativeTo.Character;
                case DocumentFormat.OpenXml.Drawing.Wordprocessing.HorizontalRelativePositionValues.Column:
                    return HorizontalRelativeTo.Column;
                case DocumentFormat.OpenXml.Drawing.Wordprocessing.HorizontalRelativePositionValues.InsideMargin:
                    return HorizontalRelativeTo.InsideMargin;
                case DocumentFormat.OpenXml.Drawing.Wordprocessing.HorizontalRelativePositionValues.LeftMargin:
                    return HorizontalRelativeTo.LeftMargin;
                case DocumentFormat.OpenXml.Drawing.Wordprocessing.HorizontalRelativePositionValues.Margin:
                    return HorizontalRelativeTo.Margin;
                case DocumentFormat.OpenXml.Drawing.Wordprocessing.HorizontalRelativePositionValues.OutsideMargin:
                    return HorizontalRelativeTo.OutsideMargin;
                case DocumentFormat.OpenXml.Drawing.Wordprocessing.HorizontalRelativePositionValues.Page:
                    return HorizontalRelativeTo.Page;
                case DocumentFormat.OpenXml.Drawing.Wordprocessing.HorizontalRelativePositionValues.RightMargin:
                    return HorizontalRelativeTo.RightMargin;
            }

            return null;
        }

        /// <summary>
        /// Values with no matching case return null, and v-relative-to is then omitted unless the
        /// table-cell rule sets it.
        /// </summary>
        private VerticalRelativeTo? GetVerticalRelativeTo(DocumentFormat.OpenXml.Drawing.Wordprocessing.VerticalRelativePositionValues officeVRelativeTo)
        {
            switch (officeVRelativeTo)
            {
                case DocumentFormat.OpenXml.Drawing.Wordprocessing.VerticalRelativePositionValues.BottomMargin:
                    return VerticalRelativeTo.BottomMargin;
                case DocumentFormat.OpenXml.Drawing.Wordprocessing.VerticalRelativePositionValues.InsideMargin:
                    return VerticalRelativeTo.InsideMargin;
                case DocumentFormat.OpenXml.Drawing.Wordprocessing.VerticalRelativePositionValues.Line:
                    return VerticalRelativeTo.Line;
                case DocumentFormat.OpenXml.Drawing.Wordprocessing.VerticalRelativePositionValues.Margin:
                    return VerticalRelativeTo.Margin;
                case DocumentFormat.OpenXml.Drawing.Wordprocessing.VerticalRelativePositionValues.OutsideMargin:
                    return VerticalRelativeTo.OutsideMargin;
                case DocumentFormat.OpenXml.Drawing.Wordprocessing.VerticalRelativePositionValues.Page:
                    return VerticalRelativeTo.Page;
                case DocumentFormat.OpenXml.Drawing.Wordprocessing.VerticalRelativePositionValues.Paragraph:
                    return VerticalRelativeTo.Paragraph;
                case DocumentFormat.OpenXml.Drawing.Wordprocessing.VerticalRelativePositionValues.TopMargin:
                    return VerticalRelativeTo.TopMargin;
            }

            return null;
        }

        #endregion
    }
}
