/*
 * Reads a whole .eml stream into one string and drives its conversion in a fixed order. Split
 * reads the header fields and cuts the message into typed part objects, ParseObjects and
 * ConvertObjectsToInMemoryDocuments then run each part, and GetInMemoryDocument joins their
 * results. The parts share state through this object: the header fields, the Images map,
 * InfoIsWritten and FirstChildType. InfoIsWritten decides whether the subject and address block
 * becomes a separate leading document here or is placed inside the first HTML part.
 */
using System.Text;
using System;
using System.Collections.Generic;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.LayoutEngine;
using System.IO;
using RallaRen.Converters;
using System.Xml;

namespace RallaRen {
  /// <summary>
  /// Represents an EML-Document. Splits and parses the eml string an converts it to an inMemoryDocument.
  /// </summary>
  class EMLDocument{

    // Infos of the eml file after parsing
    public string Data       = string.Empty;
    public string To         = string.Empty;
    public string From       = string.Empty;
    public string Subject    = string.Empty;
    public string BCC        = string.Empty;
    public string CC         = string.Empty;
    public string Charset
    {                        
        get
        {
            return m_charset;
        }
        set
        {
            m_charset = value;
        }
    }

    // Children of the eml file after splitting
    List<BaseEMLObject>      m_children               = new List<BaseEMLObject>(2);
    /// <summary>
    /// EMLHtml passes this map to EmailHelper.ResolveCIDImages; nothing in this class adds entries
    /// to it.
    /// </summary>
    public Dictionary<String, String> Images          = new Dictionary<String, String>();
    List<EMLAttachment>      m_attachments            = new List<EMLAttachment>(5);

    string                   m_emlString;
    /// <summary>
    /// Position where the next part search starts; Split moves it past each part found and stops
    /// when it equals the text length.
    /// </summary>
    int                      lastContentTypeIndex     = 0;

    /// <summary>
    /// Tells the parts whether the header block has already been produced;
    /// ConvertObjectsToInMemoryDocuments, GetInMemoryDocument and EMLHtml all read or set it.
    /// </summary>
    public bool              InfoIsWritten            = false;
    public Type              FirstChildType           = typeof(Nullable);
    private string           m_charset                = String.Empty;
    private string           m_transferEncoding       = String.Empty;

    /// <summary>
    /// The stream must support Length, and its bytes are decoded as UTF-8 whatever the message
    /// charset is. The first "charset" and "Content-Transfer-Encoding" values found anywhere in the
    /// text become the message-wide values that QuotedPrintableHandle uses. Any failure is wrapped
    /// in UnexpectedErrorException.
    /// </summary>
    public EMLDocument(Stream inputStream)
    {
        try
        {
            Byte[] bytes;
            BinaryReader reader    = new BinaryReader(inputStream);
            bytes                  = reader.ReadBytes((int)reader.BaseStream.Length);
            m_emlString            = Encoding.UTF8.GetString(bytes);
            m_charset              = EMLExtractor.GetAttribute(m_emlString, "charset").ToString();
            m_transferEncoding     = EMLExtractor.GetAttribute(m_emlString, "Content-Transfer-Encoding").ToString();
            // Null characters are removed only after the two attributes are read; Split works on
            // the cleaned text.
            m_emlString            = m_emlString.Replace("\0", "");
        }
        catch (Exception ex)
        {
            throw new UnexpectedErrorException("EML document processing", ex);
        }
    }

