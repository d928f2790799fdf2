/*
 * Turns a DrawingML picture element into an "img" element written to an XmlWriter, with the image
 * data either registered with a presentation resources handler or inlined as base64. The
 * constructor reads the blip fill, the alpha modulation and the non-visual properties from the
 * root element, then finds the referenced ImagePart through the relationships of the part that
 * owns the element. Until that part is found, IsValid is false, and Convert and WriteImageData
 * return early. Convert builds the geometry used as a clip-path and turns the source-rectangle
 * crop into a clip rectangle, which also enlarges Width and Height. Draw reads those results, so
 * it has to run after Convert.
 */
#pragma warning disable 1591
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Xml;
using System.Diagnostics;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Packaging;
using RallaRen.DocumentConversion;
using RallaRen.OpenXmlDrawingShapes.GeometryShapes;

namespace RallaRen.OpenXmlDrawingShapes
{
    /// <summary>
    /// Represents a DrawingML picture object
    /// </summary>
    internal class DrawingMLPicture : DrawingMLElement
    {
        /// <summary>
        /// Geometry built from the shape properties in CreateSouroundingShape. Draw writes it
        /// inside a "clip-path" element after the image, unless the picture is also cropped.
        /// </summary>
        private DrawingMLGeometryShape m_surroundingShape;
        /// <summary>
        /// First alphaModFix found anywhere under blipFill. It is reset to null on each
        /// ExtractProperties, so a picture without one writes no opacity.
        /// </summary>
        private DocumentFormat.OpenXml.Drawing.AlphaModulationFixed m_alphaModFix;
        /// <summary>
        /// Set only by ExtractImagePart, and IsValid depends on nothing else.
        /// </summary>
        private ImagePart m_imagePart;
        /// <summary>
        /// Taken from the element's own blipFill child, or else from the shape properties' blip
        /// fill. It supplies the relationship id, the source rectangle and the transparent colour.
        /// </summary>
        private BlipFillProperties m_blipFillProperties;
        /// <summary>
        /// Stays Empty until ComputeClipPath runs. Draw writes no clip attributes while it is Empty
        /// or covers exactly Width by Height.
        /// </summary>
        private RectangleF m_clipPath = RectangleF.Empty;

        /// <summary>
        /// The corrected clip path (if any)
        /// </summary>
        public RectangleF ClipPath
        {
            get
            {
                return m_clipPath;
            }
        }

        /// <summary>
        /// ExtractImagePart must come last because it reads the relationship id from the blip fill
        /// that ExtractProperties found.
        /// </summary>
        public DrawingMLPicture(Slide parentSlide
                              , OpenXmlElement _rootDrawingElement
                              , IHostDocumentContentHandler _foreignDocumentHandler)
            : base(_rootDrawingElement, _foreignDocumentHandler)
        {
            this.ExtractProperties();
            this.ProcessProperties(parentSlide);
            this.ExtractImagePart();
        }

        public override void Convert()
        {
            if (!this.IsValid)
                return;
            // Runs before ComputeClipPath, so the surrounding shape is created before Width and
            // Height are enlarged for the crop.
            CreateSouroundingShape();
            ComputeClipPath();
        }

