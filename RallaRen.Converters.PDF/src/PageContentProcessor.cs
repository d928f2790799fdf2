/*
 * Translates one PDF page content stream into XML written through an XmlWriter, with each saved
 * graphics state emitted as a nested graphic-state element. Process resets the open-element
 * counter and hands off to ProcessStream. ProcessStream builds the text, path, image, font and
 * color processors, runs ProcessContent, then closes every element still open and decides the
 * pre-OCR flag. ProcessContent walks the content one character at a time: GetOperator recognises
 * operators, operands pile up in a StringBuilder, and each operator consumes or clears them. The
 * GraphicState stack is shared with all processors, and form XObjects re-enter ProcessContent with
 * their own resources swapped in and restored afterwards.
 */
using RallaRen.Converters.PDF;
using RallaRen.Converters.PDF.Objects;
using RallaRen.Converters.PDF.Parsers;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace RallaRen
{
    /// <summary>
    /// One instance serves one page content string; IsPreOCR is read after Process has run.
    /// </summary>
    internal class PageContentProcessor
    {
        #region Private Fields
        PDFDocument m_doc;
        private string m_content = string.Empty;
        /// <summary>
        /// Stack of graphics states whose top is the current one; the constructor pushes a base
        /// state, and Q pops only while more than one state remains, so that base state is never
        /// removed by Q.
        /// </summary>
        Stack<GraphicState> m_states = new Stack<GraphicState>();
        /// <summary>
        /// Number of graphic-state elements opened on the writer and not yet closed. Every push
        /// that writes a start element increments it and every matching pop decrements it, so
        /// ProcessStream can close whatever an unbalanced stream leaves open.
        /// </summary>
        int m_openedeGraphicStates;
        /// <summary>
        /// Copied to the image processor before each image XObject is painted.
        /// </summary>
        int m_rotationAngle = 0;
        public int RotationAngle { get { return m_rotationAngle; } set { m_rotationAngle = value; } }
        /// <summary>
        /// Set by ProcessStream and passed to the shading factory when an sh operator paints.
        /// </summary>
        private float m_pageHeight;
        /// <summary>
        /// Font data passed to the text processor and to FontProcessor.Process when Tf selects a
        /// font.
        /// </summary>
        Dictionary<string, List<string>> m_fontInfo;
        /// <summary>
        /// Current resource dictionary; PaintXObject replaces it with a form's own resources while
        /// that form runs and puts the previous one back afterwards.
        /// </summary>
        private PDFResources m_resources;
        /// <summary>
        /// Set to true in ProcessStream and never set back to false by this class.
        /// </summary>
        private bool m_isPreOCR;
        #endregion

        /// <summary>
        /// Indexed by marked-content identifier to find the structure element a BMC/BDC sequence
        /// belongs to; never null, an empty array when none was supplied.
        /// </summary>
        private readonly PDFObject[] _markedContentLogicalParents;
        /// <summary>
        /// Form XObject streams currently being expanded, so that a form invoking itself, directly
        /// or through other forms, is skipped instead of recursing without end.
        /// </summary>
        private readonly HashSet<StreamObject> m_formsInProgress = new HashSet<StreamObject>();
        #region Constructors

        /// <summary>
        /// Stores the inputs and pushes the base graphics state, seeded with initialTransformMatrix
        /// when one is given so that all later cm and form matrices compose onto it.
        /// </summary>
        public PageContentProcessor(string content, PDFDocument doc, PDFResources resources, Dictionary<string, List<string>> fontInfo, Matrix initialTransformMatrix = null, PDFObject[] markedContentLogicalParents = null)
        {
            m_doc = doc;
            m_content = content;
            m_resources = resources;
            m_fontInfo = fontInfo;
            _markedContentLogicalParents = markedContentLogicalParents ?? new PDFObject[0];

            GraphicState state = new GraphicState(m_doc);
            if (initialTransformMatrix != null)
            {
                state.CurrentTransform = initialTransformMatrix;
            }
            m_states.Push(state);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns PageStats.Empty without writing anything when the content is null or empty;
        /// otherwise the counter restarts at zero so the closing loop in ProcessStream matches only
        /// this run's elements.
        /// </summary>
        public PageStats Process(XmlWriter writer, float pageHeight, float pageWidth, Document document, ResourcesHandler resourceHandler, SourceDocumentProfile profile, SettingsScope ss, int pageIndex)
        {
            if (string.IsNullOrEmpty(m_content))
            {
                return PageStats.Empty;
            }

            m_openedeGraphicStates = 0;

            return ProcessStream(pageHeight, pageWidth, writer, document, resourceHandler, profile, ss, pageIndex);
        }

        #endregion

        /// <summary>
        /// Applies a cm operator: the six operands gathered in accumulatedText update the top
        /// state's transform, then the builder is emptied so the operands cannot reach the next
        /// operator. Unparsable operands leave the transform unchanged but are still cleared.
        /// </summary>
        private void ConcatWithCTM(ref StringBuilder accumulatedText, XmlWriter pen)
        {
            string strCTM = accumulatedText.ToString().Trim();

            double[] coef = new double[6];
            Matrix CTM = new Matrix();
            if (m_states.Count > 0)
            {
                CTM = m_states.Peek().CurrentTransform;
            }
            else
            {
                // An empty stack gets a fresh state, which also needs its own graphic-state
                // element and count so that it is closed later.
                m_states.Push(new GraphicState(m_doc));

                pen.WriteStartElement("graphic-state");
                m_openedeGraphicStates++;
            }

            if (StringUtils.ParseTransformMatrix(strCTM, ref coef))
            {
                // Prepend makes the operand matrix act before the existing transform, as the cm
                // operator requires; from identity, operands '2 0 0 2 10 20' give a transform that
                // doubles coordinates and then shifts them by 10 and 20.
                MatrixOrder matrixOrder = MatrixOrder.Prepend;

                Matrix crtMatrix = new Matrix((float)coef[0], (float)coef[1], (float)coef[2], (float)coef[3],
                                              (float)coef[4], (float)coef[5]);

                CTM.Multiply(crtMatrix, matrixOrder);
            }

            m_states.Peek().CurrentTransform = CTM;

            // Clears the builder in place, which matters when CCTMWhilePath passes its own builder
            // here.
            accumulatedText = accumulatedText.Remove(0, accumulatedText.Length);
        }

        /// <summary>
        /// Handles the Do operator. The XObject is looked up in the text processor's current
        /// XObject resources, and only entries given as indirect references are painted. Images go
        /// to the image processor. Forms have their matrix and resources applied and their content
        /// run through ProcessContent recursively, and every state pushed here is popped again at
        /// the end so the stack and element count stay balanced.
        /// </summary>
        private void PaintXObject(XmlWriter pen, TextProcessor textProcessor, PathProcessor pathProcessor, ImageProcessor imageProcessor, FontProcessor fontProcessor, ColorProcessor colorProcessor, ref StringBuilder accumulatedText, SourceDocumentProfile profile, SettingsScope ss, int pageIndex)
        {
            DictionaryObject xObjectsDictionary = textProcessor.GetResources().GetResource("XObject");
            // Without XObject resources the operand is dropped and nothing is painted.
            if (xObjectsDictionary == null)
            {
                accumulatedText = new StringBuilder();
                return;
            }

            // Names are collected without their slash, so '/Im1 Do' looks up 'Im1'; the operand is
            // consumed whether or not the name resolves.
            PDFObject pdfObject = xObjectsDictionary.GetValue(accumulatedText.ToString().Trim());
            accumulatedText = new StringBuilder();

            if (pdfObject != null && pdfObject.ObjType == PDFObject.ObjectType.IndirectReference)
            {
                StreamObject pdfStream = m_doc.GetPdfStreamObject(pdfObject);
                if (pdfStream != null)
                {
                    // Evaluated once so the matching pop at the end of the method happens only
                    // when the push below did.
                    bool HasAssociatedTransparencyGroup = this.HasAssociatedTransparencyGroup(pdfStream);

                    if (HasAssociatedTransparencyGroup)
                    {
                        Logger.Debug("XObject has an associated transparency group. Handling alpha channel within that object in a non-standard way.");

                        // The group is drawn on a cloned state marked for transparency, inside its
                        // own graphic-state element, so its effect ends with this XObject.
                        GraphicState graphicState = m_states.Peek().Clone();
                        graphicState.MarkForTransparencyGroup();

                        m_states.Push(graphicState);
                        pen.WriteStartElement("graphic-state");
                        m_openedeGraphicStates++;
                    }

                    PDFObject subtypeObject = pdfStream.StreamDictionary.GetValue("Subtype");
                    if (subtypeObject != null && subtypeObject.ObjType == PDFObject.ObjectType.Name)
                    {
                        string subtype = ((NameObject)subtypeObject).Val;

                        switch (subtype)
                        {
                            case "Image":
                                // Copies this page's rotation to the image processor before each
                                // image.
                                imageProcessor.RotationAngle = this.RotationAngle;
                                imageProcessor.ProcessAbsoluteImage(pen, pdfStream, m_states, textProcessor.FoundNonTransparent, profile, ss, pageIndex);
                                break;


                            case "Form":
                                // HashSet.Add returns false when the stream is already being
                                // expanded higher up the call chain, which stops a
                                // self-referencing form before it recurses.
                                if (!m_formsInProgress.Add(pdfStream))
                                {
                                    Logger.Warn("Form XObject refers to itself. Nested occurrence is skipped.");
                                    break;
                                }

                                PDFObject matrix = pdfStream.StreamDictionary.GetValue("Matrix");

                                bool useMatrix = false;

                                // A form Matrix applies only when it is an array whose first six
                                // entries read as numbers; any failure while reading them, such as
                                // a short array or a non-numeric entry, is caught and the matrix
                                // ignored.
                                if (matrix != null && matrix.ObjType == PDFObject.ObjectType.Array)
                                {
                                    useMatrix = true;

                                    float[] coord = new float[6];

                                    try
                                    {
                                        for (int i = 0; i < 6; i++)
                                        {
                                            coord[i] = (float)((NumericObject)((ArrayObject)matrix)[i]).Val;
                                        }
                                    }
                                    catch
                                    {
                                        Logger.Debug("Invalid Form Matrix");
                                        useMatrix = false;
                                    }

                                    if (useMatrix)
                                    {
                                        // The form matrix is multiplied into a cloned state's
                                        // transform, and that state is pushed with its own
                                        // graphic-state element; both are undone after the form's
                                        // content has run.
                                        GraphicState state = m_states.Peek().Clone();

                                        Matrix matrixObj = new Matrix(coord[0], coord[1], coord[2], coord[3], coord[4], coord[5]);
                                        state.CurrentTransform.Multiply(matrixObj);
                                        m_states.Push(state);
                                        pen.WriteStartElement("graphic-state");
                                        m_openedeGraphicStates++;
                                    }
                                }

                                // When the form has its own Resources, the text, image, font and
                                // color processors and m_resources all switch to them while the
                                // form runs; the path processor is not switched. The previous set,
                                // taken from the text processor, is restored below.
                                PDFObject resources = pdfStream.StreamDictionary.GetValue("Resources");
                                PDFResources initialResources = null;
                                if (resources != null)
                                {
                                    PDFResources pdfResources = new PDFResources(m_doc, m_doc.GetPdfObject(resources));
                                    initialResources = textProcessor.GetResources();
                                    textProcessor.SetResources(pdfResources);
                                    imageProcessor.SetResources(pdfResources);
                                    fontProcessor.SetResources(pdfResources);
                                    colorProcessor.SetResources(pdfResources);
                                    m_resources = pdfResources;
                                }

                                // The stream is decompressed, re-encoded from the default encoding
                                // to UTF-8 and decoded into the string that ProcessContent parses.
                                // The statistics returned for the form's content are not added to
                                // this page's counts.
                                byte[] decompressedObjectContent = PDFDecompressor.DecompressObject(pdfStream, pdfStream.Content.Length);

                                if (decompressedObjectContent != null)
                                {
                                    decompressedObjectContent = Encoding.Convert(GlobalConstants.DefaultEncoding, Encoding.UTF8, decompressedObjectContent);
                                    string formContent = Encoding.UTF8.GetString(decompressedObjectContent);

                                    try
                                    {
                                        ProcessContent(formContent, pen, textProcessor, pathProcessor, imageProcessor, fontProcessor, colorProcessor, profile, ss, pageIndex);
                                    }
                                    finally
                                    {
                                        // The finally removes the form from the in-progress set
                                        // even when the nested content throws, so the same form
                                        // can still be painted again later on the page.
                                        m_formsInProgress.Remove(pdfStream);
                                    }
                                }
                                else
                                {
                                    // Content that does not decompress is skipped, but the form
                                    // must still leave the in-progress set.
                                    m_formsInProgress.Remove(pdfStream);
                                }

                                if (resources != null)
                                {
                                    // Restores the resources saved above; each nested form
                                    // restores its own caller's set, so the chain unwinds in
                                    // order.
                                    textProcessor.SetResources(initialResources);
                                    imageProcessor.SetResources(initialResources);
                                    fontProcessor.SetResources(initialResources);
                                    colorProcessor.SetResources(initialResources);
                                    m_resources = initialResources;
                                }

                                if (useMatrix)
                                {
                                    // Undoes the push made for the form matrix.
                                    m_states.Pop();

                                    pen.WriteEndElement();
                                    m_openedeGraphicStates--;
                                }
                                break;


                            default:
                                // Subtypes other than Image and Form are reported and not painted.
                                ErrorHandler.ReportError(new NotSupportedException("Unsupported image type !!!"));
                                break;
                        }
                    }

                    // Closes the transparency-group state opened above; this also happens when the
                    // subtype was missing or unsupported.
                    if (HasAssociatedTransparencyGroup)
                    {
                        m_states.Pop();
                        pen.WriteEndElement();
                        m_openedeGraphicStates--;
                    }
                }
            }
        }

        #region Private Methods

        /// <summary>
        /// Process the stream
        /// </summary>
        /// <param name="pageWidth"></param>
        /// <param name="pageHeight"></param>
        /// <param name="pen"></param>
        private PageStats ProcessStream(float pageHeight, float pageWidth, XmlWriter pen, Document document, ResourcesHandler resourceHandler, SourceDocumentProfile profile, SettingsScope ss, int pageIndex)
        {
            m_pageHeight = pageHeight;

            // The page's outermost graphic-state element is opened without a state push; it is
            // counted like the others and closed by the loop after processing.
            pen.WriteStartElement("graphic-state");
            m_openedeGraphicStates++;

            TextProcessor textProcessor = new TextProcessor(m_doc, pageWidth, pageHeight, m_resources, m_fontInfo, document, resourceHandler, null);
            PathProcessor pathProcessor = new PathProcessor(m_doc, pageWidth, pageHeight, document, resourceHandler, profile, ss, pageIndex);
            bool doOcr = false;
            
            // The OCR setting comes from the settings scope when one is given, otherwise from the
            // global PDF configuration.
            if (ss == null)
            {
                doOcr = Settings.Default.Configuration.Get(InputFormat.PDF).DoOCR;
            } 
            else
            {
                doOcr = ss.DoPdfOCR;
            }            

            // OCR stays enabled only when CheckForOcr finds no text-showing operators in the page
            // content.
            if (doOcr)
            {
                doOcr = this.CheckForOcr(m_content);
            }

            ImageProcessor imageProcessor = new ImageProcessor(m_doc, m_resources, pageWidth, pageHeight, doOcr, document, resourceHandler);
            FontProcessor fontProcessor = new FontProcessor(m_doc, m_resources.GetResource("Font"));
            ColorProcessor colorProcessor = new ColorProcessor(m_doc, m_resources);
            PageStats pageStats = PageStats.Empty;

            // An OCR failure is rethrown wrapped in UnexpectedErrorException, skipping the closing
            // loop and pre-OCR checks below. Any other exception is reported and processing falls
            // through with pageStats still Empty and no width or height set.
            try
            {
                pageStats = ProcessContent(m_content, pen, textProcessor, pathProcessor, imageProcessor, fontProcessor, colorProcessor, profile, ss, pageIndex);

                // Dimensions are rounded to whole units, so a width of 595.28 becomes 595.
                pageStats.Width = (int)Math.Round(pageWidth);
                pageStats.Height = (int)Math.Round(pageHeight);
            }
            catch (OcrFailedException ofe)
            {
                throw new UnexpectedErrorException("OCR engine", ofe);
            }
            catch (Exception ex)
            {
                ErrorHandler.ReportError(new UnexpectedErrorException("PDF content processor", ex));
            }

            // Closes every graphic-state element still open, including the page's outermost one,
            // so the XML stays well formed even when the stream has more q than Q.
            for (int i = 1; i <= m_openedeGraphicStates; i++)
            {
                pen.WriteEndElement();
            }

            // The page is flagged pre-OCR when the processors report images and transparent text,
            // with no non-transparent text and no paths; an image flagged as an overlapping-page
            // risk sets the same flag below.
            if (imageProcessor.FoundImage && textProcessor.FoundTransparent && !textProcessor.FoundNonTransparent && !pathProcessor.Found)
            {
                m_isPreOCR = true;
            }

            if (imageProcessor.FoundImageOverlappingPageRisk)
            {
                m_isPreOCR = true;
            }

            return pageStats;
        }


        /// <summary>
        /// Parses one content string and dispatches each operator. The default branch collects
        /// operands into accumulatedText: numbers, brackets and minus signs verbatim, runs of
        /// whitespace as one space, names without their slash and literal strings decoded.
        /// Operators then read or clear that text. crtPos ends each iteration on the last character
        /// consumed, because the loop's own increment moves past it. For '0 0 m 100 0 l S' the
        /// operands '0 0 ' are collected, then the m branch gathers the rest of the path up to S
        /// and hands it to the path processor.
        /// </summary>
        PageStats ProcessContent(string content, XmlWriter pen, TextProcessor textProcessor, PathProcessor pathProcessor, ImageProcessor imageProcessor, FontProcessor fontProcessor, ColorProcessor colorProcessor, SourceDocumentProfile profile, SettingsScope ss, int pageIndex)
        {
            Logger.Debug(string.Format("Processing content: '{0}'.", content));
            StringBuilder accumulatedText = new StringBuilder();
            string op = string.Empty;
            int crtPos = 0;

            PageStats stats = new PageStats();

            // The dictionary parser reads the same content and is positioned through crtPos when
            // an inline << dictionary appears.
            DictionaryParser dictionaryParser = new DictionaryParser(content);
            // The marked-content sequence currently open, passed to the text processor for each BT
            // block; properties from a preceding << >> dictionary are held until the next BMC or
            // BDC claims them.
            MarkedContent markedContent = null;
            Dictionary<string, object> markedContentProperties = new Dictionary<string, object>();

            #region Process Stream
            for (; crtPos < content.Length; crtPos++)
            {
                // GetOperator advances crtPos to the last character of a two- or three-character
                // operator; a single character is returned with crtPos unchanged.
                op = GetOperator(ref crtPos, content);

                #region Process operator
                switch (op)
                {
                    #region Transparency Operators
                    case "gs":
                        // The operand is the ExtGState name, resolved against the current
                        // resources.
                        m_states.Peek().ProcessGsOperator(accumulatedText.ToString(), m_resources);
                        accumulatedText = new StringBuilder();
                        break;
                    #endregion

                    #region Font & Text Operators
                    case "Tf":
                        // GetTextFontInfo reads the font name and size straight from the content
                        // before 'Tf' rather than from accumulatedText.
                        GetTextFontInfo(content, fontProcessor, crtPos);
                        break;
                    #endregion

                    #region Save/Restore Graphic State Stack
                    case "q":
                        // Clones the current state, or starts a fresh one when the stack is empty,
                        // and opens a matching graphic-state element.
                        accumulatedText = new StringBuilder();
                        GraphicState state = (m_states.Count == 0) ? new GraphicState(m_doc) : m_states.Peek().Clone();
                        m_states.Push(state);

                        pen.WriteStartElement("graphic-state");
                        m_openedeGraphicStates++;
                        break;
                    #endregion

                    #region General Graphics Stuff
                    case "w": // line width
                        double lineWidth = 1;
                        // double.TryParse sets lineWidth to 0 when the text does not parse, so a
                        // missing operand yields width 0 rather than the initial 1.
                        double.TryParse(accumulatedText.ToString().Trim(), out lineWidth);
                        m_states.Peek().LineWidth = lineWidth;
                        accumulatedText = new StringBuilder();
                        break;

                    case "J": // Line Cap Style
                        int capStyle = 0;
                        // Cap and join styles take the integer codes from the operand; an
                        // unparsable operand gives 0.
                        int.TryParse(accumulatedText.ToString().Trim(), out capStyle);
                        m_states.Peek().LineCapStyle = capStyle;
                        accumulatedText = new StringBuilder();
                        break;

                    case "j": // Line Join Style
                        int joinStyle = 0;
                        int.TryParse(accumulatedText.ToString().Trim(), out joinStyle);
                        m_states.Peek().LineJoinStyle = joinStyle;
                        accumulatedText = new StringBuilder();
                        break;

                    case "M": // Miter limit
                        // Without operands the miter limit is left unchanged.
                        if (accumulatedText.Length > 0)
                        {
                            double miterLimit = 0;
                            double.TryParse(accumulatedText.ToString().Trim(), out miterLimit);

                            m_states.Peek().MiterLimit = miterLimit;
                            accumulatedText = new StringBuilder();
                        }
                        break;

                    case "Q":
                        accumulatedText = new StringBuilder();

                        // With only the base state left, Q does nothing, so an extra Q cannot
                        // empty the stack.
                        if (m_states.Count > 1)
                        {
                            m_states.Pop();
                            pen.WriteEndElement();
                            m_openedeGraphicStates--;
                        }
                        break;
                    #endregion

                    #region Text
                    case "BT":
                        accumulatedText = new StringBuilder();
                        // Steps past the 'T' so the text processor starts after BT; it continues
                        // from there and advances crtPos by reference. A true result counts one
                        // paragraph.
                        crtPos++;
                        if (textProcessor.Process(pen, content, ref crtPos, m_states, pageIndex, markedContent))
                        {
                            stats.ParagraphCount++;
                        }
                        break;
                    #endregion

                    #region Images
                    case "BI":
                        accumulatedText = new StringBuilder();
                        // Likewise the image processor starts reading the inline image after BI
                        // and advances crtPos by reference.
                        crtPos++;
                        imageProcessor.ProcessInlineImage(pen, content, ref crtPos, m_states, textProcessor.FoundNonTransparent, profile, ss, pageIndex);
                        break;

                    case "Do":
                        PaintXObject(pen, textProcessor, pathProcessor, imageProcessor, fontProcessor, colorProcessor,
                                     ref accumulatedText, profile, ss, pageIndex);
                        // Counted for every Do, whether or not the named XObject was found and
                        // painted.
                        stats.XObjectCount++;
                        break;
                    #endregion

                    #region Current Transformation Matrix
                    case "cm":
                        ConcatWithCTM(ref accumulatedText, pen);
                        break;
                    #endregion

                    #region Scaling
                    case "Tz":
                        float scalingValue = 0.0f;
                        // Tz gives horizontal scaling in percent, so 100 is stored as 1.0 and 50
                        // as 0.5. On success one more character is skipped; on failure the
                        // operands stay in place.
                        if (float.TryParse(accumulatedText.ToString(), out scalingValue))
                        {
                            m_states.Peek().Scaling = scalingValue / 100.0f;
                            crtPos++;
                            accumulatedText = new StringBuilder();
                        }
                        break;
                    #endregion

                    #region Color
                    case "CS":
                    case "cs":
                    case "SC":
                    case "SCN":
                    case "sc":
                    case "scn":
                    case "K":
                    case "k":
                    case "G":
                    case "g":
                    case "RG":
                    case "rg":
                        // All color operators share one path: the processor receives the raw
                        // operand text together with the operator name and updates the state
                        // stack.
                        colorProcessor.Process(m_states, accumulatedText.ToString(), op);
                        accumulatedText = new StringBuilder();
                        break;
                    #endregion

                    #region Paths

                    // Path construction starts a scan that collects everything up to the painting
                    // operator into accumulatedText and hands the whole path to the path processor
                    // at once.
                    case "re":
                    case "m":
                    case "l":
                    case "c":
                    case "v":
                    case "y":
                        // check for false positive result for path operators
                        if (op == "re")
                        {
                            // re was matched as a two-character operator, so it is always
                            // accepted; crtPos is on its 'e'.
                            accumulatedText.Append(op);
                        }
                        else if (Char.IsWhiteSpace(content[crtPos + 1]))
                        {
                            // A single letter counts as m, l, c, v or y only when whitespace
                            // follows; otherwise the letter is ignored and the operands are kept.
                            accumulatedText.Append(content[crtPos]);
                        }
                        else
                        {
                            break;
                        }
                        bool bDone = false;
                        while (!bDone)
                        {
                            crtPos++;

                            // If the content ends before a painting operator, the scan stops and
                            // the collected path is not drawn.
                            if (crtPos >= content.Length - 1)
                            {
                                // end of the content stream
                                break;
                            }

                            if (content.Substring(crtPos, 2).Equals("cm"))
                            { // keep current clipping path when cm appears after painting op
                                // CCTMWhilePath moves the six numbers before cm out of the path
                                // text into the current transform and steps crtPos onto the 'm'.
                                CCTMWhilePath(ref accumulatedText, ref crtPos, pen);
                            }

                            if (content[crtPos] == '/')
                            {
                                // A name starts a new operand, so the partial path is dropped and
                                // crtPos is stepped back so that the outer loop revisits the '/'.
                                crtPos--;
                                accumulatedText = new StringBuilder();
                                break;
                            }

                            // avoid text in paths, remove empty path tags
                            if (Char.IsWhiteSpace(content[crtPos]))
                            {
                                // Each whitespace character becomes one space; unlike the outer
                                // loop, runs are not collapsed.
                                accumulatedText.Append(' ');
                            }
                            else
                            {
                                accumulatedText.Append(content[crtPos]);
                            }

                            // S, s, f, F, B, b and n end the path only when followed by
                            // whitespace, so 'f*' and similar are left to the check below.
                            if (content[crtPos].ToString() == "S" || content[crtPos].ToString() == "s" ||
                                content[crtPos].ToString() == "f" || content[crtPos].ToString() == "F" ||
                                content[crtPos].ToString() == "B" || content[crtPos].ToString() == "b" ||
                                content[crtPos].ToString() == "n")
                            {
                                // CHECK FOR FALSE OP
                                if (Char.IsWhiteSpace(content[crtPos + 1]))
                                {
                                    bDone = true;
                                    break;
                                }
                            }

                            if (content[crtPos].ToString() == "q")
                            {
                                // A q inside a path still pushes a state and opens an element, as
                                // in the outer loop; the 'q' also stays in the path text.
                                GraphicState state1 = (m_states.Count == 0) ? new GraphicState(m_doc) : m_states.Peek().Clone();
                                m_states.Push(state1);

                                pen.WriteStartElement("graphic-state");
                                m_openedeGraphicStates++;
                            }
                            // For the starred operators the '*' is appended and the scan ends with
                            // crtPos on the letter, leaving the '*' to the outer loop, whose
                            // default branch clears the operands on it.
                            if (content.Substring(crtPos, 2) == "b*" || content.Substring(crtPos, 2) == "f*" ||
                                content.Substring(crtPos, 2) == "B*")
                            {
                                accumulatedText.Append(content[crtPos + 1]);
                                bDone = true;
                                break;
                            }
                        }
                        if (bDone)
                        {
                            pathProcessor.Process(accumulatedText.ToString(), pen, m_states, colorProcessor);
                            // A path processor error throws out of ProcessContent and ends the
                            // rest of this content string.
                            if (pathProcessor.ErrorState)
                            {
                                throw new Exception("Path error!");
                            }
                            accumulatedText = new StringBuilder();

                            // Path counts add the processor's last drawing count, while clip-path
                            // presence stays true once any path reported one.
                            stats.PathCount += pathProcessor.LastDrawingCount;
                            stats.HasClipPath = stats.HasClipPath || pathProcessor.HasClipPath;
                        }
                        break;
                    #endregion

                    #region COMMENTS
                    case "%":
                        // Skips a comment to the end of its line; crtPos stops on the line break,
                        // which the loop increment then passes.
                        do
                        {
                            crtPos++;
                        } while ("\n\r".Contains(content[crtPos]) == false);

                        break;
                    #endregion

                    case "d":
                        string accumText = accumulatedText.ToString();
                        // Only an operand with brackets is taken as a dash pattern; '[3 2] 0 d'
                        // stores '[3 2] 0', array and phase together.
                        if (accumText.Contains('[') == true && accumText.Contains(']') == true)
                        {
                            m_states.Peek().DashArray = accumText.Trim();
                            accumulatedText = new StringBuilder();
                        }
                        break;

                    #region Unsupported Operators

                    #region Dictionary
                    case "<<":
                        // The dictionary is parsed from just after the opening '<<', then crtPos
                        // is set to the second character of the first '>>' after the opener so the
                        // loop continues past it. Without a following '>>' the '<<' is ignored.
                        int nextDictEndIndex = content.IndexOf(">>", crtPos);
                        if (nextDictEndIndex != -1)
                        {
                            crtPos++;
                            markedContentProperties = dictionaryParser.Parse(ref crtPos);
                            crtPos = nextDictEndIndex + 1;
                        }
                        break;
                    #endregion

                    #region Marked Content
                    case "BMC":
                    case "BDC":
                        // The operands collected before BMC or BDC, usually the tag name, become
                        // the tag; the most recent inline dictionary becomes the property list and
                        // is replaced with an empty one for the next sequence.
                        markedContent = new MarkedContent()
                        {
                            Tag = accumulatedText.ToString().Trim(),
                            PropertyList = markedContentProperties,
                        };
                        accumulatedText.Clear();
                        markedContentProperties = new Dictionary<string, object>();

                        // When the sequence's Mcid falls inside the logical-parent table, the
                        // structure element's K entry is resolved, and if it is an array, the Obj
                        // of its first element that is a dictionary object becomes the logical
                        // parent.
                        if (markedContent.Mcid >= 0 &&
                            markedContent.Mcid < _markedContentLogicalParents.Length)
                        {
                            if (m_doc.ResolvePdfObject<DictionaryObject>(_markedContentLogicalParents[markedContent.Mcid]) is { } structElement &&
                                m_doc.ResolvePdfObject<PDFObject>(structElement.GetValue("K")) is ArrayObject kArray)
                            {
                                foreach (var k in (PDFObject[])kArray)
                                {
                                    if (k is DictionaryObject kDict)
                                    {
                                        var kDictResolved = m_doc.ResolvePdfObject<DictionaryObject>(kDict);
                                        markedContent.LogicalParent = m_doc.ResolvePdfObject<PDFObject>(kDictResolved.GetValue("Obj"));
                                        break;
                                    }
                                }
                            }
                        }
                        break;
                    case "EMC":
                        // Only one sequence is tracked, so EMC clears it even when BMC or BDC had
                        // been nested.
                        markedContent = null;
                        break;
                    #endregion

                    #region Shading
                    case "sh":
                        // sh paints the named shading. The name is looked up in the current
                        // resources first, then in the color processor's resources; only indirect
                        // references are followed, and an unresolved name paints nothing.
                        string trimmedAccumText = accumulatedText.ToString().Trim();

                        IndirectRef shadingRef = null;
                        DictionaryObject shadings = m_resources.GetResource("Shading");

                        if (shadings == null)
                        {
                            shadings = colorProcessor.Resources.GetResource("Shading");
                        }

                        if (shadings != null)
                        {
                            shadingRef = shadings.GetValue(trimmedAccumText) as IndirectRef;

                            if (shadingRef != null)
                            {
                                // The shading is built with the page height and current resources
                                // and then painted against the state stack.
                                ShadingObject shading = ShadingFactory.GetShadingObject(m_doc.GetPdfObject(shadingRef), m_doc, m_pageHeight, m_resources);
                                if (shading != null)
                                {
                                    shading.Paint(m_states, pen);
                                }
                            }
                        }

                        accumulatedText = new StringBuilder();
                        break;
                    #endregion
                    #endregion

                    default:
                        // An unrecognised letter discards the operands, including the second
                        // letter of Tc, Tw or ri, which GetOperator matches but this switch has no
                        // case for.
                        if (Char.IsLetter(content[crtPos]))
                        {
                            accumulatedText = new StringBuilder();
                        }
                        else if (Char.IsWhiteSpace(content[crtPos]))
                        {
                            // Consecutive whitespace collapses to one space, so '1   2'
                            // accumulates as '1 2'.
                            if (accumulatedText.Length == 0 || !Char.IsWhiteSpace(accumulatedText[accumulatedText.Length - 1]))
                            {
                                accumulatedText.Append(' ');
                            }
                        }
                        else if (content[crtPos] == '/')
                        {
                            // The name is appended without its slash, and crtPos is left on the
                            // delimiter that ends it; stepping back one lets the loop's increment
                            // land on that delimiter so it is handled as well, such as the second
                            // slash of '/A/B'.
                            ExtractNameFromContent(content, accumulatedText, ref crtPos);

                            crtPos--;
                        }
                        else if (Char.IsDigit(content[crtPos]) || content[crtPos] == '-' || content[crtPos] == '.' || content[crtPos] == '[' || content[crtPos] == ']')
                        {
                            accumulatedText.Append(content[crtPos]);
                        }
                        else if (content[crtPos] == '(')
                        { // a literal string is supplied as the operand for show operators
                            // The decoded string replaces any earlier operands; crtPos ends on the
                            // closing parenthesis.
                            accumulatedText = new StringBuilder(GetLiteralString(content, ref crtPos));
                        }
                        else
                        {
                            // Any other character, such as '<', '*' or '+', clears the operands.
                            accumulatedText = new StringBuilder();
                        }
                        break;
                }
                #endregion
            }
            #endregion

            return stats;
        }

        /// <summary>
        /// Appends the name that starts at the '/' under crtPos, without the slash, decoding each
        /// '#xx' escape: '/A#20B' appends 'A', the character for hex 20 as converted by
        /// ConvertToUTF8, then 'B'. Stops with crtPos on the first delimiter or whitespace. A '#'
        /// without two hex digits throws an exception that propagates out of ProcessContent.
        /// </summary>
        static void ExtractNameFromContent(string content, StringBuilder accumulatedText, ref int crtPos)
        {
            crtPos++;
            char crtChar = content[crtPos];

            while (!crtChar.Delimiter() && !crtChar.WhiteSpace())
            {
                if (crtChar == '#')
                {
                    // extract as hexa value
                    crtPos++; // skip '#' and extract next 2 characters
                    string hexaValue = null;
                    // After this loop crtPos is on the character following the two digits.
                    for (int j = 0; j < 2; j++)
                    {
                        crtChar = content[crtPos++];
                        if (!crtChar.HexaDigit())
                        {
                            throw new Exception("Invalid defined object name in content.");
                        }
                        hexaValue += crtChar.ToString();
                    }
                    var result = ((char)hexaValue.HexaToDec()).ConvertToUTF8();
                    accumulatedText.Append(result);
                    crtChar = content[crtPos];
                    continue;
                }

                accumulatedText.Append(crtChar);
                crtPos++;
                crtChar = content[crtPos];
            }
        }

        /// <summary>
        /// Called with crtPos on the 'f' of Tf. The font operand runs from the last '/' before it
        /// up to two characters before 'f'; for 'q /F1 12 Tf' the '/' is at 2 and crtPos is 10, so
        /// the length 10 - 2 - 2 = 6 yields '/F1 12', name and size together, which the font
        /// processor turns into the state's FontInfo.
        /// </summary>
        private void GetTextFontInfo(string content, FontProcessor fontProcessor, int crtPos)
        {
            if (crtPos >= content.Length || content[crtPos - 1] != 'T' || content[crtPos] != 'f')
            {
                Logger.Debug("Get font info failed!");
                return;
            }

            // LastIndexOf with start crtPos and count crtPos searches indices crtPos down to 1,
            // and the check below also rejects a result of 0.
            int fontRefIndex = content.LastIndexOf('/', crtPos, crtPos);

            if (fontRefIndex <= 0 || fontRefIndex >= crtPos)
            {
                Logger.Debug("Get font info failed!");
                return;
            }

            string fontRef = content.Substring(fontRefIndex, (crtPos - fontRefIndex - 2));
            m_states.Peek().FontInfo = fontProcessor.Process(fontRef, m_fontInfo);
        }

        /// <summary>
        /// Returns the text between balanced parentheses, with escapes resolved, and leaves crtPos
        /// on the closing ')'. Nested pairs stay in the result; an octal escape takes up to three digits.
        /// </summary>
        string GetLiteralString(string text, ref int crtPos)
        {
            StringBuilder accumulatedText = new StringBuilder();
            crtPos++;
            // look for closing bracket delimiter
            int parenthesisCount = 0;
            // Unescaped parentheses change the nesting depth and are kept in the result; only a
            // ')' at depth zero ends the string. Escaped parentheses take the backslash branch and
            // leave the depth unchanged.
            while (!(text[crtPos] == ')' && parenthesisCount <= 0))
            {
                char current = text[crtPos];

                if (text[crtPos] == '(')
                {
                    parenthesisCount++;
                }
                else if (text[crtPos] == ')')
                {
                    parenthesisCount--;
                }
                else if (text[crtPos] == '\\')
                { // the following character is processed literally unless it's a number
                    int octalLength = 1;
                    switch (text[crtPos + 1])
                    {
                        case 'n':
                            current = '\n';
                            break;
                        case 'r':
                            current = '\r';
                            break;
                        case 't':
                            current = '\t';
                            break;
                        case '(':
                            current = '(';
                            break;
                        case ')':
                            current = ')';
                            break;
                        case '\\':
                            current = '\\';
                            break;
                        // Escapes not listed, such as \b, \f or a backslash before a line break,
                        // produce no character, and both the backslash and the next character are
                        // dropped.
                        default:
                            if (Char.IsDigit(text[crtPos + 1]))
                            {
                                int val;
                                // Counts the first digit plus up to two following octal digits, so
                                // '\101' reads three digits and gives 'A' (octal 101 = 65), while
                                // '\5x' reads one.
                                while (octalLength < 3 && crtPos + 1 + octalLength < text.Length && text[crtPos + 1 + octalLength] >= '0' && text[crtPos + 1 + octalLength] <= '7')
                                {
                                    octalLength++;
                                }
                                string numStr = text.Substring(crtPos + 1, octalLength);
                                if (Int32.TryParse(numStr, out val))
                                {
                                    try
                                    {
                                        // The digits go through Int32.TryParse and back to text
                                        // before octal conversion; a leading 8 or 9 makes Convert
                                        // throw FormatException, which is reported and yields no
                                        // character.
                                        current = (char)Convert.ToInt16(val.ToString(), 8);
                                    }
                                    catch (FormatException ex)
                                    {
                                        ErrorHandler.ReportError(ex);
                                        current = '\0';
                                    }
                                }
                                else
                                {
                                    current = '\0';
                                }
                            }
                            else
                            {
                                current = '\0';
                            }
                            break;
                    }

                    // An octal escape uses up to three characters after the backslash, while any other
                    // escape uses one.
                    if (!Char.IsDigit(text[crtPos + 1]))
                    {
                        crtPos++;
                    }
                    else
                    {
                        // crtPos ends on the last octal digit, and the shared increment below
                        // steps past it.
                        crtPos += octalLength;
                    }
                }

                // A '\0' result means no character, so an escape decoding to NUL, such as '\000',
                // is dropped as well.
                if (current != '\0')
                {
                    accumulatedText.Append(current);
                }

                crtPos++;

                // check for end
                if (crtPos >= text.Length)
                {
                    // An unterminated string returns what was read, with crtPos at the end of the
                    // text so the caller's loop finishes.
                    Logger.Warn("Invalid literal string");
                    break;
                }
            }

            return accumulatedText.ToString();
        }


        /// <summary>
        /// Used when cm appears in the middle of a path scan, with crtPos on its 'c'. Walking back
        /// from the end of the path text, it finds the seventh space and takes what follows, minus
        /// the final space, as the cm operands. For '0 0 m 1 0 0 1 5 5 ' the seventh space from the
        /// end is the one after 'm', giving '1 0 0 1 5 5', which ConcatWithCTM applies; those
        /// characters are then cut from the path text, leaving '0 0 m '.
        /// </summary>
        void CCTMWhilePath(ref StringBuilder accumulatedText, ref int crtPos, XmlWriter pen)
        {
            string accumText = accumulatedText.ToString();
            int idxCCTM = accumText.Length - 1;
            // idxCCTM is decremented after the seventh space is counted, so it ends one before
            // that space and idxCCTM + 2 is the first operand character; with fewer than seven
            // spaces the walk stops at index 0.
            for (int i = 0; i < 7 && idxCCTM > 0; idxCCTM--)
            {

                if (accumText[idxCCTM].Equals(' '))
                {
                    i++;
                }
            }
            int lengthAccumText = accumText.Length;
            int lengthCCTM = lengthAccumText - idxCCTM - 3;
            int idxEnd = idxCCTM + 2 + lengthCCTM;
            if (idxEnd < lengthAccumText)
            {
                StringBuilder strCCTM = new StringBuilder(accumText.Substring(idxCCTM + 2, (lengthCCTM)), lengthAccumText);
                ConcatWithCTM(ref strCCTM, pen);
                accumulatedText.Remove(idxCCTM + 2, lengthAccumText - idxCCTM - 2);
            }

            // Steps onto the 'm' of cm, which the path scan then reads as its next character.
            crtPos++;
        }

        /// <summary>
        /// Longest match first: a recognised three-character operator moves crtPos forward by two
        /// and a two-character one by one, so crtPos rests on the operator's last character;
        /// anything else comes back as its single character with crtPos unchanged. Checking three
        /// characters first keeps 'scn' from being read as 'sc'.
        /// </summary>
        string GetOperator(ref int crtPos, string content)
        {
            string op = string.Empty;
            Process3CharsOperator(crtPos, content, ref op);
            if (!string.IsNullOrEmpty(op))
            {
                crtPos = crtPos + 2;
                return op;
            }

            Process2CharsOperator(crtPos, content, ref op);
            if (!string.IsNullOrEmpty(op))
            {
                crtPos = crtPos + 1;
                return op;
            }
            return content[crtPos].ToString();
        }

        /// <summary>
        /// Only scn, SCN, BMC and BDC are three-character operators here; with fewer than three
        /// characters left there is no match.
        /// </summary>
        static void Process3CharsOperator(int crtPos, string content, ref string op)
        {
            if (crtPos < content.Length - 2)
            {
                op = content.Substring(crtPos, 3);
            }
            if (op != "scn" && op != "SCN" && op != "BMC" && op != "BDC")
            {
                op = string.Empty;
            }
        }

        /// <summary>
        /// Accepts &lt;&lt;, BT, BI, CS, cs, cm, Do, gs, RG, re, rg, ri, SC, sc, sh, Tc, Tf, Tw and
        /// Tz; every other pair is cleared so the caller falls back to a single character. The
        /// match looks only at these two characters, not at what follows them.
        /// </summary>
        static void Process2CharsOperator(int crtPos, string content, ref string op)
        {
            if (crtPos < content.Length - 1)
            {
                op = content.Substring(crtPos, 2);
            }
            // Near the end of the content op is still empty, and this length check returns with no
            // match.
            if (op.Length != 2)
                return;

            switch (op[0])
            {
                case '<':
                    if (op[1] != '<')
                    {
                        op = string.Empty;
                    }
                    break;
                case 'B':
                    if (op[1] != 'T' && op[1] != 'I')
                    {
                        op = string.Empty;
                    }
                    break;
                case 'C':
                    if (op[1] != 'S')
                    {
                        op = string.Empty;
                    }
                    break;
                case 'c':
                    if (op[1] != 's' && op[1] != 'm')
                    {
                        op = string.Empty;
                    }
                    break;
                case 'D':
                    if (op[1] != 'o')
                    {
                        op = string.Empty;
                    }
                    break;
                case 'g':
                    if (op[1] != 's')
                    {
                        op = string.Empty;
                    }
                    break;
                case 'R':
                    if (op[1] != 'G')
                    {
                        op = string.Empty;
                    }
                    break;
                case 'r':
                    if (op[1] != 'e' && op[1] != 'g' && op[1] != 'i')
                    {
                        op = string.Empty;
                    }
                    break;
                case 'S':
                    if (op[1] != 'C')
                    {
                        op = string.Empty;
                    }
                    break;
                case 's':
                    if (op[1] != 'c' && op[1] != 'h')
                    {
                        op = string.Empty;
                    }
                    break;
                case 'T':
                    if (op[1] != 'c' && op[1] != 'f' && op[1] != 'w' && op[1] != 'z')
                    {
                        op = string.Empty;
                    }
                    break;
                default:
                    op = string.Empty;
                    break;
            }
        }

        /// <summary>
        /// Returns false as soon as one BT...ET block, with spaces removed, contains 'Tr' or a
        /// text-showing pattern: a non-empty string or hex string before Tj, inside an array before
        /// TJ, or before a quote operator. Returns true when no block qualifies, including content
        /// with no text at all; a final BT without ET ends the scan. For 'BT /F1 12 Tf (Hi) Tj ET'
        /// the block becomes 'BT/F112Tf(Hi)Tj', which matches, so OCR is not done.
        /// </summary>
        bool CheckForOcr(string streamContent)
        {
            Logger.Debug("CheckForOcr[[");

            for (int i = 0; i < streamContent.Length; ++i)
            {
                if (i != streamContent.Length - 1)
                {
                    if (streamContent.Substring(i, 2) == "BT")
                    {
                        int begin = i;

                        int j;
                        for (j = i; j != streamContent.Length - 1; ++j)
                        {
                            if (streamContent.Substring(j, 2) == "ET")
                            {
                                break;
                            }
                        }

                        // The scan resumes after the ET, whose 'E' sits at j; the block text
                        // excludes ET.
                        i = j;
                        if (i == streamContent.Length - 1)
                        {
                            break;
                        }

                        string match = streamContent.Substring(begin, j - begin).Replace(" ", "");
                        if (match.Contains("Tr") ||                       // Text render mode 
                             Regex.IsMatch(match, @"\(.+\)Tj") ||       // Show a String of text
                             Regex.IsMatch(match, @"\[.*\(.+\).*\]TJ") || // Array of strings
                             Regex.IsMatch(match, @"\<.+\>Tj") ||         // Show a String of text HEX format
                             Regex.IsMatch(match, @"\[.*\<.+\>.*\]TJ") || // Array of strings HEX format
                             Regex.IsMatch(match, @"\(.+\)'") ||        // Move to next line and show text
                             Regex.IsMatch(match, @"\(.+\)\""")         // Set spacing, move to next line and show text
                            )
                        {
                            Logger.Debug("CheckForOcr]]false");
                            return false;
                        }
                    }
                }
            }

            Logger.Debug("CheckForOcr]]true");
            return true;
        }

        private bool HasAssociatedTransparencyGroup(StreamObject stream)
        {
            PDFObject groupObject = stream.StreamDictionary.GetValue("Group");
            if (groupObject == null)
            {
                return false;
            }

            DictionaryObject groupDict = m_doc.GetPdfDictionaryObject(groupObject);
            if (groupDict == null)
            {
                return false;
            }

            NameObject type = groupDict.GetValueOfType<NameObject>("S");
            if (type == null || type.Val != "Transparency")
            {
                return false;
            }

            // "It is an error to specify an isolated knockout group"
            IdentObject isolated = groupDict.GetValueOfType<IdentObject>("I");
            if (isolated != null)
            {
                bool isIsolated = false;
                Boolean.TryParse(isolated.value, out isIsolated);
                if (isIsolated)
                {
                    Logger.Warn("Isolated transparency groups are not supported. Content will be rendered as if there is no transparency group associated with it.");
                    return false;
                }
            }

            IdentObject knockout = groupDict.GetValueOfType<IdentObject>("K");
            if (knockout != null)
            {
                bool isKnockout = false;
                Boolean.TryParse(knockout.value, out isKnockout);
                if (isKnockout)
                {
                    Logger.Warn("Knockout transparency groups are not supported. Content will be rendered as if there is no transparency group associated with it.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Meaningful only after Process; stays false when Process returned early on empty content.
        /// </summary>
        public bool IsPreOCR => m_isPreOCR;
    }
        #endregion
}
