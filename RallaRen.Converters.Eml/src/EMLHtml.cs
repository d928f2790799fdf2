/*
 * Handles an HTML body part. Parse separates the part header from the body, reads charset and
 * transfer encoding, and decodes quoted-printable or base64 content. ConvertToInMemoryDocument
 * resolves cid image references through the parent's Images map and turns the HTML into a fixed
 * document. If the parent's InfoIsWritten is set, it uses the registered HTML converter directly.
 * Otherwise it builds a flow document with the message header block before the body and sets
 * InfoIsWritten, so the block appears only once.
 */
using System;
using System.IO;
using System.Text;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using System.Text.RegularExpressions;
using RallaRen.Converters;
using System.Xml;
using System.Xml.XPath;

namespace RallaRen {


  class EMLHtml : BaseEMLObject{

    private string htmlData;
    private string charset = string.Empty;
    private string transferEncoding = string.Empty;

    public EMLHtml(EMLDocument parentDoc, string data) : base(parentDoc, data){}

    public override void Parse()
    {
      //Split
      Regex regex = new Regex("Content-:.*");
      Match match = regex.Match(m_data);
      Regex regex2 = new Regex("\r\n\r\n");
      // When the pattern finds nothing, Index and Length are both 0, so the attributes are the
      // text up to the first blank line and the body is everything after it.
      Match match2 = regex2.Match(m_data, match.Length);

      string textAttributes = m_data.Substring(match.Index, match2.Index - match.Index);
      htmlData = m_data.Substring(match2.Index + match2.Length);

      //Extract Attributes
      ExtractTextAttribute(textAttributes);

      //Decode if needed
      QuotedPrintableHandle(charset);
      // Both decodings depend on the same attribute value, so at most one of them runs.
      if (transferEncoding == "base64") ParseBase64();
    }

    /// <summary>
    /// Null characters are removed before decoding, and an unknown charset falls back to the
    /// default encoding. Invalid base64 makes FromBase64String throw.
    /// </summary>
    private void ParseBase64() {
      Byte[] bytes = null;
      string tmp = "";
      tmp = htmlData.Replace("\0", "");
      bytes = System.Convert.FromBase64String(tmp);
      Encoding encoding;
      try {
            encoding = System.Text.Encoding.GetEncoding(charset);
        }
        catch (System.ArgumentException) {
            encoding = GlobalConstants.DefaultEncoding;
        }
      tmp = encoding.GetString(bytes);

      htmlData = tmp;
    }