        /// <summary>
        /// Writes one img element. When a valid surrounding shape exists and the picture has no
        /// crop, a clip-path element follows it as a sibling.
        /// </summary>
        public override void Draw(XmlWriter writer)
        {
            //Positioning
            writer.WriteStartElement("img");

            //Basic
            writer.WriteAttributeString("width", this.Width.ToString());
            writer.WriteAttributeString("height", this.Height.ToString());
            writer.WriteAttributeString("flipX", this.ShapeProperties.FlipX.ToString());
            writer.WriteAttributeString("flipY", this.ShapeProperties.FlipY.ToString());

            if(m_alphaModFix != null)
            {
                // The amount is divided by 1000 with integer division and written as a percentage,
                // e.g. 50000 gives "50%" and 33333 gives "33%".
                Int32 percentage = (Int32)m_alphaModFix.Amount/1000;
                writer.WriteAttributeString("opacity", percentage.ToString() + "%");
            }

            //Paint the solid background
            if (m_shapeProperties != null && m_shapeProperties.SolidFill != null)
            {
					// A solid fill on the shape becomes the "fill" attribute, passing along the
					// host's scheme colour handler.
					DrawingUtil.TranslateProperty(m_shapeProperties.SolidFill, writer, this.m_foreignDocumentHandler.SchemeColorHandler, "fill");
            }

            //CropPath
            //If the picture has been cropped, clip it
            //clip-path clips the picture element, but x and y are meant for the image generated from <path> elements
            if (m_clipPath != RectangleF.Empty && m_clipPath != new RectangleF(0, 0, Width, Height))
            {
                // Example: a clip rectangle at X=10 writes x="-10" and a clip value starting with
                // "10", so the image is shifted back by the amount cropped off its left side.
                writer.WriteAttributeString("x", (-m_clipPath.X).ToString());
                writer.WriteAttributeString("y", (-m_clipPath.Y).ToString());
                writer.WriteAttributeString("clip", m_clipPath.X+","+ m_clipPath.Y + "," + m_clipPath.Width + "," + m_clipPath.Height);
            }

            //Paint the actual image
            WriteImageData(writer);
            writer.WriteEndElement();//img

            //Masking
            if (m_surroundingShape != null && m_surroundingShape.IsValid)
            {
                // When both a crop and a surrounding shape exist, only the crop is kept and the
                // clip-path element is left out.
                if (this.m_shapeProperties.BlipFillProperties != null && this.m_shapeProperties.BlipFillProperties.SourceRectangle != null)
                {
                    Logger.Debug("Found image with crop and surrounding shape. Only the crop will be properly displayed.");
                    return;
                }
                writer.WriteStartElement("clip-path");
                m_surroundingShape.Draw(writer);
                writer.WriteEndElement();
            }
        }

        protected override void ExtractProperties()
        {
            base.ExtractProperties();

            m_alphaModFix = null;

            // Only direct children are inspected, and a later blipFill replaces an earlier one.
            // The alpha modulation search covers all descendants of blipFill.
            foreach (OpenXmlElement elem in m_rootDrawingElement.ChildElements)
                switch (elem.LocalName)
                {
                    case "blipFill":
                        m_blipFillProperties = new BlipFillProperties(elem as OpenXmlCompositeElement);
                        m_alphaModFix = elem.Descendants<DocumentFormat.OpenXml.Drawing.AlphaModulationFixed>().FirstOrDefault();
                        break;
                    case "nvPicPr":
                        m_nonVisualShapeProperties = DrawingMLNonVisualShapeProperties.Create(elem);
                        break;
                }
            // Falls back to the shape properties' blip fill when the element has no blipFill child
            // of its own. This is the case when DrawingMLShape builds a background picture from
            // its own root element.
            if (m_shapeProperties.BlipFillProperties != null && m_blipFillProperties == null)
                m_blipFillProperties = m_shapeProperties.BlipFillProperties;
        }

        public override Boolean IsValid
        {
            get { return this.m_imagePart != null; }
        }

        /// <summary>
        /// Do the actual extraction of the image part from the xml
        /// </summary>
        private void ExtractImagePart()
        {
            if (m_shapeProperties.BlipFillProperties != null && m_blipFillProperties == null)
                m_blipFillProperties = m_shapeProperties.BlipFillProperties;
            string imageRelationID = string.Empty;
            if (m_blipFillProperties != null)
                imageRelationID = m_blipFillProperties.EmbededRef;
            // The lookup needs a part root element. Any other result ends it with no image,
            // leaving IsValid false.
            OpenXmlPartRootElement parentPart = OOXmlUtil.GetBaseElement(m_rootDrawingElement) as OpenXmlPartRootElement;

            if (parentPart == null)
                return;

            OpenXmlPart parentOpenXmlPart = null;

            // For presentations the owning part is sought as a slide, then a slide layout, then a
            // slide master. Other host types use the generic lookup.
            switch (this.m_foreignDocumentHandler.DocumentType)
            {
                case HostDocumentContentType.PptX:
                    parentOpenXmlPart = (parentPart as Slide) != null ? ((Slide)parentPart).SlidePart : null;
                    if (parentOpenXmlPart == null)
                        parentOpenXmlPart = (parentPart as SlideLayout) != null ? ((SlideLayout)parentPart).SlideLayoutPart : null;
                    if (parentOpenXmlPart == null)
                        parentOpenXmlPart = (parentPart as SlideMaster) != null ? ((SlideMaster)parentPart).SlideMasterPart : null;
                    else
                        break;

                    break;
                default:
                    parentOpenXmlPart = OOXmlUtil.GetPart(parentPart);
                    break;
            }
            //If the picture is embeded into a diagram, we need to use that part to get the image
            if (parentOpenXmlPart == null)
                parentOpenXmlPart = (parentPart as DocumentFormat.OpenXml.Office.Drawing.Drawing) != null ? ((DocumentFormat.OpenXml.Office.Drawing.Drawing)parentPart).DiagramPersistLayoutPart : null;
            // For presentations this is the first use of the generic lookup. For other hosts it
            // repeats the call made in the switch.
            if (parentOpenXmlPart == null)
                parentOpenXmlPart = OOXmlUtil.GetPart(parentPart);
            
            if (parentOpenXmlPart == null)
                return;

            // Every relationship is scanned and each match overwrites m_imagePart. A matching part
            // that is not an ImagePart sets it to null, and so does no match at all.
            foreach (var parentPartAssociation in parentOpenXmlPart.Parts)
            {
                if (parentPartAssociation.RelationshipId == imageRelationID)
                    m_imagePart = parentPartAssociation.OpenXmlPart as ImagePart;
            }
        }