        /// <summary>
        /// Extracts all neccessary infos from the eml-file 
        /// Splits the eml file if it is a multipart document
        /// </summary>
    public void Split(SourceDocumentProfile profile)
    {

        // GetEmlBaseInfo returns null for a missing header, so these fields can end up null
        // despite their empty initial values; QuotedPrintableHandle and the later IsNullOrEmpty
        // checks accept that.
        Data    = EMLExtractor.GetEmlBaseInfo(m_emlString, "Date");
        QuotedPrintableHandle(ref Data);
        From    = EMLExtractor.GetEmlBaseInfo(m_emlString, "From");
        QuotedPrintableHandle(ref From);
        To      = EMLExtractor.GetEmlBaseInfo(m_emlString, "To");
        QuotedPrintableHandle(ref To);
        Subject = EMLExtractor.GetEmlBaseInfo(m_emlString, "Subject");
        QuotedPrintableHandle(ref Subject);
        BCC     = EMLExtractor.GetEmlBaseInfo(m_emlString, "BCC");
        QuotedPrintableHandle(ref BCC);
        CC      = EMLExtractor.GetEmlBaseInfo(m_emlString, "Cc");
        QuotedPrintableHandle(ref CC);

        // Each call returns one part's text and the index just past it, which becomes the next
        // start.
        while (lastContentTypeIndex != m_emlString.Length)
        {
            EmlObjectInfo emlObj    = EMLExtractor.GetNextContentTypeData(m_emlString, lastContentTypeIndex);
            if (emlObj == null) break;
            var eml                 = emlObj.textData;
            // A header that is neither multipart nor a known text, image or application type makes
            // GetNextContentTypeData return null, which ends the loop above.
            lastContentTypeIndex    = emlObj.intData;

            // The text is null when no further "Content" line exists; the index is then the text
            // length, so the loop exits.
            if (eml != null)
            {
                var header       = EMLExtractor.ExtractHeader(eml);
                var emlType      = EMLExtractor.GetTypeOfHeader(header);
                Logger.Debug("Found EML part of type " + emlType.ToString());
      
                // Xml parts are dropped, and Rtf and Unknown match no case, so they are dropped
                // too.
                switch (emlType)
                {
                    case ContentType.MIME:
                        m_children.Add(new EMLMime(this, eml));
                        break;
                    case ContentType.Xml:
                        break;
                    case ContentType.Text:
                        m_children.Add(new EMLText(this, eml));
                        break;
                    case ContentType.Html:
                        m_children.Add(new EMLHtml(this, eml));
                        break;
                    case ContentType.Image:
                        m_children.Add(new EMLImage(this, eml));
                        break;
                    case ContentType.Attachment:
                        // The profile may be null; only its attachment flag is touched here.
                        if (profile != null) profile.HasAttachments = true;
                        m_children.Add(new EMLAttachment(this, eml)); 
                        break;
                }
            }
        }
        // Parts are split only after all of them are found and in their found order, so the first
        // one that reaches the base Split sets FirstChildType.
        foreach (BaseEMLObject o in m_children)
            o.Split(profile);
    }

    /// <summary>
    /// Call after Split; each part is parsed in the order it was found.
    /// </summary>
    public void ParseObjects()
    {
        foreach (BaseEMLObject obj in m_children)
            obj.Parse();
    }

    /// <summary>
    /// Converts the eml child objects to fixed documents.
    /// </summary>
    public void ConvertObjectsToInMemoryDocuments(RequestParameters rp)
    {
        // When the message does not start with a text or HTML part, the flag is set before any
        // part converts, so no part renders the header block; GetInMemoryDocument then adds it as
        // its own leading document.
        if (FirstChildType != typeof(EMLText) && FirstChildType != typeof(EMLHtml))
        { 
            InfoIsWritten = true; // We have already created the info in the source doc.
        }

        foreach (BaseEMLObject obj in m_children)
            obj.ConvertToInMemoryDocument(rp);
    }

    /// <summary>
    /// Creates the inMemoryDocument the documentConverter needs.
    /// </summary>
    /// <returns>the resulting document</returns>
    public RallaRen.DocumentConversion.InMemoryOutput.Document GetInMemoryDocument()
    {
        Document resultDocument    = new Document();

        // With a text or HTML first part, the block belongs to that part's output, so the flag the
        // HTML conversion set is cleared to keep the block from being added twice.
        if (FirstChildType == typeof(EMLText) || FirstChildType == typeof(EMLHtml))
        {
            InfoIsWritten = false;
        }

        StringBuilder sb           = new StringBuilder();
        StringBuilder infoSb       = new StringBuilder();
        System.Xml.NameTable table = new NameTable();
        XmlNamespaceManager ns     = new XmlNamespaceManager(table);
        ns.AddNamespace("fixed", GlobalConstants.FixedDocumentNamespace);

        if (InfoIsWritten)
        {
            resultDocument.Append(GetInfoAsInMemoryDocument());
        }

        // Parts are appended in found order; the base AppendToInMemoryDocument skips parts without
        // output.
        foreach (BaseEMLObject obj in m_children)
        {
            obj.AppendToInMemoryDocument(resultDocument);
        }

        WriteAttachmentsToOutput(resultDocument);

        return resultDocument;
    }
    
