/*
 * Renders a plain-text body part of an EML message into an in-memory fixed document. Parse
 * separates the header from the body, reads the charset, format and transfer encoding, and decodes
 * the body to a string. Conversion writes a flow document with default font resources. The message
 * subject and sender table are written only if the parent's shared InfoIsWritten flag is still
 * unset; the flag is then set. Each body line follows as a paragraph, and the result is laid out
 * with the word-processing presets.
 */
using RallaRen.DocumentConversion;
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using RallaRen.LayoutEngine;
using RallaRen.DocumentConversion.InMemoryOutput;

namespace RallaRen
{
    /// <summary>
    /// Class that represents a text part encapsulated in an EML file
    /// </summary>
    internal class EMLText : BaseEMLObject
    {
        /// <summary>
        /// Holds the body, first in its transfer encoding and then, after DecodeTextData, as
        /// decoded text.
        /// </summary>
        private string textData;
        /// <summary>
        /// Read from the header but not used by the conversion shown here.
        /// </summary>
        private string format = string.Empty;
        private string charset = string.Empty;
        /// <summary>
        /// Compared exactly in DecodeTextData, so its case and spacing decide which decoding runs.
        /// </summary>
        private string transferEncoding = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="EMLText"/> class.
        /// </summary>
        /// <param name="data">The data.</param>
        public EMLText(EMLDocument parentDoc, string data)
            : base(parentDoc, data)
        {
        }

        /// <summary>
        /// Parses this instance to extract the attributes and the data.
        /// </summary>
        public override void Parse()
        {
            // The header text starts at this match; when nothing matches, both Index and Length
            // are 0.
            Regex regex = new Regex(@"Content-:.*");
            Match match = regex.Match(m_data);

            Regex reg2 = new Regex(@"\r\n\r\n");
            // The first CRLF CRLF ends the header; the search starts at the offset equal to the
            // match's length.
            Match match2 = reg2.Match(m_data, match.Length);

            string headerInfo = m_data.Substring(match.Index, match2.Index - match.Index);

            // The body is everything after that blank line.
            textData = m_data.Substring(match2.Index + match2.Length);

            ExtractTextAttributes(headerInfo);

            // Decoding must follow attribute extraction, because it depends on the transfer
            // encoding and the charset just read.
            DecodeTextData();
        }

        public override void ConvertToInMemoryDocument(RequestParameters rp)
        {
            Stream flowDocumentStream = GetFlowDocumentStream();

            FlowDocumentProcessor docProcessor = new FlowDocumentProcessor();
            // Text parts always use the word-processing layout presets.
            m_inMemoryDocument = docProcessor.Convert2FixedDocument(flowDocumentStream,
                FlowDocumentProcessor.PredefinedProcessingOptions.WordProcessing);
        }

