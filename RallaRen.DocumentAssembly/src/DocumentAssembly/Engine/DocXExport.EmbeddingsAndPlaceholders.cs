/*
 * Writes into the Word document being exported three kinds of content that are not plain text: an
 * embedded OLE object shown as an icon, a scaled page thumbnail image, and a boxed placeholder for
 * an element that could not be exported. Both the embedding and the thumbnail first register their
 * binary data as package parts through helpers. They then refer to those parts by relationship id
 * from markup that is appended to the end of the main document body. The placeholder is built as
 * raw VML and added under a caller-supplied parent element instead of the body.
 */
namespace RallaRen.DocumentAssembly.Engine
{
    using RallaRen.DocumentAssembly.Engine.Objects;
    using DocumentFormat.OpenXml;
    using DocumentFormat.OpenXml.Packaging;
    using DocumentFormat.OpenXml.Wordprocessing;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Text;

    internal partial class DocXExport : DocumentExportContext
    {
        private Dictionary<string, string> m_ImageXaptoDocxIds = new Dictionary<string, string>();

        internal override void AddEmbeddedObjectInPage(string embeddingId, string iconId, byte[] embeddingBytes)
        {
            // The part and relationship must be registered first, because the OLE markup below
            // refers to embeddingId and iconId as relationship ids. If they were missing, the
            // object and its icon would not resolve when the document is opened.
            AddEmbeddingPartAndRel(embeddingId, iconId, embeddingBytes);

            Paragraph paragraph = new Paragraph();
            Run run = new Run();

            // The markup string is parsed into a single EmbeddedObject. It is wrapped in its own
            // run and paragraph so the object sits on a line of its own.
            EmbeddedObject eo = new EmbeddedObject(MakeOleObjectXml(embeddingId, iconId));

            run.Append(eo);
            paragraph.Append(run);

            m_Document.MainDocumentPart.Document.Body.Append(paragraph);

            // A fixed caption paragraph goes directly after the object, since both are appended to
            // the body end in this order.
            Paragraph captionParagraph = new Paragraph();
            Run captionRun = new Run();
            captionRun.Append(new Text("Original Page"));
            captionParagraph.Append(captionRun);

            m_Document.MainDocumentPart.Document.Body.Append(captionParagraph);

            // An empty paragraph separates this block from whatever the export appends next.
            var separatorParagraph = new Paragraph();
            m_Document.MainDocumentPart.Document.Body.Append(separatorParagraph);
        }

