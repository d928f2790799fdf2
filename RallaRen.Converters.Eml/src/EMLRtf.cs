/*
 * Renders an RTF body part of an EML message into an in-memory fixed document. Parse cuts the
 * block into its header text and its RTF body, and reads the charset and the transfer encoding
 * from the header. Conversion decodes the body to bytes and then checks the parent document's
 * InfoIsWritten flag. If the message header has already been written by an earlier part, the
 * registered RTF converter is used as is. Otherwise the RTF is converted to a flow document and
 * re-wrapped with the subject and sender table before fixed layout, and the flag is set. The flag
 * is shared by all parts, so the header block appears only once.
 */
using RallaRen.DocumentConversion;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using RallaRen.LayoutEngine;
using RallaRen.DocumentConversion.Output;
using RallaRen.DocumentConversion.InMemoryOutput;

namespace RallaRen
{
    /// <summary>
    /// Class that represents an Rtf part encapsulated in an EML file
    /// </summary>
    internal class EMLRtf : BaseEMLObject
    {
        /// <summary>
        /// Rtf data
        /// </summary>
        private string rtfData;
        /// <summary>
        /// Read from the part header by ExtractRtfAttributes; it names the encoding used to turn
        /// the body string into bytes.
        /// </summary>
        private string charset = string.Empty;
        /// <summary>
        /// Holds the raw Content-Transfer-Encoding value; it is matched loosely and
        /// case-insensitively during conversion.
        /// </summary>
        private string transferEncoding = string.Empty;

        public EMLRtf(EMLDocument parentDoc, string data)
            : base(parentDoc, data)
        {
        }

        public override void Parse()
        {
            // The header text starts at this match; when nothing matches, Index and Length are
            // both 0, so the header starts at the block's beginning.
            Regex regex = new Regex(@"Content-:.*");
            Match match = regex.Match(m_data);

            Regex reg2 = new Regex(@"\r\n\r\n");
            // The first blank line (CRLF CRLF) ends the header; the search starts at the offset
            // equal to the first match's length.
            Match match2 = reg2.Match(m_data, match.Length);

            string headerInfo = m_data.Substring(match.Index, match2.Index - match.Index);

            // Everything after the blank line is the RTF body, still in its transfer encoding.
            rtfData = m_data.Substring(match2.Index + match2.Length);

            ExtractRtfAttributes(headerInfo);
        }

        public override void ConvertToInMemoryDocument(RequestParameters rp)
        {
            // The charset bytes are the default result; base64 replaces them with the decoded
            // body, and quoted-printable decodes them further.
            byte[] rtfBytes = Encoding.GetEncoding(charset).GetBytes(rtfData);
            string encodingName = transferEncoding ?? string.Empty;
            // A substring test, so values with extra text around them, such as "base64 " or
            // "Base64", still select the decoder.
            if (encodingName.IndexOf("base64", System.StringComparison.OrdinalIgnoreCase) >= 0)
                rtfBytes = System.Convert.FromBase64String(rtfData);
            else if (encodingName.IndexOf("quoted-printable", System.StringComparison.OrdinalIgnoreCase) >= 0)
                rtfBytes = DecodeQuotedPrintable(rtfBytes);
            Stream rtfStm = new MemoryStream(rtfBytes);

            // A part after the first one gets no subject or address table, so the plain RTF
            // converter is used.
            if (m_parentDoc.InfoIsWritten)
            {
                // The RTF converter is looked up through the converter manager by input format
                // rather than created directly.
                var rtfConverterType = ConverterManager.Instance.ConverterInfoProvider.InputFormatToConverterType(InputFormat.RTF);
                var converter = ConverterManager.Instance.GetConverter(rtfConverterType);
                m_inMemoryDocument = converter.ConvertToFixedDocument(rtfStm, rp, null);
            }
            else
            {
                Stream outStm = new MemoryStream();
                bool isHtmlRtf;
                // Converts the RTF to flow document XML in outStm and reports whether the RTF
                // wraps HTML content, which later picks the layout options.
                RTFToFlowDocument.ConvertToFlowDocument(rtfStm, outStm, rp.BaseUri, out isHtmlRtf);

                // The stream is rewound so that the XPath document reads from its start rather
                // than from the end of the written data.
                outStm.Seek(0, SeekOrigin.Begin);

                XPathDocument document = new XPathDocument(outStm);
                XPathNavigator navigator = document.CreateNavigator();

                // Rebuilds the flow document with the message header block placed at the start of
                // the first section.
                Stream flowDocumentStream = this.GetFlowDocumentStream(navigator);

                FlowDocumentProcessingOptions flowDocumentProcessingOptions;
                // RTF that came from HTML gets the HTML layout presets; all other RTF gets the
                // word-processing presets.
                if (isHtmlRtf) flowDocumentProcessingOptions = FlowDocumentProcessor.PredefinedProcessingOptions.Html;
                else flowDocumentProcessingOptions = FlowDocumentProcessor.PredefinedProcessingOptions.WordProcessing;

                m_inMemoryDocument = new FlowDocumentProcessor().Convert2FixedDocument(flowDocumentStream, flowDocumentProcessingOptions);

                //Mark that the info of this document has already been written
                m_parentDoc.InfoIsWritten = true;
            }
        }

