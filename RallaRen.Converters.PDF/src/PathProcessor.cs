/*
 * Draws one PDF path operator sequence into the XML canvas. Process calls ProcessPath, which
 * collapses whitespace in the raw text and splits it into tokens. It applies any colour operators
 * to the graphic-state stack through ColorProcessor and picks the PDFPath paint form and clip rule
 * from the last two tokens. WritePath then replays the construction operators onto the PDFPath
 * with the XmlWriter. The instance keeps state across calls: the segment count of the latest path,
 * whether a clip path was seen, whether a path was written, and ErrorState for the last path.
 */
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace RallaRen
{
    internal class PathProcessor
    {
        #region members

        
        private PDFDocument m_doc;
        private readonly Document _document;
        private readonly ResourcesHandler _resourceHandler;
        private readonly SourceDocumentProfile _profile;
        private readonly SettingsScope _ss;
        private readonly int _pageIndex;
        private float m_pageHeight;
        private float m_pageWidth;
        
        /// <summary>
        /// Set by the first successful WritePath and not cleared afterwards.
        /// </summary>
        private bool m_found;

        /// <summary>
        /// Number of l, c, v and y segments in the latest WritePath call; reset at the start of
        /// each call.
        /// </summary>
        private int m_DrawCount = 0;

        /// <summary>
        /// Set when a W or W* path is processed and not cleared afterwards, so it covers every path
        /// this instance has seen.
        /// </summary>
        private bool m_HasClipPath = false;

        public bool ErrorState { get; set; }

        #endregion

        /// <summary>
        /// Consructor for the path processor.
        /// </summary>
        /// <param name="_doc">pdf document</param>
        /// <param name="_pageWidth">width of the page</param>
        /// <param name="_pageHeight">height of the page</param>
        public PathProcessor(PDFDocument _doc, float _pageWidth, float _pageHeight,
            Document document, ResourcesHandler resourceHandler, SourceDocumentProfile profile,
            SettingsScope ss, int pageIndex)
        {
            this.m_doc = _doc;
            this.m_pageWidth = _pageWidth;
            this.m_pageHeight = _pageHeight;
            _document = document;
            _resourceHandler = resourceHandler;
            _profile = profile;
            _ss = ss;
            _pageIndex = pageIndex;
            this.ErrorState = false;
        }

        /// <summary>
        /// The actual work involved in path processing, and colouring.
        /// </summary>
        /// <param name="coordinates">coordinates of the path</param>
        /// <param name="pen">XML pen for writting the canvas</param>
        /// <param name="states">graphical states of the pdf</param>
        /// <param name="colorProcessor">pdf color processor</param>
        public void Process(string coordinates, XmlWriter pen, Stack<GraphicState> states, ColorProcessor colorProcessor)
        {
            // Any exception reaching this level is logged as a warning and not rethrown.
            try
            {
                ProcessPath(coordinates, pen, states, colorProcessor);
            }
            catch (Exception ex)
            {
                Logger.Warn("Can't process path: " + ex.Message);
            }
        }

        private void ProcessPath(string coordinates, XmlWriter pen, Stack<GraphicState> states, ColorProcessor colorProcessor)
        {
            try
            {
                PDFPath _path = null;
                StringBuilder str = new StringBuilder();
                // Each whitespace run becomes one space and trailing whitespace is dropped; the
                // trims then remove any leading space, e.g. "  10 20\n m" becomes "10 20 m". An
                // empty string throws at the last-character index and is caught below, setting
                // ErrorState.
                for (int i = 0; i < coordinates.Length - 1; i++)
                {
                    if (!char.IsWhiteSpace(coordinates[i]) || !char.IsWhiteSpace(coordinates[i + 1]))
                        str.Append(char.IsWhiteSpace(coordinates[i]) ? ' ' : coordinates[i]);
                }
                if (!char.IsWhiteSpace(coordinates[coordinates.Length - 1]))
                    str.Append(coordinates[coordinates.Length - 1]);
                coordinates = "";
                string[] temp = str.ToString().TrimStart(new char[] { }).TrimEnd(new char[] { }).Split(' ');

                str = new StringBuilder();
                // Input with fewer than three tokens draws nothing and leaves ErrorState as it
                // was.
                if (temp.Length < 3) return;

                for (int i = 0; i < temp.Length; i++)
                {
                    // Colour operators take their operands from the tokens just before them: one
                    // for g/G and cs/CS, three for rg/RG, four for k/K. E.g. "0 0 1 rg" passes "0
                    // 0 1".
                    if (temp[i] == "g" || temp[i] == "G" || temp[i] == "cs" || temp[i] == "CS")
                    {
                        colorProcessor.Process(states, temp[i - 1], temp[i]);
                    }
                    else if (temp[i] == "rg" || temp[i] == "RG")
                    {
                        colorProcessor.Process(states, string.Format("{0} {1} {2}", temp[i - 3], temp[i - 2], temp[i - 1]), temp[i]);
                    }
                    else if (temp[i] == "k" || temp[i] == "K")
                    {
                        colorProcessor.Process(states, string.Format("{0} {1} {2} {3}", temp[i - 4], temp[i - 3], temp[i - 2], temp[i - 1]), temp[i]);
                    }
                    else if (temp[i] == "sc" || temp[i] == "SC")
                    {
                        // The operand count for sc/SC comes from the colour space on top of the
                        // state stack: 1 for gray and Indexed, 3 for RGB and Lab, 4 for CMYK. Any
                        // other space leaves 0 and passes an empty value.
                        int colorParams = 0;
                        switch (states.Peek().CurrentColorSpace.Value)
                        {
                            case ColorSpaceValue.DeviceGray:
                            case ColorSpaceValue.CalGray:
                            case ColorSpaceValue.Indexed:
                                colorParams = 1;
                                break;

                            case ColorSpaceValue.DeviceRGB:
                            case ColorSpaceValue.CalRGB:
                            case ColorSpaceValue.Lab:
                                colorParams = 3;
                                break;

                            case ColorSpaceValue.DeviceCMYK:
                                colorParams = 4;
                                break;
                        }

                        // Rejects operands that would lie before the first token, and each operand
                        // must parse as a double, e.g. "0.2 0.4 0.6 sc" in DeviceRGB gives "0.2
                        // 0.4 0.6".
                        if (colorParams > i) throw new Exception("Invalid color parameters");

                        double tmpValue = 0;
                        StringBuilder colorValue = new StringBuilder();
                        for (int j = colorParams; j >= 1; j--)
                        {
                            if (!double.TryParse(temp[i - j], out tmpValue))
                                throw new Exception("Invalid color parameters for colorspace " + states.Peek().CurrentColorSpace.Value.ToString());
                            colorValue.Append(temp[i - j]);
                            if (j > 1)
                                colorValue.Append(' ');
                        }

                        colorProcessor.Process(states, colorValue.ToString(), temp[i]);
                    }
                }

                // The paint form comes from the first character of the last token: s or S selects
                // the stroke flags, f (including f*) the fill flags. Any other operator keeps the
                // parameterless PDFPath.
                _path = new PDFPath();
                if (temp[temp.Length - 1][0].ToString() == "s")
                {
                    _path = new PDFPath(false, true, false);
                }
                if (temp[temp.Length - 1][0].ToString() == "S")
                {
                    _path = new PDFPath(false, true, false);
                }

                if (temp[temp.Length - 1][0].ToString() == "f")
                {
                    _path = new PDFPath(true, false, true);
                }
                _path.Info = temp;
                _path.Type = PathType.Drawing;
                // A W or W* just before the painting operator, as in "re W n", makes this a clip
                // path with the non-zero or even-odd rule.
                if (temp[temp.Length - 2] == "W")
                {
                    _path.Type = PathType.ClipPath;
                    m_HasClipPath = true;
                    _path.ClippingType = ClippingType.NonZeroWindingNumberRule;
                }
                else if (temp[temp.Length - 2] == "W*")
                {
                    _path.Type = PathType.ClipPath;
                    m_HasClipPath = true;
                    _path.ClippingType = ClippingType.EvenOddRule;
                }
                else if (temp[temp.Length - 1] == "f*" || temp[temp.Length - 1] == "b*" || temp[temp.Length - 1] == "B*")
                {
                    _path.ClippingType = ClippingType.EvenOddRule;
                }

                // WritePath returns true on failure, so ErrorState reflects only the latest path.
                ErrorState = WritePath(pen, states, _path);
            }
            catch (Exception e)
            {
                ErrorHandler.ReportError(e);
                this.ErrorState = true;
            }
        }

        /// <summary>
        /// Replays the tokens in order; each operator reads its operands from the tokens right
        /// before it: four for re, two for m and l, six for c, four for v and y. Returns false on
        /// success and true after an exception.
        /// </summary>
        public bool WritePath(XmlWriter pen, Stack<GraphicState> states, PDFPath path)
        {
            this.m_DrawCount = 0;
            try
            {
                path.WriteStartDrawing(this.m_pageHeight, pen, states);

                for (int i = 0; i < path.Info.Length; i++)
                {
                    if (path.Info[i] == "re")
                    {
                        path.DrawRectangle(path.Info[i - 4], path.Info[i - 3], path.Info[i - 2], path.Info[i - 1], pen);
                        continue;
                    }
                    // cs would otherwise reach the switch on its first character and be taken for
                    // a c curve operator.
                    if (path.Info[i] == "cs")
                        continue;
                    switch (path.Info[i][0].ToString())
                    {
                        case "m":
                            path.SetCurrentPoint(path.Info[i - 2], path.Info[i - 1], pen);
                            break;
                        case "l":
                            path.DrawLine(path.Info[i - 2], path.Info[i - 1], pen);
                            m_DrawCount++;
                            break;
                        case "h":
                            path.ClosePath(pen);
                            break;
                        case "c":
                            path.DrawBezierCurve(path.Info[i - 6], path.Info[i - 5], path.Info[i - 4], path.Info[i - 3],
                                path.Info[i - 2], path.Info[i - 1], pen);
                            m_DrawCount++;
                            break;
                        case "v":
                            path.DrawBezierCurveV(path.Info[i - 4], path.Info[i - 3], path.Info[i - 2], path.Info[i - 1],
                                pen);
                            m_DrawCount++;
                            break;
                        case "y":
                            path.DrawBezierCurveY(path.Info[i - 4], path.Info[i - 3], path.Info[i - 2], path.Info[i - 1],
                                pen);
                            m_DrawCount++;
                            break;
                    }
                }
                // A trailing s closes the subpath before the drawing ends.
                if (path.Info.Length != 0 && path.Info[path.Info.Length - 1] == "s")
                    path.ClosePath(pen);
                // The end flag is true only for n, the operator that ends a path without painting
                // it.
                if (path.Info.Length!=0 && path.Info[path.Info.Length - 1] == "n")
                {
                    path.WriteEndDrawing(pen, states, true, _document, _resourceHandler, _profile, _ss, _pageIndex);   
                }
                else
                {
                    path.WriteEndDrawing(pen, states, false, _document, _resourceHandler, _profile, _ss, _pageIndex);   
                }
            
                if (!m_found)
                    m_found = true;
                return false;
            }

            catch (Exception e)
            {
                ErrorHandler.ReportError(e);
                path.WriteEndDrawing(pen, states, false, _document, _resourceHandler, _profile, _ss, _pageIndex);
                return true;
            }
        }


        /// <summary>
        /// Get the control count of the last path drawn.
        /// </summary>
        public int LastDrawingCount
        {
            // Counts only line and curve segments; m, h and re do not add to it.
            get { return this.m_DrawCount; }
        }

        /// <summary>
        /// Get the information as to whether the processed path contains a clip path.
        /// </summary>
        public bool HasClipPath
        {
            get { return this.m_HasClipPath; }
        }

        /// <summary>
        /// Get the information as to whether a path was written.
        /// </summary>
        public bool Found
        {
            get { return this.m_found; }
        }
    }
}