        /// <summary>
        /// Builds the w:object fragment as text, and every id inside it is derived from the
        /// relationship id passed in. For id "rId7", the shape type becomes "rId7_shapeType", the
        /// shape becomes "rId7_shape" and the object becomes "rId7_obj". Because these ids are
        /// derived, two calls with different ids never share them.
        /// </summary>
        private string MakeOleObjectXml(string id, string iconId)
        {
            StringBuilder sb = new StringBuilder();

            string shapeTypeId = $"{id}_shapeType";
            string shapeId = $"{id}_shape";
            string objId = $"{id}_obj";

            // Every namespace prefix used below is declared on the root element, because the
            // fragment is parsed on its own, outside the document's namespace context.
            sb.Append("<w:object w:dxaOrig=\"1543\" w:dyaOrig=\"991\" " +
                           "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" " +
                           "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" " +
                           "xmlns:v=\"urn:schemas-microsoft-com:vml\" " +
                           "xmlns:o=\"urn:schemas-microsoft-com:office:office\" >");
            
            sb.Append($"\t<v:shapetype id=\"{shapeTypeId}\" coordsize=\"21600,21600\" o:spt=\"75\" o:preferrelative=\"t\" path=\"m@4@5l@4@11@9@11@9@5xe\" filled=\"f\" stroked=\"f\">");
            sb.Append("\t\t<v:stroke joinstyle=\"miter\"/>");
            sb.Append("\t\t<v:formulas>");
            sb.Append("\t\t\t<v:f eqn=\"if lineDrawn pixelLineWidth 0\"/>");
            sb.Append("\t\t\t<v:f eqn=\"sum @0 1 0\"/>");
            sb.Append("\t\t\t<v:f eqn=\"sum 0 0 @1\"/>");
            sb.Append("\t\t\t<v:f eqn=\"prod @2 1 2\"/>");
            sb.Append("\t\t\t<v:f eqn=\"prod @3 21600 pixelWidth\"/>");
            sb.Append("\t\t\t<v:f eqn=\"prod @3 21600 pixelHeight\"/>");
            sb.Append("\t\t\t<v:f eqn=\"sum @0 0 1\"/>");
            sb.Append("\t\t\t<v:f eqn=\"prod @6 1 2\"/>");
            sb.Append("\t\t\t<v:f eqn=\"prod @7 21600 pixelWidth\"/>");
            sb.Append("\t\t\t<v:f eqn=\"sum @8 21600 0\"/>");
            sb.Append("\t\t\t<v:f eqn=\"prod @7 21600 pixelHeight\"/>");
            sb.Append("\t\t\t<v:f eqn=\"sum @10 21600 0\"/>");
            sb.Append("\t\t</v:formulas>");
            sb.Append("\t\t<v:path o:extrusionok=\"f\" gradientshapeok=\"t\" o:connecttype=\"rect\"/>");
            sb.Append("\t\t<o:lock v:ext=\"edit\" aspectratio=\"f\"/>");
            sb.Append("\t</v:shapetype>");

            // type="#..." links this shape to the shape type defined above, so the two ids must
            // match. The icon picture is drawn from the image relationship named by iconId.
            sb.Append($"\t<v:shape id=\"{shapeId}\" type=\"#{shapeTypeId}\" style=\"margin:20pt;width:0.6in;height:56.7pt\" o:ole=\"\">");
            sb.Append($"\t\t<v:imagedata r:id=\"{iconId}\" o:title=\"\"/>");
            sb.Append("\t</v:shape>");

            // ShapeID ties the OLE object to the shape drawn above, and r:id points at the
            // embedded binary part. DrawAspect="Icon" makes the object display as its icon instead
            // of its content.
            sb.Append($"\t<o:OLEObject Type=\"Embed\" ProgID=\"AcroExch.Document.11\" ShapeID=\"{shapeId}\" DrawAspect=\"Icon\" ObjectID=\"{objId}\" r:id=\"{id}\"/>");
            sb.Append("</w:object>");

            return sb.ToString();
        }


