/*
 * Turns a VML element holding image data into an image drawing. Convert must run before Draw. It
 * walks the root's direct children, takes a shape for each rectangle, shape or group, and extracts
 * every image data element beneath it into a VMLImageResource. It also sets the bounding box,
 * inline flag, id and z-index, adjusting for an enclosing group when the host enables new grouping
 * logic. Draw writes the drawing attributes into an in-memory reader and then lets the image
 * resource write itself. The last image data found is the one kept.
 */
using System;
using System.Xml;
using System.Drawing;
using System.IO;

using DocumentFormat.OpenXml;
using TAB_OX = DocumentFormat.OpenXml.Drawing;
using TAB_VML = DocumentFormat.OpenXml.Vml;

using INTERNAL = RallaRen.DocumentConversion;

namespace RallaRen.VML
{
    internal class VMLImage : VMLElement
    {
        VMLImageResource image;
        TAB_VML.Group group;
        VMLShapeStyle groupStyle;
        RectangleF groupLimits;

        public VMLImage(OpenXmlElement _rootDrawingElement, IHostDocumentContentHandler _foreignDocumentHandler)
            : base(_rootDrawingElement, _foreignDocumentHandler)
        {
             // Only a group that is a direct child of the root counts; without one, the group
             // offset and scaling in Convert are skipped.
             group = RootDrawingElement.GetFirstChild<TAB_VML.Group>();
            groupStyle = null;
            groupLimits = new RectangleF();
        }
        public override void Draw(XmlWriter pen)
        {
            MemoryStream stream = new MemoryStream();
            XmlWriter rdrNewWriter =
                DrawingWriter.CreateXmlWriter(stream);

            rdrNewWriter.WriteStartElement("drawing-attributes");
            // Absolute images carry their own x, y and rotation; every other position is written
            // as inline with use-transform.
            switch (image.ShapeStyle.Position)
            {
                case VMLShapeStylePosition.Absolute:
                    rdrNewWriter.WriteAttributeString("pos", "absolute");          
                    rdrNewWriter.WriteAttributeString("x", image.BoundingBox.X.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    rdrNewWriter.WriteAttributeString("y", image.BoundingBox.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    rdrNewWriter.WriteAttributeString("rot", image.ShapeStyle.Angle.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case VMLShapeStylePosition.Static:
                case VMLShapeStylePosition.Relative:
                case VMLShapeStylePosition.Fixed:
                case VMLShapeStylePosition.Inline:
                    rdrNewWriter.WriteAttributeString("pos", "inline");
                    rdrNewWriter.WriteAttributeString("use-transform", "true");
                    break;
            }
            // The centre is half the image size, e.g. a 120 by 80 image gives 60 and 40.
            rdrNewWriter.WriteAttributeString("center-x", (image.BoundingBox.Width / 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
            rdrNewWriter.WriteAttributeString("center-y", (image.BoundingBox.Height / 2).ToString(System.Globalization.CultureInfo.InvariantCulture));

            rdrNewWriter.WriteAttributeString("z-index", ZIndex.ToString());
            // Wrap follows ActualPosition; only top-and-bottom and square produce a wrap
            // attribute.
            if (image.ShapeStyle != null && image.ShapeStyle.ActualPosition == VMLShapeStylePosition.TopAndBottom)
            {
                rdrNewWriter.WriteAttributeString("wrap", "top-and-bottom");
            }

            if (image.ShapeStyle != null && image.ShapeStyle.ActualPosition == VMLShapeStylePosition.Square)
            {
                rdrNewWriter.WriteAttributeString("wrap", "square");
            }

            if (image.ShapeStyle.PositionAttributes != null)
            {
                // Extra position attributes are copied verbatim, after the fixed ones.
                foreach (var item in image.ShapeStyle.PositionAttributes)
                {
                    rdrNewWriter.WriteAttributeString(item.Key, item.Value);

                }
            }

            if (!String.IsNullOrEmpty(image.Href))
            {
                // The hyperlink is registered with the host's resource handler before its href
                // attribute is written into the same element.
                DocxHyperlinkHandler hrefProcessor = new DocxHyperlinkHandler(this.ForeignDocumentHandler);
                hrefProcessor.ProcessHyperlinkAndAddAsResource(image.Href,
                    ForeignDocumentHandler.ResourcesHandler);

                hrefProcessor.WriteHrefAttribute(rdrNewWriter);
            }

            rdrNewWriter.WriteEndElement();
            rdrNewWriter.Flush();
            // Rewinding lets m_drawingAttributes read the attributes from the start; the image
            // itself is then written to the pen, separately from them.
            stream.Seek(0, SeekOrigin.Begin);

            m_drawingAttributes = XmlReader.Create(stream);


            image.Draw(pen);
        }


        public override void Convert()
        {
            foreach (OpenXmlElement element in this.RootDrawingElement.ChildElements)
            {
                TAB_VML.Shape shape;
                // A rectangle is replaced by a new shape with the same style and id, placed first
                // among its parent's children; image data is still read from beneath the
                // rectangle.
                if (element is TAB_VML.Rectangle)
                {
                    shape = new TAB_VML.Shape();
                    shape.Style = ((TAB_VML.Rectangle)element).Style;
                    shape.Id = ((TAB_VML.Rectangle)element).Id;
                    element.Parent.PrependChild<TAB_VML.Shape>(shape);
                }
                else if (element is TAB_VML.Shape)
                {
                    shape = (TAB_VML.Shape)element;
                }
                else if (element is TAB_VML.Group)
                {
                    // For a group, the first child shape is used, and a group without one is skipped.
                    shape = element.GetFirstChild<TAB_VML.Shape>();
                    if (shape == null)
                    {
                        continue;
                    }
                }
                else
                {
                    continue;
                }
                // The shape carries the root's input-format annotation.
                shape.AddAnnotation(RootDrawingElement.Annotation(typeof(RallaRen.DocumentConversion.InputFormat)));
               
                // Id is overwritten for each handled child, so the last one sets it.
                this.Id = (string)shape.Id;

                // Group style and limits feed the offset and scaling steps below.
                if (group != null)
                {
                    groupStyle = new VMLShapeStyle((string)group.Style);
                    groupStyle.Parse();
                    groupLimits = DrawingUtil.GroupBoundingBox(group);
                }
                foreach (TAB_VML.ImageData image in element.Descendants<TAB_VML.ImageData>())
                {
                    VMLImageResource result = new VMLImageResource(image, this, shape);

                    result.ExtractImageInformation();

                    if (result.ShapeStyle != null)
                    {
                        result.ShapeStyle.ParseTextWrap(shape);
                    }

                    // With new grouping logic inside a group, the box starts at the image's left
                    // and top relative to the group's limits. For example, left 150 in a group
                    // whose left is 100 gives x 50. Otherwise the box starts at the origin.
                    if (this.ForeignDocumentHandler.UseNewGroupingLogic && group != null)
                    {
                        float[] tmpLeftTop = DrawingUtil.GetLeftAndTop(result.ShapeStyle.Style);
                        float left = tmpLeftTop[0] - groupLimits.Left;
                        float top = tmpLeftTop[1] - groupLimits.Top;
                        this.BoundingBox = new RectangleF(left, top,
                        result.ShapeStyle.Width, result.ShapeStyle.Height);

                    }
                    else
                    {
                        this.BoundingBox = new RectangleF(0, 0,
                            result.ShapeStyle.Width, result.ShapeStyle.Height);

                    }
                    this.image = result;
                    // The image resource keeps its own size but moves to the style's margins.
                    this.image.BoundingBox = new RectangleF(result.ShapeStyle.MarginLeft, result.ShapeStyle.MarginTop,
                        this.image.BoundingBox.Width, this.image.BoundingBox.Height);




                    // Inline unless the declared or the actual position is absolute; an image
                    // without a style is not inline.
                    if (this.image.ShapeStyle != null &&
                        this.image.ShapeStyle.Position != VMLShapeStylePosition.Absolute &&
                        this.image.ShapeStyle.ActualPosition != VMLShapeStylePosition.Absolute)
                    {
                        this.m_isInline = true;
                    }
                    else
                    {
                        this.m_isInline = false;
                    }

                    // A cropped image takes the clip path size at the margins, replacing the group
                    // offset computed above.
                    if (result.IsCroped)
                    {
                        this.BoundingBox = new RectangleF(result.ShapeStyle.MarginLeft, result.ShapeStyle.MarginTop,
                            result.ClipPath.Width, result.ClipPath.Height);

                    }

                    // Scaling multiplies position and size by the group's scale factors, e.g. x 50
                    // with an x factor of 0.5 becomes 25. The image resource then gets the same
                    // box.
                    if (this.m_foreignDocumentHandler.UseNewGroupingLogic && group != null && this.groupStyle != null)
                    {
                        RectangleF scaleValues = DrawingUtil.GetScaleValues(this.groupLimits, this.groupStyle);
                        this.BoundingBox.X = this.BoundingBox.X * scaleValues.X;
                        this.BoundingBox.Y = this.BoundingBox.Y * scaleValues.Y;
                        this.BoundingBox.Width = this.BoundingBox.Width * scaleValues.Width;
                        this.BoundingBox.Height = this.BoundingBox.Height * scaleValues.Height;

                        this.image.BoundingBox = this.BoundingBox;
                    }

                }
            }
            // If no imagedata was found, image is still null and the z-index stays 0.
            if (image != null && image.ShapeStyle != null)
            {
                this.ZIndex = image.ShapeStyle.ZIndex;
            }
            else
            {
                ZIndex = 0;
            }
        }

        public void GetShapeType(string RefId)
        {
        }
    }
}
