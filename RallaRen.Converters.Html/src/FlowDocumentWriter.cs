using System;
using System.Collections.Generic;
using System.Xml;
using System.Web;
using System.Net;
using System.Drawing;
using RallaRen.DocumentConversion;

namespace RallaRen
{
    /// <summary>
    /// Class that represents the XML document that is generated after an Html parse
    /// </summary>
    /// 
    class FlowDocumentWriter
    {
        private const string emptyImgFile = @"data:image/gif;base64,R0lGODlhAQABAAAAACH5BAEKAAEALAAAAAABAAEAAAICTAEAOw==";
        private XmlWriter m_pen;
        /// <summary>
        /// May be null; WriteImage allows for a null base both when resolving image paths and in
        /// its log and error messages.
        /// </summary>
        private Uri m_baseUri; //so relative urls can be found

        private List<string> m_hyperlinkResourcesMap = new List<string>();

        /// <summary>
        /// Mirrors the elements opened through m_pen: every start method pushes once and
        /// WriteEndElement pops once. Comparisons such as Peek() &gt; requiredState rely on
        /// LayoutState values growing from outer to inner, so Table, TableBody, TableRow and
        /// TableCell compare greater than Paragraph.
        /// </summary>
        private Stack<LayoutState> states = new Stack<LayoutState>();

        /// <summary>
        /// Initialize an instance of object that represents the XML document after parsing the Html document
        /// </summary>
        /// <param name="pen">XML Writer that writes the XML representation</param>
        /// <param name="baseUri">Base URI of the document</param>
        public FlowDocumentWriter(XmlWriter pen, Uri baseUri)
        {
            m_pen = pen;
            m_baseUri = baseUri;
        }

        /// <summary>
        /// Writes required parent tags if they do not exist.
        /// </summary>
        /// <param name="requiredState">Tag state that is required</param>
        /// <param name="properties">Tag properties</param>
        /// <returns><c>true</c> if the requested state was written</returns>
        public bool EnterState(LayoutState requiredState, HtmlProperties properties)
        {
            // cannot have two paragraphs 1 in another
            if (states.Count > 0 && states.Peek() == LayoutState.Paragraph && requiredState != LayoutState.Paragraph)
            {
                // A paragraph cannot contain other layout states, so an open paragraph is closed
                // before entering anything else.
                ExitState(LayoutState.Paragraph);
            }

            if (states.Count > 0 && requiredState == states.Peek())
            {
                // Requesting the state already on top closes it first, so that two paragraphs or
                // two rows are written as siblings instead of being nested.
                ExitState(requiredState);
            }

            if (states.Count > 0 && states.Peek() == LayoutState.TableCell && requiredState == LayoutState.TableRow)
            {
                // A row requested while inside a cell closes both the cell and its row, leaving
                // the table body on top so that the new row is a sibling.
                ExitState(LayoutState.TableRow);
            }

            // EnsureState opens whatever containers are missing. The result is true only if
            // requiredState ends up on top.
            return EnsureState(requiredState, properties);
        }

        /// <summary>
        /// Writes required end tags if they do not exist.
        /// </summary>
        /// <param name="requiredState">Tag state that is required</param>
        public void ExitState(LayoutState requiredState)
        {
            // requiredState - what state we have to exit
            // Stack - what states have we entered but not exited
            if (this.states.Peek() == requiredState)
            {
                // Precondition: the stack is not empty, or Peek throws. When the top matches,
                // exactly one element is closed.
                WriteEndElement();
                return;
            }
            // A paragraph that is not on top has nothing left to close here.
            if (requiredState == LayoutState.Paragraph)
            {
                // by this point paragraphs are at the necessary level, requiredState named is to be exited
                return;
            }
            if (requiredState == LayoutState.Section)
            {
                // Leaving the section unwinds every open element, the section included, and leaves
                // the stack empty.
                while (this.states.Count != 0)
                {
                    WriteEndElement();
                }
                return;
            }
            if (this.states.Peek() == LayoutState.Paragraph)
            {
                if (states.Count == 2)
                    // this is the only paragraph in the section, do not remove 
                    return;
                // paragraph cannot be here since the next states are matched
                WriteEndElement();
                ExitState(requiredState);
            }

            // the state we are exiting is NOT in paragraph, it could not be
            //    - it is in a state that is in or above paragraph

            while (states.Peek() >= requiredState)
            {
                // Closes every element at or inside requiredState. An outer state that compares
                // lower must stay on the stack, or Peek throws once the stack is empty.
                WriteEndElement();
            }
        }