    /// <summary>
    /// Adds converted attachments to the result's attachment list rather than its body. Entries
    /// without a converted document are skipped, and a missing FileName falls back to Name.
    /// </summary>
    private void WriteAttachmentsToOutput(Document outputDocument)
    {
        if (m_attachments.Count == 0)
            return;

        foreach (EMLAttachment att in m_attachments)
        {
            if (att.InMemoryDocument == null)
            {
                continue;
            }

            att.InMemoryDocument.FileName = string.IsNullOrEmpty(att.FileName) ? att.Name : att.FileName;
            outputDocument.Attachments.Add(att.InMemoryDocument);
        }

        return;
    }

    /// <summary>
    /// Lays out the header block as a word-processing flow document and returns it as a fixed
    /// document.
    /// </summary>
    private Document GetInfoAsInMemoryDocument()
    {
        Stream eMLtext                 = GetInfoAsFlowDocument();
        FlowDocumentProcessor processor = new FlowDocumentProcessor();
        return processor.Convert2FixedDocument(eMLtext, FlowDocumentProcessor.PredefinedProcessingOptions.WordProcessing); ;
    }

    /// <summary>
    /// Builds a flow-document XML stream: a bold subject line with a bottom border, then a
    /// two-column table (widths 50 and 500) with one row for each non-empty field in the order
    /// From, Sent, CC, BCC, To. EMLHtml writes the same layout inline.
    /// </summary>
    private Stream GetInfoAsFlowDocument()
    {
        Stream inputStream = new MemoryStream();

        XmlWriter writer = XmlWriter.Create(inputStream);
        writer.WriteStartElement("document", GlobalConstants.FlowDocumentNamespace);
        writer.WriteAttributeString("suppress-page-breaks", "true");
        writer.WriteStartElement("resources");
        // The font resources are written as raw XML, so they must already be well-formed.
        writer.WriteRaw(ResourcesUtil.DEFAULT_FONT_RESOURCES);
        writer.WriteEndElement();
        writer.WriteStartElement("section");
        writer.WriteAttributeString("file-type", "eml");
        writer.WriteStartElement("para");
        writer.WriteAttributeString("margin-bottom", "12");
        writer.WriteAttributeString("border-bottom-width", "3");
        writer.WriteAttributeString("border-bottom-color", "black");
        writer.WriteStartElement("text");
        writer.WriteAttributeString("font-weight", "bold");
        writer.WriteAttributeString("font-size", "17");
        writer.WriteString(Subject);
        writer.WriteEndElement(); // text
        writer.WriteEndElement(); // para
        
        writer.WriteStartElement("table");
        writer.WriteStartElement("table-column");
        writer.WriteAttributeString("width", Convert.ToString(50));
        writer.WriteEndElement(); //table-column
        writer.WriteStartElement("table-column");
        writer.WriteAttributeString("width", Convert.ToString(500));
        writer.WriteEndElement(); //table-column

        writer.WriteStartElement("table-body");

        if (!string.IsNullOrEmpty(From))
        {
            WriteTableRow(writer, "From: ", From);
        }
        if (!string.IsNullOrEmpty(Data))
        {
            WriteTableRow(writer, "Sent: ", Data);
        }
        if (!string.IsNullOrEmpty(CC))
        {
            WriteTableRow(writer, "CC: ", CC);
        }
        if (!string.IsNullOrEmpty(BCC))
        {
            WriteTableRow(writer, "BCC: ", BCC);
        }
        if (!string.IsNullOrEmpty(To))
        {
            WriteTableRow(writer, "To: ", To);
        }

        writer.WriteEndElement(); // table-body
        writer.WriteEndElement(); // table
        writer.WriteEndElement(); // section
        writer.WriteEndElement(); // document
        // Without the flush, part of the XML could still sit in the writer's buffer when the
        // caller reads the rewound stream.
        writer.Flush();
        inputStream.Seek(0, SeekOrigin.Begin);
        return inputStream;
    }

