/*
 * Converts an HTML byte stream into an XML flow document and rewrites content-id images in mail
 * HTML into inline data. ConvertToFlowDocument reads the bytes, decodes them with the charset
 * named in the first usable meta tag, and passes the text to HtmlConverterImpl. The constructor
 * extracts the style block, strips comments and splits the markup into alternating tag and text
 * parts. WriteFlowDocument then walks those parts and drives FlowDocumentWriter through layout
 * states. It writes the body into a memory fragment first, so hyperlink resources gathered on the
 * way can be emitted ahead of it. A stack of table helpers takes over the writer while tables are
 * open.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.IO;

using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.Output;
using RallaRen.LayoutEngine;

namespace RallaRen
{
    public class HtmlToFlowDocument
    {
        /// <summary>
        /// Pixels per typographic point: 96 pixels per inch over 72 points per inch, so 12pt
        /// becomes 16px.
        /// </summary>
        internal static readonly float PT_TO_PX = 4F/3F;

        /// <summary>
        /// The input stream must support Length and Seek. The raw bytes are kept so the text can be
        /// decoded again once a meta charset is found. The result is written to outStm, which is
        /// left open.
        /// </summary>
        public static void ConvertToFlowDocument(Stream inStm, Stream outStm, Uri baseUri)
        {
            // Get page content.
            byte[] inBytes = null;
            System.Text.Encoding encoding = null;
            string html = string.Empty;

            try
            {
                // The whole stream is buffered, so its length must fit in an int.
                inBytes = new byte[inStm.Length];
                inStm.Read(inBytes, 0, (int)(inStm.Length));
                // Rewinding lets the StreamReader read the same bytes again from the start, with
                // its default BOM detection, for the first decoding pass.
                inStm.Seek(0, SeekOrigin.Begin);

                StreamReader reader = new StreamReader(inStm);
                html = reader.ReadToEnd();
                encoding = reader.CurrentEncoding;            
            }
            catch (Exception e)
            {
                // Any read or decode failure is wrapped, so callers see one exception type for
                // input problems.
                throw new UnexpectedErrorException("Html document processing", e);
            }

            // A non-greedy, case-insensitive match across lines finds each meta tag on its own,
            // even when its attributes span line breaks.
            System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex("<meta .*?>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
            System.Text.RegularExpressions.MatchCollection mc = r.Matches(html, 0);

            string tag = string.Empty;
            foreach (Object obj in mc)
            {
                tag = ((System.Text.RegularExpressions.Match)obj).Value;

                if (string.IsNullOrEmpty(tag) == false)
                {
                    // Both the meta charset form and the http-equiv content form contain
                    // "charset=", so one search covers both.
                    int charsetPos = tag.IndexOf("charset=", StringComparison.InvariantCultureIgnoreCase);
                    if (charsetPos != -1)
                    {
                        // The scan starts right after "charset=". For content="text/html;
                        // charset=iso-8859-1" it collects characters up to the closing quote. For
                        // charset="utf-8" the opening quote is skipped first and "utf-8" is
                        // collected.
                        charsetPos += ("charset=").Length;

                        string foundEncoding = string.Empty;

                        if (tag[charsetPos] == '\"')
                        {
                            ++charsetPos;
                        }
                        while (tag[charsetPos] != '\"' && tag[charsetPos] != '>' && tag[charsetPos] != ';' && tag[charsetPos] != '\n' && tag[charsetPos] != '\r')
                        {
                            foundEncoding = foundEncoding + tag[charsetPos].ToString();
                            ++charsetPos;
                        }

                        try
                        {
                            // The original bytes are decoded again with the named encoding. The
                            // break means only the first meta charset that decodes successfully
                            // takes effect.
                            html = Encoding.GetEncoding(foundEncoding).GetString(inBytes);
                            break;
                        }
                        catch (Exception ex)
                        {
                            // An unknown encoding name is reported, and the loop goes on to later
                            // meta tags. The text from the first pass stays in use if none
                            // succeeds.
                            ErrorHandler.ReportError(new InvalidParameterException(ex.Message));
                        }
                    }   
                }        
            }

            // All parsing happens in the constructor. WriteFlowDocument only produces output.
            HtmlConverterImpl impl = new HtmlConverterImpl(html, baseUri);
            impl.WriteFlowDocument(outStm);             
        }
    }

    /// <summary>
    /// Prepares mail HTML for conversion by replacing content-id image references with their data.
    /// </summary>
    public static class EmailHelper
    {
        /// <summary>
        /// Each img tag whose src is "cid:&lt;id&gt;", where the id is a key in images, is replaced
        /// by a rebuilt tag that keeps only alt, src, width and height. The keys that were used are
        /// removed from the caller's dictionary, so afterwards it holds only images the HTML never
        /// referenced.
        /// </summary>
        public static string ResolveCIDImages(string inHtml, System.Collections.Generic.Dictionary<string, string> images)
        {
            // Get img tags
            Regex imageTag = new Regex("<img((\\s+\\w+(\\s*=\\s*(?:\".*?\"|'.*?'|[^'\">\\s]+))?)+\\s*|\\s*)/?>", RegexOptions.IgnoreCase);
            // The matches are copied into a list so their order can be reversed.
            MatchCollection matchCollection = imageTag.Matches(inHtml);
            List<Match> imgList = new List<Match>();
            foreach (Match match in matchCollection)
            {
                imgList.Add(match);
            }
            // Replacing from the last match backwards keeps the indexes of earlier matches valid.
            // A longer or shorter replacement only shifts text after the position being edited.
            imgList.Reverse();

            // Resolve images
            List<string> processedKeys = new List<string>();
            foreach (Match imgMatch in imgList)
            {
                // A Tag-typed part skips the text cleanup in the HtmlPart constructor, so the raw
                // tag text is kept for attribute lookup.
                HtmlPart part = new HtmlPart(HtmlPartType.Tag, imgMatch.Value);
                if(HtmlConverterImpl.GetTagInfo(part).Name == "img")
                {
                    string alt = HtmlPart.GetAttributeValue(part, "alt");
                    string src = HtmlPart.GetAttributeValue(part, "src");
                    // Width and height are normalised before being written back into the rebuilt
                    // tag.
                    string height = HtmlUtil.ParseLengthValue( HtmlPart.GetAttributeValue(part, "height"));
                    string width =HtmlUtil.ParseLengthValue(HtmlPart.GetAttributeValue(part, "width"));
                    // The prefix test is case-sensitive, so an uppercase "CID:" is left untouched.
                    if (src != null && src.StartsWith("cid:"))
                    {
                        // The id is everything after the prefix, for example "cid:logo@mail" gives
                        // "logo@mail", and it must match a dictionary key exactly under the
                        // dictionary's comparer.
                        string cid = src.Substring("cid:".Length);
                        if (images.ContainsKey(cid))
                        {
                            // The rebuilt tag carries only the listed attributes. Any other
                            // attribute on the original tag, such as style or class, is dropped.
                            string imagePart = "<img";
                            if (!string.IsNullOrEmpty(alt))
                            {
                                imagePart += " alt=\"" + alt +"\"";
                            }
                            // The value stored for the content id is the bare base64 image data
                            // (EMLImage, MsgConverterImpl), so it goes after "data:,", the form
                            // that the flow writer and the layout engine decode.
                            imagePart += " src=\"data:," + images[cid] + "\"";

                            if (!string.IsNullOrEmpty(width))
                            {
                                imagePart += " width=\"" + width + "\"";
                            }

                            if (!string.IsNullOrEmpty(height))
                            {
                                imagePart += " height=\"" + height + "\"";
                            }

                            // The self-closing form makes the converter classify it as an empty
                            // tag and route it to HandleEmptyImageTag.
                            imagePart += "/>";
                            // Remove followed by Insert at the same index swaps the old tag for
                            // the new one in place.
                            inHtml = inHtml.Remove(imgMatch.Index, imgMatch.Length);
                            inHtml = inHtml.Insert(imgMatch.Index, imagePart);

                            // The key is recorded rather than removed here, so a second img that
                            // references the same id still finds its data later in the loop.
                            // Duplicates in this list are harmless, because Dictionary.Remove
                            // returns false for a missing key.
                            processedKeys.Add(cid);
                        }
                    }
                }
            }

            // Remove processed
            foreach(string key in processedKeys)
            {
                images.Remove(key);
            }
            return inHtml;
        }
    }

    /// <summary>
    /// Holds the parsed parts and performs one conversion. Build it with the constructor, then call
    /// WriteFlowDocument; the table stack and writer only exist during that call.
    /// </summary>
    internal class HtmlConverterImpl
    {
        /// <summary>
        /// Parts in document order: optional leading text, then each tag followed by the text after
        /// it.
        /// </summary>
        public List<HtmlPart> parts = new List<HtmlPart>();
        /// <summary>
        /// The text of the single style block, or empty when there is no style block or more than
        /// one.
        /// </summary>
        public string style = string.Empty;
        public Uri baseUri;
        
        /// <summary>
        /// One helper for each table currently open. The top entry is the innermost table and owns
        /// the active writer.
        /// </summary>
        Stack<HtmlTableHelperClass> m_tableStack;
        
        // FlowDocument output builder.
        FlowDocumentWriter m_flowDocumentBuilder;

        /// <summary>
        /// The style is read before comments are stripped, then the cleaned HTML is split into
        /// parts.
        /// </summary>
        public HtmlConverterImpl(string html, Uri baseUri)
        {
            this.baseUri = baseUri;
            ExtractSyle(html);
            // Comments are removed before splitting so tags inside them never become parts. The
            // pattern also accepts whitespace between "<!" and "--" and before the closing ">".
            // The lazy match removes each comment separately.
            html = System.Text.RegularExpressions.Regex.Replace(html, @"\<!\s*--(.*?)(--\s*\>)", "", System.Text.RegularExpressions.RegexOptions.Singleline);
            Split(html);
        }

        /// <summary>
        /// The match is case-sensitive and finds both opening and closing style tags. The text
        /// between them is kept only when exactly two tags are found, for example
        /// "&lt;style&gt;p{}&lt;/style&gt;" gives "p{}".
        /// </summary>
        private void ExtractSyle(string html)
        {
            System.Text.RegularExpressions.MatchCollection mc = System.Text.RegularExpressions.Regex.Matches(html, "\\</?style((\\s+\\w+(\\s*=\\s*(?:\".*?\"|'.*?'|[^'\">\\s]+))?)+\\s*|\\s*)/?>", System.Text.RegularExpressions.RegexOptions.Singleline);
            string styleString = string.Empty;
            if (mc.Count == 2)
            {
                int startIndex = mc[0].Index + mc[0].Length;
                int endIndex = mc[1].Index;

                styleString = html.Substring(startIndex, endIndex - startIndex);
            }
            this.style = styleString;
        }

        /// <summary>
        /// Tags are matched with an attribute-aware pattern, and everything between them becomes
        /// text parts. "a&lt;b&gt;c&lt;/b&gt;" gives Text "a", Tag "&lt;b&gt;", Text "c", Tag
        /// "&lt;/b&gt;", Text "". Each text part is cleaned and entity-decoded by the HtmlPart
        /// constructor.
        /// </summary>
        private void Split(string html)
        {
            System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex("</?\\w+((\\s+\\w+(\\s*=\\s*(?:\".*?\"|'.*?'|[^'\">\\s]+))?)+\\s*|\\s*)/?>", System.Text.RegularExpressions.RegexOptions.Singleline);
            System.Text.RegularExpressions.MatchCollection mc = r.Matches(html);

            // There are no tags at all.
            if (mc.Count == 0)
            {
                // Without tags, the whole input becomes one text part.
                parts.Add(new HtmlPart(HtmlPartType.Text, html));
                return;
            }
            
            // Add text before first tag (if any).
            if (mc[0].Index > 0)
            {
                parts.Add(new HtmlPart(HtmlPartType.Text, html.Substring(0, mc[0].Index)));
            }

            for (int i=0; i!=mc.Count; i++)
            {
                parts.Add(new HtmlPart(HtmlPartType.Tag, mc[i].Value));

                int startIndex = mc[i].Index + mc[i].Length;
                // The text after the last tag runs to the end of the input. Adjacent tags produce
                // an empty text part between them.
                int endIndex = (i == mc.Count - 1) ? html.Length : mc[i + 1].Index;
                string text = html.Substring(startIndex, endIndex - startIndex);

                parts.Add(new HtmlPart(HtmlPartType.Text, text));
            }
        }

        /// <summary>
        /// Write FlowDocument to the output stream.
        /// </summary>
        /// <param name="outStm">Output stream where FlowDocument will be written.</param>
        public void WriteFlowDocument(Stream outStm)
        {
            // Stack of helper classes of table objects
            m_tableStack = new Stack<HtmlTableHelperClass>();

            // Create a new XmlWriterSettings
            XmlWriterSettings settings = new XmlWriterSettings(); 
            // Default settings are used, so the output is UTF-8 and the document is indented by
            // the writer's defaults only.
            XmlWriter writer = XmlWriter.Create(outStm);

            // Start document and FlowDocument.
            writer.WriteStartDocument();
            // The root element is opened on the final writer. Resources and the buffered body are
            // placed inside it.
            writer.WriteStartElement("document", DocumentConversion.GlobalConstants.FlowDocumentNamespace);
            
            // The memory stream receives the body fragment. Resources need data that only exists
            // after the body has been processed.
            MemoryStream contentStream = new MemoryStream();

            // Here we will write the document to the memory stream. We do this because we have to write the
            // resources first, and the document could contain hyperlinks, font tables, etc.
            WriteDocumentContentAsTempFragment(contentStream);

            // Write required document resources.
            WriteResources(writer);

            // - copy the content of HTML stream to the result stream.
            contentStream.Seek(0, SeekOrigin.Begin);
            // The StreamReader detects the UTF-8 output of the fragment writer, so the text comes
            // back unchanged.
            StreamReader reader = new StreamReader(contentStream);
            // WriteRaw inserts the fragment without escaping it again. The fragment is already
            // well-formed XML produced by an XmlWriter.
            writer.WriteRaw(reader.ReadToEnd());
            
            // Close FlowDocument and the result document.
            writer.WriteEndDocument();
            // WriteEndDocument closes the open root element, and Flush pushes everything into
            // outStm. The writer is not disposed, so the caller's stream stays open.
            writer.Flush();
        }

        /// <summary>
        /// Write (FlowDocument) resources in root branch.
        /// </summary>
        /// <param name="xmlWriter">XmlWriter to write with.</param>
        private void WriteResources(XmlWriter xmlWriter)
        {
            // Write required resources.
            xmlWriter.WriteStartElement("resources");

            // Default style.
            xmlWriter.WriteRaw(ResourcesUtil.DEFAULT_FONT_RESOURCES);

            // Hyperlinks.
            foreach (string hyperlinkStr in m_flowDocumentBuilder.HyperlinkResourcesMap)
            {
                // Each entry is a "target|external" or "target|internal" string built in
                // HandleStartAnchorTag.
                ResourcesUtil.WriteHyperlinkFromString(hyperlinkStr, xmlWriter);
            }

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Write content of FlowDocument (without resources)
        /// to the stream in a temporary fragment.
        /// </summary>
        /// <param name="contentStream">Result stream</param>
        private void WriteDocumentContentAsTempFragment(Stream contentStream)
        {
            //'Fragment' is a temporary conformance level. The final content will be assembled later.
            XmlWriterSettings writerSettings = new XmlWriterSettings();
            // Fragment conformance allows writing without a document declaration or single root,
            // because the root element belongs to the outer writer.
            writerSettings.ConformanceLevel = ConformanceLevel.Fragment;

            // Create content writer.
            XmlWriter contentWriter = XmlWriter.Create(contentStream, writerSettings);

            // Create FlowDocument builder.
            m_flowDocumentBuilder = new FlowDocumentWriter(contentWriter, this.baseUri);
            // The whole body sits in one top-level Section state.
            m_flowDocumentBuilder.EnterState(LayoutState.Section, null);

            // The iterator turns each part into tag info and tracks the open tag stack and the
            // inherited properties used below.
            HtmlPartIterator iter = new HtmlPartIterator(parts, this.baseUri);

            bool preserve = false;

            bool ignoreTags = false;
            // Only title sets this, because MustStopIgnoreOnNewTag returns false for script and
            // style, the other ignored tags.
            bool mustStopIgnoring = false;
          
            while (iter.MoveNext())
            {
                HtmlTagInfo tagInfo = iter.Current;
                string text = iter.Current.Text;

                // Properties are fetched once per part and passed to every handler for that part.
                HtmlProperties currentProperties = iter.GetCurrentProperties(string.Empty);

                if (tagInfo.TagType == HtmlTagType.Start)
                {
                    // Some tags do not have closing tags.
                    if (ignoreTags && mustStopIgnoring)
                    {
                        // This check runs before IsIgnore, so a start tag that is itself ignored
                        // (for example a second title) turns ignoring back on right away.
                        ignoreTags = false;
                    }

                    if (IsIgnore(tagInfo.Name))
                    {
                        ignoreTags = true;

                        mustStopIgnoring = MustStopIgnoreOnNewTag(tagInfo.Name);
                    }

                    // Start tags inside ignored blocks or inside pre are skipped entirely. Inside
                    // pre their text is still written, but no paragraphs or tables are opened.
                    if (ignoreTags || preserve) continue;
                    switch (tagInfo.Name)
                    {
                        case "pre":
                            HandleStartPreTag(ref preserve, currentProperties);
                            break;
                        case "div":
                            HandleStartDivTag();
                            break;

                            #region Table

                        case "table":
                            HandleStartTableTag(text, currentProperties);
                            break;

                        case "tbody":
                            HandleStartTBodyTag(text, currentProperties);
                            break;

                        case "tr":
                            HandleStartTrTag(tagInfo, text, currentProperties);
                            break;

                        case "td":
                        case "th":
                            // Cell attributes are written only when the builder actually entered
                            // the cell state.
                            if (m_flowDocumentBuilder.EnterState(LayoutState.TableCell, currentProperties))
                            {
                                HandleStartTableCellTag(tagInfo, text);
                            }
                            break;

                        #endregion

                        case "a":
                            HandleStartAnchorTag(tagInfo, currentProperties);
                            break;

                        case "img":
                            HandleStartImageTag(text, currentProperties);
                            break;

                        case "br":
                            HandleStartBreakTag(currentProperties);
                            break;

                        default:
                            // Other block tags open a paragraph. Inline tags such as span produce
                            // nothing of their own; their effect arrives through
                            // currentProperties.
                            if (IsParagraphTag(tagInfo))
                            {
                                HandleStartParagraphTag(preserve, currentProperties);
                            }
                            break;
                    }
                }
                else if (tagInfo.TagType == HtmlTagType.End)
                {
                    // Any closing script, style or title ends ignoring, whatever ignored tag was
                    // opened before it.
                    if (IsIgnore(tagInfo.Name))
                    {
                        ignoreTags = false;
                    }

                    if (ignoreTags)
                    {
                        continue;
                    }
                    else if (preserve)
                    {
                        // Inside pre, every end tag except pre is dropped, so closing inline tags
                        // do not close paragraphs in preformatted text.
                        if (tagInfo.Name == "pre")
                        {
                            preserve = false;
                        }
                    }
                    else
                    {
                        switch (tagInfo.Name)
                        {
                            case "div":
                                // A div paragraph is opened lazily by the first non-blank text
                                // inside it (see the text branch), and the closing div ends it.
                                m_flowDocumentBuilder.ExitState(LayoutState.Paragraph);
                                break;

                                #region Table

                            case "table":
                                HandleEndTableTag(contentWriter);
                                break;

                            case "tbody":
                                m_flowDocumentBuilder.ExitState(LayoutState.TableBody);
                                break;

                            case "tr":
                                m_flowDocumentBuilder.ExitState(LayoutState.TableRow);
                                break;

                            case "td":
                            case "th":
                                m_flowDocumentBuilder.ExitState(LayoutState.TableCell);
                                break;

                                #endregion

                            default:
                                if (IsParagraphTag(tagInfo))
                                {
                                    // br never ends a paragraph, because it is written as an
                                    // inline break.
                                    if (tagInfo.Name != "br")
                                    {
                                        m_flowDocumentBuilder.ExitState(LayoutState.Paragraph);
                                    }
                                }
                                break;
                        }
                    }
                }
                else if (tagInfo.TagType == HtmlTagType.Empty)
                {
                    // Self-closing forms open and close their state at once, so they leave no open
                    // element behind.
                    if ( ignoreTags || preserve) continue;

                    switch (tagInfo.Name)
                    {
                        case "p":
                            HandleEmptyParagraphTag(currentProperties);
                            break;

                            #region Table

                        case "table":
                            HandleEmptyTableTag(currentProperties);
                            break;

                        case "tbody":
                            HandleEmptyTBodyTag(currentProperties);
                            break;

                        case "tr":
                            HandleEmptyTrTag(text, currentProperties);
                            break;

                        case "td":
                        case "th":
                            HandleEmptyCellTag(text, currentProperties);
                            break;

                            #endregion

                        case "img":
                            HandleEmptyImageTag(text, currentProperties);
                            break;

                        case "br":
                            HandleEmptyBreakTag(currentProperties);
                            break;
                    }

                }
                else
                {
                    if (!ignoreTags)
                    {
                        // Text directly inside a div opens a paragraph only when it has visible
                        // characters. This keeps whitespace between nested block tags from
                        // creating empty paragraphs.
                        if (iter.Tags.Count > 0 && iter.Tags.Peek().Name == "div")
                        {
                            if (DivValid(text))
                            {
                                // Entering Paragraph is repeated for each text part in the div.
                                // Whether a second call nests or reuses the paragraph is up to the
                                // builder's state rules.
                                m_flowDocumentBuilder.EnterState(LayoutState.Paragraph, currentProperties);
                                m_flowDocumentBuilder.WriteString(text, currentProperties);
                            }
                        }
                        else
                        {
                            if (preserve)
                            {
                                // Preformatted text is split by line, and each line after the
                                // first starts a new paragraph. "a\nb" gives "a" in the pre
                                // paragraph and "b" in a new one. A trailing newline adds nothing,
                                // because ReadLine stops at the end.
                                StringReader r = new StringReader(text);
                                bool first = true;
                                while (r.Peek() != -1)
                                {
                                    string part = r.ReadLine();
                                    if (first == false)
                                    {
                                        m_flowDocumentBuilder.EnterState(LayoutState.Paragraph, currentProperties);
                                    }

                                    m_flowDocumentBuilder.WriteString(part, currentProperties);
                                    first = false;
                                }
                            }
                            else
                            {
                                m_flowDocumentBuilder.WriteString(text, currentProperties);
                            }
                        }
                    }
                }
            }

            // Tables still on the stack and the content writer are handed to the builder's final
            // step. The flush then makes sure the memory stream holds the full fragment before
            // WriteFlowDocument rewinds and copies it.
            m_flowDocumentBuilder.WriteEndDocument(m_tableStack, contentWriter);
            contentWriter.Flush();
        }

        /// <summary>
        /// Unlike HandleStartBreakTag, this does not record content in the current table cell.
        /// </summary>
        private void HandleEmptyBreakTag(HtmlProperties currentProperties)
        {
            m_flowDocumentBuilder.WriteBreak(currentProperties);
        }

        /// <summary>
        /// Attributes come from the raw tag text, and a missing attribute gives null for that
        /// argument.
        /// </summary>
        private void HandleEmptyImageTag(string text, HtmlProperties currentProperties)
        {
            m_flowDocumentBuilder.WriteImage(
                    HtmlPart.GetAttributeValue(text, "src"),
                        HtmlUtil.ParseLengthValue(HtmlPart.GetAttributeValue(text, "width")),
                        HtmlUtil.ParseLengthValue(HtmlPart.GetAttributeValue(text, "height")),
                        HtmlPart.GetAttributeValue(text, "alt"),
                        currentProperties);
        }

        /// <summary>
        /// Writes an empty cell with its spans. A span is written only while the writer is still in
        /// the cell's start tag (WriteState.Element); XmlWriter rejects attributes once content has
        /// begun. Unlike a start cell, no width is recorded in the table helper.
        /// </summary>
        private void HandleEmptyCellTag(string text, HtmlProperties currentProperties)
        {
            if (m_flowDocumentBuilder.EnterState(LayoutState.TableCell, currentProperties))
            {
                string columnSpan = HtmlPart.GetAttributeValue(text, "colspan");
                if (columnSpan != null && m_flowDocumentBuilder.WritingPen.WriteState == WriteState.Element)
                {
                    m_flowDocumentBuilder.WritingPen.WriteAttributeString("columnspan", columnSpan);
                }

                string rowSpan = HtmlPart.GetAttributeValue(text, "rowspan");
                if (rowSpan != null && m_flowDocumentBuilder.WritingPen.WriteState == WriteState.Element)
                {
                    m_flowDocumentBuilder.WritingPen.WriteAttributeString("rowspan", rowSpan);
                }

                m_flowDocumentBuilder.ExitState(LayoutState.TableCell);
            }
        }

        private void HandleEmptyTrTag(string text, HtmlProperties currentProperties)
        {
            // The row is counted before the state is entered. An open table is required, because
            // Stack.Peek throws InvalidOperationException on an empty stack.
            m_tableStack.Peek().AddTableRow();

            if (m_flowDocumentBuilder.EnterState(LayoutState.TableRow, currentProperties))
            {
                string height = HtmlUtil.ParseLengthValue(HtmlPart.GetAttributeValue(text, "height"));
                if (height != null && m_flowDocumentBuilder.WritingPen.WriteState == WriteState.Element)
                {
                    m_flowDocumentBuilder.WritingPen.WriteAttributeString("height", height);
                }
                m_flowDocumentBuilder.ExitState(LayoutState.TableRow);
            }
        }

        private void HandleEmptyTBodyTag(HtmlProperties currentProperties)
        {
            m_flowDocumentBuilder.EnterState(LayoutState.TableBody, currentProperties);
            m_flowDocumentBuilder.ExitState(LayoutState.TableBody);
        }

        private void HandleEmptyTableTag(HtmlProperties currentProperties)
        {
            m_flowDocumentBuilder.EnterState(LayoutState.Table, currentProperties);
            m_flowDocumentBuilder.ExitState(LayoutState.Table);
        }

        private void HandleEmptyParagraphTag(HtmlProperties currentProperties)
        {
            m_flowDocumentBuilder.EnterState(LayoutState.Paragraph, currentProperties);
            m_flowDocumentBuilder.ExitState(LayoutState.Paragraph);
        }

        /// <summary>
        /// Closes the innermost table. Its helper is popped, and its column checks and widths are
        /// written into the enclosing output: the content writer for an outer table, or the parent
        /// table's writer for a nested one. WritingPen is switched to that same writer before the
        /// Table state is exited.
        /// </summary>
        private void HandleEndTableTag(XmlWriter contentWriter)
        {
            // Exit the table.

            HtmlTableHelperClass table = m_tableStack.Pop();
            // TableBody is exited even when the table had no tbody tag.
            m_flowDocumentBuilder.ExitState(LayoutState.TableBody);
            if (m_tableStack.Count == 0)
            {
                table.CheckColumnContent(contentWriter);
                table.WriteColumnWidths(contentWriter);

                m_flowDocumentBuilder.WritingPen = contentWriter;
            }
            else
            {
                table.CheckColumnContent(m_tableStack.Peek().XmlWriter);
                table.WriteColumnWidths(m_tableStack.Peek().XmlWriter);

                m_flowDocumentBuilder.WritingPen = m_tableStack.Peek().XmlWriter;
            }

            m_flowDocumentBuilder.ExitState(LayoutState.Table);
        }

        /// <summary>
        /// Inside a table, a break marks the current cell as having content before it is written.
        /// </summary>
        private void HandleStartBreakTag(HtmlProperties currentProperties)
        {
            if (m_tableStack.Count != 0)
            {
                m_tableStack.Peek().AddTableCellContent();
            }
            m_flowDocumentBuilder.WriteBreak(currentProperties);
        }

        private void HandleStartImageTag(string text, HtmlProperties currentProperties)
        {
            m_flowDocumentBuilder.WriteImage(
                    HtmlPart.GetAttributeValue(text, "src"),
                        HtmlUtil.ParseLengthValue(HtmlPart.GetAttributeValue(text, "width")),
                        HtmlUtil.ParseLengthValue(HtmlPart.GetAttributeValue(text, "height")),
                        HtmlPart.GetAttributeValue(text, "alt"),
                        currentProperties);
        }

        private void HandleStartAnchorTag(HtmlTagInfo tagInfo, HtmlProperties currentProperties)
        {
            if (m_tableStack.Count != 0)
            {
                m_tableStack.Peek().AddTableCellContent();
            }

            if (!string.IsNullOrEmpty(tagInfo.Properties.Name))
            {
                m_flowDocumentBuilder.WriteBookmark(currentProperties);
            }

            if (!string.IsNullOrEmpty(tagInfo.Properties.Href))
            {
                string href = tagInfo.Properties.Href;
                // The href is adjusted by reference before it is classified, so the stored target
                // is the adjusted text.
                HtmlUtil.SanitizeLocalHrefCandidate(ref href);
                StringBuilder resourceTarget = new StringBuilder(href);
                if (RegexUtils.IsValidEmail(href))
                {
                    if (!href.StartsWith("mailto:"))
                    {
                        resourceTarget = new StringBuilder("mailto:");
                        resourceTarget.Append(href);
                    }

                    resourceTarget.Append("|external");
                }
                else if (RegexUtils.IsValidUrl(href))
                {
                    resourceTarget.Append("|external");
                }
                else
                {
                    resourceTarget.Append("|internal");
                }

                m_flowDocumentBuilder.HyperlinkResourcesMap.Add(resourceTarget.ToString());
            }
        }

        /// <summary>
        /// Called only after the cell state was entered, while the writer is still positioned in
        /// the cell's start tag. Spans default to 1 for width bookkeeping. A span that is not a
        /// number, such as colspan="2x", makes Convert.ToInt32 throw FormatException.
        /// </summary>
        private void HandleStartTableCellTag(HtmlTagInfo tagInfo, string text)
        {
            string columnSpan = HtmlPart.GetAttributeValue(text, "colspan");

            if (columnSpan != null && m_flowDocumentBuilder.WritingPen.WriteState == WriteState.Element)
            {
                m_flowDocumentBuilder.WritingPen.WriteAttributeString("columnspan", columnSpan);
            }

            string rowSpan = HtmlPart.GetAttributeValue(text, "rowspan");

            if (rowSpan != null && m_flowDocumentBuilder.WritingPen.WriteState == WriteState.Element)
            {
                m_flowDocumentBuilder.WritingPen.WriteAttributeString("rowspan", rowSpan);
            }

            string vAlign = HtmlPart.GetAttributeValue(text, "valign");

             // Dirty align hack
            switch (vAlign)
            {
                // A missing or middle valign becomes "center", and baseline becomes "bottom". Top
                // and bottom pass through unchanged, so align is always written.
                case null:
                case "middle":
                    vAlign = "center";
                    break;

                case "baseline":
                    vAlign = "bottom";
                    break;
            }

            if (!string.IsNullOrEmpty(vAlign))
            {
                m_flowDocumentBuilder.WritingPen.WriteAttributeString("align", vAlign);
            }


            string cellWidth = HtmlPart.GetAttributeValue(text, "width");

            if (columnSpan == null) columnSpan = "1";
            if (rowSpan == null) rowSpan = "1";

            // Width can be defined in inline styles
            if (cellWidth == null && tagInfo.Properties.InlineProperties.Count > 0)
            {
                if (tagInfo.Properties.InlineProperties.ContainsKey("width"))
                {
                    tagInfo.Properties.InlineProperties.TryGetValue("width", out cellWidth);
                }
            }

            // Could be defined through CSS
            double width = cellWidth == null ? (double)tagInfo.Properties.Width : HtmlUtil.ParseValue(cellWidth);
            
            m_tableStack.Peek().AddTableCellWidth(width, Convert.ToInt32(columnSpan), Convert.ToInt32(rowSpan));
        }

        /// <summary>
        /// The row height is taken from the height attribute, or else from the inline style
        /// converted to pixels. The row is added to the table helper even when the builder did not
        /// enter the row state, and an open table is required for that Peek.
        /// </summary>
        private void HandleStartTrTag(HtmlTagInfo tagInfo, string text, HtmlProperties currentProperties)
        {
            if (m_flowDocumentBuilder.EnterState(LayoutState.TableRow, currentProperties))
            {
                string height = HtmlUtil.ParseLengthValue(HtmlPart.GetAttributeValue(text, "height"));
                
                // Height could be defined in inline styles
                if (height == null && tagInfo.Properties.InlineProperties.Count > 0)
                {
                    if (tagInfo.Properties.InlineProperties.ContainsKey("height"))
                    {
                        tagInfo.Properties.InlineProperties.TryGetValue("height", out height);

                        // Inline styles can use different measure, like pt. Convert it to pixels.
                        height = HtmlUtil.ParseValue(height).ToString();
                    }

                }

                if (height != null && m_flowDocumentBuilder.WritingPen.WriteState == WriteState.Element)
                {
                    m_flowDocumentBuilder.WritingPen.WriteAttributeString("height", height);
                }
            }

            m_tableStack.Peek().AddTableRow();
        }

        /// <summary>
        /// A tbody with no enclosing table opens a table of its own first, with the same border
        /// handling and helper as a table tag. Either way the TableBody state is entered
        /// afterwards.
        /// </summary>
        private void HandleStartTBodyTag(string text, HtmlProperties currentProperties)
        {
            if (m_tableStack.Count == 0)
            {
                if (m_flowDocumentBuilder.EnterState(LayoutState.Table, currentProperties))
                {
                    string border = HtmlPart.GetAttributeValue(text, "border");
                    if (!string.IsNullOrEmpty(border))
                    {
                        // Any non-empty border other than "0" or "none" turns on all borders.
                        // border="2" gives all-borders="1", while border="0" writes nothing.
                        if (border != "0" && border != "none")
                            m_flowDocumentBuilder.WritingPen.WriteAttributeString("all-borders", "1");
                    }

                    m_tableStack.Push(new HtmlTableHelperClass());
                    m_flowDocumentBuilder.WritingPen = m_tableStack.Peek().XmlWriter;
                }
            }
            m_flowDocumentBuilder.EnterState(LayoutState.TableBody, currentProperties);
        }

        private void HandleStartTableTag(string text, HtmlProperties currentProperties)
        {
            if (m_flowDocumentBuilder.EnterState(LayoutState.Table, currentProperties))
            {
                string border = HtmlPart.GetAttributeValue(text, "border");
                if (!string.IsNullOrEmpty(border))
                {
                    if (border != "0" && border != "none")
                        m_flowDocumentBuilder.WritingPen.WriteAttributeString("all-borders", "1");
                }

                m_tableStack.Push(new HtmlTableHelperClass());
                // From here on, table output goes to the helper's own writer until
                // HandleEndTableTag switches WritingPen back.
                m_flowDocumentBuilder.WritingPen = m_tableStack.Peek().XmlWriter;
            }
        }

        /// <summary>
        /// Inside a table, the current cell is marked as having content. When preserve is set, the
        /// paragraph just entered is exited again at once.
        /// </summary>
        private void HandleStartParagraphTag(bool preserve, HtmlProperties currentProperties)
        {
            if (m_tableStack.Count != 0)
            {
                m_tableStack.Peek().AddTableCellContent();
            }

            if (m_flowDocumentBuilder.EnterState(LayoutState.Paragraph, currentProperties) == true)
            {
                if (preserve == true)
                {
                    m_flowDocumentBuilder.ExitState(LayoutState.Paragraph);
                }
            }
        }

        /// <summary>
        /// A div only marks table cell content here. Its paragraph is opened by its text and closed
        /// by the end tag.
        /// </summary>
        private void HandleStartDivTag()
        {
            if (m_tableStack.Count != 0)
            {
                m_tableStack.Peek().AddTableCellContent();
            }
        }

        /// <summary>
        /// preserve is passed by reference so the main loop sees preformatted mode from the next
        /// part on.
        /// </summary>
        private void HandleStartPreTag(ref bool preserve, HtmlProperties currentProperties)
        {
            if (m_tableStack.Count != 0)
            {
                m_tableStack.Peek().AddTableCellContent();
            }
            m_flowDocumentBuilder.EnterState(LayoutState.Paragraph, currentProperties);
            preserve = true;
        }

        /// <summary>
        /// Paragraph-kind elements count as paragraph tags. Break-kind elements count too, unless
        /// they are table parts or br.
        /// </summary>
        private bool IsParagraphTag(HtmlTagInfo tagInfo)
        {
            if (tagInfo.IsKindOf(ElementType.Paragraph))
            {
                return true;
            }
            else if (tagInfo.IsKindOf(ElementType.Break))
            {
                if (tagInfo.IsKindOf(ElementType.TablePart))
                {
                    return false;
                }

                // br is a block element, but treating it as a paragraph break can lose
                // or duplicate spaces in text like "words<br>next words", so it is
                // handled as an inline element instead.

                if (tagInfo.Name == "br")
                {
                    return false;
                }
                return true;
            }
            
            return false;
        }

        private bool MustStopIgnoreOnNewTag(string tagName)
        {
            switch (tagName)
            {
                case "style":
                case "script":
                    return false;

                default:
                    return true;
            }
        }

        private bool IsIgnore(string tagName)
        {
            return tagName == "script" || tagName == "style" || tagName == "title";
        }

        /// <summary>
        /// Returns false for null, empty or whitespace-only text.
        /// </summary>
        private bool DivValid(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            else if (string.IsNullOrEmpty(text.Trim())) return false;

            return true;
        }

        /// <summary>
        /// Returns true for whitespace-only text. A null argument throws, because Trim is called on
        /// it.
        /// </summary>
        private bool TryToHandleDivText(string text)
        {
            if (string.IsNullOrEmpty(text.Trim())) return true;
            return false;
        }

        /// <summary>
        /// Text parts become Text-kind info carrying their text. For tags, the name is the first
        /// run of letters and digits, lower-cased. "&lt;/TD&gt;" is an End tag named "td" because a
        /// slash comes right before the name. "&lt;br /&gt;" is Empty because the last character
        /// that is not whitespace or '&gt;' is a slash. "&lt;img src='a/b'&gt;" stays Start because
        /// that character is a quote.
        /// </summary>
        public static HtmlTagInfo GetTagInfo(HtmlPart part)
        {
            // If it is not a tag - tag info cannot be built.
            if (part.Type == HtmlPartType.Text)
            {
                return new HtmlTagInfo() { TagType = HtmlTagType.Text, Text = part.Text };
            }

            int start = 0;
            // Find first letter occurance
            for (; start != part.Text.Length; start++)
            {
                if (char.IsLetter(part.Text[start])) break;
            }

            // A tag with no letters yields null.
            if (start == part.Text.Length) return null;

            int next = start;
            // Get all consequent letter characters
            for (; next != part.Text.Length; next++)
            {
                if (!char.IsLetterOrDigit(part.Text[next])) break;
            }

            string tagName = part.Text.Substring(start, next - start);

            HtmlTagInfo info = new HtmlTagInfo();
            info.Name = tagName.ToLower();
            info.TagType = HtmlTagType.Start;

            // Is end tag (check if links to the left is a backslash - '/'.
            if (start != 0 && part.Text[start - 1] == '/')
            {
                info.TagType = HtmlTagType.End;
            }
            else
            // Is empty tag (check if links to the right is a backslash - '\').
            {
                // The backward scan stops at the end of the name, so a name ending in a digit is
                // never mistaken for the closing slash.
                for (int i = part.Text.Length - 1; i != next - 1; i--)
                {
                    if (char.IsWhiteSpace(part.Text[i]) || part.Text[i] == '>') continue;
                    if (part.Text[i] == '/') info.TagType = HtmlTagType.Empty;
                    break;
                }
            }

            info.ElementType = HtmlTagInfo.GetElementType(info);
            // The raw tag text is kept so handlers can read attributes from it.
            info.Text = part.Text;
            return info;
        }

        public static bool TryParseLocalUrl(Uri baseUri, string src, out MemoryStream result)
        {
            result = null;

            Uri combined;
            string decodedSrc = System.Web.HttpUtility.UrlDecode(src);
            if (Uri.TryCreate(baseUri, decodedSrc, out combined))
            {
                if (baseUri != null)
                {
                    Logger.Debug(String.Format("Merged base URI '{0}' with string '{1}' to form URI '{2}'",
                                        baseUri.ToString(), decodedSrc, combined.ToString()));
                }
                else
                {
                    Logger.Debug(String.Format("Merged null base URI with string '{0}' to form URI '{1}'",
                                        decodedSrc, combined.ToString()));
                }

                // A resolved path outside the base folder is reported and not opened.
                if (!IsWithinBaseFolder(baseUri, combined))
                {
                    ErrorHandler.ReportError(new InvalidParameterException(string.Format("File '{0}' is outside the base folder.", combined.ToString())));
                }
                else if (File.Exists(combined.LocalPath))
                {
                    using (FileStream tempFile = new FileStream(combined.LocalPath, FileMode.Open, FileAccess.Read))
                    {
                        try
                        {
                            // The buffer is sized from the file length, so files larger than int
                            // range cannot be loaded this way.
                            byte[] buffer = new byte[(int)tempFile.Length];
                            tempFile.Read(buffer, 0, (int)tempFile.Length);
                            result = new MemoryStream(buffer);
                        }
                        catch (Exception e)
                        {
                            ErrorHandler.ReportError(e);
                            return false;
                        }
                    }
                }
                else
                {
                    ErrorHandler.ReportError(new InvalidParameterException(string.Format("File '{0}' cannot be found on the disk.", combined.ToString())));
                }
            }

            return result != null;
        }

        private static bool IsWithinBaseFolder(Uri baseUri, Uri target)
        {
            if (baseUri == null || !baseUri.IsAbsoluteUri)
            {
                return true;
            }

            try
            {
                Uri baseFolder = new Uri(baseUri, ".");
                // The URI prefix test runs first, so targets with another scheme or host fail
                // before any file path work is done.
                if (!baseFolder.IsBaseOf(target))
                {
                    return false;
                }
                if (!baseFolder.IsFile)
                {
                    return true;
                }

                string basePath = Path.GetFullPath(baseFolder.LocalPath);
                // The trailing separator keeps a sibling folder such as "C:\docs2" from passing
                // the prefix test for "C:\docs". Full paths resolve ".." segments before
                // comparing, and the comparison ignores case.
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    basePath += Path.DirectorySeparatorChar;
                }
                return Path.GetFullPath(target.LocalPath).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
