/*
 * Turns an image object into a WordprocessingML drawing run and attaches it to the output
 * document. The image bytes come from m_Resources under the "src" attribute. A "jbig2" image is
 * first decoded, recoloured and saved as a PNG image part under its own id. The run goes into the
 * given paragraph, or into the current section's last paragraph, or into a new paragraph. Its size
 * comes from the width/height attributes, optionally replaced by the bounding box of the parent's
 * transform, then shrunk to fit the first section's printable page area. The picture is then
 * emitted either as a floating anchor or as an inline drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

using RallaRen.DocumentAssembly.Engine.Objects;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Pictures;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Wordprocessing;
using Anchor = DocumentFormat.OpenXml.Drawing.Wordprocessing.Anchor;
using NonVisualGraphicFrameDrawingProperties = DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties;
using O2S.Components.JBIG4NET;
using RallaRen.DocumentConversion.InMemoryOutput;
namespace RallaRen.DocumentAssembly.Engine
{
    partial class DocXExport : DocumentExportContext
    {
        /// <summary>
        /// Every path returns null, so callers see the result only through what gets appended to
        /// parent or to the document. The image's parent supplies rotation, transform and
        /// positioning attributes.
        /// </summary>
        internal override OpenXmlElement Write(ImageObject img, DocumentFormat.OpenXml.OpenXmlElement parent)
        {
            Body docBody = m_Document.MainDocumentPart.Document.Body;

            // Nothing is appended when "src" is absent or names no registered resource.
            if (!img.Attributes.ContainsKey("src") || !this.m_Resources.ContainsKey(img.Attributes["src"])) return null;

            // These flip flags are set only from negative transform scales below, and only the
            // anchored branch applies them.
            bool rotatedX = false, rotatedY = false;

            // Test to make sure that this image has a src attribute (or its not empty)
            if (!img.Attributes.ContainsKey("src")) return null;
            String imagePath = img.Attributes["src"];
            // An empty src also produces no drawing.
            if (imagePath == "") return null;

            // The type match ignores case, so "JBIG2" also takes this path.
            if (img.Attributes.ContainsKey("type") && String.Equals(img.Attributes["type"], "jbig2", StringComparison.InvariantCultureIgnoreCase))
            {
                // All three attributes are optional; null selects the defaults below or means
                // there is no global data.
                string jbig2DataFilePath = img.Attributes.ContainsKey("jbig2-global-data-src") ? img.Attributes["jbig2-global-data-src"] : null;
                string invisiblePixelColor = img.Attributes.ContainsKey("back-color") ? img.Attributes["back-color"] : null;
                string visiblePixelColor = img.Attributes.ContainsKey("fore-color") ? img.Attributes["fore-color"] : null;

                // if we have a global data file declared check that it is in the resources, otherwise quit
                if (!String.IsNullOrEmpty(jbig2DataFilePath) && !this.m_Resources.ContainsKey(jbig2DataFilePath)) return null;
                // Raw JBIG2 page data for the image.
                var physImageBytes = this.m_Resources[imagePath].Bytes;
                // When no global data is declared, the decoder receives null in place of the
                // global segment bytes.
                var physJbig2DataBytes = !String.IsNullOrEmpty(jbig2DataFilePath) ? this.m_Resources[jbig2DataFilePath].Bytes : null;

                // Background defaults to white and foreground to black when the attributes are
                // missing or empty.
                System.Drawing.Color invisiblePixelColorValue = !String.IsNullOrEmpty(invisiblePixelColor) ? ColorHelper.ParseColorString(invisiblePixelColor) : System.Drawing.Color.White;
                System.Drawing.Color visiblePixelColorValue = !String.IsNullOrEmpty(visiblePixelColor) ? ColorHelper.ParseColorString(visiblePixelColor) : System.Drawing.Color.Black;

                // prepare image from byte[]
                MemoryStream imageStream = new MemoryStream();
                // The bitmap is disposed after encoding, but imageStream stays open because
                // AddImagePartAndRel reads it afterwards.
                using (Bitmap sourceJbig2Image = new JBig2Decoder().ConvertToBitmap(physJbig2DataBytes, physImageBytes))
                {
                    // change formatting parameters of the target image (color settings)
                    var htmlPalette = sourceJbig2Image.Palette;
                    // Palette index 0 gets the foreground colour and index 1 the background
                    // colour.
                    htmlPalette.Entries[0] = visiblePixelColorValue;
                    htmlPalette.Entries[1] = invisiblePixelColorValue;
                    // Image.Palette returns a copy, so the edited palette has to be assigned back
                    // for the colours to take effect.
                    sourceJbig2Image.Palette = htmlPalette;

                    sourceJbig2Image.Save(imageStream, ImageFormat.Png);
                    // Rewinds the stream so the PNG is read from its start when the part is
                    // written.
                    imageStream.Seek(0, SeekOrigin.Begin);
                }

                // The suffix gives the decoded PNG an id separate from the raw resource's id, and
                // the Blip Embed below looks up this suffixed path.
                imagePath = imagePath + "_jbig2";
                var docxImageId =  OpenXmlImageId(imagePath);

                // Records which document image id belongs to this suffixed path.
                m_ImageXaptoDocxIds[imagePath] = docxImageId;
                AddImagePartAndRel(docxImageId, imageStream);
            }

            // Convert the rotation (if there is one)
            double imageRotation = 0;
            if (img.Parent.Attributes.ContainsKey("rot"))
                imageRotation = DocumentExportContext.AngleToOOFormat(Convert.ToDouble(img.Parent.Attributes["rot"]));

            // Insert the image into a new paragraph
            DocumentFormat.OpenXml.Wordprocessing.Run imgRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
            DocumentFormat.OpenXml.Wordprocessing.Drawing imgDrawing = new DocumentFormat.OpenXml.Wordprocessing.Drawing();
            imgRun.Append(imgDrawing);
            // A Paragraph parent takes the run directly; any other parent type goes through the
            // fallbacks below.
            if (parent is DocumentFormat.OpenXml.Wordprocessing.Paragraph)
                parent.Append(imgRun);
            else
            {
                // The current section's last paragraph is reused when there is one; otherwise a
                // new paragraph is created under parent.
                DocumentFormat.OpenXml.Wordprocessing.Paragraph lastOfSection = GetLastParagraphInCrtSection();
                if (lastOfSection != null)
                    lastOfSection.Append(imgRun);
                else
                {
                    DocumentFormat.OpenXml.Wordprocessing.Paragraph imgParagraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
                    imgParagraph.Append(imgRun);
                    parent.Append(imgParagraph);
                }
            }

            double imgWidth, imgHeight;
            // These are pixel values, because they are later passed to PixelsToEmus.
            imgWidth = Convert.ToDouble(img.Attributes["width"]);
            imgHeight = Convert.ToDouble(img.Attributes["height"]);

            // Apply custom rotation to pixel-based dimensions finding the bounding box of the result
            if (img.Parent.Attributes.ContainsKey("use-transform") && img.Parent.Attributes["use-transform"].Equals("True",StringComparison.InvariantCultureIgnoreCase))
            {
                float a, b, c, d, e, f;
                // Six comma-separated numbers a,b,c,d,e,f are expected; any entry that fails to
                // parse stays 0.
                string[] transform = img.Parent.Attributes["transform"].Split(',');
                float.TryParse(transform[0].Trim(), out a);
                float.TryParse(transform[1].Trim(), out b);
                float.TryParse(transform[2].Trim(), out c);
                float.TryParse(transform[3].Trim(), out d);
                float.TryParse(transform[4].Trim(), out e);
                float.TryParse(transform[5].Trim(), out f);

                // A negative d means a vertical mirror, so the flip is recorded and the magnitude
                // is used for sizing.
                if (d < 0)
                {
                    d = Math.Abs(d);
                    rotatedY = true;
                }
                // A negative a is handled the same way and becomes a horizontal flip.
                if (a < 0)
                {
                    a = Math.Abs(a);
                    rotatedX = true;
                }

                // Example: a=2, d=0.5, b=c=0 on a 100x80 image maps the corners to (e,f) and
                // (200+e,40+f), giving 200x40. Translation cancels in the differences.
                Matrix transMatrix = new Matrix(a, b, c, d, e, f);
                System.Drawing.Point tl = new System.Drawing.Point(0, 0);
                // Width and height are truncated to whole pixels before the transform.
                System.Drawing.Point br = new System.Drawing.Point((int)imgWidth, (int)imgHeight);
                System.Drawing.Point[] points = new System.Drawing.Point[2] { tl, br };
                // Only the two opposite corners are transformed. With b or c not zero, the
                // differences can be smaller than the true bounding box or negative, so their
                // absolute values are taken.
                transMatrix.TransformPoints(points);
                tl = points[0]; br = points[1];
                imgWidth = Math.Abs(br.X - tl.X);
                imgHeight = Math.Abs(br.Y - tl.Y);
            }

            // Only the first SectionProperties that is a direct child of the body is used to get
            // the page limits.
            IEnumerable<OpenXmlElement> sections = docBody.ChildElements.Where(x => x is SectionProperties);
            SectionProperties sectionFormat = sections.FirstOrDefault() as SectionProperties;

            if (sectionFormat != null)
            {
                IEnumerable<OpenXmlElement> pageSizes = sectionFormat.ChildElements.Where(x => x is PageSize);
                PageSize pageSize = pageSizes.FirstOrDefault() as PageSize;

                if (pageSize != null)
                {
                    double wSum = 0;
                    double hSum = 0;

                    IEnumerable<OpenXmlElement> pageMargins = sectionFormat.ChildElements.Where(x => x is PageMargin);
                    PageMargin pageMargin = pageMargins.FirstOrDefault() as PageMargin;

                    if (pageMargin != null)
                    {
                        // If there is no PageMargin, both sums stay 0 and the full page size is
                        // used.
                        wSum = pageMargin.Left.Value + pageMargin.Right.Value;
                        hSum = pageMargin.Top.Value + pageMargin.Bottom.Value;
                        
                    }
                    // Available twips are divided by 12 and 1.33 to compare them with pixels.
                    // Example: width 12240 minus margins 2880 gives 9360/12/1.33 ≈ 586.5, so an
                    // 800px-wide image gives ≈0.733. The smaller of the width and height ratios
                    // wins.
                    double scalingFactor = Math.Min((pageSize.Width - wSum) / 12d / 1.33 / imgWidth, (pageSize.Height - hSum) / 12d / 1.33 / imgHeight);
                    // The same factor is applied to both sides, which keeps the aspect ratio;
                    // images are only shrunk, never enlarged.
                    if (scalingFactor < 1d)
                    {
                        imgWidth *= scalingFactor;
                        imgHeight *= scalingFactor;
                    }
                }
            }
            //   - check for absolute positioning
            if (img.Parent.Attributes.ContainsKey("pos") && img.Parent.Attributes["pos"].Equals("absolute"))
            {
                // The z-index is parsed with Double.Parse, which throws on non-numeric text, and
                // later cast to uint for RelativeHeight.
                double zIndex = 0;
                if (img.Parent.Attributes.ContainsKey("z-index"))
                    zIndex = Double.Parse(img.Parent.Attributes["z-index"]);

                // needed for absoute position:
                double PositionH = 0;
                // Offsets that are missing or unparsable stay 0.
                if (img.Parent.Attributes.ContainsKey("x"))
                    double.TryParse(img.Parent.Attributes["x"], out PositionH);
                double PositionV = 0;
                if (img.Parent.Attributes.ContainsKey("y"))
                    double.TryParse(img.Parent.Attributes["y"], out PositionV);
                // Missing relative-to or align values stay null and are passed as such to
                // GetHorizontalPosition/GetVerticalPosition.
                string positionHorzRel = null;
                if (img.Parent.Attributes.ContainsKey("h-relative-to"))
                    positionHorzRel = img.Parent.Attributes["h-relative-to"];
                string positionVertRel = null;
                if (img.Parent.Attributes.ContainsKey("v-relative-to"))
                    positionVertRel = img.Parent.Attributes["v-relative-to"];
                string positionHorzAlign = null;
                if (img.Parent.Attributes.ContainsKey("h-align"))
                    positionHorzAlign = img.Parent.Attributes["h-align"];
                string positionVertAlign = null;
                if (img.Parent.Attributes.ContainsKey("v-align"))
                    positionVertAlign = img.Parent.Attributes["v-align"];

                // Children must follow the anchor schema order: simplePos, positionH, positionV,
                // extent, effectExtent, wrap, docPr, cNvGraphicFramePr, graphic. Reordering the
                // Append calls would produce invalid markup.
                Anchor anchor = new Anchor();
                anchor.DistanceFromTop = (UInt32Value)0U;
                anchor.DistanceFromBottom = (UInt32Value)0U;
                // 114300 EMU is one eighth of an inch (914400 EMU per inch) of text distance on
                // each side.
                anchor.DistanceFromLeft = (UInt32Value)114300U;
                anchor.DistanceFromRight = (UInt32Value)114300U;
                anchor.SimplePos = false;
                // RelativeHeight sets the stacking order among floating objects, taken here from
                // z-index.
                anchor.RelativeHeight = UInt32Value.FromUInt32((uint)zIndex);
                // The picture floats behind the text and may overlap other floating objects.
                anchor.BehindDoc = true;
                anchor.Locked = false;
                anchor.LayoutInCell = true;
                anchor.AllowOverlap = true;
                // SimplePos is false, so these coordinates are not used for placement, but the
                // element is required by the schema.
                anchor.Append(new SimplePosition() { X = 0L, Y = 0L });

                anchor.Append(GetHorizontalPosition(PositionH, positionHorzRel, positionHorzAlign));
                anchor.Append(GetVerticalPosition(PositionV, positionVertRel, positionVertAlign));
                // The outer extent is the scaled size, which may be the transform's bounding box,
                // while the picture's inner Extents use the raw width/height attributes.
                anchor.Append(new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent() { Cx = (Int64)Utils.SafeAbs(PixelsToEmus(imgWidth)), Cy = (Int64)Utils.SafeAbs(PixelsToEmus(imgHeight)) });
                anchor.Append(new EffectExtent()
                {
                    LeftEdge = 19050L,
                    TopEdge = 0L,
                    RightEdge = 0L,
                    BottomEdge = 0L
                });

                // add wrap point
                var drawingObj = img.Parent as DrawingObject;
                // The parent is cast with 'as', so AppendWrap receives null when the parent is not
                // a DrawingObject.
                AppendWrap(drawingObj, anchor);

                // m_DocPropId is post-incremented, so each drawing written through this counter
                // gets a different docPr id.
                anchor.Append(new DocProperties() { Id = (UInt32Value)m_DocPropId++, Name = "Picture " + imagePath, Description = "" });
                anchor.Append(new NonVisualGraphicFrameDrawingProperties(new DocumentFormat.OpenXml.Drawing.GraphicFrameLocks() { NoChangeAspect = true }));

                // Embed resolves the id of imagePath, which for JBIG2 is the suffixed PNG part.
                // Rotation and the recorded flips are applied through Transform2D on the unscaled
                // picture size.
                anchor.Append(new DocumentFormat.OpenXml.Drawing.Graphic(new DocumentFormat.OpenXml.Drawing.GraphicData(new DocumentFormat.OpenXml.Drawing.Pictures.Picture(new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureProperties(new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualDrawingProperties() { Id = (UInt32Value)0U, Name = "" }, new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureDrawingProperties()),
                                                                                    new DocumentFormat.OpenXml.Drawing.Pictures.BlipFill(new DocumentFormat.OpenXml.Drawing.Blip() { Embed = OpenXmlImageId(imagePath), CompressionState = BlipCompressionValues.Print },
                                                                                                        new DocumentFormat.OpenXml.Drawing.Stretch(new DocumentFormat.OpenXml.Drawing.FillRectangle())),
                                                                                    new DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties(new DocumentFormat.OpenXml.Drawing.Transform2D(new DocumentFormat.OpenXml.Drawing.Offset() { X = 0L, Y = 0L },
                                                                                                                                                        new DocumentFormat.OpenXml.Drawing.Extents() { Cx = (Int64)Utils.SafeAbs(PixelsToEmus(Convert.ToDouble(img.Attributes["width"]))), Cy = (Int64)Utils.SafeAbs(PixelsToEmus(Convert.ToDouble(img.Attributes["height"]))) }) { Rotation = (int)imageRotation, VerticalFlip = rotatedY, HorizontalFlip = rotatedX },
                                                                                                                             new DocumentFormat.OpenXml.Drawing.PresetGeometry(new DocumentFormat.OpenXml.Drawing.AdjustValueList()) { Preset = ShapeTypeValues.Rectangle })))
                { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }));
                // The anchor is attached only after it is fully built, as the drawing's only
                // child.
                imgDrawing.Append(anchor);
            }
            else
            {
                // The inline form has no position, wrap or flips. It uses the same outer and inner
                // extent logic and applies only the rotation.
                imgDrawing.Append(new Inline(new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent() { Cx = (Int64)Utils.SafeAbs(PixelsToEmus(imgWidth)), Cy = (Int64)Utils.SafeAbs(PixelsToEmus(imgHeight)) },
                                                new EffectExtent()
                                                {
                                                    LeftEdge = 19050L,
                                                    TopEdge = 0L,
                                                    RightEdge = 0L,
                                                    BottomEdge = 0L
                                                },
                                                new DocProperties() { Id = (UInt32Value)m_DocPropId++, Name = "Picture " + imagePath, Description = "" },
                                                new NonVisualGraphicFrameDrawingProperties(new DocumentFormat.OpenXml.Drawing.GraphicFrameLocks() { NoChangeAspect = true }),
                                                new DocumentFormat.OpenXml.Drawing.Graphic(
                                                    new DocumentFormat.OpenXml.Drawing.GraphicData(
                                                    new DocumentFormat.OpenXml.Drawing.Pictures.Picture(
                                                        new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureProperties(new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualDrawingProperties() { Id = (UInt32Value)0U, Name = "" }, new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureDrawingProperties()),
                                                        new DocumentFormat.OpenXml.Drawing.Pictures.BlipFill(new DocumentFormat.OpenXml.Drawing.Blip() { Embed = OpenXmlImageId(imagePath), CompressionState = BlipCompressionValues.Print },
                                                                        new DocumentFormat.OpenXml.Drawing.Stretch(new DocumentFormat.OpenXml.Drawing.FillRectangle())),
                       new DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties(new DocumentFormat.OpenXml.Drawing.Transform2D(new DocumentFormat.OpenXml.Drawing.Offset() { X = 0L, Y = 0L },
                                                                                  new DocumentFormat.OpenXml.Drawing.Extents() { Cx = (Int64)Utils.SafeAbs(PixelsToEmus(Convert.ToDouble(img.Attributes["width"]))), Cy = (Int64)Utils.SafeAbs(PixelsToEmus(Convert.ToDouble(img.Attributes["height"]))) }) { Rotation = (int)imageRotation }, new DocumentFormat.OpenXml.Drawing.PresetGeometry(new DocumentFormat.OpenXml.Drawing.AdjustValueList()) { Preset = ShapeTypeValues.Rectangle })))
                                                { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" })));
            }

            // Returns null even on success, after the drawing has been appended.
            return null;
        }
    }
}