        /// <summary>
        /// Adds the image stream as a part under id, then appends a paragraph holding an anchored
        /// drawing whose Blip embeds that same id. The size of the displayed frame is the actual
        /// pixel size scaled down before conversion to EMUs.
        /// </summary>
        internal override void AddThumbnailImageInPage(string id, MemoryStream imageStream, double actualWidth, double actualHeight)
        {
            AddImagePartAndRel(id, imageStream);

            Paragraph paragraph = new Paragraph();
            Run run = new Run();
            Drawing drawing = new Drawing();

            // For example, a 1000 x 500 px page gives an anchor extent of 600 x 300 px, which is
            // then converted by PixelsToEmus.
            float scale = 0.6f;//scale factor for thumbnail image
            // SimplePos is set to false further down, so the horizontal and vertical offsets of
            // zero apply. These place the image at the column's left edge and at the top of its
            // paragraph, and the SimplePosition values are not used.
            drawing.Append(new DocumentFormat.OpenXml.Drawing.Wordprocessing.Anchor(
           new DocumentFormat.OpenXml.Drawing.Wordprocessing.SimplePosition()
           {
               X = 0L,
               Y = 0L
           },
           new DocumentFormat.OpenXml.Drawing.Wordprocessing.HorizontalPosition(new DocumentFormat.OpenXml.Drawing.Wordprocessing.PositionOffset("0"))
           {
               RelativeFrom = DocumentFormat.OpenXml.Drawing.Wordprocessing.HorizontalRelativePositionValues.Column
           },
           new DocumentFormat.OpenXml.Drawing.Wordprocessing.VerticalPosition(new DocumentFormat.OpenXml.Drawing.Wordprocessing.PositionOffset("0"))
           {
               RelativeFrom = DocumentFormat.OpenXml.Drawing.Wordprocessing.VerticalRelativePositionValues.Paragraph
           },
           new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent()
           {
               Cx = (long)Utils.SafeAbs(PixelsToEmus(actualWidth * scale)),
               Cy = (long)Utils.SafeAbs(PixelsToEmus(actualHeight * scale)),
           },
           new DocumentFormat.OpenXml.Drawing.Wordprocessing.EffectExtent()
           {
               LeftEdge = 0L,
               TopEdge = 0L,
               RightEdge = 0L,
               BottomEdge = 0L,
           },
           new DocumentFormat.OpenXml.Drawing.Wordprocessing.WrapTopBottom(),
           new DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties()
           {
               Id = (m_DocPropId++),
               Name = "Page Thumbnail " + id,
               Description = ""
           },
           new DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties(
            new DocumentFormat.OpenXml.Drawing.GraphicFrameLocks() { NoChangeAspect = true }),
           new DocumentFormat.OpenXml.Drawing.Graphic(
            new DocumentFormat.OpenXml.Drawing.GraphicData(
             new DocumentFormat.OpenXml.Drawing.Pictures.Picture(
              new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureProperties(
               new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualDrawingProperties()
               {
                   Id = 0U,
                   Name = "",
               },
               new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureDrawingProperties()
              ),
              new DocumentFormat.OpenXml.Drawing.Pictures.BlipFill(
               new DocumentFormat.OpenXml.Drawing.Blip() { Embed = id, CompressionState = DocumentFormat.OpenXml.Drawing.BlipCompressionValues.Print },
               new DocumentFormat.OpenXml.Drawing.Stretch(new DocumentFormat.OpenXml.Drawing.FillRectangle()
                       )
              ),
              new DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties(
               new DocumentFormat.OpenXml.Drawing.Transform2D(
                new DocumentFormat.OpenXml.Drawing.Offset()
                {
                    X = 0L,
                    Y = 0L,
                },
                new DocumentFormat.OpenXml.Drawing.Extents()
                {
                    Cx = (long)Utils.SafeAbs(PixelsToEmus(Convert.ToDouble(actualWidth))),
                    Cy = (long)Utils.SafeAbs(PixelsToEmus(actualHeight)),
                }
               ),
               new DocumentFormat.OpenXml.Drawing.PresetGeometry(new DocumentFormat.OpenXml.Drawing.AdjustValueList())
               { Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle },
               new DocumentFormat.OpenXml.Drawing.Outline(
                      new DocumentFormat.OpenXml.Drawing.SolidFill(
                       new DocumentFormat.OpenXml.Drawing.RgbColorModelHex()
                       {
                           Val = DocumentFormat.OpenXml.HexBinaryValue.FromString("bbbbbb")
                       }
                     )
                    )
                    {
                        // DrawingML outline widths are in EMUs, so 50 gives a hairline grey border
                        // around the thumbnail.
                        Width = 50
                    }
              )
            )
           )
           {
               // This URI marks the graphic data as a picture, which tells readers how to
               // interpret the Picture child.
               Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture"
           }
          )
           )
           {
               // With zero wrap distances and WrapTopBottom, body text flows above and below the
               // thumbnail with no gap, and never beside it.
               DistanceFromTop = 0U,
               DistanceFromLeft = 0U,
               DistanceFromRight = 0U,
               DistanceFromBottom = 0U,
               SimplePos = false,
               RelativeHeight = 42424242U,
               BehindDoc = false,
               Locked = false,
               LayoutInCell = true,
               AllowOverlap = true,
           }
            );

            run.Append(drawing);
            paragraph.Append(run);
            m_Document.MainDocumentPart.Document.Body.Append(paragraph);
        }