    public override void ConvertToInMemoryDocument(RequestParameters rp)
    {
      // After the cid references are replaced, the HTML is re-encoded to bytes in the part's
      // charset for the converters, which read a stream.
      htmlData = EmailHelper.ResolveCIDImages(htmlData, m_parentDoc.Images);    
      // This call uses the charset with the same fallback that ParseBase64 has, so an unknown or
      // empty name falls back to the default encoding.
      Encoding htmlEncoding;
      try {
        htmlEncoding = Encoding.GetEncoding(charset);
      }
      catch (System.ArgumentException) {
        htmlEncoding = GlobalConstants.DefaultEncoding;
      }
      Stream inputStream                    = new MemoryStream(htmlEncoding.GetBytes(htmlData));
      if (m_parentDoc.InfoIsWritten) //Prevent the writing of the Infos in textpage
      {
        // The header block already exists elsewhere, so the registered HTML converter builds the
        // fixed document without it.
        Type converterType            = ConverterManager.Instance.ConverterInfoProvider.InputFormatToConverterType(InputFormat.html);
        Converter htmlExtractor       = ConverterManager.Instance.GetConverter(converterType);
        m_inMemoryDocument     = htmlExtractor.ConvertToFixedDocument(inputStream, rp, null);
      }
      else {
        // The HTML becomes a flow document whose top-level children are copied into a new
        // document. A leading "resources" element is copied whole, and a following "section" is
        // replaced by a new "eml" section that starts with the header block and then holds the old
        // section's content.
        Stream flowDoc                        = new MemoryStream();
        HtmlToFlowDocument.ConvertToFlowDocument(inputStream, flowDoc, rp.BaseUri);
        flowDoc.Seek(0, SeekOrigin.Begin);
        XPathDocument xPDoc                   = new XPathDocument(flowDoc);
        XPathNavigator navigator              = xPDoc.CreateNavigator();
        Stream resultFlowDocument             = new MemoryStream();
        XmlWriter writer                      = XmlWriter.Create(resultFlowDocument);
        writer.WriteStartElement("document", GlobalConstants.FlowDocumentNamespace);
        // Writing a space closes the start tag, and the flush puts it in the stream before raw
        // bytes are written after it.
        writer.WriteString(" ");
        writer.Flush();

        // Moves from the root to the document element, then to its first child.
        navigator.MoveToFirstChild();
        bool pending = navigator.MoveToFirstChild();

        if (pending && navigator.Name.Equals("resources"))
        {
          string resources                    = navigator.OuterXml;
          Byte[] rBytes                       = Encoding.UTF8.GetBytes(resources);
          resultFlowDocument.Write(rBytes, 0, rBytes.Length);
          pending = navigator.MoveToNext();
          if (pending && navigator.Name.Equals("section"))
          {
            writer.WriteStartElement("section");
            writer.WriteAttributeString("file-type", "eml");
            if (!m_parentDoc.InfoIsWritten)
            {
              writer.WriteStartElement("para");
              writer.WriteAttributeString("margin-bottom", "12");
              writer.WriteAttributeString("border-bottom-width", "3");
              writer.WriteAttributeString("border-bottom-color", "black");
              writer.WriteStartElement("text");
              writer.WriteAttributeString("font-weight", "bold");
              writer.WriteAttributeString("font-size", "17");
              writer.WriteString(m_parentDoc.Subject);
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

              if (!string.IsNullOrEmpty(m_parentDoc.From))
              {
                EMLDocument.WriteTableRow(writer, "From: ", m_parentDoc.From);
              }
              if (!string.IsNullOrEmpty(m_parentDoc.Data))
              {
                EMLDocument.WriteTableRow(writer, "Sent: ", m_parentDoc.Data);
              }
              if (!string.IsNullOrEmpty(m_parentDoc.CC))
              {
                EMLDocument.WriteTableRow(writer, "CC: ", m_parentDoc.CC);
              }
              if (!string.IsNullOrEmpty(m_parentDoc.BCC))
              {
                EMLDocument.WriteTableRow(writer, "BCC: ", m_parentDoc.BCC);
              }
              if (!string.IsNullOrEmpty(m_parentDoc.To))
              {
                EMLDocument.WriteTableRow(writer, "To: ", m_parentDoc.To);
              }
              writer.WriteEndElement(); // table-body
              writer.WriteEndElement(); // table
              m_parentDoc.InfoIsWritten = true;
            }
            // The empty string closes the section start tag, and the flush places the header block
            // ahead of the raw section content.
            writer.WriteString("");
            writer.Flush();
            // InnerXml copies only the old section's children, not its attributes.
            string page = navigator.InnerXml;
            Byte[] pBytes = Encoding.UTF8.GetBytes(page);
            resultFlowDocument.Write(pBytes, 0, pBytes.Length);
            writer.WriteEndElement(); // section
            writer.Flush();
            // Cleared so the section is not copied a second time below.
            pending = false;
          }

        }
        // If the first child was not "resources", or the node after it was not a "section", that
        // node is copied whole here.
        if (pending) {
          Byte[] cBytes                 = Encoding.UTF8.GetBytes(navigator.OuterXml);
          resultFlowDocument.Write(cBytes, 0, cBytes.Length);
        }
        // All remaining siblings follow unchanged.
        while (navigator.MoveToNext()) {
          string outerXML               = navigator.OuterXml;
          Byte[] pBytes                 = Encoding.UTF8.GetBytes(outerXML);
          resultFlowDocument.Write(pBytes, 0, pBytes.Length);
        }

        writer.WriteEndElement(); // document
        writer.Flush();
        resultFlowDocument.Seek(0, SeekOrigin.Begin);
        
        FlowDocumentProcessor processor = new FlowDocumentProcessor();
        m_inMemoryDocument = processor.Convert2FixedDocument(resultFlowDocument, FlowDocumentProcessor.PredefinedProcessingOptions.Html); 
        // Set after conversion so later HTML parts take the direct converter and no second header
        // block is made.
        m_parentDoc.InfoIsWritten = true;
      }
      
    }

    public void ExtractTextAttribute(string textAttributes)
    {
      charset = EMLExtractor.GetAttribute(textAttributes, "charset");
      transferEncoding = EMLExtractor.GetAttribute(textAttributes, "Content-Transfer-Encoding");
    }

    /// <summary>
    /// Decodes the whole body only when the transfer encoding is exactly "quoted-printable"
    /// (case-sensitive).
    /// </summary>
    private void QuotedPrintableHandle(string charset)
    {
      if (!transferEncoding.Equals("quoted-printable")) return;
      htmlData = EMLExtractor.GetQuotedPrintableHandleData(htmlData, charset);
    }
  }
}
