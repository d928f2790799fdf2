/*
 * Builds pieces of a WordprocessingML package for the DocXExport partial class. Keyword strings
 * become DrawingML horizontal and vertical anchor positions, each holding an offset or an
 * alignment, with a reference frame chosen by keyword or, failing that, by the page object's
 * "file-type" attribute. PNG images, an icon plus OLE embedding, and external hyperlinks are added
 * to the main document part under ids supplied by the caller. Tables and rows are appended to a
 * given parent and returned, so the caller keeps adding children to what it gets back.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using D = DocumentFormat.OpenXml.Drawing.Wordprocessing;

using Wp = DocumentFormat.OpenXml.Wordprocessing;
using Wp14 = DocumentFormat.OpenXml.Office2010.Word;

using A = DocumentFormat.OpenXml.Drawing;
using Pic = DocumentFormat.OpenXml.Drawing.Pictures;
using P = DocumentFormat.OpenXml.Presentation;

using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Linq.Expressions;
using RallaRen.DocumentAssembly.Engine.Objects;

namespace RallaRen.DocumentAssembly.Engine
{
    internal partial class DocXExport : DocumentExportContext
    {        
        /// <summary>
        /// Builds the vertical anchor position. An empty, null or "absolute" vAlign yields a pixel
        /// offset from relPosY. Any other vAlign text is used as the alignment value as given, and
        /// relPosY is then ignored.
        /// </summary>
        private D.VerticalPosition GetVerticalPosition(double relPosY, string vRelativeTo, string vAlign)
        {
            D.VerticalPosition vertPos = new D.VerticalPosition()
            {
                RelativeFrom = GetVerticalRelativeFrom(vRelativeTo)
            };
            // A position element holds either a posOffset or an align child, never both, so only
            // one of the two is set here.
            if (string.IsNullOrEmpty(vAlign) || vAlign == "absolute")
            {
                // The offset text is the PixelsToEmus result written as a decimal string.
                vertPos.PositionOffset = new D.PositionOffset()
                {
                    Text = PixelsToEmus(relPosY).ToString()
                };
            }
            else
            {
                vertPos.VerticalAlignment = new D.VerticalAlignment(vAlign);
            }
            return vertPos;
        }

        /// <summary>
        /// Maps the vertical keyword to a DrawingML reference frame. "top" and "bottom" mean the
        /// top and bottom margins, not the page edges. A null or unknown keyword falls through to
        /// the default branch, because a C# string switch sends null there.
        /// </summary>
        private D.VerticalRelativePositionValues GetVerticalRelativeFrom(string vRelativeTo)
        {
            switch (vRelativeTo)
            {
                case "margin":
                    return D.VerticalRelativePositionValues.Margin;

                case "line":
                    return D.VerticalRelativePositionValues.Line;

                case "top":
                    return D.VerticalRelativePositionValues.TopMargin;

                case "bottom":
                    return D.VerticalRelativePositionValues.BottomMargin;

                case "inside":
                    return D.VerticalRelativePositionValues.InsideMargin;

                case "outside":
                    return D.VerticalRelativePositionValues.OutsideMargin;

                case "page":
                    return D.VerticalRelativePositionValues.Page;

                case "paragraph":
                    return D.VerticalRelativePositionValues.Paragraph;

                default:
                    // The fallback depends on the page object's "file-type" attribute. For
                    // example, a null keyword with file-type "pptx" gives Page. The same null
                    // keyword with no file-type, or with "docx", gives Paragraph.
                    if (m_PageObject.Attributes.ContainsKey("file-type"))
                    {
                        string filetype = m_PageObject.Attributes["file-type"];
                        if ((filetype == "ppt") || (filetype == "pptx"))
                        {
                            return D.VerticalRelativePositionValues.Page;
                        }
                    }
                        return D.VerticalRelativePositionValues.Paragraph;

            }
        }

        /// <summary>
        /// Horizontal counterpart of GetVerticalPosition, with the same rule: an empty, null or
        /// "absolute" hAlign gives a pixel offset from relPosX, and any other text becomes the
        /// alignment as given.
        /// </summary>
        private D.HorizontalPosition GetHorizontalPosition(double relPosX, string hRelativeTo, string hAlign)
        {
            D.HorizontalPosition horPos = new D.HorizontalPosition()
            {
                RelativeFrom = GetHorizontalRelativeFrom(hRelativeTo)
            };
            if (string.IsNullOrEmpty(hAlign) || hAlign == "absolute")
            {
                horPos.PositionOffset = new D.PositionOffset()
                {
                    Text = PixelsToEmus(relPosX).ToString()
                };
            }
            else
            {
                horPos.HorizontalAlignment = new D.HorizontalAlignment(hAlign);
            }
            return horPos;
        }

        /// <summary>
        /// Maps the horizontal keyword to a reference frame. "left" and "right" mean the left and
        /// right margins.
        /// </summary>
        private D.HorizontalRelativePositionValues GetHorizontalRelativeFrom(string hRelativeTo)
        {
            switch (hRelativeTo)
            {
                case "margin":
                    return D.HorizontalRelativePositionValues.Margin;

                case "character":
                    return D.HorizontalRelativePositionValues.Character;

                case "left":
                    return D.HorizontalRelativePositionValues.LeftMargin;

                case "right":
                    return D.HorizontalRelativePositionValues.RightMargin;

                case "inside":
                    return D.HorizontalRelativePositionValues.InsideMargin;

                case "outside":
                    return D.HorizontalRelativePositionValues.OutsideMargin;

                case "page":
                    return D.HorizontalRelativePositionValues.Page;

                case "column":
                    return D.HorizontalRelativePositionValues.Column;

                default:
                    // Same file-type fallback as the vertical mapping, but non-presentation
                    // sources default to Column instead of Paragraph.
                    if (m_PageObject.Attributes.ContainsKey("file-type"))
                    {
                        string filetype = m_PageObject.Attributes["file-type"];
                        if ((filetype == "ppt") || (filetype == "pptx"))
                        {
                            return D.HorizontalRelativePositionValues.Page;
                        }
                    }
                    return D.HorizontalRelativePositionValues.Column;

            }
        }

        /// <summary>
        /// Adds a PNG image part to the main document part under the caller's relationship id.
        /// FeedData copies from the stream's current position, so the caller must leave the stream
        /// positioned at the image start.
        /// </summary>
        private void AddImagePartAndRel(string resId, MemoryStream pngImageStream)
        {
            ImagePart imagePart = m_Document.MainDocumentPart.AddImagePart(ImagePartType.Png, resId);
            imagePart.FeedData(pngImageStream);
        }

        /// <summary>
        /// Adds two parts. The first is a PNG icon image under iconResId, read from the assembly
        /// resource PDF_Icon.png. The second is an OLE embedded-object part under embeddingResId,
        /// whose content is the bytes of the OleObjectPdfHeader.bin resource followed by
        /// embeddingBytes. For example, a header of H bytes and a payload of N bytes give a part of
        /// H+N bytes.
        /// </summary>
        private void AddEmbeddingPartAndRel(string embeddingResId, string iconResId, byte[] embeddingBytes)
        {
            ImagePart imagePart = m_Document.MainDocumentPart.AddImagePart(ImagePartType.Png, iconResId);
            // The whole resource is read into a buffer sized to the stream length, and that buffer
            // becomes the icon image data.
            var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("RallaRen.DocumentAssembly.Engine.Resources.PDF_Icon.png");
            byte[] data = new byte[stream.Length];
            stream.Read(data, 0, data.Length);
            stream.Flush();
            //Convert embedded image to a stream and feed it.
            using (MemoryStream iconImageStream = new MemoryStream(data))
            {
                iconImageStream.Seek(0, SeekOrigin.Begin);
                imagePart.FeedData(iconImageStream);
                iconImageStream.Flush();
            }
            //Add PDF part to embed as an object.
            EmbeddedObjectPart embeddedObjectPart = m_Document.MainDocumentPart.AddEmbeddedObjectPart("application/vnd.openxmlformats-officedocument.oleObject");
            // AddEmbeddedObjectPart is called without an id, so the generated relationship id is
            // replaced with embeddingResId. Markup can then refer to the part under the caller's
            // id.
            m_Document.MainDocumentPart.ChangeIdOfPart(embeddedObjectPart, embeddingResId);
            //Add PDF document stream.
            using (Stream headerStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("RallaRen.DocumentAssembly.Engine.Resources.OleObjectPdfHeader.bin"))
            {
                byte[] holder = new byte[headerStream.Length];
                headerStream.Read(holder, 0, holder.Length);
                headerStream.Flush();
                using (MemoryStream documentStream = new MemoryStream())
                {
                    // The header goes first and the embedded bytes directly after it. The rewind
                    // below is needed because the writes leave the position at the end, and
                    // without it FeedData would copy nothing.
                    documentStream.Write(holder, 0, holder.Length);
                    documentStream.Flush();
                    documentStream.Write(embeddingBytes, 0, embeddingBytes.Length);
                    documentStream.Flush();
                    documentStream.Seek(0, SeekOrigin.Begin);
                    embeddedObjectPart.FeedData(documentStream);
                }
            }
        }

        /// <summary>
        /// Adds an external hyperlink relationship under relId, at most once per id. Only the id is
        /// compared: a second call with the same relId and a different URL keeps the first
        /// relationship and returns.
        /// </summary>
        internal override void AddHyperlinkRel(string hyperlinkUrl, string relId)
        {
            //If relId already added then don't add again.
            if (m_Document.MainDocumentPart.HyperlinkRelationships != null)
            {
                foreach (DocumentFormat.OpenXml.Packaging.HyperlinkRelationship hyperlink in m_Document.MainDocumentPart.HyperlinkRelationships)
                {
                    if(hyperlink.Id == relId)
                    {
                        return;
                    }
                }
            }
            //Add the relationship - 
            if (Uri.IsWellFormedUriString(hyperlinkUrl, UriKind.RelativeOrAbsolute))
            {
                Logger.Debug("[DocXExport] Adding hyperlink: " + hyperlinkUrl);
                // The true argument marks the relationship as external, so the target is stored as
                // the URI instead of a package part.
                m_Document.MainDocumentPart.AddHyperlinkRelationship(new Uri(hyperlinkUrl, UriKind.RelativeOrAbsolute), true, relId);
            }
            else
            {
                Logger.Debug("[DocXExport] Couldn't add hyperlink: " + hyperlinkUrl);
            }
        }

        /// <summary>
        /// Writes an empty table with fixed properties: style TableNormal, thin grey single borders
        /// on every edge and inside line, and left and right cell margins. The table is appended to
        /// the parent and returned so rows can be appended to it.
        /// </summary>
        internal override OpenXmlElement Write(TableObject tableObj, OpenXmlElement parent)
        {
            if(parent is Wp.Paragraph)
            {
                // A table cannot sit inside a paragraph in WordprocessingML, so when given a
                // paragraph the table goes into that paragraph's container instead.
                parent = parent.Parent;
            }
            var element = new Wp.Table();
            parent.Append(element );

            Wp.TableProperties tableProperties1 = new Wp.TableProperties();
            element.Append(tableProperties1);
            Wp.TableStyle tableStyle1 = new Wp.TableStyle() { Val = "TableNormal" };
            tableProperties1.Append(tableStyle1);

            Wp.TableCellMarginDefault tableCellMarginDefault1 = new Wp.TableCellMarginDefault();
            // Dxa units are twentieths of a point, so 20 gives a 1 pt left and right cell margin.
            Wp.TableCellLeftMargin tableCellLeftMargin1 = new Wp.TableCellLeftMargin() { Width = (Int16Value)20, Type = Wp.TableWidthValues.Dxa };
            tableCellMarginDefault1.Append(tableCellLeftMargin1);
            Wp.TableCellRightMargin tableCellRightMargin1 = new Wp.TableCellRightMargin() { Width = (Int16Value)20, Type = Wp.TableWidthValues.Dxa };
            tableCellMarginDefault1.Append(tableCellRightMargin1);
            Wp.TableBorders tableBorders1 = new Wp.TableBorders();
            // Border size is in eighths of a point, so 4 draws a half-point line. Space 0 puts no
            // gap between the border and the content.
            Wp.TopBorder topBorder1 = new Wp.TopBorder() { Val = Wp.BorderValues.Single, Size = (UInt32Value)4U, Space = (UInt32Value)0U, Color = "AAAAAA" };
            tableBorders1.Append(topBorder1);
            Wp.LeftBorder leftBorder1 = new Wp.LeftBorder() { Val = Wp.BorderValues.Single, Size = (UInt32Value)4U, Space = (UInt32Value)0U, Color = "AAAAAA" };
            tableBorders1.Append(leftBorder1);
            Wp.BottomBorder bottomBorder1 = new Wp.BottomBorder() { Val = Wp.BorderValues.Single, Size = (UInt32Value)4U, Space = (UInt32Value)0U, Color = "AAAAAA" };
            tableBorders1.Append(bottomBorder1);
            Wp.RightBorder rightBorder1 = new Wp.RightBorder() { Val = Wp.BorderValues.Single, Size = (UInt32Value)4U, Space = (UInt32Value)0U, Color = "AAAAAA" };
            tableBorders1.Append(rightBorder1);
            Wp.InsideHorizontalBorder insideHorizontalBorder1 = new Wp.InsideHorizontalBorder() { Val = Wp.BorderValues.Single, Size = (UInt32Value)4U, Space = (UInt32Value)0U, Color = "AAAAAA" };
            tableBorders1.Append(insideHorizontalBorder1);
            Wp.InsideVerticalBorder insideVerticalBorder1 = new Wp.InsideVerticalBorder() { Val = Wp.BorderValues.Single, Size = (UInt32Value)4U, Space = (UInt32Value)0U, Color = "AAAAAA" };
            tableBorders1.Append(insideVerticalBorder1);

            // The schema orders table property children with tblBorders before tblCellMar, which
            // is why borders are appended ahead of the cell margin defaults.
            tableProperties1.Append(tableBorders1);
            tableProperties1.Append(tableCellMarginDefault1);

            return element;
        }

        /// <summary>
        /// Appends an empty row to the parent, which is expected to be the table returned above. It
        /// returns the row so cells can be appended to it.
        /// </summary>
        internal override OpenXmlElement Write(TableRowObject tableRowObj, OpenXmlElement parent)
        {
            Wp.TableRow element = new Wp.TableRow();
            parent.Append(element);
            return element;
        }
    }
}
