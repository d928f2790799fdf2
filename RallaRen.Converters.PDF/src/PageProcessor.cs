/*
 * Turns one PDF page dictionary into an XML page fragment and size statistics. Process reads the
 * rotation, resources and media box, walking up the Parent chain when the page lacks Rotate or
 * MediaBox, and builds the annotation list. It then gives an XmlWriter to ProcessPage, which
 * writes the page, para and canvas elements, the bookmarks, the output of PageContentProcessor and
 * each annotation's painting. The writer targets either a SharpZipLib deflate stream into memory
 * or a StringBuilder, as the constructor's compression flag selects, and the result is wrapped in
 * a Page with the page's resource ids. ProcessPage reads fields filled by the earlier steps in
 * Process, so it must run after them.
 */
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.PreviewGeneration.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace RallaRen
{

    class PageProcessor
    {
        /// <summary>
        /// Scales PDF points (72 per inch) to 96-per-inch units, e.g. a 612-point page width
        /// becomes 612 × 96 / 72 = 816.
        /// </summary>
        private const float DPI_ADJUSTMENT_COEF = 96f / 72f;

        #region private members

        private PDFDocument m_pdfDocument;

        private DictionaryObject m_pageObject;

        /// <summary>
        /// Font lookup handed to every PageContentProcessor this page creates; the constructor
        /// replaces this empty dictionary with the caller's one.
        /// </summary>
        private Dictionary<string, List<string>> m_fontInfo = new Dictionary<string, List<string>>();

        /// <summary>
        /// Pre-OCR result of the content and annotation processors; it is stored in the Page and
        /// causes the is-pre-ocr element to be written.
        /// </summary>
        private bool m_isPreOCR;

        /// <summary>
        /// Rotation in degrees from the nearest Rotate entry on the page or its ancestors, moved to
        /// a non-negative value; stays 0 when no entry exists.
        /// </summary>
        private int m_rotate;

        /// <summary>
        /// Media box corners after normalising, so X1/Y1 hold the smaller values; X1 drives the
        /// offset-x attribute.
        /// </summary>
        private float m_pageX1;
        private float m_pageY1;
        private float m_pageX2; 
        private float m_pageY2;

        /// <summary>
        /// Page size in unscaled PDF points (X2 − X1, Y2 − Y1), passed to content and annotation
        /// processing and scaled only when written as attributes.
        /// </summary>
        private float m_pageWidth;
        private float m_pageHeight;

        /// <summary>
        /// Resources entry of the page, or of its direct parent when the page has none.
        /// </summary>
        private PDFObject m_resources;

        private Page m_page;

        private bool m_isCompressed;

        /// <summary>
        /// Copy made by ShallowClone in the constructor, so the settings object used here is
        /// separate from the caller's; null when no settings were given.
        /// </summary>
        private SettingsScope m_ss;

        #endregion

        /// <summary>
        /// Constructor of the class
        /// </summary>
        /// <param name="pdfDocument">PDF document instance</param>
        /// <param name="pageObject">PDF object corresponding to the page</param>
        /// <param name="fontInfo">Font-names embeded in the document</param>
        public PageProcessor(PDFDocument pdfDocument, PDFObject pageObject, Dictionary<string, List<string>> fontInfo, bool isCompressed, SettingsScope ss)
        {
            this.m_pdfDocument  = pdfDocument;
            // The as-cast gives null for a page object that is not a dictionary, which makes
            // Process return null at once.
            this.m_pageObject   = pageObject as DictionaryObject;
            this.m_fontInfo     = fontInfo;
            this.m_isCompressed = isCompressed;
            m_ss                = ss?.ShallowClone();
        }

        /// <summary>
        /// Do the processing associated with the page and the dimension of the page
        /// </summary>
        /// <returns>Processed page</returns>
        public Page Process(Document document, ResourcesHandler resourceHandler, int pageIndex,
            SourceDocumentProfile profile)
        {
            if (m_pageObject == null)
            {
                return null;
            }

            // set up the user defined rotation
            ProcessPageRotation();

            // set up the page resources
            ProcessPageResources();

            // get the media box object
            PDFObject mediaBoxObject = GetMediaBox();
            // process the media box
            ProcessMediaBox(mediaBoxObject);

            // process annotations
            List<AnnotationObject> annotations  = new List<AnnotationObject>();
            // Annots may be an inline array or an indirect reference that resolves to one; any
            // other form, or no entry, leaves the list empty.
            PDFObject annotationsObject         = m_pageObject.GetValue("Annots");
            if (annotationsObject != null && annotationsObject.ObjType == PDFObject.ObjectType.IndirectReference)
            {
                PDFObject realAnnotationsObject = m_pdfDocument.GetPdfObject(annotationsObject as IndirectRef);
                if (realAnnotationsObject.ObjType == PDFObject.ObjectType.Array)
                {
                    annotations = GetAnnotationObjects(realAnnotationsObject, resourceHandler, document, pageIndex);
                }
            }
            else if (annotationsObject != null && annotationsObject.ObjType == PDFObject.ObjectType.Array)
            {
                annotations = GetAnnotationObjects(annotationsObject, resourceHandler, document, pageIndex);
            }

            // output the page to an XML file
            XmlWriterSettings settings = new XmlWriterSettings();
            // Fragment conformance lets the writer emit the page element without the checks and
            // declaration of a whole XML document.
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            MemoryStream compressedMs   = null;
            StringBuilder xmlPage       = null;
            PageStats stats             = null;
            if (m_isCompressed)
            {
                compressedMs                = new MemoryStream();
                int compressionLevel        = 1;   // speed: 1 2 3 4 5 6 7 8 9 :taking the longest
                ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream deflaterStream = 
                    new ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream(compressedMs, new ICSharpCode.SharpZipLib.Zip.Compression.Deflater(compressionLevel));
                // The XmlWriter writes through the deflater into compressedMs; the writer must be
                // flushed before Finish, which pushes the remaining compressed output into the
                // memory stream before Page takes it.
                XmlWriter writer = XmlWriter.Create(deflaterStream, settings);
                stats = ProcessPage(document, resourceHandler, profile, writer, annotations, pageIndex);
                writer.Flush();
                deflaterStream.Flush();
                deflaterStream.Finish();
            }
            else
            {
                xmlPage = new StringBuilder();
                XmlWriter writer = XmlWriter.Create(xmlPage, settings);
                stats = ProcessPage(document, resourceHandler, profile, writer, annotations, pageIndex);
                writer.Flush();
            }

            // save the file
            if (m_isCompressed)
            {
                m_page = new Page(pageIndex, compressedMs, m_isCompressed, m_isPreOCR);
            }
            else
            {
                // ToString copies the XML into the Page, so the builder can be emptied right
                // after.
                m_page = new Page(pageIndex, xmlPage.ToString(), m_isPreOCR);
                xmlPage.Length = 0;
            }

            // Every resource id the handler recorded for this page index becomes a string
            // reference on the Page; the lookup expects an entry to exist for pageIndex.
            foreach (int resId in resourceHandler.PageResourceIds[pageIndex])
            {
                m_page.AddResourceRef(resId.ToString());
            }

            // A missing result is replaced by PageStats.Empty; real stats are scaled by the same
            // 96/72 factor and rounded, e.g. width 612 becomes 816.
            if (stats == null)
            {
                stats = PageStats.Empty;
            }
            else
            {
                stats.Width = (int)Math.Round(stats.Width * DPI_ADJUSTMENT_COEF);
                stats.Height = (int)Math.Round(stats.Height * DPI_ADJUSTMENT_COEF);
            }

            m_page.Stats = stats;

            return m_page;
        }

        /// <summary>
        /// Resolves each Annots entry and keeps those that resolve to a dictionary and for which
        /// AnnotationFactory returns an annotation. Each kept annotation is processed here with the
        /// page height and bookmark map, so m_pageHeight must already be set by ProcessMediaBox;
        /// painting follows later in ProcessPage.
        /// </summary>
        private List<AnnotationObject> GetAnnotationObjects(PDFObject annotationObjects, 
            ResourcesHandler resourceHandler, Document document, int pageIndex)
        {
            List<AnnotationObject> annotations = new List<AnnotationObject>();
            foreach (PDFObject annotationO in (PDFObject[])(ArrayObject)annotationObjects)
            {
                PDFObject realAnnotationO = m_pdfDocument.GetPdfObject(annotationO as IndirectRef);
                if (realAnnotationO != null && realAnnotationO.ObjType == PDFObject.ObjectType.Dictionary)
                {
                    AnnotationObject annotation = AnnotationFactory.GetAnnotation(realAnnotationO, m_pdfDocument);
                    if (annotation != null)
                    {
                        annotation.Process(resourceHandler, document, m_pageHeight, m_pdfDocument.PageBookmarksMap,
                            pageIndex);
                        annotations.Add(annotation);
                    }
                }
            }
            return annotations;
        }

        /// <summary>
        /// Process the page and output the processed results to an XML writer
        /// </summary>
        /// <param name="writer">XML writer</param>
        private PageStats ProcessPage(Document document, ResourcesHandler resourceHandler, 
            SourceDocumentProfile profile, XmlWriter writer, List<AnnotationObject> annotations, int pageIndex)
        {
            // Width and height are scaled once for the page attributes; the content processor
            // still receives the unscaled point values.
            float width = m_pageWidth * DPI_ADJUSTMENT_COEF;
            float height = m_pageHeight * DPI_ADJUSTMENT_COEF;

            #region Output the page attributes

            writer.WriteStartElement("page", GlobalConstants.FixedDocumentNamespace);
            writer.WriteAttributeString("file-type", "pdf");
            writer.WriteAttributeString("page-width", width.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("page-height", height.ToString(CultureInfo.InvariantCulture));
            // offset-x is written only for a media box whose left edge is not 0, as the negated
            // scaled value, e.g. X1 = 36 gives offset-x -48.
            if (m_pageX1 != 0)
            {
                writer.WriteAttributeString("offset-x", (-m_pageX1 * DPI_ADJUSTMENT_COEF).ToString(CultureInfo.InvariantCulture));
            }

            // A rotation of 0 writes no rotate attribute.
            if (m_rotate > 0)
            {
                writer.WriteAttributeString("rotate", m_rotate.ToString());
            }

            writer.WriteAttributeString("text-retrieval-strategy", "accurate");

            // The page, para and canvas elements stay open while bookmarks, content and
            // annotations are written, and are closed in reverse order further down.
            writer.WriteStartElement("para");
            writer.WriteStartElement("canvas");

            writer.WriteAttributeString("width", (m_pageWidth * DPI_ADJUSTMENT_COEF).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("height", (m_pageHeight * DPI_ADJUSTMENT_COEF).ToString(CultureInfo.InvariantCulture));

            #endregion

            // Bookmarks go inside the canvas, ahead of the page content.
            AppendBookmarks(writer, pageIndex);

            #region Process page content

            // Resources, content text and marked-content parents are built fresh on every call
            // from the fields set in Process.
            PDFResources pdfResources = new PDFResources(m_pdfDocument, m_resources);
            string pageContent = ExtractPageContent();
            PDFObject[] markedContentLogicalParent = ExtractMarkedContentLogicalParents();
            
            // create the processor
            PageContentProcessor pageProcessor = new PageContentProcessor(pageContent, m_pdfDocument, pdfResources,
                m_fontInfo, null, markedContentLogicalParent);
        
            pageProcessor.RotationAngle = m_rotate;

            // Output the content stream information
            PageStats stats = pageProcessor.Process(writer, m_pageHeight, m_pageWidth, document, resourceHandler, profile, m_ss, pageIndex);
            // An annotation processed later can only add to this value, so the pre-OCR flag is an
            // OR across all processor runs.
            m_isPreOCR = pageProcessor.IsPreOCR;

            #endregion

            #region Process Annotations

            // Annotations are painted after the page content, so they follow it in the canvas. One
            // with appearance resources and non-empty appearance content gets its own
            // PageContentProcessor, without marked-content parents; any other annotation uses the
            // plain Paint overload.
            foreach (AnnotationObject annotation in annotations)
            {
                if (annotation.AppearanceStreamResources != null && 
                    !string.IsNullOrEmpty(annotation.AppearanceStreamContent))
                {
                    PDFResources apResources = new PDFResources(m_pdfDocument, annotation.AppearanceStreamResources);
                    PageContentProcessor apProcessor = new PageContentProcessor(annotation.AppearanceStreamContent, m_pdfDocument,
                        apResources, m_fontInfo, null, null);
                    apProcessor.RotationAngle = m_rotate;
                    annotation.Paint(writer, apProcessor, document, resourceHandler, profile, m_ss, pageIndex);
                    // The annotation processor's pre-OCR result is OR-ed in, so it can set the
                    // flag but not clear it.
                    m_isPreOCR = m_isPreOCR || apProcessor.IsPreOCR;
                }
                else
                {
                    annotation.Paint(writer);
                }
            }

            #endregion
            
            writer.WriteEndElement();   // closing canvas
            writer.WriteEndElement();   // closing para

            #region Flag is-pre-ocr pages

            // The is-pre-ocr element is placed after canvas and para have closed, still inside
            // page, and the profile, when one is given, is marked as well.
            if (m_isPreOCR)
            {
                writer.WriteStartElement("is-pre-ocr");
                writer.WriteEndElement();   // end is-pre-ocr
                if (profile != null) profile.IsPreOCRed = true;
            }

            #endregion

            writer.WriteEndElement();   // closing page

            return stats;
        }

        /// <summary>
        /// Scans the whole bookmark map for the key equal to pageIndex and writes one bookmark
        /// element per name found there.
        /// </summary>
        private void AppendBookmarks(XmlWriter writer, int pageIndex)
        {
            foreach (KeyValuePair<int,List<string>> pageBookmarks in m_pdfDocument.PageBookmarksMap)
            {
                if (pageBookmarks.Key == pageIndex)
                {
                    foreach (string pageBookmark in pageBookmarks.Value)
                    {
                        writer.WriteStartElement("bookmark");
                        string encBookmarkd = pageBookmark;
                        // A non-empty name is stored as Base64 of its UTF-8 bytes, e.g. "A"
                        // becomes "QQ=="; a null or empty name is written as it is.
                        if (!string.IsNullOrEmpty(encBookmarkd))
                        {
                            encBookmarkd = Convert.ToBase64String(Encoding.UTF8.GetBytes(pageBookmark));
                        }
                        writer.WriteAttributeString("name", encBookmarkd);
                        writer.WriteEndElement();   // end bookmark
                    }
                }
            }

        }

        /// <summary>
        /// Process a page's media box to compute the page size
        /// </summary>
        /// <param name="mediaBox">Media box</param>
        private void ProcessMediaBox(PDFObject mediaBox)
        {
            // Without a media box the page defaults to 612 × 792 points with origin 0, which
            // scales to 816 × 1056 on output.
            if (mediaBox == null)
            {
                m_pageWidth = 612;
                m_pageHeight = 792;
                m_pageX1 = m_pageY1 = 0;
                m_pageX2 = m_pageWidth;
                m_pageY2 = m_pageHeight;
                return;
            }

            // The box may be indirect, so it is resolved first; the first four entries must be
            // numeric, otherwise a cast throws.
            ArrayObject mediaBoxArray = (ArrayObject)m_pdfDocument.GetPdfObject(mediaBox);
            float x1 = (float)((NumericObject)mediaBoxArray[0]).Val;
            float y1 = (float)((NumericObject)mediaBoxArray[1]).Val;
            float x2 = (float)((NumericObject)mediaBoxArray[2]).Val;
            float y2 = (float)((NumericObject)mediaBoxArray[3]).Val;
            // Min/Max accept corners given in either order, e.g. [0 792 612 0] still gives Y1 = 0,
            // Y2 = 792 and height 792.
            m_pageX1 = Math.Min(x1, x2);
            m_pageX2 = Math.Max(x1, x2);
            m_pageY1 = Math.Min(y1, y2);
            m_pageY2 = Math.Max(y1, y2);

            m_pageWidth = m_pageX2 - m_pageX1;
            m_pageHeight = m_pageY2 - m_pageY1;
        }

        /// <summary>
        /// Find the media box inherited from object inheritance
        /// </summary>
        /// <returns> The media box fetched </returns>
        private PDFObject GetMediaBox()
        {
            // MediaBox is inheritable, so the Parent chain is walked until an ancestor has one or
            // a node has no Parent, in which case null is returned and the default size applies.
            PDFObject mediaBoxObject = m_pageObject.GetValue("MediaBox");
            PDFObject parentObject = m_pageObject;
            while (mediaBoxObject == null)
            {
                parentObject = ((DictionaryObject)parentObject).GetValue("Parent");
                if (parentObject == null)
                {
                    break;
                }

                PDFObject parentPdfObject = m_pdfDocument.GetPdfObject(parentObject);
                mediaBoxObject = ((DictionaryObject)parentPdfObject).GetValue("MediaBox");
                parentObject = parentPdfObject;
            }
            return mediaBoxObject;
        }

        /// <summary>
        /// Process the page's resource to get the resource information including fonts, extgstate, shadings
        /// colorspaces, pattern and xObject
        /// </summary>
        private void ProcessPageResources()
        {
            // Only the direct Parent is consulted when the page itself has no Resources entry.
            if (m_pageObject.GetValue("Resources") == null)
            {
                PDFObject parentObject = m_pageObject.GetValue("Parent");
                parentObject = m_pdfDocument.GetPdfObject(parentObject) as DictionaryObject;
                m_resources = ((DictionaryObject)parentObject).GetValue("Resources");
            }
            else
            {
                m_resources = m_pageObject.GetValue("Resources");
            }  
        }

        /// <summary>
        /// Retrive the rotate information
        /// </summary>
        private void ProcessPageRotation()
        {
            PDFObject rotate = m_pageObject.GetValue("Rotate");
            PDFObject parentObject = m_pageObject;
            // Rotate is inheritable, so the same Parent walk as GetMediaBox looks for the nearest
            // entry.
            while (rotate == null)
            {
                parentObject = ((DictionaryObject)parentObject).GetValue("Parent");
                if (parentObject == null)
                {
                    break;
                }
                PDFObject parentPdfObject = m_pdfDocument.GetPdfObject(parentObject);
                rotate = ((DictionaryObject)parentPdfObject).GetValue("Rotate");
                parentObject = parentPdfObject;
            }
            if (rotate != null)
            {
                if (rotate.ObjType == PDFObject.ObjectType.IndirectReference)
                {
                    rotate = m_pdfDocument.GetPdfObject(rotate);
                }

                m_rotate = (int)((NumericObject)rotate).Val;
                // One 360 is added to a negative value, e.g. -90 becomes 270.
                if (m_rotate < 0) m_rotate += 360;
            }
        }

        /// <summary>
        /// Find and return the concatenated page content stream
        /// </summary>
        /// <returns>Page content string</returns>
        private string ExtractPageContent()
        {
            // Contents may be a single stream or an array of streams. Each stream is decompressed,
            // converted from GlobalConstants.DefaultEncoding to UTF-8 and decoded, and the pieces
            // are joined without separators. A missing entry, another object type or a failed
            // decompression adds nothing, so the result may be an empty string.
            StringBuilder bs = new StringBuilder();
            // If no content stream defined
            PDFObject pageContents = m_pageObject.GetValue("Contents");
            if (pageContents != null)
                {
                // Get pdf content stream object
                PDFObject pageContentO = m_pdfDocument.GetPdfObject(pageContents);

                if (pageContentO != null)
                {
                    if (pageContentO.ObjType == PDFObject.ObjectType.Stream)
                    {
                        int length = m_pdfDocument.GetStreamLength((StreamObject)pageContentO);

                        // Decompress object
                        byte[] tmpBuffer = PDFDecompressor.DecompressObject((StreamObject)pageContentO, length);

                        if (tmpBuffer != null)
                        {
                            tmpBuffer = System.Text.Encoding.Convert(GlobalConstants.DefaultEncoding,
                                System.Text.Encoding.UTF8 , tmpBuffer);
                            bs.Append(System.Text.Encoding.UTF8.GetString(tmpBuffer));
                        }
                    }
                    else if (pageContentO.ObjType == PDFObject.ObjectType.Array)
                    {
                        foreach (PDFObject o in (PDFObject[])(ArrayObject)pageContentO)
                        {
                            PDFObject pageContentArrO = m_pdfDocument.GetPdfObject(o);
                            if (pageContentArrO != null && pageContentArrO.ObjType == PDFObject.ObjectType.Stream)
                            {
                                int length = m_pdfDocument.GetStreamLength((StreamObject)pageContentArrO);
                                // Decompress object
                                byte[] objData = PDFDecompressor.DecompressObject((StreamObject)pageContentArrO, length);

                                if (objData != null)
                                {
                                    objData = System.Text.Encoding.Convert(GlobalConstants.DefaultEncoding,
                                        System.Text.Encoding.UTF8, objData);
                                    string tmpStr = System.Text.Encoding.UTF8.GetString(objData);
                                    if (!string.IsNullOrEmpty(tmpStr))
                                    {
                                        bs.Append(tmpStr);
                                    }
                                }
                            }
                        }// end of 'foreach' loop (PageContentArr o in pageContents)
                    }
                }
            }
            return bs.ToString();
        }

        /// <summary>
        /// Finds the structure elements this page's marked content points to. The page's
        /// StructParent or StructParents number is looked up as a key in the Nums array of the
        /// ParentTree under StructTreeRoot, and the matching array is resolved. Every missing link
        /// along the way returns an empty array.
        /// </summary>
        private PDFObject[] ExtractMarkedContentLogicalParents()
        {
            PDFObject[] structElems = new PDFObject[0];
            
            // get StructParents
            PDFObject structParents = m_pageObject.GetValue("StructParent") ??
                                      m_pageObject.GetValue("StructParents");
            if (structParents == null)
            {
                return structElems;
            }
            int structParentsId = Convert.ToInt32(((NumericObject) structParents).Val);
            
            // get root of StructParentsTree
            PDFObject structParentTreeRoot = m_pdfDocument.Catalog.GetValue("StructTreeRoot");
            DictionaryObject structParentTreeRootDict =
                m_pdfDocument.ResolvePdfObject<DictionaryObject>(structParentTreeRoot);
            if (structParentTreeRootDict == null)
            {
                return structElems;
            }

            // get ParentTree
            PDFObject parentTree = structParentTreeRootDict.GetValue("ParentTree");
            DictionaryObject parentTreeDict = m_pdfDocument.ResolvePdfObject<DictionaryObject>(parentTree);
            if (parentTreeDict == null)
            {
                return structElems;
            }
            
            // get Nums
            PDFObject nums = parentTreeDict.GetValue("Nums");
            ArrayObject numsArray = m_pdfDocument.ResolvePdfObject<ArrayObject>(nums);
            if (numsArray == null)
            {
                return structElems;
            }

            // iterate over Nums
            for (int i = 0; i < numsArray.Count; i += 2)
            {
                int key = Convert.ToInt32(((NumericObject) numsArray[i]).Val);
                if (key == structParentsId)
                {
                    // found it
                    structElems = (PDFObject[])m_pdfDocument.ResolvePdfObject<ArrayObject>(numsArray[i + 1]);
                    break;
                }

                if (key > structParentsId)
                {
                    // missed it, so stop
                    break;
                }
            }

            return structElems;
        }
    }
}