    /// <summary>
    /// Writes a bold label cell and a plain value cell, both at size 13.3 and without a top border;
    /// EMLHtml also uses this for its header block.
    /// </summary>
    public static void WriteTableRow(XmlWriter textPageWriter, string firstColumnString, string secondColumnString)
    {
        textPageWriter.WriteStartElement("table-row");
        WriteTableCell(textPageWriter, firstColumnString, false, 13.3, true);
        WriteTableCell(textPageWriter, secondColumnString, false, 13.3, false);
        textPageWriter.WriteEndElement();
    }

    /// <summary>
    /// Decodes a header value only when the message-wide encoding is quoted-printable and the value
    /// contains the message-wide charset name (case-sensitive). It strips "=?", "?Q?", "?=" and the
    /// charset name, then decodes the rest. Example with charset "utf-8":
    /// "=?utf-8?Q?Gr=C3=BC=C3=9Fe?=" becomes "Gr=C3=BC=C3=9Fe", which decodes to "Grüße".
    /// </summary>
    private void QuotedPrintableHandle(ref string data)
    {
        if ( ! ( m_transferEncoding.Equals("quoted-printable") && ! string.IsNullOrEmpty(data) )) return;
        if (string.IsNullOrEmpty(m_charset) || !data.Contains(m_charset)) return;
        data = data.Replace("=?", "");
        data = data.Replace("?Q?", "");
        data = data.Replace("?=", "");
        data = data.Replace(m_charset, "");
        data = EMLExtractor.GetQuotedPrintableHandleData(data, m_charset);
    }

    /// <summary>
    /// When borderTop is set, the cell gets a black top border 2.6 wide.
    /// </summary>
    static private void WriteTableCell(XmlWriter textPageWriter, string columnString, bool borderTop, double fontSize, bool isBold)
    {
      textPageWriter.WriteStartElement("table-cell");
      if(borderTop)
      {
        textPageWriter.WriteAttributeString("border-top-width",Convert.ToString(2.6));
        textPageWriter.WriteAttributeString("border-top-color", "000000");
      }
      textPageWriter.WriteAttributeString("align","top");
      textPageWriter.WriteAttributeString("wrap", "true");
      textPageWriter.WriteStartElement("para");
      textPageWriter.WriteStartElement("text");
      textPageWriter.WriteAttributeString("font", "Arial");
      if (isBold) textPageWriter.WriteAttributeString("font-weight", "bold");
      textPageWriter.WriteAttributeString("font-size", fontSize.ToString());
      // Trailing null characters are cut because they are not valid XML characters.
      while (columnString.Length > 0 && columnString[columnString.Length-1] == '\0') {
          columnString = columnString.Substring(0, columnString.Length - 1);
      }
      textPageWriter.WriteString(columnString);
      textPageWriter.WriteEndElement();
      textPageWriter.WriteEndElement();
      textPageWriter.WriteEndElement();
    }

    /// <summary>
    /// An empty text gives an empty para. The text element is written raw so it can carry
    /// xml:space="preserve" and keep its whitespace, and nulls become spaces because XML cannot
    /// hold them.
    /// </summary>
    public static void WriteTextInFlowDocument(string text, XmlWriter xmlWriter)
    {
      xmlWriter.WriteStartElement("para");
      if (text.Length > 0)
      {
        xmlWriter.WriteRaw("<text xml:space=\"preserve\">");
        xmlWriter.WriteString(text.Replace('\0', ' '));
        xmlWriter.WriteRaw("</text>");
      }
      xmlWriter.WriteEndElement();
    }

    /// <summary>
    /// The attachment list only holds what is added through this method.
    /// </summary>
    public void AddAttachment(EMLAttachment attachment)
    {
        m_attachments.Add(attachment);
    }
  }
}