        private Stream GetFlowDocumentStream()
        {
            var outStm = new MemoryStream();
            var writer = System.Xml.XmlWriter.Create(outStm);

            // emit XML declaration and prolog
            writer.WriteStartElement("document", GlobalConstants.FlowDocumentNamespace);
            writer.WriteStartElement("resources");
            // Unlike the RTF path, which copies the resources produced by its converter, plain
            // text gets the default font resources inserted raw.
            writer.WriteRaw(ResourcesUtil.DEFAULT_FONT_RESOURCES);
            writer.WriteEndElement(); //resources

            // emit section start tag, copy output attributes,
            writer.WriteStartElement("section");
            // Marks the section as coming from an EML message.
            writer.WriteAttributeString("file-type", "eml");
            //Write info only once!!
            if (!m_parentDoc.InfoIsWritten)
            {
                // write subject in bold
                writer.WriteStartElement("para");
                writer.WriteAttributeString("margin-bottom", "12");
                writer.WriteAttributeString("border-bottom-width", "3");
                writer.WriteAttributeString("border-bottom-color", "black");

                writer.WriteStartElement("text");
                writer.WriteAttributeString("font-weight", "bold");
                writer.WriteAttributeString("font-size", "17");
                writer.WriteString(m_parentDoc.Subject);
                writer.WriteEndElement();
                writer.WriteEndElement();

                // write info table
                writer.WriteStartElement("table");
                writer.WriteStartElement("table-column");
                // The two columns are 50 and 500 wide: one for the labels and one for the values.
                writer.WriteAttributeString("width", System.Convert.ToString(50));
                writer.WriteEndElement();
                writer.WriteStartElement("table-column");
                writer.WriteAttributeString("width", System.Convert.ToString(500));
                writer.WriteEndElement();

                writer.WriteStartElement("table-body");

                // Rows are written only for non-empty fields, in this order: From, Sent (taken
                // from Data), CC, BCC, To.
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

                writer.WriteEndElement(); //table-body

                writer.WriteEndElement(); //table

                // The flag is shared with the other parts of the message, so only the first part
                // that renders writes the header block.
                m_parentDoc.InfoIsWritten = true;
            }
           

            // Lines are split on CR, LF or CRLF; for example, "a\r\n\r\nb" gives "a", "" and "b",
            // and the empty line is still written.
            StringReader strReader = new StringReader(textData);
            while (strReader.Peek() != -1)
            {
                string textLine = strReader.ReadLine();
                // Each line becomes its own flow content, so the line breaks of the original text
                // are kept.
                EMLDocument.WriteTextInFlowDocument(textLine, writer);
            }

            // Both elements are closed before the flush, so the stream holds a complete document
            // when it is rewound.
            writer.WriteEndElement(); //section 
            writer.WriteEndElement(); //Document
            writer.Flush();

            outStm.Seek(0, SeekOrigin.Begin);
            return outStm;
        }

        /// <summary>
        /// Extracts the header attributes.
        /// </summary>
        /// <param name="textAttributes">The header.</param>
        private void ExtractTextAttributes(string textAttributes)
        {
            // The keys include their "=" or ":" separators when passed to GetAttribute.
            charset = EMLExtractor.GetAttribute(textAttributes, "charset=");
            format = EMLExtractor.GetAttribute(textAttributes, "format=");
            transferEncoding = EMLExtractor.GetAttribute(textAttributes, "Content-Transfer-Encoding:");
        }

        private void QuotedPrintableHandle(string charset)
        {
            if (!transferEncoding.Equals("quoted-printable"))
                return;

            textData = EMLExtractor.GetQuotedPrintableHandleData(textData, this.charset);
        }

        private void DecodeTextData()
        {
            // The match is exact and case-sensitive; any other value, including an empty one,
            // leaves the body as it is.
            switch (transferEncoding)
            {
                case "quoted-printable":
                    textData = EMLExtractor.GetQuotedPrintableHandleData(textData, charset);
                    break;
                case "base64":
                    // Base64 is decoded to bytes first and then read as characters in the part's
                    // charset.
                    byte[] bytes = Convert.FromBase64String(textData);
                    Encoding enc = GlobalConstants.DefaultEncoding;
                    // An empty charset, or one that Encoding.GetEncoding rejects, falls back to
                    // the default encoding.
                    if (!string.IsNullOrEmpty(charset))
                    {
                        try
                        {
                            enc = Encoding.GetEncoding(charset);
                        }
                        catch
                        {
                            enc = GlobalConstants.DefaultEncoding;
                        }
                    }
                    textData = new string(enc.GetChars(bytes, 0, bytes.Length));
                    break;
                // 7bit and 8bit bodies are already plain text, so they need no decoding.
                case "7bit":
                case "8bit":
                    break;
            }

            // The UTF-8 byte-order mark (EF BB BF), read as three separate characters, is stripped
            // from the start of the decoded text so that it does not show as visible characters.
            if (textData.Length >= 3 &&
                textData[0] == int.Parse("EF", NumberStyles.HexNumber) &&
                textData[1] == int.Parse("BB", NumberStyles.HexNumber) &&
                textData[2] == int.Parse("BF", NumberStyles.HexNumber))
            {
                textData = textData.Remove(0, 3);
            }
        }
    }
}