        /// <summary>
        /// Decodes quoted-printable bytes. "=" followed by LF, or by CRLF, is a soft line break and
        /// is dropped. "=" followed by two hex digits becomes one byte, so "=3D" yields 0x3D. Every
        /// other byte is copied as is.
        /// </summary>
        private static byte[] DecodeQuotedPrintable(byte[] input)
        {
            var output = new MemoryStream();
            for (int i = 0; i < input.Length; i++)
            {
                byte b = input[i];
                // A soft break written with a bare LF: the "=" and the newline are both skipped.
                if (b == (byte)'=' && i + 1 < input.Length && input[i + 1] == (byte)'\n') { i += 1; continue; }
                if (b == (byte)'=' && i + 2 < input.Length && input[i + 1] == (byte)'\r' && input[i + 2] == (byte)'\n') { i += 2; continue; }
                // Both hex digits must exist and be valid; an "=" near the end, or one followed by
                // something else, falls through and is written literally.
                if (b == (byte)'=' && i + 2 < input.Length && System.Uri.IsHexDigit((char)input[i + 1]) && System.Uri.IsHexDigit((char)input[i + 2]))
                {
                    output.WriteByte(System.Convert.ToByte(new string(new[] { (char)input[i + 1], (char)input[i + 2] }), 16));
                    i += 2;
                    continue;
                }
                // Plain bytes, including a lone "=", are copied unchanged.
                output.WriteByte(b);
            }
            return output.ToArray();
        }

        /// <summary>
        /// Copies the converted flow document into a new document element and inserts the subject
        /// and address table into the first section. Raw XML fragments are written straight to the
        /// underlying stream between writer calls. For that reason the writer is always flushed
        /// first, so that its buffered output lands before the raw bytes.
        /// </summary>
        private Stream GetFlowDocumentStream(XPathNavigator flowDocumentNavigator)
        {
            var outStm = new MemoryStream();
            var writer = System.Xml.XmlWriter.Create(outStm);

            // emit XML declaration and prolog
            writer.WriteStartElement("document", GlobalConstants.FlowDocumentNamespace);
            // Writing text closes the pending start tag; without it, the raw bytes would be
            // written inside the unfinished document start tag.
            writer.WriteString(" ");
            writer.Flush();

            // Read the source
            flowDocumentNavigator.MoveToFirstChild(); //Move to flow document first child
            // The first move enters the converted root element, and the second lands on its first
            // child, which is expected to be resources.
            flowDocumentNavigator.MoveToFirstChild(); //Move to resources
            if (flowDocumentNavigator.Name.Equals("resources"))
            {
                // write out resources element
                var resourcesText = flowDocumentNavigator.OuterXml;
                // The resources element is copied verbatim as UTF-8 bytes, bypassing the writer.
                byte[] resBuffer = System.Text.Encoding.UTF8.GetBytes(resourcesText);
                outStm.Write(resBuffer, 0, resBuffer.Length);

                // The section after the resources is rebuilt so that the header block can be
                // placed at its top.
                flowDocumentNavigator.MoveToNext(); //Move to section
                if (flowDocumentNavigator.Name.Equals("section"))
                {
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
                        // The two columns are 50 and 500 wide: one for the labels and one for the
                        // values.
                        writer.WriteAttributeString("width", System.Convert.ToString(50));
                        writer.WriteEndElement();
                        writer.WriteStartElement("table-column");
                        writer.WriteAttributeString("width", System.Convert.ToString(500));
                        writer.WriteEndElement();

                        writer.WriteStartElement("table-body");

                        // Rows are written only for non-empty fields, in this order: From, Sent
                        // (taken from Data), CC, BCC, To.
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

                        // Setting the shared flag here stops later parts of the same message from
                        // repeating the header block.
                        m_parentDoc.InfoIsWritten = true;
                    }

                    // Write Body
                    writer.WriteString(""); // force release of start tag
                    // Closes the pending tag and flushes, so that the original section content
                    // copied next comes after the header block.
                    writer.Flush();

                    // Only the inner content of the original section is copied; its own start tag
                    // is replaced by the one written above.
                    var section = flowDocumentNavigator.InnerXml;
                    byte[] sectBuffer = System.Text.Encoding.UTF8.GetBytes(section);
                    outStm.Write(sectBuffer, 0, sectBuffer.Length);

                    // signal end of section
                    writer.WriteEndElement();
                    writer.Flush();
                }
            }

            //write resources and section
            while (flowDocumentNavigator.MoveToNext())
            {
                // Any siblings after the first section are copied verbatim. If the first child was
                // not resources, this loop copies the remaining siblings instead.
                var buff = flowDocumentNavigator.OuterXml;
                byte[] byteBuffer = System.Text.Encoding.UTF8.GetBytes(buff);
                outStm.Write(byteBuffer, 0, byteBuffer.Length);
            }

            // Closes the document element; the flush pushes the closing tag after all the raw
            // bytes.
            writer.WriteEndElement();
            writer.Flush();

            // Rewound so that the flow document processor reads from the beginning.
            outStm.Seek(0, SeekOrigin.Begin);
            return outStm;
        }

        /// <summary>
        /// Extracts the header attributes.
        /// </summary>
        /// <param name="textAttributes">The header.</param>
        public void ExtractRtfAttributes(string textAttributes)
        {
            // The keys are passed without "=" or ":", unlike the text part's extraction; the
            // results depend on how GetAttribute matches them.
            charset = EMLExtractor.GetAttribute(textAttributes, "charset");
            transferEncoding = EMLExtractor.GetAttribute(textAttributes, "Content-Transfer-Encoding");
        }
    }
}