        /// <summary>
        /// Computes the surrounding shape, if any
        /// </summary>
        private void CreateSouroundingShape()
        {
            if (!IsValid)
                return;

            // The factory receives this picture as the owner. When no valid shape comes back, an
            // error is reported and m_surroundingShape is left as it is, so Draw skips the mask.
            m_surroundingShape = GeometryShapeFactory.CreateGeometryShape(m_shapeProperties, this);
            if (m_surroundingShape != null)
            {
                m_surroundingShape.Convert();
            }

            if (m_surroundingShape == null || ! m_surroundingShape.IsValid)
            {
                ErrorHandler.ReportError(new Exception("Could not find the shape for this picture!"));
                return;
            }
        }

        /// <summary>
        /// Computes the clip path for this image (if any)
        /// </summary>
        protected void ComputeClipPath()
        {
            if (!IsValid)
                return;
            float cropLeft = 0;
            float cropRight = 0;
            float cropTop = 0;
            float cropBottom = 0;

            // Each side defaults to zero when it is missing. The formulas below treat the
            // converted values as fractions of the full image size.
            if(m_blipFillProperties!=null && m_blipFillProperties.SourceRectangle != null)
            {
                if (m_blipFillProperties.SourceRectangle.Left != null)
                    cropLeft = DrawingUtil.OOST_PercentToReal(m_blipFillProperties.SourceRectangle.Left);
                if (m_blipFillProperties.SourceRectangle.Right != null)
                    cropRight = DrawingUtil.OOST_PercentToReal(m_blipFillProperties.SourceRectangle.Right);
                if (m_blipFillProperties.SourceRectangle.Top != null)
                    cropTop = DrawingUtil.OOST_PercentToReal(m_blipFillProperties.SourceRectangle.Top);
                if (m_blipFillProperties.SourceRectangle.Bottom != null)
                    cropBottom = DrawingUtil.OOST_PercentToReal(m_blipFillProperties.SourceRectangle.Bottom);
            }

            // The picture has been cropped (the crop is expressed in percentages % and
            // it is "removed" from the final image). This means that the final width and
            // heigh of the image is lower then the computed height and width.

            // We first compute the theoretical width and height from the remaining percentages
            // then adjust the image width, height
            float expWidth = Width*1f/(1-cropLeft-cropRight);
            // Example: Width 80 with cropLeft 0.1 and cropRight 0.1 gives expWidth 80/0.8 = 100,
            // finalX 10 and finalWidth 80. The image is drawn 100 wide while the clip keeps the
            // original 80. With no crop the rectangle is 0,0,Width,Height.
            float expHeight = Height * 1f / (1 - cropTop - cropBottom);

            float finalX = expWidth*cropLeft;
            float finalY = expHeight*cropTop;
            float finalWidth = expWidth* (1 - cropLeft - cropRight);
            float finalHeight = expHeight * (1 - cropTop - cropBottom);

            m_clipPath = new RectangleF(finalX, finalY, finalWidth, finalHeight);
            // Width and Height are overwritten with the full uncropped size. Draw's width and
            // height attributes and its whole-image check then read these new values.
            Width = expWidth;
            Height = expHeight;
        }