        /// <summary>
        /// Draws a translucent, grey-outlined text box at the element's position and size, taken
        /// from dd's X, Y, Width and Height in pixels. Its text is a light red "x" followed by the
        /// enum name of meType and "element could not be exported". Unlike the other methods, it
        /// appends to the given parent rather than to the body end.
        /// </summary>
        internal override void AddMissingElementPlaceholder(DrawingObject drawingObj, OpenXmlElement parent, DrawingData dd, MissingElementType meType)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<w:pict xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:w10=\"urn:schemas-microsoft-com:office:word\" xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:v=\"urn:schemas-microsoft-com:vml\">");
            sb.Append("\t<v:shapetype id=\"_x0000_t202\" coordsize=\"21600,21600\" o:spt=\"202\" path=\"m,l,21600r21600,l21600,xe\">");
            sb.Append("\t\t<v:stroke joinstyle=\"miter\"/>");
            sb.Append("\t\t<v:path gradientshapeok=\"t\" o:connecttype=\"rect\"/>");
            sb.Append("\t</v:shapetype>");
            // The large negative z-index keeps the placeholder behind other content. Absolute
            // positioning relative to the text puts it where the missing element would have
            // appeared.
            sb.Append($"\t<v:shape id=\"Text Box 2\" o:spid=\"_x0000_s1026\" type=\"#_x0000_t202\" strokecolor=\"#999999\" style=\"position:absolute;margin-left:{dd.X}px;margin-top:{dd.Y}px;width:{dd.Width}px;height:{dd.Height}px;z-index:-1000000;visibility:visible;mso-wrap-style:none;mso-width-percent:0;mso-height-percent:0;mso-wrap-distance-left:9pt;mso-wrap-distance-top:3.6pt;mso-wrap-distance-right:9pt;mso-wrap-distance-bottom:3.6pt;mso-position-horizontal:absolute;mso-position-horizontal-relative:text;mso-position-vertical:absolute;mso-position-vertical-relative:text;mso-width-percent:0;mso-height-percent:0;mso-width-relative:margin;mso-height-relative:margin;v-text-anchor:top\">");
            sb.Append("<v:fill opacity=\"46003f\"/>");
            sb.Append("\t\t<v:textbox>");
            sb.Append("\t\t\t<w:txbxContent>");
            sb.Append("\t\t\t\t<w:p w:rsidR=\"00BE7B29\" w:rsidRDefault=\"00BE7B29\">");
            sb.Append("\t\t\t\t\t<w:r>");
            sb.Append("\t\t\t\t\t\t<w:rPr>");
            sb.Append("\t\t\t\t\t\t\t<w:color w:val=\"FFAAAA\" />");
            sb.Append("\t\t\t\t\t\t</w:rPr>");
            sb.Append("\t\t\t\t\t\t<w:t>x </w:t>");
            sb.Append("\t\t\t\t\t</w:r>");
            sb.Append("\t\t\t\t\t<w:r>");
            sb.Append("\t\t\t\t\t\t<w:rPr>");
            sb.Append("\t\t\t\t\t\t\t<w:color w:val=\"777777\" />");
            sb.Append("\t\t\t\t\t\t</w:rPr>");
            // meType.ToString() writes the enum member's name, so the message names the kind of
            // element that was skipped.
            sb.Append($"\t\t\t\t\t\t<w:t>{meType.ToString()} element could not be exported</w:t>");
            sb.Append("\t\t\t\t\t</w:r>");
            sb.Append("\t\t\t\t</w:p>");
            sb.Append("\t\t\t</w:txbxContent>");
            sb.Append("\t\t</v:textbox>");
            sb.Append("\t</v:shape>");
            sb.Append("</w:pict>");

            // The whole string is parsed into a single Picture element, so every prefix it uses is
            // declared on its w:pict root.
            parent.Append(new Picture(sb.ToString()));

        }
    }
}
