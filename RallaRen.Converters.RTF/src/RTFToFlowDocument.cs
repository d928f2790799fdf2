/*
 * Converts an RTF stream into an XML flow document. The RTF is first read into an RTFDocument,
 * then written under a document root in one of two ways. HTML content is joined into one string,
 * its CID image references are resolved, and it is converted by the HTML converter and spliced in.
 * Otherwise, content items become section, para, table, drawing and bookmark elements, preceded by
 * a resources element that holds font and hyperlink entries. The same fontResources list is used
 * for the whole write and is extended with fixed font keys before resources are written.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using RallaRen.DocumentConversion;
using RallaRen.LayoutEngine;
using RallaRen.Objects;

namespace RallaRen
{
    public class RTFToFlowDocument
    {
        /// <summary>
        /// Passes an empty reference map and an empty font list to the full overload.
        /// </summary>
        public static void ConvertToFlowDocument
            (Stream inStm,
            Stream outStm,
            Uri baseUri, out bool isHtml)
        {
            ConvertToFlowDocument(inStm,
            outStm,
            baseUri,
            new System.Collections.Generic.Dictionary<string, string>(),
            new List<string>(),out isHtml);
        }

        [Obsolete("Not in use anymore.")]
        private static string CleanString(string strIn)
        {
            // Builds a character class of control characters 0 to 31 minus tab, line feed and
            // carriage return, then replaces each match with a space; for example "a", char 1, "b"
            // becomes "a b".
            string strPattern = "[";
            for (int i = 0; i < 32; i++)
            {
                if (i == 9 || i == 10 || i == 13)
                    continue;
                strPattern += ((char)i).ToString();
            }
            strPattern += "]";

            return Regex.Replace(strIn, strPattern, " ");
        }

        /// <summary>
        /// Any exception thrown while reading is wrapped in UnexpectedErrorException, so isHtml is
        /// assigned only when reading succeeds; errors raised while writing are not wrapped.
        /// </summary>
        public static void ConvertToFlowDocument
          (Stream inStm,
          Stream outStm,
          Uri baseUri,
          System.Collections.Generic.Dictionary<string, string> refs,
            List<string> fontResources,
           out bool isHtml)
        {
            RTFReader rtfColorsReader = new RTFReader(inStm);
            try
            {
                rtfColorsReader.ReadDocument(fontResources);
                isHtml = rtfColorsReader.Document.IsHtml;
            }
            catch (Exception ex)
            {
                throw new RallaRen.UnexpectedErrorException("Rtf document processing ", ex);
            }
            // The writer is created over outStm here and flushed at the end of WriteFlowDocument.
            WriteFlowDocument(XmlWriter.Create(outStm), rtfColorsReader.Document, baseUri, refs, fontResources);
        }

        /// <summary>
        /// Opens the document root, runs either the HTML branch or the flow branch, and then closes
        /// the root, so each branch must leave its own elements balanced.
        /// </summary>
        private static void WriteFlowDocument(
            XmlWriter writer,
            RTFDocument document,
            Uri baseUri,
            System.Collections.Generic.Dictionary<string, string> refs,
            List<string> fontResources)
        {
            writer.WriteStartDocument(true);
            writer.WriteStartElement("document", GlobalConstants.FlowDocumentNamespace);

            if (document.IsHtml == true)
            {
                Logger.Debug("Processing HTML content in RTF document");

                string strHtml = null;
                StringBuilder outHtml = new StringBuilder();

                // Each string is appended with a leading space, and paragraph text runs are
                // appended back to back with no separator; other item types add nothing.
                for (int i = 0; i < document.Content.Count; i++)
                {
                    if (document.Content[i].GetType() == typeof(string))
                    {
                        outHtml.Append(" " + document.Content[i]?.ToString());
                    }                 
                    else if (document.Content[i] is ParagraphObj)
                    {
                        foreach (var item in (document.Content[i] as ParagraphObj).TextList)
                        {
                            outHtml.Append(item.Text);
                        }
                    }
                }  

                strHtml = outHtml.ToString();
                // References by content id are replaced using refs before the HTML is converted.
                strHtml = EmailHelper.ResolveCIDImages(strHtml, refs);

                MemoryStream outStm = new MemoryStream();
                using (MemoryStream inStm = new MemoryStream(Encoding.UTF8.GetBytes(strHtml)))
                {
                    HtmlToFlowDocument.ConvertToFlowDocument(inStm, outStm, baseUri);

                    // Rewinds so that XPathDocument reads the converted output from its start.
                    outStm.Seek(0, SeekOrigin.Begin);
                }

                // Only the inner XML of a root named document is kept, so the converted children
                // land directly under this document's root instead of nesting a second root.
                System.Xml.XPath.XPathDocument xdoc = new System.Xml.XPath.XPathDocument(outStm);
                System.Xml.XPath.XPathNavigator Nav = xdoc.CreateNavigator();
                Nav.MoveToFirstChild();
                
                string flowRoot = null;
                if (Nav.Name.Equals("document"))

                {
                    flowRoot = Nav.InnerXml;
                }

                writer.WriteRaw(flowRoot);

            }
            else
            {
                // The section is written into its own buffer first and appended raw after the
                // resources element. This puts resources ahead of it in the output even though
                // fontResources passes through the section writers beforehand.
                MemoryStream outStm = new MemoryStream();
                XmlWriterSettings settings = new XmlWriterSettings();
                // Fragment conformance with no declaration lets this writer produce a bare section
                // that can be inserted raw into the main output.
                settings.ConformanceLevel = ConformanceLevel.Fragment;
                settings.OmitXmlDeclaration = true;
                // wrap all paragraphs in a <section> element
                XmlWriter sectionWriter = XmlWriter.Create(outStm,settings);
                sectionWriter.WriteStartElement("section");
                sectionWriter.WriteAttributeString("file-type", "rtf");
                foreach (object obj in document.Content)
                {
                    // Dispatch uses exact type matches for strings, shapes, tables, images and
                    // bookmarks, while ParagraphObj is matched with "is" and so also accepts
                    // subclasses.
                    if (obj.GetType() == typeof(string))
                    {
                        string str = (string)obj;
                        sectionWriter.WriteStartElement("para");
                        // An empty string still yields an empty para element with no text child.
                        if (!string.IsNullOrEmpty(str))
                        {
                            sectionWriter.WriteStartElement("text");
                            sectionWriter.WriteAttributeString("xml", "space", "", "preserve");
                            sectionWriter.WriteAttributeString("font", LayoutInfo.DefaultFontName);
                            sectionWriter.WriteString(str);
                            sectionWriter.WriteEndElement();
                        }
                        sectionWriter.WriteEndElement(); // end para
                    }
                    else if (obj.GetType() == typeof(RTFShape))
                    {
                        ((RTFShape)obj).Write(sectionWriter, fontResources);
                    }
                    else if (obj.GetType() == typeof(RTFTable))
                    {
                        WriteTable(sectionWriter, (RTFTable)obj, fontResources);
                    }
                    else if (obj.GetType() == typeof(RTFImage))
                    {
                        sectionWriter.WriteStartElement("para");
                        RTFToFlowDocument.WriteImage(sectionWriter, (RTFImage)obj);
                        sectionWriter.WriteEndElement(); // end para
                    }
                    else if (obj is ParagraphObj)
                    {
                        // The page break is a separate element placed just before its paragraph.
                        if((obj as ParagraphObj).PageBreakBefore)
                        {
                            sectionWriter.WriteStartElement("break");
                            sectionWriter.WriteAttributeString("type", "page");
                            sectionWriter.WriteEndElement();
                        }
                        WriteParagraphElement(sectionWriter, obj, fontResources);
                    }
                    else if (obj.GetType() == typeof(BookmarkObj))
                    {
                        WriteBookmark(sectionWriter, (BookmarkObj)obj);
                    }
                }

                sectionWriter.WriteEndElement(); // end section
                // The flush pushes buffered output into outStm; without it, the raw copy below
                // could miss the end of the section.
                sectionWriter.Flush();

                writer.WriteStartElement("resources");
                // These fixed keys are appended after whatever the list already holds. The loop
                // below calls the resource writer once per entry in list order, including repeated
                // keys.
                fontResources.Add("Arial Unicode MS%1%1%A%A");
                fontResources.Add("Arial Unicode MS%1%1%B%A");
                fontResources.Add("Arial Unicode MS%1%1%A%I");
                fontResources.Add("Arial Unicode MS%1%1%B%I");

                fontResources.Add("Arial%1%1%A%A");
                fontResources.Add("Arial%1%1%B%A");
                fontResources.Add("Arial%1%1%A%I");
                fontResources.Add("Arial%1%1%B%I");

                if (fontResources != null)
                {
                    for (int i = 0; i < fontResources.Count; i++)
                    {
                        ResourcesUtil.WriteFontReasourceFromKey(fontResources[i], writer);
                    }
                }

                // Hyperlink resources follow the fonts inside the same resources element.
                foreach (string key in document.LinkKeys)
                {
                    
                       ResourcesUtil.WriteHyperlinkFromString(key, writer);
                }
                
                writer.WriteEndElement();

                // Rewinds the buffer so the whole section is read back and written after
                // resources.
                outStm.Seek(0, SeekOrigin.Begin);
                StreamReader sectionReader = new StreamReader(outStm);
                writer.WriteRaw(sectionReader.ReadToEnd());
            }
            writer.WriteEndDocument();
            writer.Flush();
        }

        /// <summary>
        /// Only the name attribute is copied; any other bookmark attributes are not written.
        /// </summary>
        private static void WriteBookmark(XmlWriter writer, BookmarkObj bookmarkObj)
        {
            // write empty element for bookmarks
            writer.WriteStartElement("bookmark");
            writer.WriteAttributeString("name", bookmarkObj.Attributes["name"]);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Emits up to three sibling para elements: an empty one whose height is the spacing-before
        /// value, the paragraph itself, and an empty one whose height is the spacing-after value.
        /// Every attribute is written before the text runs, because XmlWriter rejects attributes
        /// after child content.
        /// </summary>
        private static void WriteParagraphElement(XmlWriter writer, object obj
            , List<string> fontResources)
        {
            ParagraphObj paragraphObj = (obj as ParagraphObj);

            if (paragraphObj.Attributes.ContainsKey("spacing-before"))
            {
                writer.WriteStartElement("para");
                writer.WriteAttributeString("height", paragraphObj.Attributes["spacing-before"]);
                writer.WriteEndElement(); // end para
            }

            writer.WriteStartElement("para");

            if (paragraphObj.Attributes.ContainsKey("bidi"))
            {

                writer.WriteAttributeString("bidi", paragraphObj.Attributes["bidi"]);

            }

            if (paragraphObj.Attributes.ContainsKey("color"))
            {

                writer.WriteAttributeString("color", paragraphObj.Attributes["color"]);

            }

            if (paragraphObj.Attributes.ContainsKey("text-align"))
            {
                writer.WriteAttributeString("text-align", paragraphObj.Attributes["text-align"]);

            }


            if (paragraphObj.Attributes.ContainsKey("list-type"))
            {

                writer.WriteAttributeString("list-type", paragraphObj.Attributes["list-type"]);
            }

            if (paragraphObj.Attributes.ContainsKey("line-spacing"))
            {

                writer.WriteAttributeString("line-spacing", paragraphObj.Attributes["line-spacing"]);
            }
            if (paragraphObj.Attributes.ContainsKey("line-spacing-rule"))
            {
                writer.WriteAttributeString("line-spacing-rule", paragraphObj.Attributes["line-spacing-rule"]);
            }


            if (paragraphObj.Attributes.ContainsKey("first-line-indent"))
            {

                writer.WriteAttributeString("first-line-indent", paragraphObj.Attributes["first-line-indent"]);

            }

            if (paragraphObj.Attributes.ContainsKey("margin-left"))
            {

                writer.WriteAttributeString("margin-left", paragraphObj.Attributes["margin-left"]);

            }

            if (paragraphObj.Attributes.ContainsKey("margin-right"))
            {

                writer.WriteAttributeString("margin-right", paragraphObj.Attributes["margin-right"]);

            }

            if (paragraphObj.Attributes.ContainsKey("background"))
            {

                writer.WriteAttributeString("background", paragraphObj.Attributes["background"]);
            }

            // Every key that starts with "border-" is copied as it is, so a new border attribute
            // needs no change here.
            foreach (string key in paragraphObj.Attributes.Keys)
            {
                if (key.StartsWith("border-"))
                {
                    writer.WriteAttributeString(key, paragraphObj.Attributes[key]);
                }
            }

            // Each run writes itself and receives the shared fontResources list.
            foreach (TextObj text in paragraphObj.TextList)
            {
                text.Write(writer, fontResources);
            }

            writer.WriteEndElement(); // end para

            if (paragraphObj.Attributes.ContainsKey("spacing-after"))
            {
                writer.WriteStartElement("para");
                writer.WriteAttributeString("height", paragraphObj.Attributes["spacing-after"].ToString());
                writer.WriteEndElement(); // end para
            }
        }

        /// <summary>
        /// Width and Height are already pixels from the RTFImage setters. The img tag is written
        /// raw inside CDATA so it is not escaped, and href is added only when the image has a link.
        /// </summary>
        private static void WriteImage(XmlWriter writer, RTFImage img)
        {
            //write only if image data is present
            if (!string.IsNullOrEmpty(img.Data))
            {
                writer.WriteStartElement("drawing");
                writer.WriteAttributeString("pos", "inline");
                writer.WriteAttributeString("height", img.Height.ToString());
                writer.WriteAttributeString("width", img.Width.ToString());
                if (!string.IsNullOrEmpty(img.Link))
                {
                    writer.WriteAttributeString("href", img.Link);
                }
                StringBuilder sb = new StringBuilder();
                sb.Append("<img ");
                sb.Append("src=\"data:," + img.Data + "\" ");
                sb.Append("height=\"" + img.Height.ToString() + "\" ");
                sb.Append("width=\"" + img.Width.ToString() + "\" />");
                StringBuilder strImage = new StringBuilder();
                strImage.Append("<![CDATA[");
                strImage.Append(sb.ToString());
                strImage.Append("]]>");
                writer.WriteRaw(strImage.ToString());
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes rows and cells in index order. Content of a cell that is not a ParagraphObj gets
        /// its own para, and a nested table inside it is written by a recursive call.
        /// </summary>
        private static void WriteTable(XmlWriter writer, RTFTable tbl
            , List<string> fontResources)
        {
            writer.WriteStartElement("table");

            writer.WriteStartElement("table-body");
            for (int rowIndex = 0; rowIndex < tbl.RowCount; rowIndex++)
            {
                RTFTableRow row = (RTFTableRow)tbl[rowIndex];

                writer.WriteStartElement("table-row");

                // Row height is written only when it is positive.
                if (row.Height > 0)
                {
                    writer.WriteAttributeString("height", row.Height.ToString());
                }

                for (int colIndex = 0; colIndex < row.CellCount; colIndex++)
                {
                    // Vertically merged cells produce no table-cell element; the merged region
                    // appears only through the rowspan written on the cells that are emitted.
                    RTFTableCell cell = (RTFTableCell)row[colIndex];
                    // write cell if it's not a v-merged cell
                    if (!cell.IsVMerged)
                    {
                        writer.WriteStartElement("table-cell");

                        // Cell attributes are copied key by key before the span attributes and
                        // before any child content, as XmlWriter requires.
                        if (cell.Attributes != null)
                        {
                            foreach (string key in cell.Attributes.Attributes.Keys)
                            {
                                writer.WriteAttributeString(key, cell.Attributes.Attributes[key]);
                            }
                        }

                        // Spans of 1 are the default and are left out.
                        if (cell.RowSpan > 1)
                        {
                            writer.WriteAttributeString("rowspan", cell.RowSpan.ToString());
                        }
                        if (cell.ColSpan > 1)
                        {
                            writer.WriteAttributeString("columnspan", cell.ColSpan.ToString());
                        }

                        for (int i = 0; i < cell.paragraphsCount; i++)
                        {
                            //if is paragraphObj 
                            if (cell[i] is RallaRen.Objects.ParagraphObj)
                            {
                                WriteParagraphElement(writer, (ParagraphObj)cell[i], fontResources);
                            }
                            else
                            {

                                writer.WriteStartElement("para");
                                // A null entry, or an object that is neither a string nor a table,
                                // still yields an empty para.
                                if (cell[i] != null)
                                {
                                    if (cell[i].GetType() == typeof(string))
                                    {
                                        string str = (string)cell[i];
                                        if (!string.IsNullOrEmpty(str))
                                        {
                                            writer.WriteStartElement("text");
                                            writer.WriteAttributeString("xml", "space", "", "preserve");
                                            writer.WriteAttributeString("font", LayoutInfo.DefaultFontName);
                                            writer.WriteString(str);
                                            writer.WriteEndElement();
                                        }
                                    }
                                    else if (cell[i].GetType() == typeof(RTFTable))
                                    {
                                        WriteTable(writer, (RTFTable)cell[i], fontResources);
                                    }
                                }
                                writer.WriteEndElement(); // end para
                            }



                        }
                        writer.WriteEndElement(); // end table-cell
                    }
                }
                writer.WriteEndElement(); // end table-row
            }
            writer.WriteEndElement(); // end table-body
            writer.WriteEndElement(); // end table


        }
    }
}