        /// <summary>
        /// Writes string to the XML document of Float type
        /// </summary>
        /// <param name="text">Text value</param>
        /// <param name="properties">Html properties</param>
        public void WriteString(string text, HtmlProperties properties)
        {
            // Whitespace-only text outside an open paragraph is dropped, so the whitespace between
            // block tags does not create paragraphs. The text must not be null because of the Trim
            // call.
            if ((states.Count == 0 || states.Peek() != LayoutState.Paragraph) && String.IsNullOrEmpty(text.Trim()))
                return;

            // Text is written only when a paragraph could be opened or was already on top. With an
            // empty stack nothing is written.
            if (EnsureState(LayoutState.Paragraph, properties))
            {
                m_pen.WriteStartElement("text");
                // xml:space="preserve" keeps the spaces inside the run as given.
                m_pen.WriteAttributeString("xml", "space", "", "preserve");

                properties.WriteAttributes(m_pen);

                m_pen.WriteString(Utils.Sanitize(text, InputFormat.DocHtml, Utils.SanitizeType.Xml));

                m_pen.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes a break to the XML representation
        /// </summary>
        /// <param name="properties">Html properties</param>
        public void WriteBreak(HtmlProperties properties)
        {
            // Inside a paragraph a break element is written. Elsewhere the break only starts a new
            // paragraph.
            if (states.Count != 0 && states.Peek() == LayoutState.Paragraph)
            {
                m_pen.WriteStartElement("break");
                m_pen.WriteEndElement();
            }
            else
            {
                EnterState(LayoutState.Paragraph, properties);
            }
        }

        /// <summary>
        /// Writes image to the XML representation.
        /// </summary>
        /// <param name="src">The source URI of the <c>img</c> tag</param>
        /// <param name="width">Width property of the image</param>
        /// <param name="height">Height property op the image</param>
        /// <param name="altText">a Text (typically a normal string value) value that is typically written if the image specified in <paramref name="src"/> cannot be found</param>
        /// <param name="properties">Htmk properties</param>
        public void WriteImage(string src, string width, string height, string altText, HtmlProperties properties)
        {
            // Images are written only inside a paragraph. If no paragraph can be established,
            // nothing is emitted.
            if (!EnsureState(LayoutState.Paragraph, properties))
            {
                return;
            }

            byte[] imgBytes = null;

            if (string.IsNullOrEmpty(src))
            {
                // An empty src is replaced by an inline data URI, so it takes the data: branch
                // below instead of a file or network lookup.
                src = emptyImgFile; // off screen placeholder
            }

            if (src.StartsWith("data:"))
            {
                //src contains the image data
                int i = src.IndexOf(',');
                if (i != -1)
                {
                    try
                    {
                        // Only the part after the first comma is decoded, and the media type
                        // before it is ignored. "%3D" is turned back into "=" so URL-encoded
                        // padding still decodes. A decode failure only logs, which leaves imgBytes
                        // null.
                        imgBytes = Convert.FromBase64String(src.Substring(i + 1).Replace("%3D", "="));
                    }
                    catch (Exception e)
                    {
                        Logger.Warn("Invalid html inline image (Base64 encoded): " + e.Message);
                    }
                }
            }
            else
            {
                try
                {
                    // HTML entities are decoded first, then URL escapes. For example,
                    // "a%20b&amp;c.png" becomes "a%20b&c.png" and then "a b&c.png".
                    string HTMLDecodedSrc = HttpUtility.UrlDecode(HttpUtility.HtmlDecode(src));
                    // A relative src is resolved against m_baseUri.
                    if (Uri.TryCreate(m_baseUri, HTMLDecodedSrc, out Uri imgUri))
                    {
                        if (m_baseUri != null)
                        {
                            Logger.Debug(String.Format("Merged base URI '{0}' with string '{1}' to form URI '{2}'", m_baseUri.ToString(), HTMLDecodedSrc, imgUri.ToString()));
                        }
                        else
                        {
                            Logger.Debug(String.Format("Merged null base URI with string '{0}' to form URI '{1}'", HTMLDecodedSrc, imgUri.ToString()));
                        }

                        // An existing local file is read directly. Any other URI is fetched with
                        // WebRequest.
                        if (System.IO.File.Exists(imgUri.LocalPath))
                        {
                            using (System.IO.FileStream imgStream = new System.IO.FileStream(imgUri.LocalPath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                            {
                                imgBytes = new byte[imgStream.Length];
                                imgStream.Read(imgBytes, 0, imgBytes.Length);
                            }
                        }
                        else
                        {
                            try
                            {
                                var request = (HttpWebRequest)WebRequest.Create(imgUri);

                                var response = request.GetResponse();
                                using (var output = response.GetResponseStream())
                                using (var memStream = new System.IO.MemoryStream())
                                {
                                    StreamUtils.CopyStreamToMemoryStream(output, memStream);
                                    imgBytes = memStream.ToArray();
                                }
                            }
                            catch (Exception)
                            {
                                // A download failure is reported rather than thrown. imgBytes
                                // stays null, and the drawing is still written with an empty src.
                                ErrorHandler.ReportError(
                                new InvalidParameterException(
                                    String.Format("File '{0}' cannot be found on the disk or downloaded.", imgUri.ToString())
                                ));
                            }
                        }
                    }
                    else
                    {
                        if (m_baseUri != null)
                        {
                            ErrorHandler.ReportError(
                            new InvalidParameterException(
                                String.Format("Base URI '{0}' and string '{1}' cannot be combined to create a valid URI.", m_baseUri.ToString(), HTMLDecodedSrc)
                            ));
                        }
                        else
                        {
                            ErrorHandler.ReportError(
                            new InvalidParameterException(
                                String.Format("Null base URI and string '{0}' cannot be combined to create a valid URI.", HTMLDecodedSrc)
                            ));
                        }
                    }
                }
                catch (Exception)
                {
                    // Any other failure while resolving or reading drops the bytes but still lets
                    // the drawing element be written.
                    imgBytes = null;
                    Logger.Warn("Can't get html image bytes (src='"
                        + src
                        + "'): ");
                }
            }

            if (imgBytes != null)
            {
                double result;
                // Explicit width and height are kept only when both parse as numbers. Otherwise
                // the image is decoded to read its pixel size.
                if (width == null || width.Trim() == String.Empty || !double.TryParse(width, out result)
                    || height == null || height.Trim() == String.Empty || !double.TryParse(height, out result))
                {
                    try
                    {
                        System.IO.MemoryStream memStream = new System.IO.MemoryStream();
                        memStream.Write(imgBytes, 0, imgBytes.Length);
                        using (Bitmap image = new Bitmap(memStream))
                        {
                            // Both values are replaced together, even when only one was missing,
                            // so the pair always comes from the same source.
                            width = image.Width.ToString();
                            height = image.Height.ToString();
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Warn("Invalid html image bytes: " + e.Message);
                        // Bytes that Bitmap cannot decode are discarded, so the img is written
                        // with an empty src.
                        imgBytes = null;
                    }
                }
            }




            double dwReuslt;
            if (width == null || width.Trim() == String.Empty || !double.TryParse(width, out dwReuslt)
                || height == null || height.Trim() == String.Empty || !double.TryParse(height, out dwReuslt))
            {
                // Fallback used when no usable size exists, for example when the image could not
                // be loaded: the size becomes 64 by 64.
                width = height = "64"; //make the image standard small without borders in case we can't obtain width and height
            }

            m_pen.WriteStartElement("drawing");
            // The drawing and the img inside it carry the same width and height.
            m_pen.WriteAttributeString("pos", "inline");
            m_pen.WriteAttributeString("width", width);
            m_pen.WriteAttributeString("height", height);
            if (!string.IsNullOrEmpty(properties.Href))
            {
                m_pen.WriteAttributeString("href", properties.Href);
            }

            string imgstr = string.Empty;
            var stream = new System.IO.MemoryStream();
            XmlWriterSettings settings = new XmlWriterSettings();
            // Fragment conformance lets a single element be written without an XML declaration.
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                writer.WriteStartElement("img");
                if (imgBytes != null)
                {
                    // Written as "data:," followed by Base64, the same comma-separated form the
                    // data: branch above decodes.
                    writer.WriteAttributeString("src", "data:," + Convert.ToBase64String(imgBytes));
                }
                else
                {
                    writer.WriteAttributeString("src", string.Empty);
                }

                if (!string.IsNullOrEmpty(altText))
                {
                    writer.WriteAttributeString("alt", altText);
                }
                // Identity transform, meaning no scaling or offset.
                writer.WriteAttributeString("transform", "1,0,0,1,0,0");
                writer.WriteAttributeString("width", width);
                writer.WriteAttributeString("height", height);
                writer.WriteEndElement();
                writer.Flush();
                // Flush pushes everything into the stream, and the rewind lets the reader start
                // from its beginning.
                stream.Seek(0, System.IO.SeekOrigin.Begin);
                imgstr = new System.IO.StreamReader(stream).ReadToEnd();
            }
            // The img markup is embedded as CDATA text inside drawing, not as a child element.
            m_pen.WriteCData(imgstr);
            m_pen.WriteEndElement();

        }

        /// <summary>
        /// Writes a <c>table</c> tag
        /// </summary>
        /// <param name="tableStack">Stack of tables</param>
        /// <param name="writer">XML Document writer</param>
        public void WriteEndDocument(Stack<HtmlTableHelperClass> tableStack, XmlWriter writer)
        {
            // Every Table state on the stack needs a matching tableStack entry, or Pop throws on
            // an empty stack.
            while (states.Count != 0)
            {
                if (states.Peek() != LayoutState.Table)
                {
                    WriteEndElement();
                }
                else
                {
                    //table has just ended, write column widths and see if there are any columns to be deleted
                    HtmlTableHelperClass tableClass = tableStack.Pop();
                    ExitState(LayoutState.TableBody);
                    if (tableStack.Count == 0)
                    {
                        // The outermost table sends its column data to writer, while a nested
                        // table sends it to its parent table's writer. m_pen follows, so the
                        // closing elements written after this go to that same writer.
                        tableClass.CheckColumnContent(writer);
                        tableClass.WriteColumnWidths(writer);
                        m_pen = writer;
                    }
                    else
                    {
                        tableClass.CheckColumnContent(tableStack.Peek().XmlWriter);
                        tableClass.WriteColumnWidths(tableStack.Peek().XmlWriter);
                        m_pen = tableStack.Peek().XmlWriter;
                    }
                    // Table is on top here, so this writes one end element and pops it.
                    ExitState(LayoutState.Table);
                }
            }
        }


        /// <summary>
        /// Function that writes a parent tag(s) if it does not exist for a tag that is requested in the <paramref name="requiredState"/> argument.
        /// </summary>
        /// <param name="requiredState">Parent tag state that is required</param>
        /// <param name="properties">Tag properties written on this tag</param>
        /// <returns><c>true</c> if the parent tag state requested exists in different order or does not exist</returns>
        private bool EnsureState(LayoutState requiredState, HtmlProperties properties)
        {
            // With an empty stack only a Section can be opened. Any other request returns false,
            // and callers then write nothing.
            if (states.Count == 0)
            {
                //write the required state
                if (requiredState == LayoutState.Section)
                {
                    WriteStartSection(properties);
                    return true;
                }
                return false;
            }

            if (states.Peek() == requiredState)
                return true;

            if (requiredState == LayoutState.Paragraph)
            {
                if (states.Peek() > requiredState) //inside table; need to enter the cell
                {
                    // The result of the recursive call is not used. Success is judged by the Peek
                    // check after the paragraph is opened.
                    EnsureState(LayoutState.TableCell, null);
                }
                else
                {
                    EnsureState(LayoutState.Section, null);
                }
                // Properties go only on the paragraph itself. Containers opened on the way get
                // null.
                WriteStartParagraph(properties);
                return states.Peek() == requiredState;
            }

            if (requiredState == LayoutState.Table)
            {
                if (states.Peek() > requiredState) //inside table; need to enter the cell
                {
                    EnsureState(LayoutState.TableCell, null);
                }
                else
                {
                    EnsureState(LayoutState.Section, null);
                }
                WriteStartTable(properties);
                return states.Peek() == requiredState;
            }
            if (states.Peek() == LayoutState.Paragraph)
            {
                // An open paragraph is closed before a table-level state is reached.
                WriteEndElement();
            }

            // First close deeper elements, then open each missing level in turn. Only the element
            // equal to requiredState receives properties. For example, asking for TableCell with
            // Table on top writes an unstyled table-body and table-row, then a styled table-cell.
            while (states.Peek() > requiredState)
            {
                WriteEndElement();
            }

            while (states.Peek() < requiredState)
            {
                if (states.Peek() == LayoutState.Document)
                {
                    WriteStartTable(requiredState == LayoutState.Table ? properties : null);
                }
                else if (states.Peek() == LayoutState.Table)
                {
                    WriteStartTableBody(requiredState == LayoutState.TableBody ? properties : null);
                }
                else if (states.Peek() == LayoutState.TableBody)
                {
                    WriteStartTableRow(requiredState == LayoutState.TableRow ? properties : null);
                }
                else if (states.Peek() == LayoutState.TableRow)
                {
                    WriteStartTableCell(requiredState == LayoutState.TableCell ? properties : null);
                }
            }

            return states.Peek() == requiredState;
        }

        /// <summary>
        /// Writes a <c>Section</c> element
        /// </summary>
        /// <param name="properties">CSS properties written on the section</param>
        private void WriteStartSection(HtmlProperties properties)
        {
            // section appear to be ok with no properties
            m_pen.WriteStartElement("section");
            if (properties != null)
            {
                properties.WriteAttributes(m_pen);
            }
            states.Push(LayoutState.Section);
        }

        /// <summary>
        /// Write a <c>table</c> tag
        /// </summary>
        /// <param name="properties">CSS properties written on the table</param>
        private void WriteStartTable(HtmlProperties properties)
        {
            m_pen.WriteStartElement("table");
            if (properties != null)
            {
                properties.WriteAttributes(m_pen);
            }
            states.Push(LayoutState.Table);
        }

        /// <summary>
        /// Write a <c>tbody</c> tag
        /// </summary>
        /// <param name="properties">CSS properties written on the table body</param>
        private void WriteStartTableBody(HtmlProperties properties)
        {
            m_pen.WriteStartElement("table-body");
            if (properties != null)
            {
                properties.WriteAttributes(m_pen);
            }
            states.Push(LayoutState.TableBody);
        }
        /// <summary>
        /// Write a <c>tr</c> tag
        /// </summary>
        /// <param name="properties">CSS properties written on the table row</param>
        private void WriteStartTableRow(HtmlProperties properties)
        {
            m_pen.WriteStartElement("table-row");
            if (properties != null)
            {
                properties.WriteAttributes(m_pen);
            }
            states.Push(LayoutState.TableRow);
        }

        private void WriteStartTableCell(HtmlProperties properties)
        {
            m_pen.WriteStartElement("table-cell");
            if (properties != null)
            {
                properties.WriteAttributes(m_pen);
            }
            states.Push(LayoutState.TableCell);
        }

        /// <summary>
        /// Write a <c>p</c> tag.
        /// </summary>
        /// <param name="properties">CSS properties written on the paragraph</param>
        private void WriteStartParagraph(HtmlProperties properties)
        {
            m_pen.WriteStartElement("para");

            // Paragraphs that do not come from p or br, such as text inside a div, are marked so
            // they may collapse when empty.
            if ((properties.HtmlType != "p") && (properties.HtmlType != "br"))
            {
                m_pen.WriteAttributeString("collapse-if-empty", "true");
            }

            if (properties != null)
            {
                // list item, if any
                if (properties.ListLevel != -1)
                {
                    // List properties are added before WriteAttributes so that they are written
                    // with the rest.
                    properties.AddListProperties();

                    properties.WriteAttributes(m_pen);
                    m_pen.WriteAttributeString("list-type", "bulleted");
                    m_pen.WriteAttributeString("list-format", "bullet");
                    m_pen.WriteAttributeString("list-level", properties.ListLevel.ToString());
                    if (properties.TextIndent == null)
                    {
                        // Default first-line indent of 24, used only when no text-indent was
                        // given.
                        m_pen.WriteAttributeString("first-line-indent", "24");
                    }
                    // The bullet text goes in a nested bullet element at the start of the
                    // paragraph.
                    m_pen.WriteStartElement("bullet");
                    m_pen.WriteStartElement("text");
                    m_pen.WriteAttributeString("xml", "space", "", "preserve");
                    m_pen.WriteString(properties.GetListBullet());
                    m_pen.WriteEndElement();
                    m_pen.WriteEndElement();
                }
                else
                {
                    properties.WriteAttributes(m_pen);
                }
            }


            // Pushed last, after the start element and its attributes and bullet are written, so
            // the stack matches the open elements.
            states.Push(LayoutState.Paragraph);
        }

        /// <summary>
        /// Write the book mark tag in XML representation
        /// </summary>
        /// <param name="currentProperties">Html propeties</param>
        internal void WriteBookmark(HtmlProperties currentProperties)
        {
            // Written at the current position without changing the states stack.
            m_pen.WriteStartElement("bookmark");
            m_pen.WriteAttributeString("name", currentProperties.Name);
            m_pen.WriteEndElement();
        }

        /// <summary>
        /// Write an end tag
        /// </summary>
        private void WriteEndElement()
        {
            try
            {
                m_pen.WriteEndElement();
            }
            catch
            {
                //ignore errors addressing XML;
                //unknown why this happens but it's not fatal for processing
            }
            finally
            {
                // Pop runs even when the writer throws, so the stack keeps its nesting depth. An
                // empty stack makes Pop throw.
                states.Pop();
            }
        }

        #region Properties

        /// <summary>
        /// A field that is added for all XML writes.
        /// </summary>
        public List<string> HyperlinkResourcesMap
        {
            get { return m_hyperlinkResourcesMap; }
        }
        /// <summary>
        /// XML Writer field
        /// </summary>
        public XmlWriter WritingPen
        {
            get { return m_pen; }
            // Swapping the writer does not reset the states, so the nesting carries on across
            // writers.
            set { m_pen = value; }
        }
        #endregion
    }
}
