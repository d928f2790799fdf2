/*
 * Converts a VML image shape into an "img" element that embeds the picture as base64 data.
 * ExtractImageInformation parses the shape style and reads the four crop fractions from the image
 * data. When any crop value is nonzero, it computes a clip rectangle and moves the style margins,
 * so Draw depends on the ShapeStyle and clip state it leaves behind. Draw writes size, clip and
 * position attributes, then finds the image bytes. It climbs to the root element, picks the part
 * that owns the relationship and matches the relationship id. For shapes in a group, the clip is
 * rescaled by the group's scale factors when the foreign document handler enables the new grouping
 * logic.
 */
using DocumentFormat.OpenXml;
using System;
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Vml;
using System.Drawing;
using System.Xml;

namespace RallaRen.VML
{
    internal class VMLImageResource : VMLBaseDrawing
    {
        /// <summary>
        /// Image data element that supplies the picture's relationship id and the optional crop
        /// fractions.
        /// </summary>
        public ImageData ImgInfo;
        /// <summary>
        /// Owning image; Draw reads its root drawing element and its foreign document handler.
        /// </summary>
        public VMLImage ImageBase;

        /// <summary>
        /// Clip rectangle in shape units, set by ComputeClipPath and optionally rescaled by
        /// AdjustClipPath; it is written only when IsCroped is true.
        /// </summary>
        public RectangleF ClipPath { get; set; }
        /// <summary>
        /// Set by ExtractImageInformation as soon as any crop fraction is nonzero; it is never
        /// reset to false there.
        /// </summary>
        public bool IsCroped { get; set; }
        public Shape Shape { get; set; }
        public VMLShapeStyle ShapeStyle { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="_imgInfo"></param>
        /// <param name="_imageBase"></param>
        public VMLImageResource(ImageData _imgInfo, VMLImage _imageBase, Shape _shape)
        {
            this.ImgInfo = _imgInfo;
            this.ImageBase = _imageBase;
            this.Shape = _shape;
        }

        public override void Draw(XmlWriter pen)
        {
            pen.WriteStartElement("img");
            pen.WriteAttributeString("width", base.BoundingBox.Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
            pen.WriteAttributeString("height", base.BoundingBox.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (IsCroped == true)
            {
                // Only the first Group child of the root drawing element is considered for
                // rescaling the clip.
                var group = ImageBase.RootDrawingElement.GetFirstChild<Group>();
                if (ImageBase.ForeignDocumentHandler.UseNewGroupingLogic && group != null)
                    AdjustClipPath(group);
                pen.WriteAttributeString("clip", ClipPath.X.ToString() + ","
                                                    + ClipPath.Y.ToString() + ","
                                                    + ClipPath.Width.ToString() + ","
                                                    + ClipPath.Height.ToString());
                // Outside absolute positioning, the image is shifted by the negated clip origin,
                // so a clip X of 10 writes x="-10" and the cropped-away strip falls outside the
                // box.
                if (ShapeStyle.Position != VMLShapeStylePosition.Absolute)
                {
                    pen.WriteAttributeString("x", (-ClipPath.X).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    pen.WriteAttributeString("y", (-ClipPath.Y).ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            // Position attributes gathered while parsing the style are copied unchanged.
            foreach (var item in this.ShapeStyle.PositionAttributes)
            {
                pen.WriteAttributeString(item.Key, item.Value);
            }
            // The box is replaced only after width and height were written, so those attributes
            // carry the box left by ExtractImageInformation or ComputeClipPath.
            this.BoundingBox = new RectangleF(ShapeStyle.MarginLeft,
                                                ShapeStyle.MarginTop,
                                                ShapeStyle.Width, ShapeStyle.Height);
            PointF location = new PointF(BoundingBox.X + BoundingBox.Width / 2, BoundingBox.Y + BoundingBox.Height / 2);
            var imgId = (string)ImgInfo.RelationshipId;
            var currentParentElement = Shape as OpenXmlElement;
            OpenXmlPartContainer container = null;
            // The root element decides which part holds the image relationship, so the walk goes
            // all the way up.
            while (currentParentElement.Parent != null)
            {
                currentParentElement = currentParentElement.Parent;
            }

            // For the shapes in the group, the part required is the parentpart of a group
            if (this.Shape.Parent is Group)
            {
                container = OOXmlUtil.GetPart(currentParentElement as OpenXmlPartRootElement);
            }
            // For general case, the part required is the main document part
            else
            {
                container = OOXmlUtil.GetMainDocumentPart(currentParentElement); ;
            }
            var parts = container.Parts;
            Stream imageStream = new MemoryStream();
            // If no part carries the relationship id, the empty MemoryStream remains and src
            // receives just the "data:," prefix with no bytes.
            foreach (var item in parts)
            {
                if (item.RelationshipId == imgId &&
                    item.RelationshipId == imgId)
                {
                    imageStream = item.OpenXmlPart.GetStream();
                    break;
                }
            }
            // The buffer is sized from the stream length and filled through OOXmlUtil.ReadFully
            // before base64 encoding.
            byte[] data = new byte[imageStream.Length];
            OOXmlUtil.ReadFully(imageStream, data);
            pen.WriteAttributeString("src", "data:," +
                Convert.ToBase64String(data));
            pen.WriteEndElement();
        }

        public Stream GetBytes()
        {
            return null;
        }

        private void ParseStyle(string style)
        {
            this.ShapeStyle = new VMLShapeStyle(style);
            this.ShapeStyle.Parse();
        }

        public void ExtractImageInformation()
        {
            // A missing style is parsed as an empty string, so ShapeStyle is always created here.
            var imageDataStyle = (String)(Shape.Style);
            var path = (String)Shape.EdgePath;
            RefId = Shape.Id;
            Href = Shape.Href;

            ParseStyle(imageDataStyle ?? string.Empty);
            // Crop sides that are absent stay 0 and so do not trigger cropping.
            float left = 0, right = 0, top = 0, bottom = 0;
            if (ImgInfo.CropBottom != null)
                bottom = DrawingUtil.ParseValue(ImgInfo.CropBottom.InnerText);
            if (ImgInfo.CropLeft != null)
                left = DrawingUtil.ParseValue(ImgInfo.CropLeft.InnerText);
            if (ImgInfo.CropRight != null)
                right = DrawingUtil.ParseValue(ImgInfo.CropRight.InnerText);
            if (ImgInfo.CropTop != null)
                top = DrawingUtil.ParseValue(ImgInfo.CropTop.InnerText);

            // The box starts at the origin with the style size; ComputeClipPath enlarges it when
            // the image is cropped.
            BoundingBox = new RectangleF(0,0 ,this.ShapeStyle.Width,ShapeStyle.Height);

            if (left != 0 || right != 0 || top != 0 || bottom != 0)
            {
                IsCroped = true;
                ComputeClipPath(left, right, top, bottom);
            }
        }

        /// <summary>
        /// Multiplies each clip component by the matching component of the scale factors derived
        /// from the group's bounding box and its parsed style.
        /// </summary>
        private void AdjustClipPath(Group group)
        {
            VMLShapeStyle groupStyle = null;
            groupStyle = new VMLShapeStyle(group.Style);
            groupStyle.Parse();

            RectangleF groupBox = DrawingUtil.GroupBoundingBox(group);
            RectangleF ratio = DrawingUtil.GetScaleValues(groupBox, groupStyle);
            var clip = ClipPath;
            clip.X *= ratio.X;
            clip.Y *= ratio.Y;
            clip.Width *= ratio.Width;
            clip.Height *= ratio.Height;
            ClipPath = new RectangleF(clip.X, clip.Y, clip.Width, clip.Height);
        }

        /// <summary>
        /// The crop fractions give the share of the original image removed from each side, so the
        /// visible width is (1 - l - r) of the full width. For example, width 80 with l 0.1 and r
        /// 0.1 gives ORW 0.8 and a full width of 100. The clip then starts at X 10, the left margin
        /// moves 10 to the left so the visible part stays in place, and the box grows to the full
        /// 100.
        /// </summary>
        protected void ComputeClipPath(float l, float r, float t, float b)
        {
            var ORW = (1 - l - r);
            var ORH = (1 - t - b);

            var X = BoundingBox.Width / ORW;
            var Y = BoundingBox.Height / ORH;

            var ml = ShapeStyle.MarginLeft;
            var mt = ShapeStyle.MarginTop;

            ml -= X * l;
            mt -= Y * t;

            ClipPath = new RectangleF(X * l, Y * t, BoundingBox.Width, BoundingBox.Height);

            ShapeStyle.MarginLeft = ml;
            ShapeStyle.MarginTop = mt;
            BoundingBox = new RectangleF(0,0 ,X, Y);
        }

        /// <summary>
        /// Implementation of VMLBaseDrawing
        /// </summary>
        public override void ExtractShapeInformation(OpenXmlElement drawingElement)
        {

        }

        public override RectangleF GetTextBoxRect(OpenXmlElement drawingElement)
        {
            throw new NotImplementedException();
        }

        public override void WriteShapeName(XmlWriter pen)
        {
        }
    }
}