        /// <summary>
        /// Get the data from the ImagePart and write it to the writer
        /// </summary>
        /// <param name="writer"></param>
        private void WriteImageData(XmlWriter writer)
        {
            if (!IsValid)
                return;

            //Getting the actual picture part
            Stream pictureStream = m_imagePart.GetStream();
            // Transparency is applied only when the transparent colour has alpha 255 and the shape
            // has no solid fill. The same test decides whether the resource name gets a colour
            // suffix below.
            bool mustApplyTransparency = m_blipFillProperties.TransparentColor.A == 255;

            if (mustApplyTransparency && !m_shapeProperties.HasSolidFill)
            {
                // Apply the transparency settings first
                using (Bitmap resultImage = ImageUtil.ApplyTransparency(pictureStream, m_blipFillProperties.TransparentColor))
                {
                    // The recoloured bitmap replaces the original stream. It is rewound so the
                    // later reads start at its first byte.
                    pictureStream = new MemoryStream();
                    ImageSaving.Save(resultImage, pictureStream);
                }
                pictureStream.Seek(0, SeekOrigin.Begin);
            }

            // Sized from the stream that will actually be read, which is the re-encoded one when
            // transparency was applied.
            byte[] byteStreamData = new byte[pictureStream.Length];
            //Get the image data. For PPT we link to a different section
            //For others (for now only Word) we do base64 encoding within the <img> element
            if (this.m_foreignDocumentHandler.DocumentType == HostDocumentContentType.PptX)
            {
                // If the resources handler is not an IPptxResourcesHandler, no src attribute is
                // written.
                IPptxResourcesHandler pptxHandler = this.m_foreignDocumentHandler.ResourcesHandler as IPptxResourcesHandler;
                if (pptxHandler != null)
                {
                    // The part URI, extended with the transparent colour's name when recoloured,
                    // keys the handler's lookup. The plain and recoloured forms of one image
                    // therefore get separate entries, and a known name reuses its key without
                    // rereading the stream.
                    string imageName = m_imagePart.Uri.OriginalString;
                    if (mustApplyTransparency && !m_shapeProperties.HasSolidFill)
                        imageName += "|TransparentColor=" + m_blipFillProperties.TransparentColor.Name;

                    //Check if this image has been already added
                    string imageKey = pptxHandler.GetImgReference(imageName);

                    if (string.IsNullOrEmpty(imageKey))
                    {
                        OOXmlUtil.ReadFully(pictureStream, byteStreamData);
                        //Put the name of the image, as encoded within the file
                        //this is guaranteed to be unique within a pptx document
                        imageKey = pptxHandler.AddPicture(System.Convert.ToBase64String(byteStreamData), imageName);
                        writer.WriteAttributeString("src", imageKey);
                    }
                    else
                    {
                        writer.WriteAttributeString("src", imageKey);
                    }
                }
            }
            else
            {
                OOXmlUtil.ReadFully(pictureStream, byteStreamData);

                //Find out the file type
                string fileType = "%";
                // Bytes 1 to 3 of the data are read as characters to recognise the format, so at
                // least four bytes are needed.
                fileType += (char)byteStreamData[1];
                fileType += (char)byteStreamData[2];
                fileType += (char)byteStreamData[3];

                // Data whose signature lacks "PNG" but contains "M" is decoded with System.Drawing
                // and re-encoded as PNG before inlining. Anything else is inlined exactly as read.
                if (!fileType.Contains("PNG") && fileType.Contains("M"))
                {
                    Stream pngStream = new MemoryStream();

                    pictureStream.Seek(0, SeekOrigin.Begin);
                    using (Image pngImage = Image.FromStream(pictureStream))
                    {
                        pngImage.Save(pngStream, System.Drawing.Imaging.ImageFormat.Png);
                        pngStream.Seek(0, SeekOrigin.Begin);
                        byteStreamData = new byte[pngStream.Length];
                        pngStream.Read(byteStreamData ,0, (Int32)pngStream.Length);
                        pngStream.Close();
                    }
                }
                // The data URI carries no media type, only the base64 payload after "data:,".
                writer.WriteAttributeString("src", "data:," + System.Convert.ToBase64String(byteStreamData));
            }
        }
    }
}
#pragma warning restore 1591
