/*
 * Writes an assembled document into a Word (.docx) package built from a template embedded in the
 * assembly. CreateDocument must run first: it copies the template into the output stream, opens it
 * for editing and stores it in m_Document, which every other method then writes into. Methods
 * append content to the body in the order they are called, such as snippet notes, error pages,
 * page and section breaks, and shapes drawn as locked canvases in floating or inline drawings.
 * EndDocument saves the main part, and WriteResources adds image parts whose relationship ids the
 * drawings can reference.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using RallaRen.DocumentAssembly.Engine.Objects;
using RallaRen.DocumentConversion.InMemoryOutput;
using DocumentFormat.OpenXml;
using DWF = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Drawing.LockedCanvas;
using DocumentFormat.OpenXml.Wordprocessing;
using RallaRen.DocumentConversion.Output;
using A = DocumentFormat.OpenXml.Drawing;
using LockedCanvas = DocumentFormat.OpenXml.Drawing.LockedCanvas.LockedCanvas;

namespace RallaRen.DocumentAssembly.Engine
{
    internal partial class DocXExport : DocumentExportContext
    {
        /// <summary>
        /// The open package for the document being built; it stays null until CreateDocument runs.
        /// </summary>
        private WordprocessingDocument m_Document;
        /// <summary>
        /// Counter for the ids of non-visual drawing properties; the post-increment in
        /// BuildShapeAddProperties gives each built shape the next number.
        /// </summary>
        private uint m_DocPropId;
        /// <summary>
        /// Lowest z-index seen by AddShapeUsingPath so far; the first shape seeds it, because
        /// m_StartedComputingZ is false until then.
        /// </summary>
        private double m_MinZ;
        private bool m_StartedComputingZ;

        internal override OpenXmlPackage CreateDocument(Stream ooxmlStm, RallaRen.DocumentConversion.InMemoryOutput.Document fixedDoc)
        {
            // Build the template
            Assembly myAssembly = Assembly.GetExecutingAssembly();
            var names = myAssembly.GetManifestResourceNames();
            // The whole template is read from this manifest resource and copied into the caller's
            // stream, so the package is opened over that stream and edits go into the caller's
            // output.
            Stream st = myAssembly.GetManifestResourceStream("RallaRen.DocumentAssembly.Engine.Resources.template.docx");
            CopyStream(ooxmlStm, st);
            st.Close();
            //Open the document
            m_Document = WordprocessingDocument.Open(ooxmlStm, true);
            // Only paragraphs that are direct children of the body are removed, so any other
            // body-level elements from the template, such as tables or a final sectPr, stay in
            // place.
            m_Document.MainDocumentPart.Document.Body.RemoveAllChildren<Paragraph>();
            return m_Document;
        }

        internal override OpenXmlElement GetRootElement()
        {
            return m_Document.MainDocumentPart.Document.Body;
        }

        internal override void EndDocument()
        {
            // Saves only the main document part's XML; image parts receive their data when
            // FeedData runs in WriteResources.
            m_Document.MainDocumentPart.Document.Save();
        }

        /// <summary>
        /// Write resources.
        /// </summary>
        internal override void WriteResources()
        {
            foreach (string key in m_Resources.Keys)
            {
                // Resources of any other type are skipped, so only images become package parts.
                if (m_Resources[key].Type == RallaRen.DocumentConversion.InMemoryOutput.ResourceType.Image)
                {
                    //Map doc ids (r:embed) with xapto (m_Resources) ids
                    m_ImageXaptoDocxIds[m_Resources[key].Id] = OpenXmlImageId(m_Resources[key].Id);
                    // Every image resource is stored under the JPEG content type.
                    ImagePart imagePart = m_Document.MainDocumentPart.AddImagePart(ImagePartType.Jpeg, OpenXmlImageId(m_Resources[key].Id));
                    using (Stream st = new MemoryStream(m_Resources[key].Bytes))
                        imagePart.FeedData(st);
                }
            }
        }

        /// <summary>
        /// Add the snippet info
        /// </summary>
        /// <param name="infoString">The snippet info</param>
        internal override void AddSnippetInfo(string infoString)
        {
            OpenXmlElement parent = m_Document.MainDocumentPart.Document.Body;
            Paragraph paragraph = new Paragraph();
            ParagraphProperties paraProperties = new ParagraphProperties();
            paragraph.Append(paraProperties);
            parent.Append(paragraph);
            Run run = new Run();
            paragraph.Append(run);
            RunProperties runProperties = new RunProperties();
            run.Append(runProperties);
            // FontSize is measured in half-points, so "24" gives 12 pt text; the grey fill with a
            // Clear pattern shades the run behind the italic text.
            runProperties.FontSize = new FontSize { Val = "24" };
            runProperties.Shading = new Shading();
            runProperties.Shading.Fill = new StringValue("C0C0C0");
            runProperties.Shading.Val = new EnumValue<ShadingPatternValues>();
            runProperties.Shading.Val.Value = ShadingPatternValues.Clear;
            runProperties.Italic = new Italic { Val = true };
            run.Append(new Text(infoString));
        }

        /// <summary>
        /// Add a section break
        /// </summary>
        internal void AddSectionBreak(bool isLastPage)
        {
            // When the page has no background-image attribute, an empty id is passed on to
            // CreateSectionProperties.
            string backgroundResourceId = string.Empty;
            if (m_PageObject.Attributes.ContainsKey("background-image"))
            {
                backgroundResourceId = m_PageObject.Attributes["background-image"];
            }

            SectionProperties sectionProperties = CreateSectionProperties(backgroundResourceId);

            var body = m_Document.MainDocumentPart.Document.Body;

            // On the last page the sectPr becomes a direct child of the body and describes the
            // document's final section; any earlier section is closed instead by a sectPr inside a
            // paragraph's properties.
            if (isLastPage)
            {
                body.Append(sectionProperties);
            }
            else
            {
                var paragraphs = body.ChildElements.OfType<Paragraph>();
                Paragraph para = null;
                // The section ends at the last body paragraph; when the body has none, an empty
                // paragraph is appended so the sectPr has a paragraph to hold it.
                if (paragraphs != null && paragraphs.Count() > 0)
                    para = paragraphs.Last();
                if (para == null)
                {
                    para = new Paragraph();
                    body.Append(para);
                }

                ParagraphProperties properties = para.GetFirstChild<ParagraphProperties>();
                if (properties == null)
                {
                    properties = new ParagraphProperties();
                    // pPr must be the first child of a paragraph, so new properties are prepended
                    // rather than appended after existing runs.
                    para.PrependChild<ParagraphProperties>(properties);
                }
                properties.Append(sectionProperties);
            }
        }

        /// <summary>
        /// Add a page break
        /// </summary>
        internal void AddPageBreak()
        {
            var body = m_Document.MainDocumentPart.Document.Body;
            // The break sits in its own paragraph, so the content that follows starts on a new
            // page.
            body.Append(new Paragraph(new Run(new Break() { Type = BreakValues.Page })));
        }

        /// <summary>
        /// Add an error message for missing snippets
        /// </summary>
        internal override void AddMissingSnippetErrorMessage(string msg)
        {
            // Output order on the body is a page-break paragraph, the bold message on yellow
            // shading at 11 pt ("22" half-points), then another page-break paragraph, so the
            // message sits on its own page.
            OpenXmlElement parent = m_Document.MainDocumentPart.Document.Body;
            AddPageBreak();
            Paragraph paragraph = new Paragraph();
            ParagraphProperties paraProperties = new ParagraphProperties();
            paragraph.Append(paraProperties);
            parent.Append(paragraph);
            Run run = new Run();
            paragraph.Append(run);
            RunProperties runProperties = new RunProperties();
            run.Append(runProperties);
            runProperties.FontSize = new FontSize { Val = "22" };
            runProperties.Shading = new Shading();
            runProperties.Shading.Fill = new StringValue("FFFF00");
            runProperties.Shading.Val = new EnumValue<ShadingPatternValues>();
            runProperties.Shading.Val.Value = ShadingPatternValues.Clear;
            runProperties.Bold = new Bold { Val = true };
            run.Append(new Text(msg));

            AddPageBreak();
        }

        /// <summary>
        /// Add background
        /// </summary>
        /// <param name="page">The page object</param>
        internal override void AddBackground(PageObject page)
        {
            //Backgrounds in docx are handled via section properties
        }

        /// <summary>
        /// Builds a CT_ShapeProperties.
        /// </summary>
        /// <param name="x">x pos</param>
        /// <param name="y">y pos</param>
        /// <param name="cx">ancho</param>
        /// <param name="cy">alto</param>
        /// <returns>CT_ShapeProperties</returns>
        private OpenXmlCompositeElement BuildShapeAddProperties(double x, double y, double cx, double cy, double rot)
        {
            // Offsets are converted from pixels to EMUs and made non-negative by SafeAbs; the
            // rotation is converted by AngleToOOFormat.
            A.ShapeProperties shapeProperties = new A.ShapeProperties();
            shapeProperties.Append(
                new A.Transform2D()
                {
                    Offset = new A.Offset()
                    {
                        //Paper.JS angles are in degree while docx ones are in 1/60000 of degree
                        X = Utils.SafeAbs(PixelsToEmus(x)),
                        Y = Utils.SafeAbs(PixelsToEmus(y))
                    },
                    Rotation = AngleToOOFormat(rot),
                }
            );

            //A dummy Shape element is needed to compose Anchor and shapeProperties,
            //Otherwise Word2007 chokes at missing non-visual property of shape
            A.Shape outShape = new A.Shape();
            A.NonVisualShapeProperties nsp = new A.NonVisualShapeProperties();
            nsp.Append(new DocumentFormat.OpenXml.Drawing.NonVisualDrawingProperties()
            {
                Id = m_DocPropId++,
                Name = ""
            });
            nsp.Append(new DocumentFormat.OpenXml.Drawing.NonVisualShapeDrawingProperties());
            outShape.Append(nsp);
            //build the shape props into the shape element anyway
            outShape.Append(shapeProperties);
            return outShape;
        }

        /// <summary>
        /// Add Shape element using path attributes
        /// </summary>
        /// <param name="drawingObj">The drawing object</param>
        /// <param name="parent">Parent element</param>
        internal override void AddShapeUsingPath(DrawingObject drawingObj, OpenXmlElement parent, DrawingData dd)
        {
            //Dispose other drawing object (image, paragraph, dctextfield)
            if (drawingObj.Children.FirstOrDefault(p => p is ImageObject) != null ||
                drawingObj.Children.FirstOrDefault(p => p is ParagraphObject) != null ||
                drawingObj.Children.FirstOrDefault(p => p is TextObject) != null)
            {
                // A drawing object with an image, paragraph or text child produces no shape from
                // this method and adds nothing to parent.
                return;
            }

            string color = dd.FillColorString;
            string strokeColor = dd.StrokeColorString;
            double strokeWidth = dd.StrokeWidth.GetValueOrDefault();
            double rotation = dd.Rotation;
            double x = dd.X;
            double y = dd.Y;
            double z = dd.ZIndex;
            // The first call stores its z unconditionally; later calls keep the smaller value. For
            // z values 5, 2 and 7, m_MinZ ends at 2.
            if (!m_StartedComputingZ)
            {
                m_MinZ = z;
                m_StartedComputingZ = true;
            }
            else if (m_MinZ > z)
                m_MinZ = z;
            //Draw the rectangle
            //Rectangle dims got to be absolute
            int canvasCX = Utils.SafeAbs(PixelsToEmus(dd.Width));
            // Width and height are converted to EMUs and made non-negative, because the canvas
            // extents must be positive.
            int canvasCY = Utils.SafeAbs(PixelsToEmus(dd.Height));

            // Width and height are swapped only for whole-number angles that are odd multiples of
            // 90. For 90, 90/90 = 1 gives 1 % 2 = 1 and a swap; for -90, -1 % 2 = -1 also swaps;
            // for 180, 2 % 2 = 0, so no swap; for 45, 45 % 90 is not 0, so no swap.
            if (rotation != 0
                && rotation - Math.Floor(rotation) == 0 //check if angle is integer
                && rotation % 90 == 0 //check if angle is a multiple of 90
                && (rotation / 90) % 2 != 0 // check if odd factor of 90 (odd here means with remainer 1 or -1 when divided by 2)
                )
            {//Swapping if the rectangle is rotated
                int temp = canvasCX;
                canvasCX = canvasCY;
                canvasCY = temp;
            }
            Drawing drawing = null;
            // The canvas gets the possibly swapped extents, so a shape turned by 90 or 270 degrees
            // reserves space for its rotated footprint.
            LockedCanvas lockedCanvas = BuildLockedCanvas(x, y, canvasCX, canvasCY);
            OpenXmlElement elem = null;
            // Only an attribute value of exactly "absolute" gives a floating anchor placed at the
            // shape's coordinates; a missing or different value gives an inline drawing with zero
            // offsets that flows with the text.
            if (drawingObj.Attributes.ContainsKey("pos") &&
                drawingObj.Attributes["pos"].Equals("absolute"))
            {
                //build floating drawing
                DWF.Anchor anchor = null;
                // The double coordinates and z-index are truncated toward zero by the int casts,
                // so for example x = 12.9 is passed as 12.
                BuildAnchorDrawing(drawingObj, canvasCX, canvasCY, (int)x, (int)y, (int)z, out drawing, out anchor);
                elem = anchor;
            }
            else
            {
                DWF.Inline inline = null;
                BuildInlineDrawing(canvasCX, canvasCY, 0, 0, 0, 0, out drawing, out inline);
                elem = inline;
            }

            //Build shape then
            BuildShapeInLockCanv(drawingObj, color, x, y, canvasCX, canvasCY, rotation, elem, lockedCanvas);
            parent.Append(drawing);
        }
    }
}
