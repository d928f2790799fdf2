/*
 * Builds a PowerPoint presentation from parsed fixed-layout pages by implementing the export
 * callbacks of DocumentExportContext. CreateDocument must run first: it copies an embedded
 * template into the output stream, opens it both as a raw package and as a PresentationDocument,
 * and widens the slide size to the largest page. AddPage then saves the previous slide, creates a
 * new one, resets the per-slide element id counter and opens a default text shape, whose vertical
 * position comes from a LayoutTracker annotation on the slide. Flowing paragraphs go into that
 * default shape, while tables, images, drawings, charts and embedded objects become separate
 * elements in the slide's shape tree, ordered by z-index for non-PowerPoint input. Images, OLE
 * payloads and hyperlinks are written straight to the package as parts and relationships, and
 * EndDocument saves the slide that is still open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Text;
using RallaRen.DocumentAssembly.Engine.Objects;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using Drawing = DocumentFormat.OpenXml.Drawing;
using Presentation = DocumentFormat.OpenXml.Presentation;
using OpenXmlLeafTextElement = DocumentFormat.OpenXml.OpenXmlLeafTextElement;
using Paragraph = DocumentFormat.OpenXml.Drawing.Paragraph;
using Run = DocumentFormat.OpenXml.Drawing.Run;
using Shape = DocumentFormat.OpenXml.Presentation.Shape;
using Table = DocumentFormat.OpenXml.Drawing.Table;
using TableCell = DocumentFormat.OpenXml.Drawing.TableCell;
using TableRow = DocumentFormat.OpenXml.Drawing.TableRow;
using Background = DocumentFormat.OpenXml.Presentation.Background;
using BlipFill = DocumentFormat.OpenXml.Presentation.BlipFill;
using Chart = DocumentFormat.OpenXml.Drawing.Charts.Chart;
using Color = System.Drawing.Color;
using GraphicFrame = DocumentFormat.OpenXml.Presentation.GraphicFrame;
using GroupShapeProperties = DocumentFormat.OpenXml.Presentation.GroupShapeProperties;
using Matrix = System.Drawing.Drawing2D.Matrix;
using NonVisualDrawingProperties = DocumentFormat.OpenXml.Presentation.NonVisualDrawingProperties;
using NonVisualGraphicFrameDrawingProperties = DocumentFormat.OpenXml.Presentation.NonVisualGraphicFrameDrawingProperties;
using NonVisualGraphicFrameProperties = DocumentFormat.OpenXml.Presentation.NonVisualGraphicFrameProperties;
using NonVisualGroupShapeDrawingProperties = DocumentFormat.OpenXml.Presentation.NonVisualGroupShapeDrawingProperties;
using NonVisualGroupShapeProperties = DocumentFormat.OpenXml.Presentation.NonVisualGroupShapeProperties;
using NonVisualPictureDrawingProperties = DocumentFormat.OpenXml.Presentation.NonVisualPictureDrawingProperties;
using NonVisualPictureProperties = DocumentFormat.OpenXml.Presentation.NonVisualPictureProperties;
using NonVisualShapeDrawingProperties = DocumentFormat.OpenXml.Presentation.NonVisualShapeDrawingProperties;
using NonVisualShapeProperties = DocumentFormat.OpenXml.Presentation.NonVisualShapeProperties;
using Picture = DocumentFormat.OpenXml.Presentation.Picture;
using Point = System.Drawing.Point;
using ShapeProperties = DocumentFormat.OpenXml.Presentation.ShapeProperties;
using Transform = DocumentFormat.OpenXml.Presentation.Transform;

namespace RallaRen.DocumentAssembly.Engine
{
    /// <summary>
    /// Implements the PowerPoint target of DocumentExportContext; one instance holds the state of a
    /// single export, from CreateDocument through EndDocument.
    /// </summary>
    class PptXExport : DocumentExportContext
    {
        /// <summary>
        /// Used as the X offset of every default text shape and, passed through EmusToPixels, as
        /// the first space consumed on each new slide; with 0 neither has any effect.
        /// </summary>
        private static readonly int TEXTBOX_PADDING = 0; // Pixels

        //Used for computing element flow inside the document
        private static readonly int FLOW_PADDING = 10;

        #region Inherited methods

        /// <summary>
        /// Opened in CreateDocument over m_Package, so parts written through m_Package and through
        /// this document belong to the same package.
        /// </summary>
        PresentationDocument m_Document;
        // Parts and relationships are also written straight to the package.
        System.IO.Packaging.Package m_Package;
        /// <summary>
        /// Number of slides added so far; AddPage uses it as the insertion index in SlideIdList and
        /// to derive the slide id and the relationship id.
        /// </summary>
        UInt32 m_SlideId;

        /// <summary>
        /// Slide being filled; edits made after AddPage reach its part when the next AddPage saves
        /// it or when EndDocument runs.
        /// </summary>
        Slide m_CrtSlide;
        /// <summary>
        /// Part of the current slide; image, OLE, hyperlink, notes and chart relationships are
        /// attached to this part.
        /// </summary>
        SlidePart m_CrtSlidePart;
        /// <summary>
        /// Default text shape that receives flowing paragraphs; EnsureValidDefaultShape removes it
        /// from the slide while it has no text.
        /// </summary>
        Shape m_CrtShape;
        /// <summary>
        /// Text body of m_CrtShape; Write(ParagraphObject) appends paragraphs here when they are
        /// outside table cells, and Write(TableObject) compares its parent against it to detect a
        /// table in the text flow.
        /// </summary>
        DocumentFormat.OpenXml.Presentation.TextBody m_CrtTextBody;
        /// <summary>
        /// Text body inside the table cell currently being written; Write(TableCellObject) sets it
        /// to null so the first paragraph of each cell creates a fresh one.
        /// </summary>
        DocumentFormat.OpenXml.Drawing.TextBody m_CrtCellTextBody;
        /// <summary>
        /// Records the parent last given to Write(ImageObject) or Write(ParagraphObject).
        /// </summary>
        OpenXmlElement m_CrtRealParagraphParent;

        /// <summary>
        /// Source of NonVisualDrawingProperties ids; AddPage sets it to 0 and the group properties
        /// take 1. Write(TableObject) and AddChartInCurrentPage use the current value and then
        /// increment, while the other writers increment first.
        /// </summary>
        UInt32 m_CrtElementId; //should be reset to 0 at the beginning of the slide (for each AddPage)

        /// <summary>
        /// Font size in EMUs taken from the first text found in a table cell; -1 means not found
        /// yet, and it is not recomputed once it holds another value.
        /// </summary>
        private int someTextSize = -1;

        /// <summary>
        /// Generate X degree value in PPTX format.
        /// Valid range in pptx format is -5400000 to 5400000.
        /// </summary>
        /// <param name="regularDegrees">Regular degree value in format -360 to 360</param>
        /// <returns>degree value in pptx format</returns>
        private static int RegularDegreesToPptxDegress(double regularDegrees)
        {
            // Converts through radians: 90 degrees becomes π/2 ≈ 1.5708 radians, which
            // RadiansToPptxDegrees then scales by DEGREE and rounds.
            return RadiansToPptxDegrees(RegularDegreesToRad(regularDegrees));
        }

        /// <summary>
        /// Convert radians degree value to pptx degree format.
        /// Valid range in pptx format is -5400000 to 5400000.
        /// </summary>
        /// <param name="rad">Values represented in radians.</param>
        /// <returns>Corresponding degree value in pptx format.</returns>
        private static int RadiansToPptxDegrees(double rad)
        {
            // Scales by the inherited DEGREE factor and rounds to an integer; Math.Round uses
            // banker's rounding by default, so an exact .5 goes to the even neighbour.
            return (int)Math.Round(rad * DEGREE);
        }

        /// <summary>
        /// Convert degree format to radians.
        /// </summary>
        /// <returns>Corresponding degree value in radians.</returns>
        private static double RegularDegreesToRad(double regularDegrees)
        {
            // Example: 180 gives π and -90 gives -π/2; there is no range check, so 720 gives 4π.
            return Math.PI * regularDegrees / 180;
        }

        /// <summary>
        /// Convert radians to regular degree format.
        /// </summary>
        /// <param name="rad">Degree value in radians.</param>
        /// <returns>Corresponding degree value in regular format.</returns>
        private static int RadiansToRegularDegrees(double rad)
        {
            // Example: π/2 gives 90; the result is rounded, so 0.01 rad (about 0.573 degrees)
            // gives 1.
            return (int)Math.Round(180 * rad / Math.PI);
        }

        /// <summary>
        /// Prepares the output package: the embedded template is copied into ooxmlStm, which is
        /// then opened read-write, its slide list emptied and its slide size widened to fit the
        /// largest page.
        /// </summary>
        internal override OpenXmlPackage CreateDocument(Stream ooxmlStm, RallaRen.DocumentConversion.InMemoryOutput.Document fixedDoc)
        {
            //Copy the template document into the specified filename
            Stream templateStm = Assembly.GetExecutingAssembly().GetManifestResourceStream("RallaRen.DocumentAssembly.Engine.Resources.template.pptx");
            // CopyStream receives the output stream first; ooxmlStm must allow both reading and
            // writing because Package.Open below opens it with FileAccess.ReadWrite.
            CopyStream(ooxmlStm, templateStm);
            templateStm.Close();

            //Open the document using the OpenXml SDK API
            m_Package = System.IO.Packaging.Package.Open(ooxmlStm, FileMode.Open, FileAccess.ReadWrite);
            // Opening the document over m_Package rather than over the stream lets later code add
            // parts through either object into the same package.
            m_Document = PresentationDocument.Open(m_Package);

            //Preset m_SlideId to 0
            m_SlideId = 0;

            //Initialize a new SlideIdList
            m_Document.PresentationPart.Presentation.SlideIdList = new SlideIdList();

            // Compute maximum required slide size
            int maxCx = m_Document.PresentationPart.Presentation.SlideSize.Cx;
            // Starting from the template's slide size means the result is never smaller than the
            // template in either direction.
            int maxCy = m_Document.PresentationPart.Presentation.SlideSize.Cy;
            // Each page is parsed only to learn its size; the parsed object is stored in
            // m_PageObject, so after the loop it holds the object of the last non-null page.
            for (int i = 0; i < fixedDoc.Pages.Count;i++)
            {
                var page = fixedDoc.Pages[i];
                // A fresh parser per page; it is created before the null check and disposed by the
                // using block even when the page is skipped.
                using (XmlSAXParser sp = new XmlSAXParser(fixedDoc.Resources, true))
                {
                    if (page == null)
                    {
                        continue;
                    }

                    // The page XML string is fed through an XmlReader so the SAX-style parser can
                    // walk it.
                    using (var xreader = System.Xml.XmlReader.Create(new System.IO.StringReader(page.PageXml)))
                    {
                        sp.Parse(xreader);
                        m_PageObject = sp.PageObject;

                        // Page to EMUs
                        int pageCx = PixelsToEmus(m_PageObject.PageWidth);
                        // Pixel sizes are converted to EMUs to compare with SlideSize. Example: if
                        // the template is 9144000 EMUs wide and one page converts to 9500000,
                        // maxCx becomes 9500000, while a narrower page leaves it unchanged.
                        int pageCy = PixelsToEmus(m_PageObject.PageHeight);

                        // Maximum logic
                        if (pageCx > maxCx)
                        {
                            maxCx = pageCx;
                        }
                        if (pageCy > maxCy)
                        {
                            maxCy = pageCy;
                        }
                    }
                }
            }

            // Update slide size
            m_Document.PresentationPart.Presentation.SlideSize.Cx = maxCx;
            // The two axes are maximised independently, so a wide page and a tall page together
            // give a slide as wide as the first and as tall as the second.
            m_Document.PresentationPart.Presentation.SlideSize.Cy = maxCy;

            return m_Document;
        }

        /// <summary>
        /// Returns the Presentation element that is the root of the presentation part.
        /// </summary>
        internal override OpenXmlElement GetRootElement()
        {
            return m_Document.PresentationPart.RootElement;
        }
        /// <summary>
        /// Saves the slide still open; earlier slides were saved by AddPage, so skipping this call
        /// loses only the edits made to the last slide after its creation.
        /// </summary>
        internal override void EndDocument()
        {
            if (m_CrtSlide != null)
            {
                m_CrtSlide.Save(m_CrtSlidePart);
            }
        }

        /// <summary>
        /// Nothing is written here; image, OLE and hyperlink parts are added to the package as they
        /// are met.
        /// </summary>
        internal override void WriteResources()
        {   }

        /// <summary>
        /// Pads a finished row with empty cells until it has as many children as the table grid has
        /// columns.
        /// </summary>
        internal override void EndTableRow(OpenXmlElement parent)
        {
            TableRow tableRow = null;
            TableGrid tableGrid = null;

            // If parent is not a row, or the row's parent is not a table, the cast throws and the
            // row is left untouched.
            try
            {
                tableRow = (TableRow)parent;
                tableGrid = (TableGrid)((Table)tableRow.Parent).ChildElements.FirstOrDefault(p => p is TableGrid);
            }
            catch (Exception)
            {
                // Prevent some exceptions from crashing the export process
                return;
            }

            var gridColumnCount = tableGrid.ChildElements.Count;
            var tableRowCellCount = tableRow.ChildElements.Count;

            // There are fewer cells than expected for this row
            // which can happen sometimes, for example when a cell has a large rowspan
            var cellCount = gridColumnCount - tableRowCellCount;
            for (int i = 0; i < cellCount; i++)
            {
                // Add new table cell
                var newTableCell = new TableCell();
                // Padding cells are appended after the existing ones, so they sit at the right end
                // of the row.
                tableRow.Append(newTableCell);

                // Add required text body
                var newCellTextBody = new Drawing.TextBody();
                // Each padding cell gets a text body holding body properties, a list style and one
                // empty paragraph, the minimum content a cell's text body has elsewhere in this
                // class.
                newTableCell.Append(newCellTextBody);

                // Add required body props
                newCellTextBody.Append(new BodyProperties());

                // Add required list style
                newCellTextBody.Append(new ListStyle());

                // Add paragraph
                newCellTextBody.Append(new Drawing.Paragraph());
            }
        }

        /// <summary>
        /// Gives a table that received no rows one empty row, so it is not written with only
        /// properties and grid.
        /// </summary>
        internal override void EndTable(OpenXmlElement parent)
        {
            // A table from Write(TableObject) starts with tblPr and then gets tblGrid, so fewer
            // than three children means no row was added. Example: [tblPr, tblGrid] has 2 children
            // and receives the filler row.
            if (parent is Table && parent.ChildElements.Count < 3)
            {
                TableGrid tableGrid = (TableGrid)parent.ChildElements.FirstOrDefault(p => p is TableGrid);
                // 300000 EMUs is the same default height Write(TableRowObject) uses when a row has
                // no height attribute.
                TableRow newTableRow = new TableRow() { Height = 300000 };

                parent.Append(newTableRow);

                // One empty cell per grid column, built the same way as the padding cells in
                // EndTableRow.
                for (int i = 0; i < tableGrid.ChildElements.Count; i++)
                {
                    var newTableCell = new TableCell();
                    newTableRow.Append(newTableCell);

                    var newCellTextBody = new Drawing.TextBody();
                    newTableCell.Append(newCellTextBody);

                    // Add required body props
                    newCellTextBody.Append(new BodyProperties());

                    // Add required list style
                    newCellTextBody.Append(new ListStyle());

                    // Add paragraph
                    newCellTextBody.Append(new Drawing.Paragraph());

                }
            }
        }

        /// <summary>
        /// Gives a cell the text body it needs when no paragraph was written into it.
        /// </summary>
        internal override void EndTableCell(OpenXmlElement tc)
        {
            if (!tc.ChildElements.Any(c => c is Drawing.TextBody))
            {
                // Add required body props
                var textBody = new Drawing.TextBody();
                textBody.Append(new BodyProperties());

                // Add required list style
                textBody.Append(new ListStyle());

                // Add paragraph
                textBody.Append(new Drawing.Paragraph());

                // The new text body lands after the existing children, which start with the tcPr
                // that Write(TableCellObject) added.
                tc.Append(textBody);

                
                // Reversing the children moves the text body to the front: the usual [tcPr,
                // txBody] becomes [txBody, tcPr], the order a cell requires; with more children
                // their whole order is reversed.
                var al = tc.ChildElements.ToArray();
                tc.RemoveAllChildren();
                foreach (var item in Enumerable.Reverse(al)) {
                    tc.AppendChild(item);
                }

            }
        }

        /// <summary>
        /// Sets the slide background from the page's background-image attribute or, when that is
        /// absent, from its background colour.
        /// </summary>
        internal override void AddBackground(PageObject page)
        {
            // The image attribute wins: when it is present the colour attribute is not looked at,
            // even if the image resource is missing and the method returns.
            if (page.Attributes.ContainsKey("background-image"))
            {
                var src = page.Attributes["background-image"];

                if (!m_Resources.ContainsKey(src))
                {
                    return;
                }

                // OpenXmlImageId turns the resource id into the relationship id that the blip
                // below embeds.
                var imageId = OpenXmlImageId(m_Resources[src].Id);

                if (m_Resources[src].Type == RallaRen.DocumentConversion.InMemoryOutput.ResourceType.Image)
                {
                    // Image resources are stored under /ppt/media/image{Id}.jpeg; for other
                    // resource types no part or relationship is added here, but the blip still
                    // refers to imageId.
                    var partUri = new Uri(string.Format("/ppt/media/image{0}.jpeg", m_Resources[src].Id), UriKind.Relative);
                    AddImagePartAndRel(src, imageId, partUri);
                }

                // Create background element with a picture fill
                var background = new Background();
                // The background goes at index 0 of the slide's first child, the common slide
                // data, because bg must come before the shape tree.
                m_CrtSlide.ChildElements[0].InsertAt(background, 0);

                var backgroundProperties = new DocumentFormat.OpenXml.Presentation.BackgroundProperties();
                background.Append(backgroundProperties);

                // The picture fill is stretched over the whole slide by the Stretch and
                // FillRectangle appended below.
                var blipFill = new Drawing.BlipFill()
                {
                    Dpi = (UInt32Value)0U,
                    RotateWithShape = true
                };
                backgroundProperties.Append(blipFill);

                // The blip embeds the relationship created above and requests print compression.
                var blip = new Blip()
                {
                    Embed = imageId,
                    CompressionState = BlipCompressionValues.Print
                };
                blipFill.Append(blip);
                blipFill.Append(new SourceRectangle());
                blipFill.Append(new Stretch() { FillRectangle = new FillRectangle() });

                backgroundProperties.Append(new EffectList());
            }

            else if (page.Attributes.ContainsKey("background")) {
                // A fully transparent colour (alpha 0) leaves the slide without a background
                // element.
                var backgroundColor = ColorHelper.ParseColorString(page.Attributes["background"]);
                if (backgroundColor.A == 0) {
                    return;
                }
                // GetGuaranteedRGBHexColorString supplies the hex string written into the solid
                // fill.
                var backgroundColorStr = ColorHelper.GetGuaranteedRGBHexColorString(backgroundColor);

                // Create background element
                var background = new Background();
                // Inserted at index 0 of the common slide data for the same ordering reason as the
                // image background.
                m_CrtSlide.ChildElements[0].InsertAt(background, 0);

                // with sld coordinates
                var backgroundProperties = new DocumentFormat.OpenXml.Presentation.BackgroundProperties();
                background.Append(backgroundProperties);

                var solidFill = new SolidFill();
                solidFill.RgbColorModelHex = new RgbColorModelHex() { Val = backgroundColorStr };

                // bgPr holds the solid fill followed by an empty effect list.
                backgroundProperties.Append(solidFill);
                backgroundProperties.Append(new EffectList());
            }
        }

        /// <summary>
        /// Adds a picture for an image object to the slide's shape tree, storing the image part
        /// first, and returns the new picture element.
        /// </summary>
        internal override OpenXmlElement Write(ImageObject img, OpenXmlElement parent)
        {
            //try get image attributes
            if (!img.Attributes.ContainsKey("src"))
            {
                //no src found, can't do anything, return
                return null;
            }

            // These flags are set only when a transform matrix with a negative scale is applied
            // below.
            var flipV = false;
            var flipH = false;

            //make sure there is an image source specified
            if (img.Attributes["src"] == "")
            {
                // An empty source, like one not found in m_Resources, yields null, so neither a
                // picture nor a part is created.
                return null;
            }

            if (!m_Resources.ContainsKey(img.Attributes["src"]))
            {
                return null;
            }

            var src = img.Attributes["src"];
            // imageId serves as both the slide relationship id and the blip's embed reference, so
            // the two always agree.
            var imageId = OpenXmlImageId(m_Resources[src].Id);

            if(m_Resources[src].Type == RallaRen.DocumentConversion.InMemoryOutput.ResourceType.Image) {
                var partUri = new Uri(string.Format("/ppt/media/image{0}.jpeg", m_Resources[src].Id), UriKind.Relative);

                // JBIG2 images go through a decoder that takes the optional global data resource
                // and the two colours used for its 1-bit palette.
                if (img.Attributes.ContainsKey("type") && img.Attributes["type"].Equals("jbig2", StringComparison.InvariantCultureIgnoreCase))
                {
                    AddImagePartAndRelForJBIG2(src, imageId, partUri,
                        img.Attributes.ContainsKey("jbig2-global-data-src") ? img.Attributes["jbig2-global-data-src"] : null,
                        img.Attributes.ContainsKey("back-color") ? img.Attributes["back-color"] : null,
                        img.Attributes.ContainsKey("fore-color") ? img.Attributes["fore-color"] : null);
                }
                else
                {
                    AddImagePartAndRel(src, imageId, partUri);
                }
            }

            // Construct basic image element
            var picture = new Picture();
            // Incremented before use, so the picture gets the id after the last one taken on this
            // slide.
            m_CrtElementId++;
            var nonVisualPictureProperties = new NonVisualPictureProperties()
            {
                NonVisualDrawingProperties = new NonVisualDrawingProperties()
                {
                    Id = new UInt32Value(m_CrtElementId),
                    Name = ""
                },
                NonVisualPictureDrawingProperties = new NonVisualPictureDrawingProperties(),
                ApplicationNonVisualDrawingProperties = new ApplicationNonVisualDrawingProperties()
            };

            picture.Append(nonVisualPictureProperties);

            // The blip refers to the slide relationship; if the resource was not of Image type,
            // this method added no relationship for it.
            var blipFill = new BlipFill();

            blipFill.Append(new Blip()
            {
                Embed = imageId
            });

            blipFill.Append(new Stretch()
            {
                FillRectangle = new FillRectangle()
            });

            picture.Append(blipFill);

            // Position, rotation and z-index stay 0 unless a DrawingObject parent supplies them.
            long imageX = 0;
            long imageY = 0;
            double imageAngle = 0;
            int imageW = 0;
            int imageH = 0;
            int zIndex = 0;

            if (img.Attributes.ContainsKey("width"))
            {
                // Width and height attributes are pixels converted to EMUs; a missing attribute
                // leaves 0, which the fallback below replaces.
                imageW = PixelsToEmus((Convert.ToDouble(img.Attributes["width"])));
            }

            if (img.Attributes.ContainsKey("height"))
            {
                imageH = PixelsToEmus((Convert.ToDouble(img.Attributes["height"])));
            }

            // Only images inside a DrawingObject get a position; others are placed at the slide
            // origin.
            var parentDrwObj = img.Parent as DrawingObject;
            if (parentDrwObj != null)
            {
                var parentDrwObjData = GetDrawingData(parentDrwObj);
                var gparentDrwObj = parentDrwObj;
                var finalDrwObj = parentDrwObj;
                var finalDrwObjData = parentDrwObjData;

                // Walks up the DrawingObject ancestors to the outermost one, whose data gives the
                // position, rotation and z-index. Example: an image in drawing B nested in drawing
                // A ends with finalDrwObj = A.
                while (gparentDrwObj != null)
                {
                    finalDrwObj = gparentDrwObj;
                    gparentDrwObj = gparentDrwObj.GetAncestor<DrawingObject>();
                }

                // GetDrawingData runs a second time only when the outermost drawing differs from
                // the direct parent.
                if (finalDrwObj != parentDrwObj)
                {
                    finalDrwObjData = GetDrawingData(finalDrwObj);
                }

                imageX = PixelsToEmus(finalDrwObjData.X);
                imageY = PixelsToEmus(finalDrwObjData.Y);
                imageAngle = AngleToOOFormat(finalDrwObjData.Rotation);
                zIndex = finalDrwObjData.ZIndex;

                /*
                 * Missing width and height will be corrected here, after the final drawing object has been obtained.
                 * This might happen, for example, if CorrectOversizedDrawing has not been executed on the parentDrwObj
                 * because its InsideRect is already fitted in page. In this case, the real width and height are available in the final drawing objects rectangle
                 *
                 * If (GDI) Transform matrix or Vml transform is present in element, use that instead.
                 */
                if (imageW == 0 || imageH == 0)
                {
                    // try getting the ideal w/h from the snippet itself
                    imageW = PixelsToEmus(parentDrwObjData.Width);
                    imageH = PixelsToEmus(parentDrwObjData.Height);

                    // fallback: get an approximate w/h from the drawing object
                    if (imageW == 0 || imageH == 0)
                    {
                        // The outermost drawing's size is used only when the direct parent's size
                        // also has a zero; both values are replaced together even if only one was
                        // zero.
                        imageW = PixelsToEmus(finalDrwObjData.Width);
                        imageH = PixelsToEmus(finalDrwObjData.Height);
                    }
                }

                // The matrix is applied only for a non-inline outermost drawing whose direct
                // parent has use-transform equal to True in any letter case; it then overrides the
                // size and position computed above.
                if (!IsInlineDrawing(finalDrwObj) && parentDrwObj.Attributes.ContainsKey("use-transform") && parentDrwObj.Attributes["use-transform"].Equals(bool.TrueString, StringComparison.InvariantCultureIgnoreCase))
                {
                    // transform holds six comma-separated numbers m11, m12, m21, m22, m31, m32; a
                    // part that fails to parse becomes 0, and fewer than six parts throw an
                    // IndexOutOfRangeException.
                    string strMatrix = parentDrwObj.Attributes["transform"];
                    string[] arampart = strMatrix.Split(',');
                    float m11;
                    float.TryParse(arampart[0].Trim(), out m11);

                    float m12;
                    float.TryParse(arampart[1].Trim(), out m12);

                    float m21;
                    float.TryParse(arampart[2].Trim(), out m21);

                    float m22;
                    float.TryParse(arampart[3].Trim(), out m22);

                    float m31;
                    float.TryParse(arampart[4].Trim(), out m31);

                    float m32;
                    float.TryParse(arampart[5].Trim(), out m32);

                    // A negative vertical or horizontal scale becomes a flip flag and is made
                    // positive, so the extents stay positive. Example: m22 = -1 gives flipV = true
                    // and m22 = 1.
                    if (m22 < 0)
                    {
                        m22 = Math.Abs(m22);
                        flipV = true;
                    }

                    if (m11 < 0)
                    {
                        m11 = Math.Abs(m11);
                        flipH = true;
                    }

                    // Matrix takes the elements in row order, with m31 and m32 as the translation.
                    Matrix matrix = new Matrix(m11, m12, m21, m22, m31, m32);

                    // The box is the picture's own size in EMUs with its top-left corner at the
                    // origin.
                    Point p1 = new Point(0, 0);
                    Point p2 = new Point(imageW, imageH);


                    Point[] points = { p1, p2 };

                    // The transformed corners are whole numbers because Point holds ints; the
                    // origin maps to (m31, m32).
                    matrix.TransformPoints(points);
                    p1 = points[0];
                    p2 = points[1];

                    // Width and height are taken from the transformed corners (0,0) and (W,H).
                    // Example: scale 2 on a 100x50 EMU box gives 200x100. System.Drawing.Point is
                    // int, so the products must fit in 32 bits. A rotation can make the differences
                    // negative, so their absolute values are taken.
                    imageW = Math.Abs(p2.X - p1.X);
                    imageH = Math.Abs(p2.Y - p1.Y);

                    // The translation is treated as pixels and converted, while the extents above
                    // are already EMUs. Example: m31 = 50 places the picture at PixelsToEmus(50).
                    imageX = PixelsToEmus(p1.X);
                    imageY = PixelsToEmus(p1.Y);

                }
            }

            // Emergency clipping, To handle taller images
            double scale = Math.Min(((double)(int)m_Document.PresentationPart.Presentation.SlideSize.Cx / imageW),
                                    ((double)(int)m_Document.PresentationPart.Presentation.SlideSize.Cy / imageH));

            // scale is the smaller slide-to-image ratio; below 1 the picture shrinks uniformly to
            // fit. Example: an image twice the slide width gives 0.5 and both extents halve. An
            // extent of 0 gives an infinite ratio, so the other axis decides.
            if (scale < 1.0)
            {
                imageW = (int)(imageW * scale);
                imageH = (int)(imageH * scale);
            }

            var shapeProperties = new ShapeProperties();
            // Offset, extents, rotation and both flips are written in one Transform2D.
            shapeProperties.Append(new Transform2D()
            {
                Offset = new Offset()
                {
                    X = imageX,
                    Y = imageY
                },
                Extents = new Extents()
                {
                    Cx = Utils.SafeAbs(imageW), //EMUs
                    Cy = Utils.SafeAbs(imageH)
                },
                Rotation = (int)imageAngle,
                VerticalFlip = flipV,
                HorizontalFlip = flipH
            });

            // The preset rectangle follows the transform, the order spPr requires.
            shapeProperties.Append(new PresetGeometry()
            {
                Preset = ShapeTypeValues.Rectangle
            });

            picture.Append(shapeProperties);

            // Add to page
            m_CrtRealParagraphParent = parent;
            // The picture is added to the nearest spTree ancestor of parent rather than to parent,
            // so images met inside text or tables still land at slide level.
            var pageAncestor = parent;
            while (pageAncestor != null && pageAncestor.LocalName != @"spTree")
            {
                pageAncestor = pageAncestor.Parent;
            }
            ZIndexAwareAppend(picture, zIndex, pageAncestor);

            return picture;
        }
        /// <summary>
        /// Append shape to parent in z-index order
        /// </summary>
        /// <param name="shape"></param>
        /// <param name="zIndex"></param>
        /// <param name="shapeParent"></param>
        private void ZIndexAwareAppend(OpenXmlElement shape, int zIndex, OpenXmlElement shapeParent)
        {
            // PowerPoint input keeps document order, so its shapes are appended without a z-index
            // annotation.
            if (IsPowerPointInput())
            {
                shapeParent.Append(shape);
            }
            else
            {
                // The z-index is stored as an annotation so later inserts on the same parent can
                // compare against it.
                shape.AddAnnotation(zIndex);
                int i = 0;
                int imax = shapeParent.ChildElements.Count;
                while (i != imax)
                {
                    var zChild = shapeParent.ChildElements[i];
                    // Children whose names end in Pr, such as the group properties at the start of
                    // a shape tree, are skipped so no shape is inserted before them.
                    if (zChild.LocalName.EndsWith("Pr"))
                    {
                        i++;
                        continue;
                    }
                    // Annotation<object>() returns the child's first annotation; a child without
                    // one counts as z-index 0.
                    var grandChildZ = zChild.Annotation<object>();

                    int grandChildZIndex = 0;
                    if (grandChildZ != null)
                    {
                        int.TryParse(grandChildZ.ToString(), out grandChildZIndex);
                    }

                    // The first child with a strictly greater z-index is the insertion point, so
                    // equal z-indexes keep insertion order. Example: with children at z 0, 2 and
                    // 5, a new shape at z 2 goes between the 2 and the 5.
                    if (zIndex < grandChildZIndex)
                    {
                        break;
                    }
                    i++;
                }

                if (i != imax)
                {
                    shapeParent.InsertAt(shape, i);
                }
                else
                {
                    // No higher z-index was found, so the shape goes last and is drawn above the
                    // rest.
                    shapeParent.Append(shape);
                }
            }
        }

        /// <summary>
        /// Check if this conversion is from DOCX or from PPTX. PPTX is the only multi-page input type.
        /// </summary>
        /// <returns></returns>
        private bool IsPowerPointInput()
        {
            // Reads the file-type attribute of m_PageObject; only ppt and pptx count, compared
            // case-sensitively.
            return m_PageObject.Attributes.ContainsKey("file-type") && (m_PageObject.Attributes["file-type"] == "ppt" || m_PageObject.Attributes["file-type"] == "pptx");
        }

        /// <summary>
        /// Adds the picture (image/x-type) specified in resources (not necessarily only images) to the OOXML package
        /// at given part uri and a given relationship id (if possible, given key resources used as content stream).
        /// </summary>
        /// <param name="key"></param>
        /// <param name="partId"></param>
        /// <param name="partUri"></param>
        private void AddImagePartAndRel(string key, string partId, Uri partUri)
        {
            // A missing key only logs a warning; callers still go on to write elements that embed
            // partId.
            if (!m_Resources.ContainsKey(key))
            {
                // No resource avaible
                Logger.Warn("Tried to add a part that is not contained in resources.");
                return;
            }

            var bytes = m_Resources[key].Bytes;
            // The byte-array overload also serves images that are not resources, such as the OLE
            // icon and thumbnails.
            AddImagePartAndRel(partId, partUri, bytes);
        }

        /// <summary>
        /// Adds the picture (image/x-type) specified in resources (not necessarily only images) to the OOXML package
        /// at given part uri and a given relationship id (if possible, given key resources used as content stream).
        /// </summary>
        /// <param name="partId"></param>
        /// <param name="partUri"></param>
        private void AddImagePartAndRel(string partId, Uri partUri, byte[] bytes)
        {
            // Works on the raw package so the part can be created at a chosen URI with a chosen
            // content type.
            var package = m_Package;
            var slidePackagePart = package.GetPart(m_CrtSlidePart.Uri);

            // Create image part if it doesn't exist yet
            if (!package.PartExists(partUri))
            {
                // The part is created once per URI with content type image/jpeg; later calls with
                // the same URI reuse it and ignore their bytes.
                var packagePart = package.CreatePart(partUri, "image/jpeg");
                using (var s = packagePart.GetStream())
                {
                    int byteLength = Convert.ToInt32(bytes.Length);
                    s.Write(bytes, 0, byteLength);
                }
            }

            // Add relationship from slide to image part if relationship doesn't exist yet
            if (!slidePackagePart.RelationshipExists(partId))
            {
                // The relationship is created at most once per id on the current slide, so an
                // image reused on another slide gets a new relationship but no new part.
                slidePackagePart.CreateRelationship(partUri, TargetMode.Internal, @"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image", partId);
            }
        }

        /// <summary>
        /// Adds the picture (image/x-type) specified in resources scaled to at least the size that the image originally takes considering resolution and (if available) NativeRect/ope attributes to the OOXML package
        /// at given part uri and a given relationship id.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="partId"></param>
        /// <param name="partUri"></param>
        private void AddImagePartAndRelForJBIG2(string key, string partId, Uri partUri, string globalDataKey, string backColorStr, string foreColorStr)
        {
            // Fails with a warning when the image resource, or a named global data resource, is
            // missing; a null or empty global key means the image has no global data.
            if (!m_Resources.ContainsKey(key) || (!string.IsNullOrEmpty(globalDataKey) && !m_Resources.ContainsKey(globalDataKey)))
            {
                // No resource avaible
                Logger.Warn("Tried to add a part that is not contained in resources.");
                return;
            }

            var package = m_Package;
            var slidePackagePart = package.GetPart(m_CrtSlidePart.Uri);

            // Create image part if it doesn't exist yet
            if (!package.PartExists(partUri))
            {
                // Decoding and writing happen only when the part does not exist yet, so each JBIG2
                // part URI is decoded once.
                var packagePart = package.CreatePart(partUri, "image/jpeg");
                var bytes = m_Resources[key].Bytes;
                var globalBytes = string.IsNullOrEmpty(globalDataKey) ? null : m_Resources[globalDataKey].Bytes;

                // Without colour attributes the 1-bit image is drawn black on white.
                var backColor = string.IsNullOrEmpty(backColorStr) ? Color.White : ColorHelper.ParseColorString(backColorStr);
                var foreColor = string.IsNullOrEmpty(foreColorStr) ? Color.Black : ColorHelper.ParseColorString(foreColorStr);

                byte[] png;
                using (var bitmap = new O2S.Components.JBIG4NET.JBig2Decoder().ConvertToBitmap(globalBytes, bytes))
                {
                    // Bitmap.Palette returns a copy, which is why the edited palette is assigned
                    // back to the bitmap afterwards.
                    var palette = bitmap.Palette;
                    // treat 1s as black
                    palette.Entries[0] = foreColor;
                    // treat 0s as white
                    palette.Entries[1] = backColor;
                    bitmap.Palette = palette;

                    using (var memStream = new MemoryStream())
                    {
                        // The decoded bitmap is encoded as PNG in memory and those bytes are
                        // written into the part.
                        bitmap.Save(memStream, System.Drawing.Imaging.ImageFormat.Png);
                        png = memStream.ToArray();
                    }
                }

                using (var s = packagePart.GetStream())
                {
                    int byteLength = Convert.ToInt32(png.Length);
                    s.Write(png, 0, byteLength);
                }
            }

            // Add relationship from slide to image part if relationship doesn't exist yet
            if (!slidePackagePart.RelationshipExists(partId))
            {
                slidePackagePart.CreateRelationship(partUri, TargetMode.Internal, @"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image", partId);
            }
        }

        /// <summary>
        /// Creates a graphic frame holding an empty table at slide level and returns the table,
        /// into which the grid and rows are written next.
        /// </summary>
        internal override OpenXmlElement Write(TableObject tableObj, OpenXmlElement parent)
        {
            // Tables with exotic table placement figures cannot be added to anything other than a page level container
            if (parent == m_CrtTextBody)
            {
                // A table met inside the default text body is attached to the shape tree that
                // holds m_CrtShape.
                parent = m_CrtShape.Parent;
            }
            else if (!(parent is DocumentFormat.OpenXml.Presentation.ShapeTree))
            {
                // Otherwise parents are walked up to the nearest ShapeTree; if there is none,
                // parent ends as null.
                while (parent != null && !(parent is DocumentFormat.OpenXml.Presentation.ShapeTree))
                {
                    parent = parent.Parent;
                }
            }
            // A ContainerObject ancestor supplies x and y in pixels; without one the position
            // comes from the layout flow.
            var prevContainer = tableObj.GetAncestor<ContainerObject>();
            
            int x = 0;
            int y = 0;
            if (prevContainer != null)
            {
                if (prevContainer.Attributes.ContainsKey("x"))
                {
                    x = PixelsToEmus(Convert.ToDouble(prevContainer.Attributes["x"]));
                }
                if (prevContainer.Attributes.ContainsKey("y"))
                {
                    y = PixelsToEmus(Convert.ToDouble(prevContainer.Attributes["y"]));
                }
            }
            else
            {
                double extraX = 0;
                double extraY = 0;

                // Flow position: x is FLOW_PADDING plus the consumed inline space, y the consumed
                // vertical space, then x moves right past the columns of any enclosing table.
                AdjustInlineElement(ref extraX, ref extraY);
                AvoidNestedTableOverlap(tableObj, ref extraX);

                x = PixelsToEmus(extraX);
                y = PixelsToEmus(extraY);

            }
            // Table box
            var graphicFrame = new GraphicFrame();

            // may have issue if z-index is always 0
            ZIndexAwareAppend(graphicFrame, 0, parent);

            // Non-visual graphic frame properties
            var nonVisualGraphicFrameProperties = new NonVisualGraphicFrameProperties()
            {
                NonVisualDrawingProperties = new NonVisualDrawingProperties()
                {
                    Id = m_CrtElementId++,
                    Name = ""
                },
                NonVisualGraphicFrameDrawingProperties = new NonVisualGraphicFrameDrawingProperties(),
                ApplicationNonVisualDrawingProperties = new ApplicationNonVisualDrawingProperties()
            };
            // The id takes the current counter value and the counter increments afterwards, unlike
            // most writers here, which increment first.
            graphicFrame.Append(nonVisualGraphicFrameProperties);

            // Main graphic node
            graphicFrame.Append(new OpenXmlElement[]
            {
    new Transform
    {
        // The frame's extents are 1 x 1 EMU; only the offset carries layout information.
        Offset = new Offset()
        {
            X = x,
            Y = y
        },
        Extents = new Extents()
        {
            Cx = 1,
            Cy =1
        }
    }
            });

            // The frame holds graphic, then graphicData with the table URI, then the table itself.
            var graphic = new Graphic();
            graphicFrame.Append(graphic);

            // Main graphic data element
            var graphicData = new GraphicData()
            {
                Uri = "http://schemas.openxmlformats.org/drawingml/2006/table"
            };
            graphic.Append(graphicData);

            var table = new Table();
            graphicData.Append(table);

            // Apparently needed by pptx readers
            var tableProperties = new DocumentFormat.OpenXml.Drawing.TableProperties();
            table.AppendChild(tableProperties);

            // Returning the table rather than the frame makes later grid and row writes go inside
            // the table.
            return table;
        }

        internal override OpenXmlElement Write(TableRowObject tableRow, OpenXmlElement parent)
        {
            var row = new TableRow();

            parent.Append(row);
            // Height is the row's pixel height in EMUs, or 300000 EMUs when the attribute is
            // absent.
            row.Height = (tableRow.Attributes.ContainsKey("height")) ? PixelsToEmus((Convert.ToDouble(tableRow.Attributes["height"]))) : 300000;

            return row;
        }

        /// <summary>
        /// Appends a cell with borders, spans, fill, anchor and zero margins to the row and returns
        /// it; the cell's text body is created by its first paragraph or by EndTableCell.
        /// </summary>
        internal override OpenXmlElement Write(TableCellObject tableCellObj, OpenXmlElement parent)
        {

            // Finding font size if we don't have it already.
            if (someTextSize == -1)
            {
                // Looks only at the first ParagraphObject child and its first TextObject; a cell
                // without them leaves someTextSize at -1 so a later cell tries again.
                var firstParagraph = tableCellObj.Children.FirstOrDefault(pt => pt as ParagraphObject != null) as ParagraphObject;
                if (firstParagraph != null)
                {
                    var firstText = firstParagraph.Children.FirstOrDefault(pt => pt as TextObject != null) as TextObject;
                    if (firstText != null)
                    {
                        try
                        {
                            // A missing font-size key or an unparsable value falls back to 13
                            // pixels.
                            someTextSize = PixelsToEmus(double.Parse(firstText.Attributes["font-size"]));

                        }
                        catch
                        {

                            someTextSize = PixelsToEmus(Convert.ToDouble(13));
                        }
                    }
                }

            }
            var cell = new TableCell(); 
            parent.Append(cell);
            // Cleared so Write(ParagraphObject) creates a new text body for this cell's first
            // paragraph.
            m_CrtCellTextBody = null;

            var properties = new TableCellProperties();
            cell.Append(properties);

            BottomBorderLineProperties bottomBorder = new BottomBorderLineProperties();
            TopBorderLineProperties topBorder = new TopBorderLineProperties();
            LeftBorderLineProperties leftBorder = new LeftBorderLineProperties();
            RightBorderLineProperties rightBorder = new RightBorderLineProperties();

            // appending the borders to make sure that it would be easier when ch->Append is called (for font size setting identification)
            properties.Append(leftBorder);
            properties.Append(rightBorder);
            properties.Append(topBorder);
            properties.Append(bottomBorder);

            // Each side is filled from the cell's border attributes; DrawSideBorder leaves every
            // side with at least a noFill child.
            DrawSideBorder(tableCellObj, leftBorder, @"left");
            DrawSideBorder(tableCellObj, rightBorder, @"right");
            DrawSideBorder(tableCellObj, topBorder, @"top");
            DrawSideBorder(tableCellObj, bottomBorder, @"bottom");

            if (tableCellObj.Attributes.ContainsKey("columnspan"))
            {
                // GridSpan says how many grid columns this cell covers; the loop below then adds
                // the covered cells to the row.
                cell.GridSpan = Convert.ToInt32(tableCellObj.Attributes["columnspan"]);

                // Create additional empty cells to span columns
                var colSpan = Convert.ToInt32(tableCellObj.Attributes["columnspan"]);

                // Adds columnspan - 1 merged cells after this one. Example: columnspan 3 appends
                // two cells with hMerge set, so the row still has one cell per grid column.
                while (colSpan > 1)
                {
                    TableCell emptyCell = new TableCell();
                    var emptyCellTextBody = new Drawing.TextBody();
                    emptyCell.Append(emptyCellTextBody);
                    emptyCellTextBody.Append(new BodyProperties());
                    emptyCellTextBody.Append(new ListStyle());
                    emptyCellTextBody.Append(new Drawing.Paragraph());

                    emptyCell.HorizontalMerge = true;

                    // A covered cell copies a numeric rowspan so the merged block spans the same
                    // rows.
                    if (tableCellObj.Attributes.ContainsKey("rowspan") && tableCellObj.Attributes["rowspan"] != "empty")
                    {
                        // found an existing row span
                        emptyCell.RowSpan = Convert.ToInt32(tableCellObj.Attributes["rowspan"]);
                    }

                    parent.Append(emptyCell);
                    colSpan--;
                }
            }

            if (tableCellObj.Attributes.ContainsKey("rowspan"))
            {
                // The value empty marks a cell covered by a rowspan from above and becomes vMerge;
                // any other value is parsed as the number of rows.
                if(tableCellObj.Attributes["rowspan"] == "empty") {
                    cell.VerticalMerge = true;
                } else {
                    cell.RowSpan = Convert.ToInt32(tableCellObj.Attributes["rowspan"]);
                }
            }

            // The fill is appended after the four border lines, keeping the child order tcPr
            // requires.
            if (tableCellObj.BackgroundColor != null)
            {
                var solidFillBG = new SolidFill();

                var backgroundColor = ColorHelper.GetGuaranteedRGBHexColorString((Color)tableCellObj.BackgroundColor);
                solidFillBG.Append(new RgbColorModelHex() { Val = new HexBinaryValue(backgroundColor) });

                properties.Append(solidFillBG);
            }


            var textVerticalAlignment = tableCellObj.TextVerticalAlignment;
            // Without a vertical alignment Anchor is null and the attribute is omitted.
            properties.Anchor = textVerticalAlignment.HasValue ? new EnumValue<TextAnchoringTypeValues>(textVerticalAlignment.Value) : null;

            // Setting padding to 0 to improve alignment
            properties.LeftMargin = 0;
            properties.TopMargin = 0;
            properties.RightMargin = 0;
            properties.BottomMargin = 0;

            return cell;
        }

        /// <summary>
        /// Set the border for each side of the table cell
        /// </summary>
        /// <param name="tableCellObj"></param>
        /// <param name="sideBorder"></param>
        /// <param name="side"></param>
        private void DrawSideBorder(TableCellObject tableCellObj, LinePropertiesType sideBorder, string side)
        {
            // Only the first border attribute that mentions this side does any work, because the
            // check on ChildElements fails once the line has children.
            foreach (var attr in tableCellObj.Attributes.Keys)
            {
                // Matching is by substring, so side left matches keys such as border-left and
                // border-left-color.
                if (attr.StartsWith("border") && attr.Contains(side) && sideBorder.ChildElements.Count <= 0)
                {
                    // The colour key is searched across all attributes, not only the one being
                    // examined; without one the side gets noFill.
                    if (tableCellObj.Attributes.Keys.FirstOrDefault(p => p.Contains(side + "-color")) == null)
                    {
                        // if color is not present, no fill
                        sideBorder.Append(new NoFill());
                    }
                    else
                    {
                        // if color is present, fill
                        var solidFill = new SolidFill();
                        var color = tableCellObj.Attributes[tableCellObj.Attributes.Keys.FirstOrDefault(p => p.Contains(side + "-color"))];
                        // The colour string is parsed and rewritten as RGB hex before use.
                        color = ColorHelper.GetGuaranteedRGBHexColorString(ColorHelper.ParseColorString(color));
                        solidFill.Append(new RgbColorModelHex() { Val = new HexBinaryValue(color) });
                        sideBorder.Append(solidFill);

                        // Solid dash, round join and plain line ends give a simple solid border
                        // line.
                        sideBorder.Append(new PresetDash() { Val = PresetLineDashValues.Solid });
                        sideBorder.Append(new Round());
                        sideBorder.Append(new HeadEnd() { Type = LineEndValues.None, Width = LineEndWidthValues.Medium, Length = LineEndLengthValues.Medium });
                        sideBorder.Append(new TailEnd() { Type = LineEndValues.None, Width = LineEndWidthValues.Medium, Length = LineEndLengthValues.Medium });

                        // Without a matching "-width" attribute the line keeps its default width.
                        var widthKey = tableCellObj.Attributes.Keys.FirstOrDefault(p => p.Contains(side + "-width"));
                        if (widthKey != null)
                        {
                            // Width is pixels converted to EMUs; a non-numeric value throws from
                            // double.Parse.
                            sideBorder.Width = PixelsToEmus(double.Parse(tableCellObj.Attributes[widthKey]));
                        }
                        // Flat caps, a centred pen and a single compound line complete the line
                        // properties.
                        sideBorder.CapType = LineCapValues.Flat;
                        sideBorder.Alignment = PenAlignmentValues.Center;
                        sideBorder.CompoundLineType = CompoundLineValues.Single;
                    }
                }
            }

            // If nothing at all, no fill
            if (sideBorder.ChildElements.Count == 0)
            {
                // Sides without any border attribute also get noFill, so every side is written
                // explicitly.
                sideBorder.Append(new NoFill());
            }
        }

        internal override OpenXmlElement Write(TableGridObject gridObj, OpenXmlElement parent)
        {
            var grid = new TableGrid();

            parent.Append(grid);
            return grid;
        }

        internal override OpenXmlElement Write(TableGridColObject gridColObj, OpenXmlElement parent)
        {
            var gridColumn = new GridColumn();
            // Columns narrower than 220960 EMUs are widened to that minimum.
            gridColumn.Width = Math.Max(PixelsToEmus(gridColObj.Width), 220960);

            parent.Append(gridColumn);
            return gridColumn;
        }

        internal override OpenXmlElement Write(ContainerObject container, OpenXmlElement parent)
        {
            // Currently used only for pptx, to remove full empty paragraphs that can affect formatting
            if (parent is Paragraph) {
                // The paragraph passed as parent is removed from its own parent and the
                // grandparent is returned, so the container's children are written at that level.
                var grandParent = parent.Parent;
                parent.Parent.RemoveChild(parent);
                return grandParent;
            }
            return parent;
        }

        /// <summary>
        /// Stores infoString as the text of a new notes slide attached to the current slide.
        /// </summary>
        internal override void AddSnippetInfo(string infoString)
        {
            var notesSlidePart = m_CrtSlidePart.AddNewPart<NotesSlidePart>();
            NotesSlide notesSlide = new NotesSlide(
                new CommonSlideData(
                    new ShapeTree()
                )
            );

            // The notes shape tree gets group properties like a slide's; both ids here come from
            // the slide's counter, advancing it by two.
            NonVisualGroupShapeProperties nonVisualGroupShapeProperties1 = notesSlide.CommonSlideData.ShapeTree.AppendChild(new NonVisualGroupShapeProperties());
            nonVisualGroupShapeProperties1.NonVisualDrawingProperties = new NonVisualDrawingProperties() { Id = ++m_CrtElementId, Name = "" };
            nonVisualGroupShapeProperties1.NonVisualGroupShapeDrawingProperties = new NonVisualGroupShapeDrawingProperties();
            nonVisualGroupShapeProperties1.ApplicationNonVisualDrawingProperties = new ApplicationNonVisualDrawingProperties();

            GroupShapeProperties groupShapeProperties1 = notesSlide.CommonSlideData.ShapeTree.AppendChild(new GroupShapeProperties());

            Shape shape1 = notesSlide.CommonSlideData.ShapeTree.AppendChild(new Shape());

            NonVisualShapeProperties nonVisualShapeProperties1 = new NonVisualShapeProperties();
            NonVisualDrawingProperties nonVisualDrawingProperties2 = new NonVisualDrawingProperties() { Id = ++m_CrtElementId, Name = "" };
            nonVisualShapeProperties1.NonVisualDrawingProperties = nonVisualDrawingProperties2;

            // A body placeholder with index 1 puts the text into the notes body.
            PlaceholderShape placeholderShape1 = new PlaceholderShape() { Type = PlaceholderValues.Body, Index = 1U };
            nonVisualShapeProperties1.ApplicationNonVisualDrawingProperties = new ApplicationNonVisualDrawingProperties(placeholderShape1);
            nonVisualShapeProperties1.NonVisualShapeDrawingProperties = new NonVisualShapeDrawingProperties();

            shape1.NonVisualShapeProperties = nonVisualShapeProperties1;
            shape1.ShapeProperties = new ShapeProperties();
            var TextBody1 = new DocumentFormat.OpenXml.Presentation.TextBody();

            shape1.Append(TextBody1);

            // The body properties request normal autofit.
            var BodyProperties1 = new Drawing.BodyProperties(
                new Drawing.NormalAutoFit()
            );
            TextBody1.Append(BodyProperties1);
            TextBody1.Append(new Drawing.ListStyle());

            var Paragraph1 = new Drawing.Paragraph(

            new Drawing.Run(
                 new Drawing.Text(infoString)
            ));

            TextBody1.Append(Paragraph1);

            // Saved straight into its own part; the notes slide is not kept in any field.
            notesSlide.Save(notesSlidePart);
        }

        /// <summary>
        /// Replaces the slide's text shapes with a yellow banner showing msg, built as an in-memory
        /// drawing and rendered through AddSpecialShape.
        /// </summary>
        internal override void AddMissingSnippetErrorMessage(string msg)
        {
            /* Build the Rect to render */
            var drawingObj = new DrawingObject();

            // The rectangle child makes AddSpecialShape draw a shape; its fill colour is read from
            // the FillObject and then the ColorObject under it.
            var rectObj = new RectObject();
            drawingObj.AddChildren(rectObj);

            var fillObj = new FillObject();
            rectObj.AddChildren(fillObj);

            //yellow fill
            var colorObj = new ColorObject { hexRGBcolor = "FFFF00" };
            fillObj.AddChildren(colorObj);

            /* Position and size */
            rectObj.Attributes.Add("bb", "0, 0, 960, 100");

            /* Add red text */
            var pgObj = new ParagraphObject();

            // AddSpecialShape reads bb as x, y, width, height, so the banner is 960 by 100 pixels
            // at the top-left; the text sits under paragraph, container, paragraph, the path
            // AddShapeStyleAndTextToShape follows.
            var cntObj = new ContainerObject();
            var txtPgObj = new ParagraphObject();
            Dictionary<string, string> attributes = new Dictionary<string, string>();
            attributes.Add("font-size", "21.28");
            var txtObj = new TextObject { Text = msg, Attributes = attributes };

            drawingObj.AddChildren(pgObj);
            pgObj.AddChildren(cntObj);

            cntObj.AddChildren(txtPgObj);
            txtPgObj.AddChildren(txtObj);

            drawingObj.AddChildren(pgObj);

            // Only Shape children are removed; pictures, tables and the group properties stay.
            m_CrtSlide.CommonSlideData.ShapeTree.RemoveAllChildren<Shape>();
            var dd = GetDrawingData(drawingObj);

            // The drawing data supplies the z-index used to place the banner shape.
            AddSpecialShape(drawingObj, m_CrtSlide.CommonSlideData.ShapeTree, dd);
        }

        /// <summary>
        /// Writes a DrawingML paragraph either into the default text shape or into the current
        /// table cell's text body, and returns it for runs to be appended.
        /// </summary>
        internal override OpenXmlElement Write(ParagraphObject paraObj, OpenXmlElement parent)
        {
            var p = new Paragraph();
            var properties = new ParagraphProperties();

            p.Append(properties);

            // Margins are pixels converted to EMUs; spacing values go into SpacingPoints
            // unchanged.
            properties.LeftMargin = PixelsToEmus(paraObj.MarginLeft);
            properties.RightMargin = PixelsToEmus(paraObj.MarginRight);
            properties.SpaceBefore = new SpaceBefore() { SpacingPoints = new SpacingPoints() { Val = paraObj.SpaceBefore } };
            properties.SpaceAfter = new SpaceAfter() { SpacingPoints = new SpacingPoints() { Val = paraObj.SpaceAfter } };

            // HandleParagraphPropertiesForBullets adds bullet settings to the same properties
            // element.
            HandleParagraphPropertiesForBullets(paraObj, properties);

            // Outside tables the parent argument is not used and the paragraph joins
            // m_CrtTextBody.
            if (paraObj.GetAncestor<TableCellObject>() == null)
            {
                m_CrtTextBody.Append(p);
            }
            else if (m_CrtCellTextBody == null)
            {
                // To actually add the paragraph in a slide, an additional text body is needed as a descendant of a cell since table cells can have multiple paragraphs.
                // https://msdn.microsoft.com/en-us/library/documentformat.openxml.drawing.textbody_properties.aspx
                m_CrtCellTextBody = new Drawing.TextBody();
                // The cell already holds tcPr; appending the body and reversing gives [txBody,
                // tcPr], the order a cell needs, as in EndTableCell.
                parent.Append(m_CrtCellTextBody);
                var al = parent.ChildElements.ToArray();
                parent.RemoveAllChildren();
                foreach (var item in Enumerable.Reverse(al)) {
                    parent.AppendChild(item);
                }
                // bodyPr and lstStyle are added after the reorder, inside the text body and ahead
                // of the first paragraph.
                m_CrtCellTextBody.Append(new Drawing.BodyProperties());
                m_CrtCellTextBody.Append(new Drawing.ListStyle());
                m_CrtCellTextBody.Append(p);
            }
            else
            {
                // Later paragraphs of the same cell join the text body created for the first one.
                m_CrtCellTextBody.Append(p);
            }

            m_CrtRealParagraphParent = parent;

            return p;
        }

        /// <summary>
        /// Closes a paragraph by appending endParaRPr with the default font size.
        /// </summary>
        internal override void EndParagraph(OpenXmlElement parent)
        {
            // end paragraph
            var endParagraph = new Drawing.EndParagraphRunProperties();

            endParagraph.FontSize = new Int32Value(DEFAULT_PPTX_FONT_SIZE); // Needed for auto-generating the paragraph height
            
            // Very important to append at the end and after properly adjusting the size. Can break otherwise.
            parent.Append(endParagraph); 
        }

        /// <summary>
        /// Closing a paragraph for a text object writes a line break into the given paragraph.
        /// </summary>
        internal override void CloseParagraph(TextObject textObj, OpenXmlElement parentParagraph)
        {
            WriteBreak(parentParagraph);
        }

        /// <summary>
        /// Appends a run with the text's properties to the paragraph; bullet texts add no run, and
        /// texts inside shapes that carry their own text get an empty run.
        /// </summary>
        internal override OpenXmlElement Write(TextObject textObj, OpenXmlElement parent)
        {
            // HandleLineBreak runs before the bullet check, so bullet texts still pass through it.
            HandleLineBreak(textObj, parent);

            // Handled by Paragraph Properties. The content is taken from m_BulletStack in HandleParagraphPropertiesForBullets.
            if (textObj.Attributes.ContainsKey("list-bullet") && textObj.Attributes["list-bullet"] == "true")
            {
                return null;
            }

            var run = new Drawing.Run();
            parent.Append(run);

            // Required for text without properties (e.g. space containing runs)
            var properties = new RunProperties();

            // Baseline is in thousandths of a percent: -30000 lowers the run by 30% for subscript
            // and 30000 raises it for superscript; other values leave it unset.
            if (textObj.Attributes.ContainsKey("vertAlign"))
            {
                var valign = textObj.Attributes["vertAlign"];

                switch (valign)
                {
                    case "subscript":
                        properties.Baseline = -30000;
                        break;
                    case "superscript":
                        properties.Baseline = 30000;
                        break;
                }
            }
            // rPr is appended before WritePropertiesDrawingML fills it, so the run keeps rPr ahead
            // of t.
            run.Append(properties);

            WritePropertiesDrawingML(textObj, properties);

            var txt = new Drawing.Text();
            run.Append(txt);

            if (textObj.GetAncestor<DrawingObject>() != null)
            {
                // Text in a drawing with a dml-id or a rectangle child is blanked because
                // AddShapeStyleAndTextToShape writes that text into the shape; the empty run keeps
                // its formatting.
                if(textObj.GetAncestor<DrawingObject>().Attributes.ContainsKey("dml-id") 
                    || textObj.GetAncestor<DrawingObject>().Children.FirstOrDefault(p => p is RectObject) != null)
                {
                    txt.Text = "";
                }
                else
                {
                    txt.Text = textObj.Text;
                }
            }
            else
            {
                txt.Text = textObj.Text;
            }

            // The run is not returned; callers get null in every case.
            return null;
        }


        /// <summary>
        /// The break is appended at the end of the paragraph and returned.
        /// </summary>
        internal override OpenXmlElement WriteBreak(OpenXmlElement parentParagraph)
        {
            OpenXmlElement br = new Drawing.Break();
            parentParagraph.Append(br);
            return br;
        }

        /// <summary>
        /// Starts a new slide: saves the previous one, creates the slide part and SlideId entry,
        /// links a layout, resets the per-slide id counter and opens a default text shape; returns
        /// the new shape tree.
        /// </summary>
        internal override OpenXmlElement AddPage()
        {
            // save old slide
            if (m_CrtSlide != null)
            {
                m_CrtSlide.Save(this.m_CrtSlidePart);
            }

            // Create slide
            var slide = new Slide(
                new CommonSlideData(
                    new ShapeTree()
                )
            );

            // The LayoutTracker annotation starts with the slide height in pixels and records the
            // vertical and inline space consumed by flowing content.
            slide.AddAnnotation(new LayoutTracker(EmusToPixels(
                (int)m_Document.PresentationPart.Presentation.SlideSize.Cy)));

            // Ids restart for each slide; the group properties below take 1.
            m_CrtElementId = 0;

            NonVisualGroupShapeProperties nonVisualGroupShapeProperties = slide.CommonSlideData.ShapeTree.AppendChild(new NonVisualGroupShapeProperties());
            nonVisualGroupShapeProperties.NonVisualDrawingProperties = new NonVisualDrawingProperties() { Id = ++m_CrtElementId, Name = "" };
            nonVisualGroupShapeProperties.NonVisualGroupShapeDrawingProperties = new NonVisualGroupShapeDrawingProperties();
            nonVisualGroupShapeProperties.ApplicationNonVisualDrawingProperties = new ApplicationNonVisualDrawingProperties();

            slide.CommonSlideData.ShapeTree.AppendChild(new GroupShapeProperties());

            // Insert as new slide (overlay)
            var m_CrtSlidePart = m_Document.PresentationPart.AddNewPart<SlidePart>("rId" + (m_SlideId + 7));
            // The insertion index equals the number of slides so far, which is the end of the
            // list.
            var slideId = m_Document.PresentationPart.Presentation.SlideIdList.InsertAt(new SlideId(), (int)m_SlideId);
            slideId.Id = ++m_SlideId + 256;
            slideId.RelationshipId = "rId" + (m_SlideId + 6);

            // Refer to the layout, using a content type defined in the docx template
            SlideMasterPart slideMasterPart = m_Document.PresentationPart.SlideMasterParts.First();

            // PowerPoint input uses the fourth layout of the first master and other input the
            // third, so the template must have at least four layouts.
            int pageLayout_index = m_PageObject.Attributes.ContainsKey("file-type") && (m_PageObject.Attributes["file-type"] == "ppt" || m_PageObject.Attributes["file-type"] == "pptx")
                ? 3
                : 2;

            SlideLayoutPart slideLayout = slideMasterPart.SlideLayoutParts.ElementAt(pageLayout_index);
            string relationshipId = slideMasterPart.GetIdOfPart(slideLayout);

            // The slide's layout relationship reuses the id the master uses for that layout.
            m_CrtSlidePart.AddPart(slideLayout, relationshipId);
            
            this.m_CrtSlidePart = m_CrtSlidePart;
            // Saved at once so the part has content; later edits are saved by the next AddPage or
            // by EndDocument.
            slide.Save(m_CrtSlidePart);

            // The presentation is saved so the new SlideId entry is written to its part.
            m_Document.PresentationPart.Presentation.Save();

            m_CrtSlide = slide;

            // Account for text box padding in page tracker
            m_CrtSlide.Annotation<LayoutTracker>().ConsumeSpace(EmusToPixels(TEXTBOX_PADDING));

            // A default text shape is opened at the current consumed height, ready for flowing
            // paragraphs.
            InitNewDefaultShape();
            return m_CrtSlide.CommonSlideData.ShapeTree;
        }

        /// <summary>
        /// Creates a default shape and makes it and its text body the current targets for
        /// paragraphs outside tables.
        /// </summary>
        private void InitNewDefaultShape()
        {
            var newShp = AddNewDefaultShape();
            m_CrtShape = newShp;

            m_CrtTextBody = new Presentation.TextBody();
            newShp.Append(m_CrtTextBody);

            // bodyPr and lstStyle come first so paragraphs appended later follow them.
            m_CrtTextBody.Append(new Drawing.BodyProperties());

            m_CrtTextBody.Append(new Drawing.ListStyle());
        }

        /// <summary>
        /// Adds a body-placeholder shape spanning the slide width just below the space already
        /// consumed.
        /// </summary>
        private Shape AddNewDefaultShape()
        {
            // Before adding a new shape, we need to clean up the last emtpy shape, if any
            EnsureValidDefaultShape();

            var targetShape = new Shape();

            var ShapeTree1 = m_CrtSlide.CommonSlideData.ShapeTree;
            // Added at z-index 0, so for non-PowerPoint input it goes before any shape with a
            // higher z-index.
            ZIndexAwareAppend(targetShape,0, ShapeTree1);

            // Ensure we don't have a mix of elements from different parents
            var sp = targetShape;

            var nonVisualShapeProperties1 = new NonVisualShapeProperties();
            var nonVisualDrawingProperties1 = new NonVisualDrawingProperties() { Id = ++m_CrtElementId, Name = "" };

            var applicationNonVisualDrawingProperties1 = new ApplicationNonVisualDrawingProperties();
            // The shape is marked as a body placeholder.
            PlaceholderShape placeholderShape1 = new PlaceholderShape() { Type = PlaceholderValues.Body };
            applicationNonVisualDrawingProperties1.Append(placeholderShape1);

            nonVisualShapeProperties1.NonVisualDrawingProperties = nonVisualDrawingProperties1;
            nonVisualShapeProperties1.ApplicationNonVisualDrawingProperties = applicationNonVisualDrawingProperties1;
            nonVisualShapeProperties1.NonVisualShapeDrawingProperties = new NonVisualShapeDrawingProperties();

            sp.NonVisualShapeProperties = nonVisualShapeProperties1;
            targetShape.ShapeProperties = new ShapeProperties();

            // The width is the full slide width from the presentation's slide size.
            int cx = m_Document.PresentationPart.Presentation.SlideSize.Cx;

            // Compute Y by using last consumed space from page
            var lastOffsetY = m_CrtSlide.Annotation<LayoutTracker>().GetConsumedSpace();
            // Consumed space is in pixels and becomes the EMU Y offset. Example: after 200
            // consumed pixels the new shape starts at PixelsToEmus(200).
            var offsetY = PixelsToEmus(lastOffsetY);

            // Transform at index 0 and geometry at index 1 keep spPr in schema order; the height
            // is fixed at 1676400 EMUs.
            targetShape.ShapeProperties.InsertAt(new Transform2D()
            {
                Offset = new Offset()
                {
                    X = TEXTBOX_PADDING,
                    Y = offsetY
                },
                Extents = new Extents()
                {
                    Cx = cx,
                    Cy = 1676400
                }
            }, 0);

            targetShape.ShapeProperties.InsertAt(new PresetGeometry()
            {
                Preset = ShapeTypeValues.Rectangle
            }, 1);

            return targetShape;
        }

        /// <summary>
        /// Pre-check, if the current shape is empty, delete it
        /// </summary>
        private void EnsureValidDefaultShape()
        {
            // Nothing to check before the first default shape exists.
            if (m_CrtShape == null)
            {
                return;
            }

            // Do not insert empty textboxes
            if (string.IsNullOrEmpty(m_CrtShape.InnerText))
            {
                // An empty shape is removed from the slide and the field cleared, so blank text
                // boxes are not left behind.
                m_CrtShape.Remove();
                m_CrtShape = null;
            }
        }

        /// <summary>
        /// Tries three outputs for a drawing in order: the general shape path, a rectangle, rounded
        /// rectangle or oval, then a chart; returns null in every case.
        /// </summary>
        internal override OpenXmlElement Write(DrawingObject drawingObj, OpenXmlElement parent, DrawingData dd)
        {
            AddShape(drawingObj, m_CrtSlide.CommonSlideData.ShapeTree, dd);
            AddSpecialShape(drawingObj, m_CrtSlide.CommonSlideData.ShapeTree, dd);

            AddChart(drawingObj, m_CrtSlide.CommonSlideData.ShapeTree, dd);

            return null;
        }

        /// <summary>
        /// Removes the default shape if it received no text.
        /// </summary>
        internal override void EndPage(Dictionary<int, SnippetInfo> pages, int currentPageIndex)
        {
            // Model operations only...
            EnsureValidDefaultShape();            
        }

        /// <summary>
        /// Draws the first rectangle, rounded rectangle or oval child of a drawing as a preset
        /// shape with its fill, outline and text.
        /// </summary>
        private void AddSpecialShape(DrawingObject drawingObj, ShapeTree parent, DrawingData dd)
        {
            var rectObject = (drawingObj.Children).FirstOrDefault(p => p is RectObject || p is RoundRectObject || p is OvalObject);

            if (rectObject != null)
            {
                double angle = 0;

                double x1 = 0;

                double y1 = 0;

                double x2 = 0;

                double y2 = 0;

                // bb is x, y, width, height in pixels; unparsable parts stay 0 and fewer than four
                // parts throw.
                if (rectObject.Attributes.ContainsKey("bb"))
                {
                    //getting bounding box positions, height and width
                    var arAttributeParts = rectObject.Attributes["bb"].Split(',');

                    double.TryParse(arAttributeParts[0].Trim(), out x1);

                    double.TryParse(arAttributeParts[1].Trim(), out y1);

                    double.TryParse(arAttributeParts[2].Trim(), out x2);

                    double.TryParse(arAttributeParts[3].Trim(), out y2);
                }

                string fillColor = null;

                // A missing FillObject or ColorObject throws inside the try and is swallowed,
                // leaving fillColor null, which gives noFill.
                try
                {
                    var color = ((rectObject.Children.FirstOrDefault(p => p is FillObject) as FillObject).Children.FirstOrDefault(p => p is ColorObject) as ColorObject);

                    // Only six-digit colours are used, and only when the colour has no a attribute
                    // or one other than 0.
                    if (color.hexRGBcolor.Length == 6)
                    {
                        if (!color.Attributes.ContainsKey("a") || color.Attributes["a"] != "0")
                        {
                            fillColor = color.hexRGBcolor;
                        }
                    }
                }
                catch (Exception)
                {
                }

                string strokeColor = null;

                double? strokeWeight = null;

                // Same pattern for the stroke: a missing StrokeObject, ColorObject or WeightObject
                // ends the block early and keeps whatever was read before it.
                try
                {
                    var strokeObject = (rectObject.Children.FirstOrDefault(p => p is StrokeObject) as StrokeObject);

                    var color = (strokeObject.Children.FirstOrDefault(p => p is ColorObject) as ColorObject);

                    if (color.hexRGBcolor.Length == 6)
                    {
                        if (!color.Attributes.ContainsKey("a") || color.Attributes["a"] != "0")
                        {
                            strokeColor = color.hexRGBcolor;
                        }
                    }

                    var weight = (strokeObject.Children.FirstOrDefault(p => p is WeightObject) as WeightObject);

                    double val;

                    if (weight.Attributes.ContainsKey("val") && Double.TryParse(weight.Attributes["val"], out val))
                    {
                        strokeWeight = val;
                    }
                }
                catch (Exception)
                {
                }

                var tempParent = parent;

                var targetShape = new Shape();
                // The shape is placed by z-index before its properties are filled; later changes
                // to it still show because it is added by reference.
                ZIndexAwareAppend(targetShape, dd.ZIndex, tempParent);

                //set id
                var nonVisualShapeProperties = new NonVisualShapeProperties();
                var nonVisualDrawingProperties = new NonVisualDrawingProperties() { Id = ++m_CrtElementId, Name = "" };
                nonVisualShapeProperties.NonVisualDrawingProperties = nonVisualDrawingProperties;
                nonVisualShapeProperties.ApplicationNonVisualDrawingProperties = new ApplicationNonVisualDrawingProperties();
                nonVisualShapeProperties.NonVisualShapeDrawingProperties = new NonVisualShapeDrawingProperties();
                targetShape.NonVisualShapeProperties = nonVisualShapeProperties;
                targetShape.ShapeProperties = new ShapeProperties();

                if (fillColor != null)
                {
                    var solidFill = new SolidFill();
                    targetShape.ShapeProperties.Append(solidFill);

                    var rgbColorModelHex = new RgbColorModelHex() { Val = (HexBinaryValue)fillColor };
                    solidFill.Append(rgbColorModelHex);
                }
                else
                {
                    targetShape.ShapeProperties.Append(new NoFill());
                }

                var outLine = new Outline();
                if (strokeColor != null)
                {
                    outLine.Append(new SolidFill(new RgbColorModelHex() { Val = (HexBinaryValue)strokeColor }));
                }
                else //set outline to no fill
                {
                    outLine.Append(new NoFill());
                }
                // Stroke weight is in pixels, with 1 pixel when absent.
                if (strokeWeight != null)
                {
                    outLine.Width = PixelsToEmus(strokeWeight.Value);
                }
                else
                {
                    outLine.Width = PixelsToEmus(1);
                }
                targetShape.ShapeProperties.Append(outLine);

                // The transform is inserted at index 0, ahead of the fill and outline already
                // appended; x2 and y2 act as width and height. Example: bb 0, 0, 960, 100 gives a
                // 960 by 100 pixel shape at the origin.
                targetShape.ShapeProperties.InsertAt(
                        new Transform2D
                        {
                            Offset = new Offset
                            {
                                X = PixelsToEmus(x1),
                                Y = PixelsToEmus(y1)
                            },
                            Extents = new Extents
                            {
                                Cx = Utils.SafeAbs(PixelsToEmus(x2)),
                                Cy = Utils.SafeAbs(PixelsToEmus(y2))
                            },
                            Rotation = AngleToOOFormat(angle)
                        }
                        , 0
                        );

                Drawing.ShapeTypeValues shapeType = ShapeTypeValues.Rectangle;
                if (rectObject is RoundRectObject)
                {
                    shapeType = ShapeTypeValues.RoundRectangle;
                }                
                else if (rectObject is OvalObject)
                {
                    shapeType = ShapeTypeValues.Ellipse;
                }

                var pg = new PresetGeometry()
                {
                    Preset = shapeType
                };
                // Geometry at index 1 gives spPr the order xfrm, prstGeom, fill, ln.
                targetShape.ShapeProperties.InsertAt(pg, 1);

                // Just copy background and border info to PPTX to draw basic shapes
                AddShapeStyleAndTextToShape(drawingObj, targetShape);
            }
        }

        /// <summary>
        /// The part id chart{m_ChartId} is the same string AddChartInCurrentPage writes as r:id, so
        /// both must be called for the same m_ChartId.
        /// </summary>
        internal override ChartPart AddChartPart()
        {
            return m_CrtSlidePart.AddNewPart<ChartPart>("chart" + m_ChartId);
        }

        /// <summary>
        /// Adds a graphic frame whose chart element refers to the chart part by r:id, positioned
        /// and sized from the drawing data.
        /// </summary>
        internal override void AddChartInCurrentPage(DrawingObject drawingObj, OpenXmlElement parent, DrawingData dd)
        {
            var x = dd.X;
            var y = dd.Y;
            var w = dd.Width;
            var h = dd.Height;

            // Appended directly rather than through ZIndexAwareAppend, so charts go after all
            // existing shapes.
            var graphicFrame = ((ShapeTree)parent).AppendChild(new GraphicFrame());

            // Non-visual graphic frame properties
            var nonVisualGraphicFrameProperties = new NonVisualGraphicFrameProperties();
            graphicFrame.Append(nonVisualGraphicFrameProperties);

            var nonVisualDrawingProperties = new NonVisualDrawingProperties()
            {
                Id = m_CrtElementId,
                Name = ""
            };
            // The id was read before this increment.
            m_CrtElementId++;

            nonVisualGraphicFrameProperties.NonVisualDrawingProperties = nonVisualDrawingProperties;

            var nonVisualGraphicFrameDrawingProperties = new NonVisualGraphicFrameDrawingProperties();
            nonVisualGraphicFrameProperties.NonVisualGraphicFrameDrawingProperties = nonVisualGraphicFrameDrawingProperties;

            // The chart frame locks its aspect ratio.
            GraphicFrameLocks graphicFrameLocks = new GraphicFrameLocks() { NoChangeAspect = true };
            nonVisualGraphicFrameDrawingProperties.GraphicFrameLocks = graphicFrameLocks;

            nonVisualGraphicFrameProperties.ApplicationNonVisualDrawingProperties = new ApplicationNonVisualDrawingProperties();


            // Main graphic node
            graphicFrame.Append(new OpenXmlElement[]
            {
                new Transform
                {
                    Offset = new Offset()
                    {
                        X = PixelsToEmus(x),
                        Y = PixelsToEmus(y)
                    },
                    Extents = new Extents()
                    {
                        Cx = Utils.SafeAbs(PixelsToEmus(w)), 
                        Cy = Utils.SafeAbs(PixelsToEmus(h))
                    }
                }
            });

            var graphic = new Graphic();
            graphicFrame.Append(graphic);

            // Main graphic data element
            var graphicData = new GraphicData()
            {
                Uri = "http://schemas.openxmlformats.org/drawingml/2006/chart"
            };
            graphic.Append(graphicData);

            var chart = new Chart();
            graphicData.Append(new OpenXmlElement[] {
                chart
            });
            // r:id is set as a raw attribute in the relationships namespace to match the part
            // added by AddChartPart.
            chart.SetAttribute(new OpenXmlAttribute("r", "id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships", "chart" + m_ChartId));
        }

        /// <summary>
        /// Marks the drawing with dml-id none and hands it to AddDmlShape, which then draws it from
        /// paths, as a textbox rectangle or as a missing-element box.
        /// </summary>
        internal override void AddVmlShape(DrawingObject drawingObj, OpenXmlElement parent, DrawingData dd)
        {
            drawingObj.Attributes.Add("dml-id", "none");
            AddDmlShape(drawingObj, parent, dd);
        }

        /// <summary>
        /// Insert shape using map method.
        /// </summary>
        /// <param name="drawingObj"></param>
        /// <param name="parent"></param>
        /// <param name="dd"></param>
        internal override void AddShapeUsingPath(DrawingObject drawingObj, OpenXmlElement parent, DrawingData dd)
        {
            // A fill colour from the drawing data overrides the one found on each path.
            var fill = dd.FillColorString;

            // One shape is created per PathObject child.
            foreach (var pathObject in drawingObj.Children.FindAll(p => p is PathObject))
            {
                var po = pathObject as PathObject;

                // Only the first sub-path's attributes decide the fill; a path without one throws
                // inside the try below.
                var spo = po.Children.FirstOrDefault(p => p is SubPathObject) as SubPathObject;

                // Set id
                var targetShape = AddNewShapeWithProperties(drawingObj, parent, dd) as Shape;

                // Custom geometry is built from the path itself.
                AddCustomGeometryToShape(targetShape.ShapeProperties, po);

                var outLine = new Outline();

                var strokeObject = po.Children.FirstOrDefault(p => p is StrokeObject) as StrokeObject;

                // count records whether a fill was already added to the outline, so the catch
                // block does not add a second one.
                byte count = 0;

                try
                {
                    if (strokeObject != null)
                    {
                        // strokeTurnedOff is true when is-stroked is "False", so the outline block below
                        // runs only when stroking is not explicitly turned off.
                        bool strokeTurnedOff = false;
                        if (strokeObject.Attributes.ContainsKey("is-stroked")
                            && strokeObject.Attributes["is-stroked"].Equals("False"))
                        {
                            strokeTurnedOff = true;
                        }
                        if (!strokeTurnedOff)
                        {
                            var color = strokeObject.Children.FirstOrDefault(p => p is ColorObject) as ColorObject;
                            var weight = strokeObject.Children.FirstOrDefault(p => p is WeightObject) as WeightObject;

                            if (color != null)
                            {
                                if (color.hexRGBcolor.Length == 6)
                                {
                                    outLine.Append(new SolidFill() { RgbColorModelHex = new RgbColorModelHex() { Val = color.hexRGBcolor } });
                                }
                                else
                                {
                                    outLine.Append(new NoFill());
                                }
                            }
                            else
                            {
                                outLine.Append(new NoFill());
                            }

                            count++;

                            if (weight != null)
                            {
                                // The weight is truncated to whole pixels before conversion: 1.75
                                // becomes 1.
                                outLine.Width = PixelsToEmus((int)double.Parse(weight.Attributes["val"]));
                            }
                            else
                            {
                                outLine.Width = PixelsToEmus(1);
                            }
                        }
                    }
                    else
                    {
                        outLine.Append(new NoFill());
                    }

                    // The shape is filled only when is-filled is exactly True.
                    if (spo.Attributes.ContainsKey("is-filled") && spo.Attributes["is-filled"].Equals("True"))
                    {
                        if (fill == null)
                        {
                            var fill1 = (po.Children.FirstOrDefault(p => p is FillObject) as FillObject);

                            if (fill1 != null)
                            {
                                var colorObject = fill1.Children.FirstOrDefault(p => p is ColorObject) as ColorObject;

                                if (colorObject.hexRGBcolor.Length == 6)
                                {
                                    targetShape.ShapeProperties.Append(new SolidFill() { RgbColorModelHex = new RgbColorModelHex() { Val = colorObject.hexRGBcolor } });
                                }
                                else
                                {
                                    targetShape.ShapeProperties.Append(new NoFill());
                                }
                            }
                            else
                            {
                                targetShape.ShapeProperties.Append(new NoFill());
                            }
                        }
                        else
                        {
                            // The drawing data's fill string is written as given.
                            targetShape.ShapeProperties.Append(new SolidFill() { RgbColorModelHex = new RgbColorModelHex() { Val = fill } });
                        }
                    }
                    else
                    {
                        // Linear fill, e.g. textboxes with gradient fill, which is not supported
                        targetShape.ShapeProperties.Append(new NoFill());
                    }
                }
                catch
                {
                    // On any failure the outline gets noFill unless it already has a fill, and the
                    // shape gets noFill too.
                    if (count < 1)
                    {
                        outLine.Append(new NoFill());
                    }
                    targetShape.ShapeProperties.Append(new NoFill());
                }

                // The outline goes after the fill in spPr.
                targetShape.ShapeProperties.Append(outLine);

                // Just copy background and border info to PPTX to draw basic shapes
                AddShapeStyleAndTextToShape(drawingObj, targetShape);

                //added matrix node if there
                if (drawingObj.Attributes.Keys.Contains("transform"))
                {
                    // transform holds six numbers; scale and shift come from entries 0, 3, 4 and
                    // 5, and skew from the arctangent of entries 1 and 2 converted to int.
                    var arampart = drawingObj.Attributes["transform"].Split(',').Select(x => Convert.ToSingle(x.Trim())).ToArray();

                    var transformEffect = new TransformEffect
                    {
                        HorizontalRatio    = RatioToPercents(arampart[0]),    //scaleX
                        VerticalRatio      = RatioToPercents(arampart[3]),    //scaleY
                        HorizontalSkew     = Convert.ToInt32(Math.Atan(arampart[1])), //skewX
                        VerticalSkew       = Convert.ToInt32(Math.Atan(arampart[2])), //skewY
                        HorizontalShift    = PixelsToEmus(arampart[4]),   //transfromX
                        VerticalShift      = PixelsToEmus(arampart[5])    //tranformY
                    };

                    // The transform effect is wrapped in an effect DAG appended to spPr.
                    var effectDag = new EffectDag();
                    effectDag.AppendChild(transformEffect);
                    targetShape.ShapeProperties.AppendChild(effectDag);
                }
            }
        }

        /// <summary>
        /// Fills a shape's text body from the first ParagraphObject then ContainerObject under the
        /// drawing, one DrawingML paragraph per contained paragraph, and sets anchor, columns and
        /// text direction from the container.
        /// </summary>
        internal void AddShapeStyleAndTextToShape(DrawingObject drawingObj, Shape sp)
        {
            // Text is mandatory:
            BuildStyle();

            // The text body gets bodyPr and lstStyle before any paragraph.
            var pptTextBody = new Presentation.TextBody();
            sp.Append(pptTextBody);

            StringBuilder sText = new StringBuilder();

            var txtBodyProperties = new Drawing.BodyProperties();
            pptTextBody.Append(txtBodyProperties);

            pptTextBody.Append(new Drawing.ListStyle());

            ParagraphObject ppObject = null;
            ContainerObject cObject = null;

            try
            {
                ppObject = drawingObj.Children.FirstOrDefault(p => p is ParagraphObject) as ParagraphObject;
                if(ppObject != null)
                {
                    cObject  = (ContainerObject)ppObject.Children.FirstOrDefault(p => p is ContainerObject);
                }

                //check for numCol
                if (cObject != null)
                {
                    if (cObject.Attributes.ContainsKey("numCol"))
                    {
                        // For multi-column containers each child's first child holds the
                        // paragraphs, which are lifted to be direct children. Example: two column
                        // objects, each wrapping three paragraphs, leave the container with six
                        // paragraphs.
                        var pgdArr = cObject.Children.SelectMany(x => x.Children.First().Children).ToArray();
                        cObject.Children.Clear();
                        cObject.Children.AddRange(pgdArr);

                        foreach (var child in cObject.Children)
                        {
                            // Parents are reset so later ancestor lookups from the lifted
                            // paragraphs reach the container.
                            child.Parent = cObject;
                        }
                    }

                    // Every child is cast to ParagraphObject; the last text-align seen is copied
                    // to ppObject.
                    foreach (ParagraphObject paragraph in cObject.Children)
                    {
                        if (paragraph.Attributes.ContainsKey("text-align"))
                        {
                            ppObject.Attributes["text-align"] = paragraph.Attributes["text-align"];
                        }

                        foreach (var node in paragraph.Children)
                        {
                            if (node is TextObject)
                            {
                                // Text is gathered only to learn whether there is any.
                                sText.Append(((TextObject)node).Text);
                            }
                        }
                    }
                }
            }
            catch(Exception)
            {
                // Parsing errors, including a child that is not a paragraph, are logged and
                // whatever text was gathered so far is kept.
                Logger.Warn("Error parsing textbox from Fixed Document to PPTX.");
            }

            // With no text, one run holding a space is written so the body has a paragraph;
            // anchor, columns and direction are then left unset.
            if (sText.Length == 0)
            {
                Drawing.Paragraph ppt = new Drawing.Paragraph(
                    new Drawing.Run(
                        new Drawing.Text(" ")
                    )
                );

                pptTextBody.Append(ppt);
                return;
            }
            else
            {
                // cObject is not null here, because text is gathered only after it was found.
                foreach (ParagraphObject paragraph in cObject.Children)
                {
                    Drawing.Paragraph ppt = new Drawing.Paragraph();
                    pptTextBody.Append(ppt);
                    var pPr = new Drawing.ParagraphProperties();

                    // Only left, right and center map to alignments; other values leave it unset,
                    // and no attribute means left.
                    if (paragraph.Attributes.ContainsKey("text-align"))
                    {
                        var textAlignAttributeVal = paragraph.Attributes["text-align"];
                        if (textAlignAttributeVal == "left")
                        {
                            pPr.Alignment = TextAlignmentTypeValues.Left;
                        }
                        else if (textAlignAttributeVal == "right")
                        {
                            pPr.Alignment = TextAlignmentTypeValues.Right;
                        }
                        else if (textAlignAttributeVal == "center")
                        {
                            pPr.Alignment = TextAlignmentTypeValues.Center;
                        }
                    }
                    else
                    {
                        pPr.Alignment = TextAlignmentTypeValues.Left;
                    }

                    double marginVal = 0;
                    int beforeVal = 0;
                    int afterVal = 0;                       

                    if (paragraph.Attributes.ContainsKey("margin-left"))
                    {
                        if (Double.TryParse(paragraph.Attributes["margin-left"], out marginVal))
                        {
                            // A margin of exactly 9.6 is skipped; negative margins are clamped to
                            // 0.
                            if (marginVal != 9.6) // margin attribute was added by default
                            {
                                pPr.LeftMargin = Math.Max(0, PixelsToEmus(marginVal));
                            }
                        }
                    }

                    if (paragraph.Attributes.ContainsKey("margin-right"))
                    {
                        if (Double.TryParse(paragraph.Attributes["margin-right"], out marginVal))
                        {
                            if (marginVal != 9.6) // margin attribute was added by default
                            {
                                pPr.RightMargin = Math.Max(0, PixelsToEmus(marginVal));
                            }
                        }
                    }

                    ppt.Append(pPr);

                    // Spacing must parse as an integer; negatives are clamped to 0, and a failed
                    // parse leaves 0 from TryParse.
                    if (paragraph.Attributes.ContainsKey("space-before"))
                    {
                        if (Int32.TryParse(paragraph.Attributes["space-before"], out beforeVal))
                        {
                            beforeVal = Math.Max(0, beforeVal);
                        }
                    }
                    if (paragraph.Attributes.ContainsKey("space-after"))
                    {
                        if (Int32.TryParse(paragraph.Attributes["space-after"], out afterVal))
                        {
                            afterVal = Math.Max(0, afterVal);
                        }
                    }
                    pPr.SpaceBefore = new SpaceBefore() { SpacingPoints = new SpacingPoints() { Val = beforeVal } };
                    pPr.SpaceAfter = new SpaceAfter() { SpacingPoints = new SpacingPoints() { Val = afterVal } };

                    // Bullets and runs are added after pPr, and endParaRPr last, so the paragraph
                    // keeps pPr, runs, endParaRPr order.
                    HandleParagraphPropertiesForBullets(paragraph, pPr);
                    WriteParagraphChildInTextbox(ppt, paragraph, true);

                    // end paragraph
                    var endParagraph = new Drawing.EndParagraphRunProperties();

                    endParagraph.FontSize = DEFAULT_PPTX_FONT_SIZE; // Needed for faithful "auto-generation" of empty paragraphs and auto-adjusting the shape size
                    ppt.Append(endParagraph); // Very important to append at the end and after properly adjusting the size. Can break otherwise.
                }
            }

            if (cObject.Attributes.ContainsKey("align"))
            {
                // Center is set first as the fallback for an align value that does not parse,
                // case-insensitively, as an anchoring value.
                txtBodyProperties.Anchor = TextAnchoringTypeValues.Center;
                try
                {
                    txtBodyProperties.Anchor = (TextAnchoringTypeValues)Enum.Parse(typeof(TextAnchoringTypeValues), cObject.Attributes["align"], true);
                }
                catch (Exception)
                {}
            }
            if (cObject.Attributes.ContainsKey("numCol"))
            {
                // numCol becomes the text body's column count.
                txtBodyProperties.ColumnCount = Convert.ToInt32(cObject.Attributes["numCol"]);
            }

            if (cObject.Attributes.ContainsKey("rot"))
            {
                // Only 0, 90 and 270 map to a text direction; other angles leave it unset.
                switch (Convert.ToInt32(cObject.Attributes["rot"]))
                {
                    case 0:
                        txtBodyProperties.Vertical = TextVerticalValues.Horizontal;
                        break;
                    case 90:
                        txtBodyProperties.Vertical = TextVerticalValues.Vertical;
                        break;
                    case 270:
                        txtBodyProperties.Vertical = TextVerticalValues.Vertical270;
                        break;
                }
            }
        }

        /// <summary>
        /// Writes a shape for the DrawingML preset named by dml-id, with fallbacks when the value
        /// is none.
        /// </summary>
        internal override void AddDmlShape(DrawingObject drawingObj, OpenXmlElement parent, DrawingData dd)
        {
            // none marks drawings without a preset, as set by AddVmlShape.
            if(drawingObj.Attributes["dml-id"] == "none")
            {
                if (drawingObj.Children.FirstOrDefault(p => p is PathObject) != null)
                {
                    // Use PathObject to create custom shape, support Polygon, Line, MoveTo, Curve etc.
                    AddShapeUsingPath(drawingObj, parent, dd);
                    return;
                }

                // A textbox without a preset is drawn as rect so its text still shows.
                if (IsTextbox(drawingObj))
                {
                    drawingObj.Attributes["dml-id"] = "rect";
                    Logger.Warn("DrawingML shape is not supported but contains child text. Displaying as regular textbox.");
                }
                else
                {
                    Logger.Warn("DrawingML shape is not supported and does not contain any child text. The shape will not be displayed.");
                    // A drawing with neither paths nor text gets a placeholder box instead of a
                    // shape.
                    AddMissingElementPlaceholder(drawingObj, parent, dd, MissingElementType.Drawing);
                    return;
                }
            }

            var targetShape = AddNewShapeWithProperties(drawingObj, parent, dd) as Shape;

            // Preset geometry goes at index 1, after the transform added by
            // AddNewShapeWithProperties.
            AddPresetGeometryToShape(drawingObj, targetShape);

            // Just copy background and border info to PPTX to draw basic shapes
            AddShapeStyleAndTextToShape(drawingObj, targetShape);
        }

        /// <summary>
        /// Adds an empty shape at the drawing's z-index with an id, an optional placeholder type
        /// and a transform from the drawing data, and returns it for geometry and text.
        /// </summary>
        private OpenXmlCompositeElement AddNewShapeWithProperties(DrawingObject drawingObj, OpenXmlElement parent, DrawingData dd)
        {
            var rotation = dd.Rotation;
            var x = dd.X;
            var y = dd.Y;
            var w = dd.Width;
            var h = dd.Height;

            // parent must be a ShapeTree; the cast throws otherwise.
            var tempParent = (ShapeTree)parent;

            var targetShape = new Shape();
            ZIndexAwareAppend(targetShape, dd.ZIndex, tempParent);

            var applicationNonVisualDrawingProperties = new ApplicationNonVisualDrawingProperties();
            if (drawingObj.Attributes.ContainsKey("shape-phType"))
            {
                // shape-phType is written into the placeholder's type attribute as given.
                applicationNonVisualDrawingProperties.Append(new PlaceholderShape(string.Format("<p:ph type=\"{0}\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" />", drawingObj.Attributes["shape-phType"])));
            }

            var nonVisualShapeProperties = new NonVisualShapeProperties()
            {
                NonVisualDrawingProperties = new NonVisualDrawingProperties()
                {
                    Id = ++m_CrtElementId,
                    Name = ""
                },
                ApplicationNonVisualDrawingProperties = applicationNonVisualDrawingProperties,
                NonVisualShapeDrawingProperties = new NonVisualShapeDrawingProperties()
            };
            targetShape.NonVisualShapeProperties = nonVisualShapeProperties;
            targetShape.ShapeProperties = new ShapeProperties();

            var transform = new Transform2D()
            {
                Offset = new Offset()
                {
                    X = PixelsToEmus(x),
                    Y = PixelsToEmus(y)
                },
                Extents = new Extents()
                {
                    Cx = Utils.SafeAbs(PixelsToEmus(w)),
                    Cy = Utils.SafeAbs(PixelsToEmus(h))
                },
                Rotation = AngleToOOFormat(rotation)
            };

            // Flip attributes are parsed by Convert.ToBoolean, which accepts True or False in any
            // case and throws on other text.
            if (drawingObj.Attributes.ContainsKey("flip-h"))
            {
                transform.HorizontalFlip = System.Convert.ToBoolean(drawingObj.Attributes["flip-h"]);
            }

            if (drawingObj.Attributes.ContainsKey("flip-v"))
            {
                transform.VerticalFlip = System.Convert.ToBoolean(drawingObj.Attributes["flip-v"]);
            }


            // The transform is inserted at index 0 so geometry can follow at index 1.
            targetShape.ShapeProperties.InsertAt(transform, 0);
            return targetShape;
        }

        /// <summary>
        /// Example: with 120 pixels of inline space consumed, x becomes 130; y is the vertical
        /// space consumed so far.
        /// </summary>
        internal override void AdjustInlineElement(ref double x, ref double y)
        {
            // Inline drawing
            // x is given within the flow
            x = FLOW_PADDING + m_CrtSlide.Annotation<LayoutTracker>().GetConsumedInlineSpace();

            // Y coordinates are obtained from the machine (starting from the end of the last flow element)
            y = m_CrtSlide.Annotation<LayoutTracker>().GetConsumedSpace();
        }

        /// <summary>
        /// Builds prstGeom from the dml-id string with an empty adjust list; the value is placed in
        /// the XML as given.
        /// </summary>
        internal override void AddPresetGeometryToShape(DrawingObject drawingObj, OpenXmlCompositeElement bsp)
        {
            var targetShape = bsp as Shape;
            var presetGeometry = new PresetGeometry(
                       "<a:prstGeom prst=\"" + drawingObj.Attributes["dml-id"] + "\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><a:avLst /></a:prstGeom>");

            // Index 1 relies on the transform already being at index 0.
            targetShape.ShapeProperties.InsertAt(presetGeometry, 1);
        }

        /// <summary>
        /// Embeds a binary object as an OLE part shown as an icon near the slide's top-right, with
        /// a caption shape below it.
        /// </summary>
        internal override void AddEmbeddedObjectInPage(string embeddingId, string iconId, byte[] embeddingBytes)
        {
            AddEmbeddingPartAndRel(embeddingId, iconId, embeddingBytes);

            // Frame and caption are appended after all existing shapes and carry fixed ids in
            // their XML rather than ids from m_CrtElementId.
            var graphicFrame = new GraphicFrame(MakeOleObjectXml(embeddingId, iconId));
            m_CrtSlide.CommonSlideData.ShapeTree.AppendChild(graphicFrame);

            var shape = new Shape(MakeOleObjectCaptionXml());
            m_CrtSlide.CommonSlideData.ShapeTree.AppendChild(shape);
        }

        /// <summary>
        /// Builds the caption text box XML, centred under the icon placed by MakeOleObjectXml.
        /// </summary>
        private string MakeOleObjectCaptionXml()
        {
            var result = new StringBuilder();

            int slideWidth = m_Document.PresentationPart.Presentation.SlideSize.Cx;

            const int ObjectWidth = 432000;
            const int ObjectHeight = 600000;
            const int CaptionWidth = 938077;
            const int CaptionHeight = 261610;
            const int Margin = 200000;
            // ObjectWidth, ObjectHeight and Margin equal Width, Height and Margin in
            // MakeOleObjectXml, so the caption lines up with the icon.
            int CaptionBoxWidth = slideWidth - ObjectWidth - 2 * Margin;


            // Example: with a slide 9144000 EMUs wide, CaptionBoxWidth is 8312000 and captionX is
            // 8312000 - 506077 / 2 = 8312000 - 253038 = 8058962 by integer division; captionY is
            // 200000 + 600000 + 50000 = 850000.
            int captionX = CaptionBoxWidth - (CaptionWidth - ObjectWidth) / 2;
            int captionY = Margin + ObjectHeight + Margin / 4;

            result.Append("<p:sp xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\">");
            result.Append("\t<p:nvSpPr>");
            result.Append("\t\t<p:cNvPr id=\"2\" name=\"TextBox 1\"/>");
            result.Append("\t\t<p:cNvSpPr txBox=\"1\"/>");
            result.Append("\t\t<p:nvPr/>");
            result.Append("\t</p:nvSpPr>");
            result.Append("\t<p:spPr>");
            result.Append("\t\t<a:xfrm>");
            result.AppendFormat("\t\t\t<a:off x=\"{0}\" y=\"{1}\"/>", captionX, captionY);
            result.AppendFormat("\t\t\t<a:ext cx=\"{0}\" cy=\"{1}\"/>", CaptionWidth, CaptionHeight);
            result.Append("\t\t</a:xfrm>");
            result.Append("\t\t<a:prstGeom prst=\"rect\">");
            result.Append("\t\t\t<a:avLst/>");
            result.Append("\t\t</a:prstGeom>");
            result.Append("\t\t<a:noFill/>");
            result.Append("\t</p:spPr>");
            result.Append("\t<p:txBody>");
            // No wrapping and shape autofit let the box take the size of its text.
            result.Append("\t\t<a:bodyPr wrap=\"none\" rtlCol=\"0\">");
            result.Append("\t\t\t<a:spAutoFit/>");
            result.Append("\t\t</a:bodyPr>");
            result.Append("\t\t<a:lstStyle/>");
            result.Append("\t\t<a:p>");
            result.Append("\t\t\t<a:r>");
            result.Append("\t\t\t\t<a:rPr lang=\"en-US\" sz=\"1100\" dirty=\"0\"/>");
            result.Append("\t\t\t\t<a:t>Original Page</a:t>");
            result.Append("\t\t\t</a:r>");
            result.Append("\t\t</a:p>");
            result.Append("\t</p:txBody>");
            result.Append("</p:sp>");

            return result.ToString();
        }

        /// <summary>
        /// Builds the graphic frame XML for an OLE object shown as an icon; r:id refers to the
        /// object part and the inner picture embeds the icon image.
        /// </summary>
        private string MakeOleObjectXml(string embeddingId, string iconId)
        {
            var result = new StringBuilder();

            int slideWidth = m_Document.PresentationPart.Presentation.SlideSize.Cx;

            const int Width = 432000;
            const int Height = 600000;
            const int Margin = 200000;

            // Example: a slide 9144000 EMUs wide gives x = 9144000 - 432000 - 400000 = 8312000 and
            // y = 200000 for a 432000 by 600000 EMU icon.
            int x = slideWidth - Width - 2 * Margin;
            int y = Margin;

            result.Append("<p:graphicFrame xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\">");
            result.Append("\t<p:nvGraphicFramePr>");
            result.Append("\t\t<p:cNvPr id=\"4\" name=\"Object 3\"/>");
            result.Append("\t\t<p:cNvGraphicFramePr>");
            result.Append("\t\t\t<a:graphicFrameLocks noChangeAspect=\"1\"/>");
            result.Append("\t\t</p:cNvGraphicFramePr>");
            result.Append("\t\t<p:nvPr>");
            result.Append("\t\t\t<p:extLst>");
            result.Append("\t\t\t\t<p:ext uri=\"{D42A27DB-BD31-4B8C-83A1-F6EECF244321}\">");
            result.Append("\t\t\t\t\t<p14:modId xmlns:p14=\"http://schemas.microsoft.com/office/powerpoint/2010/main\" val=\"2388796195\"/>");
            result.Append("\t\t\t\t</p:ext>");
            result.Append("\t\t\t</p:extLst>");
            result.Append("\t\t</p:nvPr>");
            result.Append("\t</p:nvGraphicFramePr>");
            result.Append("\t<p:xfrm>");
            result.AppendFormat("\t\t<a:off x=\"{0}\" y=\"{1}\"/>", x, y);
            result.AppendFormat("\t\t<a:ext cx=\"{0}\" cy=\"{1}\"/>", Width, Height);
            result.Append("\t</p:xfrm>");
            result.Append("\t<a:graphic>");
            result.Append("\t\t<a:graphicData uri=\"http://schemas.openxmlformats.org/presentationml/2006/ole\">");
            // imgW and imgH are set to the frame size.
            result.AppendFormat("\t\t\t<p:oleObj name=\"Acrobat Document\" showAsIcon=\"1\" r:id=\"{0}\" imgW=\"{1}\" imgH=\"{2}\" progId=\"AcroExch.Document.11\">", embeddingId, Width, Height);
            result.Append("\t\t\t\t<p:embed/>");
            result.Append("\t\t\t\t<p:pic>");
            result.Append("\t\t\t\t\t<p:nvPicPr>");
            result.Append("\t\t\t\t\t\t<p:cNvPr id=\"0\" name=\"\"/>");
            result.Append("\t\t\t\t\t\t<p:cNvPicPr/>");
            result.Append("\t\t\t\t\t\t<p:nvPr/>");
            result.Append("\t\t\t\t\t</p:nvPicPr>");
            result.Append("\t\t\t\t\t<p:blipFill>");
            result.AppendFormat("\t\t\t\t\t\t<a:blip r:embed=\"{0}\"/>", iconId);
            result.Append("\t\t\t\t\t\t<a:stretch>");
            result.Append("\t\t\t\t\t\t\t<a:fillRect/>");
            result.Append("\t\t\t\t\t\t</a:stretch>");
            result.Append("\t\t\t\t\t</p:blipFill>");
            result.Append("\t\t\t\t\t<p:spPr>");
            result.Append("\t\t\t\t\t\t<a:xfrm>");
            // The inner picture repeats the frame's offset and size.
            result.AppendFormat("\t\t\t\t\t\t\t<a:off x=\"{0}\" y=\"{1}\"/>", x, y);
            result.AppendFormat("\t\t\t\t\t\t\t<a:ext cx=\"{0}\" cy=\"{1}\"/>", Width, Height);
            result.Append("\t\t\t\t\t\t</a:xfrm>");
            result.Append("\t\t\t\t\t\t<a:prstGeom prst=\"rect\">");
            result.Append("\t\t\t\t\t\t\t<a:avLst/>");
            result.Append("\t\t\t\t\t\t</a:prstGeom>");
            result.Append("\t\t\t\t\t</p:spPr>");
            result.Append("\t\t\t\t</p:pic>");
            result.Append("\t\t\t</p:oleObj>");
            result.Append("\t\t</a:graphicData>");
            result.Append("\t</a:graphic>");
            result.Append("</p:graphicFrame>");

            return result.ToString();
        }

        /// <summary>
        /// Adds the icon image and the OLE part, each with a slide relationship, before the frame
        /// XML refers to them.
        /// </summary>
        private void AddEmbeddingPartAndRel(string embeddingId, string iconId, byte[] embeddingBytes)
        {
            //! Add pdf_icon.png to images part and its relationship
            byte[] bytes;
            // The icon is read from an embedded resource on each call, but AddImagePartAndRel
            // writes its part only once per iconId URI.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RallaRen.DocumentAssembly.Engine.Resources.PDF_Icon.png"))
            {
                bytes = new byte[s.Length];
                s.Read(bytes, 0, bytes.Length);                
            }

            var imagePartUri = new Uri(string.Format("/ppt/media/image_{0}.png", iconId), UriKind.Relative);
            AddImagePartAndRel(iconId, imagePartUri, bytes);


            //! Add the object part to the package and connect it with a relationship
            var objectPartUri = new Uri(string.Format("/ppt/embeddings/oleObject-{0}.bin", embeddingId), UriKind.Relative);

            var package = m_Package;
            var slidePackagePart = package.GetPart(m_CrtSlidePart.Uri);

            // The OLE part holds a fixed header resource followed by the embedding bytes, and is
            // created once per embeddingId.
            if (!package.PartExists(objectPartUri))
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RallaRen.DocumentAssembly.Engine.Resources.OleObjectPdfHeader.bin"))
                {
                    var headerBytes = new byte[s.Length];
                    s.Read(headerBytes, 0, headerBytes.Length);
                    s.Flush();

                    using (Stream packageStream = package.CreatePart(objectPartUri, "application/vnd.openxmlformats-officedocument.oleObject").GetStream())
                    {
                        packageStream.Write(headerBytes, 0, headerBytes.Length);
                        packageStream.Flush();
                        packageStream.Write(embeddingBytes, 0, embeddingBytes.Length);
                        packageStream.Flush();
                    }
                }
            }

            // Add relationship from slide to OLE part if relationship doesn't exist yet
            if (!slidePackagePart.RelationshipExists(embeddingId))
            {
                // The relationship id is embeddingId, the same value MakeOleObjectXml writes as
                // r:id.
                slidePackagePart.CreateRelationship(objectPartUri,
                    TargetMode.Internal,
                    @"http://schemas.openxmlformats.org/officeDocument/2006/relationships/oleObject",
                    embeddingId);
            }

        }

        /// <summary>
        /// Adds an image from imageStream as a picture at the slide's top-left corner, shrunk if it
        /// is larger than the slide.
        /// </summary>
        internal override void AddThumbnailImageInPage(string id, MemoryStream imageStream, double actualWidth, double actualHeight)
        {
            //! Add the image to a new part
            var thumbnail_uri = new Uri(string.Format("/ppt/media/image_{0}.png", id), UriKind.Relative);
            // Part URI and relationship id both come from id, so the blip below embeds id.
            AddImagePartAndRel(id, thumbnail_uri, imageStream.ToArray());

            // Construct basic image element
            var picture = new Picture();

            // Incremented before use, as in Write(ImageObject).
            m_CrtElementId++;

            var nonVisualPictureProperties = new NonVisualPictureProperties()
            {
                NonVisualDrawingProperties = new NonVisualDrawingProperties()
                {
                    Id = new UInt32Value(m_CrtElementId),
                    Name = ""
                },
                NonVisualPictureDrawingProperties = new NonVisualPictureDrawingProperties(),
                ApplicationNonVisualDrawingProperties = new ApplicationNonVisualDrawingProperties()
            };

            picture.Append(nonVisualPictureProperties);

            var blipFill = new BlipFill();

            blipFill.Append(new Blip()
            {
                Embed = id
            });

            blipFill.Append(new Stretch()
            {
                FillRectangle = new FillRectangle()
            });

            picture.Append(blipFill);

            var shapeProperties = new ShapeProperties();

            // Compute thumbnail dimensions
            var imageW = PixelsToEmus(actualWidth);
            var imageH = PixelsToEmus(actualHeight);

            int slideWidth = m_Document.PresentationPart.Presentation.SlideSize.Cx;
            int slideHeight = m_Document.PresentationPart.Presentation.SlideSize.Cy;

            // Emergency clipping
            double scale = Math.Min(((double)slideWidth / imageW),
                                    ((double)slideHeight / imageH));

            // Example: an image twice as wide as the slide and as tall as it gives ratios 0.5 and
            // 1, so scale 0.5 halves both extents; images that fit keep their size.
            if (scale < 1.0)
            {
                imageW = (int)(imageW * scale);
                imageH = (int)(imageH * scale);
            }

            shapeProperties.Append(new Transform2D()
            {
                Offset = new Offset()
                {
                    X = 0,
                    Y = 0
                },
                Extents = new Extents()
                {
                    Cx = Utils.SafeAbs(imageW),
                    Cy = Utils.SafeAbs(imageH)
                }
            });

            shapeProperties.Append(new PresetGeometry()
            {
                Preset = ShapeTypeValues.Rectangle
            });

            picture.Append(shapeProperties);

            // Hook image in m_CrtSlide
            m_CrtSlide.CommonSlideData.ShapeTree.AppendChild(picture);
        }

        /// <summary>
        /// The object's layout height in pixels is added to the slide's consumed space, which
        /// places the next default shape below it.
        /// </summary>
        internal override void ConsumeLayoutSpace(BaseObject obj)
        {
            double consumedSpace = obj.GetLayoutHeight(this);
            m_CrtSlide.Annotation<LayoutTracker>().ConsumeSpace(consumedSpace);
        }

        /// <summary>
        /// Example: a 100-pixel-wide element consumes 102 pixels of inline space.
        /// </summary>
        internal override void ConsumeInlineLayoutSpace(double width)
        {
            // We need to consume the inline space, to properly process all floating+inline objects
            m_CrtSlide.Annotation<LayoutTracker>().ConsumeInlineSpace(width + 2); // To prevent rounding errors in PowerPoint related to exact fit
        }

        /// <summary>
        /// Check if all objects from a top level object should be placed in same common PPTX shape, 
        /// or they are independent/floating and new shapes should be created.
        /// Currently handles only multi-paragraph textbox (optimization), which can be placed inside the same PPTX shape, due to the DOCX grouping.
        /// PowerPoint also names these "PlaceHolders", as they are multiple units of textbox content.
        /// </summary>
        /// <param name="obj">Object to check</param>
        internal override void OnEndTopLevelObject(BaseObject obj)
        {
            // Text-only paragraphs stay in the current default shape; anything else is followed by
            // a new default shape placed below the consumed space.
            if (FitsInSameDefaultShape(obj))
            {
                return;
            }

            InitNewDefaultShape();
        }


        /// <summary>
        /// Returns true for paragraphs that are empty or hold only TextObject or null children,
        /// false for every other object.
        /// </summary>
        private bool FitsInSameDefaultShape(BaseObject obj)
        {
            var paragraph = obj as ParagraphObject;

            // Not a paragraph, open new shape
            if (paragraph == null)
            {
                return false;
            }

            if (paragraph.Children.Count == 0)
            {
                return true;
            }

            // Check children
            foreach (var child in paragraph.Children)
            {
                if (child!=null && !(child is TextObject))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Forces inline placement for top-level drawings on pages with use-min-height true when
        /// they are positioned relative to a paragraph, line or text; other relative-to values go
        /// to the base implementation.
        /// </summary>
        protected override bool IsForcedInlineDrawingImpl(DrawingObject drawingObj)
        {
            // This important as PowerPoint sometimes does not display shape that are not lists or paragraphs unless they are utlized with these structures
            // The same applied for multiple elements in group shapes that are not connected in some way

            // drawing will already be inside a my drawing structure, no need to be inline
            if (drawingObj.Parent is DrawingObject)
            {
                return false;
            }

            // Note: At this cost, only single pages will be interpreted properly
            // drawing which is inline in the document, will never get its relativeTo="margin" 
            // hence yPos is considered as the distaance from the top page, not the distance from the top of the container (it should be added)
            var page = drawingObj.GetAncestor<PageObject>();
            if (page == null)
            {
                return false;
            }

            if(! ((page.Attributes.ContainsKey("use-min-height") && page.Attributes["use-min-height"] == "true") ))
            {
                return false;
            }

            // Without v-relative-to the drawing counts as paragraph-relative and is forced inline.
            var vRelativeTo = drawingObj.Attributes.ContainsKey("v-relative-to") ? drawingObj.Attributes["v-relative-to"] : "paragraph";

            // handling only known options
            if (vRelativeTo.Equals("paragraph", StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            if (vRelativeTo.Equals("line", StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            if (vRelativeTo.Equals("text", StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            return base.IsForcedInlineDrawingImpl(drawingObj);
        }

        /// <summary>
        /// This function ensures V3 table cell layout issue where table inside cells can overlap (since they are not layours). Only DOCX has these issues.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="x"></param>
        protected override void AvoidNestedTableOverlap(BaseObject obj, ref double x)
        {
            // Try to get an encompassing table, if there is any
            var nestedTable = obj.GetAncestor<TableObject>();

            // Objects outside any table keep their x.
            if(nestedTable == null)
            {
                return;
            }

            // Get Column Widths from page (i.e. sum of all previous tables + all previous columns) and shift X coordinate
            foreach (var a in nestedTable.GetColumnWidth())
            {
                // Each column of the enclosing table adds its width plus 2. Example: widths 100
                // and 50 shift x by 154.
                x += a + 2; // Fix for nested table overlapping issue.
            }
        }

        /// <summary>
        /// Adds an external hyperlink relationship to the current slide once per relId; a malformed
        /// URL is only logged, so relId then has no relationship on this slide.
        /// </summary>
        internal override void AddHyperlinkRel(string hyperlinkUrl, string relId)
        {
            var slidePackagePart = m_Package.GetPart(m_CrtSlidePart.Uri);

            if (!slidePackagePart.RelationshipExists(relId))
            {
                if (Uri.IsWellFormedUriString(hyperlinkUrl, UriKind.RelativeOrAbsolute))
                {
                    Logger.Debug("[PptXExport] Adding hyperlink: " + hyperlinkUrl);

                    // TargetMode.External keeps the URL outside the package.
                    slidePackagePart.CreateRelationship(new Uri(hyperlinkUrl, UriKind.RelativeOrAbsolute), TargetMode.External, @"http://schemas.openxmlformats.org/officeDocument/2006/relationships/hyperlink", relId);
                }
                else
                {
                    Logger.Debug("[PptXExport] Couldn't add hyperlink: " + hyperlinkUrl);
                }
            }
        }

        /// <summary>
        /// Draws a grey-bordered, semi-transparent white box with a message at the drawing's
        /// position in place of an element that could not be exported.
        /// </summary>
        internal override void AddMissingElementPlaceholder(DrawingObject drawingObj, OpenXmlElement parent, DrawingData dd, MissingElementType meType)
        {
            double x = dd.X;
            double y = dd.Y;
            double w = dd.Width;
            double h = dd.Height;

            StringBuilder missingElement = new StringBuilder();
            missingElement.Append("<p:sp xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\">");
            missingElement.Append("\t<p:nvSpPr>");
            // Takes the next id from the slide's counter.
            missingElement.AppendFormat("\t\t<p:cNvPr id=\"{0}\" name=\"TextBox 1\"/>", ++m_CrtElementId);
            missingElement.Append("\t\t<p:cNvSpPr txBox=\"1\"/>");
            missingElement.Append("\t\t<p:nvPr/>");
            missingElement.Append("\t</p:nvSpPr>");
            missingElement.Append("\t<p:spPr>");
            missingElement.Append("\t\t<a:xfrm>");
            missingElement.AppendFormat("\t\t\t<a:off x=\"{0}\" y=\"{1}\"/>", PixelsToEmus(x), PixelsToEmus(y));
            // Size comes straight from the drawing data, without the absolute value used
            // elsewhere.
            missingElement.AppendFormat("\t\t\t<a:ext cx=\"{0}\" cy=\"{1}\"/>", PixelsToEmus(w), PixelsToEmus(h));
            missingElement.Append("\t\t</a:xfrm>");
            missingElement.Append("\t\t<a:prstGeom prst=\"rect\">");
            missingElement.Append("\t\t\t<a:avLst/>");
            missingElement.Append("\t\t</a:prstGeom>");
            missingElement.Append("\t\t<a:solidFill>");
            missingElement.Append("\t\t\t<a:srgbClr val=\"FFFFFF\">");
            // Alpha 70000 is 70% opacity in DrawingML thousandths of a percent, and the 19050 EMU
            // line is 1.5 points wide.
            missingElement.Append("\t\t\t\t<a:alpha val=\"70000\"/>");
            missingElement.Append("\t\t\t</a:srgbClr>");
            missingElement.Append("\t\t</a:solidFill>");
            missingElement.Append("\t\t<a:ln w=\"19050\">");
            missingElement.Append("\t\t\t<a:solidFill>");
            missingElement.Append("\t\t\t\t<a:srgbClr val=\"999999\" />");
            missingElement.Append("\t\t\t</a:solidFill>");
            missingElement.Append("\t\t</a:ln>");
            missingElement.Append("\t</p:spPr>");
            missingElement.Append("\t<p:txBody>");
            missingElement.Append("\t\t<a:bodyPr wrap=\"none\" rtlCol=\"0\">");
            missingElement.Append("\t\t\t<a:spAutoFit/>");
            missingElement.Append("\t\t</a:bodyPr>");
            missingElement.Append("\t\t<a:lstStyle/>");
            missingElement.Append("\t\t<a:p>");
            missingElement.Append("\t\t\t<a:r>");
            missingElement.Append("\t\t\t\t<a:rPr lang=\"en-US\" sz=\"1500\" dirty=\"0\">");
            missingElement.Append("\t\t\t\t\t<a:solidFill>");
            missingElement.Append("\t\t\t\t\t\t<a:srgbClr val=\"FFAAAA\" />");
            missingElement.Append("\t\t\t\t\t</a:solidFill>");
            missingElement.Append("\t\t\t\t</a:rPr>");
            // The format string has no placeholder, so meType does not appear in this run, which
            // shows only an x marker.
            missingElement.AppendFormat("\t\t\t\t<a:t>x </a:t>", meType.ToString());
            missingElement.Append("\t\t\t</a:r>");
            missingElement.Append("\t\t\t<a:r>");
            missingElement.Append("\t\t\t\t<a:rPr lang=\"en-US\" sz=\"1500\" dirty=\"0\">");
            missingElement.Append("\t\t\t\t\t<a:solidFill>");
            missingElement.Append("\t\t\t\t\t\t<a:srgbClr val=\"777777\" />");
            missingElement.Append("\t\t\t\t\t</a:solidFill>");
            missingElement.Append("\t\t\t\t</a:rPr>");
            // Example: MissingElementType.Drawing gives the text Drawing element could not be
            // exported.
            missingElement.AppendFormat("\t\t\t\t<a:t>{0} element could not be exported</a:t>", meType.ToString());
            missingElement.Append("\t\t\t</a:r>");
            missingElement.Append("\t\t</a:p>");
            missingElement.Append("\t</p:txBody>");
            missingElement.Append("</p:sp>");

            // The raw XML is parsed into a Shape and placed by z-index.
            ZIndexAwareAppend(new Shape(missingElement.ToString()), dd.ZIndex, parent);
        }

        #endregion
    }
}
