/*
 * Renders a MessageDoc as fixed-layout XML. The body is first converted to an intermediate flow
 * document according to its format. A new flow document is then assembled with a subject line and
 * a From/To/Sent/CC/BCC table ahead of the body, laid out by FlowDocumentProcessor, and its
 * resources and pages are copied into the caller's writer. Attachments with content IDs supply
 * base64 data to the RTF body converter. Other attachments become separate in-memory documents,
 * embedded messages recursively through the same pipeline, and are afterwards collected into the
 * caller's list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.LayoutEngine;

namespace RallaRen
{
    static class MsgConverterImpl
    {
        /// <summary>
        /// The flow and fixed prefixes must be registered here because ProcessResourcesAndPages
        /// resolves its XPath queries through nsManager. Attachments are converted inside
        /// ProcessResourcesAndPages, so EnumerateAttachments has to run after it or it would find
        /// no documents. attachmentList must be non-null.
        /// </summary>
        public static void WriteFixedDocument(XmlWriter documentWriter, MessageDoc document, RequestParameters rp, ref List<Document> attachmentList)
        {
            var nsManager = new XmlNamespaceManager(new NameTable());
            nsManager.AddNamespace("flow", GlobalConstants.FlowDocumentNamespace);
            nsManager.AddNamespace("fixed", GlobalConstants.FixedDocumentNamespace);

            documentWriter.WriteStartDocument(true);
            documentWriter.WriteStartElement("document", GlobalConstants.FixedDocumentNamespace);

            var settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            ProcessResourcesAndPages(document, documentWriter, rp, nsManager, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment, OmitXmlDeclaration = true });
            EnumerateAttachments(document, attachmentList);

            documentWriter.WriteEndElement();
            documentWriter.WriteEndDocument();
            documentWriter.Flush();
        }

        /// <summary>
        /// Walks depth-first. An embedded message's own document is added before the documents of
        /// its inner attachments, so a host with attachment A and message M containing B yields [A,
        /// M, B].
        /// </summary>
        private static void EnumerateAttachments(MessageDoc document, List<Document> attachmentList)
        {
            foreach (var attachedObj in document.AttachedObj)
            {
                if (attachedObj.InMemoryDocument != null)
                {
                    attachmentList.Add(attachedObj.InMemoryDocument);
                }

                if (attachedObj.Message != null)
                {
                    EnumerateAttachments(attachedObj.Message, attachmentList);
                }
            }
        }

        /// <summary>
        /// A second guard around conversion; ConvertToFixedDocument already reports its own
        /// failures, so this catches only what escapes it.
        /// </summary>
        private static void WriteAttachedObject(AttachObj obj, RequestParameters rp, IXmlNamespaceResolver nsManager)
        {
            try
            {
                obj.ConvertToFixedDocument(rp);
            }
            catch (Exception ex)
            {
                ErrorHandler.ReportError(ex);
            }
        }

        /// <summary>
        /// Runs the full pipeline for an embedded message. The caller uses the returned Document,
        /// built from the laid-out output, and replaces its FileName with the attachment name.
        /// </summary>
        private static Document WriteAttachedMsg(MessageDoc document, RequestParameters rp, IXmlNamespaceResolver nsManager)
        {
            MemoryStream textMemoryStream = new MemoryStream();
            XmlWriterSettings settings = new XmlWriterSettings();
            XmlWriter writer = XmlWriter.Create(textMemoryStream, settings);

            writer.WriteStartElement("document", GlobalConstants.FixedDocumentNamespace);
            writer.WriteAttributeString("file-name", "Attached.msg");
            Document inmemoryDocument = ProcessResourcesAndPages(document, writer, rp, nsManager, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment });

            writer.WriteEndElement();

            return inmemoryDocument;
        }

        /// <summary>
        /// Steps in order: map content IDs to base64, convert the body to a flow document, convert
        /// or skip each attachment, build a flow document with resources, header table and body,
        /// lay it out, then copy resources and pages to documentWriter. Returns the Document built
        /// from the laid-out output.
        /// </summary>
        static Document ProcessResourcesAndPages(MessageDoc document, XmlWriter documentWriter, RequestParameters rp, IXmlNamespaceResolver nsManager, XmlWriterSettings settings)
        {
            MemoryStream metaMemoryStream = new MemoryStream();
            XmlWriter metaWriter = XmlWriter.Create(metaMemoryStream);

            metaWriter.WriteStartElement("document", GlobalConstants.FlowDocumentNamespace);
            
            // Figure out any inline images
            var contentIdToBase64 = new Dictionary<string, string>();

            // Only attachments with HasCid, non-empty data and a non-empty CID are offered. If two
            // share a CID, the first one's data is kept and the later one is only logged.
            foreach (var attachedObj in document.AttachedObj)
            {
                if (attachedObj.HasCid)
                {
                    var base64 = Convert.ToBase64String(attachedObj.GetAttachObj.ToArray());
                    var cidValue = attachedObj.CID;
                    if (!string.IsNullOrEmpty(base64) && !string.IsNullOrEmpty(cidValue))
                    {
                        Logger.Debug($"Adding MSG attachment '{attachedObj.Name}' with CID '{cidValue}' to list of potential inline objects.");
                        if (!contentIdToBase64.ContainsKey(cidValue))
                        {
                            contentIdToBase64.Add(cidValue, base64);
                        }
                        else
                        {
                            Logger.Warn($"Unsupported fault tolerance scenario: Msg attachment '{attachedObj.Name}' has a duplicate CID '{cidValue}' and will not be converted.");
                        }
                    }
                }
            }

            MemoryStream resultMetaMemoryStream = new MemoryStream();
            bool messageHtml = false;
            // A missing body becomes empty plain text, so the writer and the format switch below
            // always have something to process.
            if (document.BodyText == null)
            {
                document.BodyText = new MessageDocText(string.Empty, MessageDocTextFormat.PlainText);
            }

            MemoryStream memoryStreamEmailBodyText = new MemoryStream();
            // The body string is written out with DefaultEncoding and the stream rewound, so each
            // body converter reads it from the start.
            var bodyTestStreamWriter = new StreamWriter(memoryStreamEmailBodyText, GlobalConstants.DefaultEncoding);
            bodyTestStreamWriter.Write(document.BodyText.Text);
            bodyTestStreamWriter.Flush();

            memoryStreamEmailBodyText.Seek(0, SeekOrigin.Begin);
            // messageHtml later chooses the layout options. The HTML branch always sets it, the
            // RTF converter sets it through its out parameter, and plain text leaves it false.
            // Only the RTF path receives the content-ID map.
            switch (document.BodyText.Format)
            {
                case MessageDocTextFormat.RTF:
                    RTFToFlowDocument.ConvertToFlowDocument(memoryStreamEmailBodyText, resultMetaMemoryStream, rp.BaseUri, contentIdToBase64, new List<string>(), out messageHtml);
                    break;
                case MessageDocTextFormat.HTML:
                    HtmlToFlowDocument.ConvertToFlowDocument(memoryStreamEmailBodyText, resultMetaMemoryStream, rp.BaseUri);
                    messageHtml = true;
                    break;
                case MessageDocTextFormat.PlainText:
                    PlainTextToFlowDocument.ConvertToFlowDocument(memoryStreamEmailBodyText, resultMetaMemoryStream);
                    break;
            }

            resultMetaMemoryStream.Seek(0, SeekOrigin.Begin);

            // This loop runs after body conversion so that it sees the map as the RTF converter
            // left it. An attachment with a CID that is no longer a key is treated as already
            // shown inline and is skipped; all others are rendered as separate documents.
            foreach (var attachedObj in document.AttachedObj)
            {
                if (attachedObj.HasCid && !contentIdToBase64.ContainsKey(attachedObj.CID))
                {
                    Logger.Debug($"Skipping msg attachment '{attachedObj.Name}' with CID '{attachedObj.CID}' because it was referenced inline in the host file.");
                }
                else if (attachedObj.Message != null)
                {
                    var inmemoryMessage = WriteAttachedMsg(attachedObj.Message, rp, nsManager);
                    attachedObj.InMemoryDocument = inmemoryMessage;
                    attachedObj.InMemoryDocument.FileName = attachedObj.Name;
                }
                else
                {
                    Logger.Debug($"Writing msg attachment '{attachedObj.Name}' with CID '{attachedObj.CID}' because it's not marked as being referenced inline in the host file (CID might not be a sane value).");
                    WriteAttachedObject(attachedObj, rp, nsManager);
                }
            }

            // Read the temp output in order to use it as meta data

            XPathDocument xPathDocument = new XPathDocument(resultMetaMemoryStream);
            XPathNavigator xPathNavigator = xPathDocument.CreateNavigator();
            XPathNodeIterator iterator = xPathNavigator.Select("/flow:document/flow:resources", nsManager);
            metaWriter.WriteStartElement("resources");

            if (iterator.MoveNext())
            {
                string resourcesNodeContent = iterator.Current.InnerXml;
                metaWriter.WriteRaw(resourcesNodeContent);
            }
            metaWriter.WriteEndElement();

            // The header table is written before the body's section content, so subject and header
            // rows come first in the laid-out output.
            metaWriter.WriteStartElement("section");
            metaWriter.WriteAttributeString("file-type", "docx");
            WriteHeaderInTable(document, metaWriter);

            iterator = xPathNavigator.Select("/flow:document/flow:section", nsManager);
            if (iterator.MoveNext())
            {
                string textContent = iterator.Current.InnerXml;
                metaWriter.WriteRaw(textContent);
            }

            // Closes the section and the flow document root.
            metaWriter.WriteEndElement();
            metaWriter.WriteEndElement();
            metaWriter.Flush();

            // Convert to a fixed document and copy the non-meta nodes to the target
            metaMemoryStream.Seek(0, SeekOrigin.Begin);

            MemoryStream outMemoryStream = new MemoryStream();

            FlowDocumentProcessingOptions options;

            if (messageHtml)
                options = FlowDocumentProcessor.PredefinedProcessingOptions.Html;
            else
                options = FlowDocumentProcessor.PredefinedProcessingOptions.WordProcessing;

            new StreamReader(new MemoryStream(metaMemoryStream.GetBuffer())).ReadToEnd();

            // Reads metaMemoryStream from position 0, which was set by the rewind above.
            new FlowDocumentProcessor().Convert2FixedDocument(metaMemoryStream, outMemoryStream, options);
            outMemoryStream.Seek(0, SeekOrigin.Begin);

            // DocumentBuilder consumes the stream, hence the second rewind before the XPath read.
            var inmemoryDocument = new DocumentBuilder().CreateInMemoryDocument(outMemoryStream);

            // Write the output directly to the target
            outMemoryStream.Seek(0, SeekOrigin.Begin);

            var xpathDocumentOutMemoryStream = new XPathDocument(outMemoryStream);
            var xPathNavigatorOutMemoryStream = xpathDocumentOutMemoryStream.CreateNavigator();

            // Only the first resources element is copied, but every page is. OuterXml keeps the
            // elements themselves, and they are written raw under the caller's root element.
            iterator = xPathNavigatorOutMemoryStream.Select("/fixed:document/fixed:resources", nsManager);
            var strForOutput = new StringBuilder();
            if (iterator.MoveNext())
            {
                strForOutput.Append(iterator.Current.OuterXml);
            }

            iterator = xPathNavigatorOutMemoryStream.Select("/fixed:document/fixed:page", nsManager);
            while (iterator.MoveNext())
            {
                strForOutput.Append(iterator.Current.OuterXml);
            }
            documentWriter.WriteRaw(strForOutput.ToString());

            return inmemoryDocument;
        }

        /// <summary>
        /// Writes a bold 17-point subject paragraph with a bottom border, then a two-column table
        /// with widths 100 and 520 holding the header rows.
        /// </summary>
        static void WriteHeaderInTable(MessageDoc document, XmlWriter textPageWriter)
        {
            textPageWriter.WriteStartElement("para");
            textPageWriter.WriteAttributeString("margin-bottom", "12");
            textPageWriter.WriteAttributeString("border-bottom-width", "3");
            textPageWriter.WriteAttributeString("border-bottom-color", "black");

            textPageWriter.WriteStartElement("text");

            textPageWriter.WriteAttributeString("font-weight", "bold");
            textPageWriter.WriteAttributeString("font-size", "17");
            textPageWriter.WriteString(Utils.Sanitize(document.Subject, InputFormat.Msg, Utils.SanitizeType.Xml));

            textPageWriter.WriteEndElement();

            textPageWriter.WriteEndElement();

            textPageWriter.WriteStartElement("table");

            textPageWriter.WriteStartElement("table-column");
            textPageWriter.WriteAttributeString("width", Convert.ToString(1.0 * 100));
            textPageWriter.WriteEndElement();

            textPageWriter.WriteStartElement("table-column");
            textPageWriter.WriteAttributeString("width", Convert.ToString(1.0 * 520));
            textPageWriter.WriteEndElement();

            textPageWriter.WriteStartElement("table-body");

            // Case-insensitive and unanchored, so IsMatch is true when any part of the value looks
            // like an address. A value without an @ and a dotted domain is left out, and only the
            // display name is shown.
            Regex regexEmail = new Regex(@"[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,4}", RegexOptions.IgnoreCase);

            //From
            string from = document.From;

            // With From "Ann" and a matching FromAddress, the result is "Ann <FromAddress>". If an
            // error occurs it is reported, and the From row is still written with whatever was
            // built so far.
            try
            {
                if (document.FromAddress != null && regexEmail.IsMatch(document.FromAddress))
                {
                    from += " <" + document.FromAddress + ">";
                }

                // The on-behalf part is added only when OnBehalf, FromAddress and a non-empty
                // OnBehalfAddress are present and either the name or the address differs from the
                // sender, so a sender acting for itself is not repeated.
                if (document.OnBehalf != null && document.FromAddress != null && document.OnBehalfAddress != null && document.OnBehalfAddress != string.Empty)
                {
                    if (document.OnBehalf != document.From || document.OnBehalfAddress != document.FromAddress)
                    {
                        from += " on behalf of " + document.OnBehalf;
                        if (regexEmail.IsMatch(document.OnBehalfAddress))
                        {
                            from += " <" + document.OnBehalfAddress + ">";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorHandler.ReportError(new UnexpectedErrorException("Msg header writer", ex));
            }

            WriteTableRow(document, textPageWriter, "From:", Utils.Sanitize(from, InputFormat.Msg, Utils.SanitizeType.Xml), false);

            //To
            var sb = new StringBuilder();
            // prev starts as an empty recipient, not null. A recipient is skipped when its name or
            // address occurs as a substring of Cc or Bcc, and it differs from the previous skipped
            // one in both fields or the previous one was written. For example, with To [X, Y] and
            // both in Cc, X is skipped; Y is also skipped unless it shares X's name or address.
            EmailRecipient prev = new EmailRecipient();

            foreach (EmailRecipient abc in document.To)
            {
                //prevent duplicates
                if (((prev == null) || (abc.SmtpAddress != prev.SmtpAddress && abc.DisplayName != prev.DisplayName)) 
                    && ((abc.DisplayName != null && document.Cc.Contains(abc.DisplayName)) || (abc.SmtpAddress != null && document.Cc.Contains(abc.SmtpAddress)) 
                        || (abc.DisplayName != null && document.Bcc.Contains(abc.DisplayName)) || (abc.SmtpAddress != null && document.Bcc.Contains(abc.SmtpAddress))))
                {
                    prev = abc;
                    continue;
                }
                // After a written recipient prev is null, so the next one can be skipped on a
                // Cc/Bcc match alone.
                prev = null;

                // Each name and each address is followed by two spaces, so parts are separated by
                // spaces only and trailing spaces remain.
                if (abc.DisplayName != null)
                {
                    sb.Append(Utils.Sanitize(abc.DisplayName, InputFormat.Msg, Utils.SanitizeType.Xml));
                    sb.Append("  ");
                }

                if (abc.SmtpAddress != null)
                {
                    sb.Append(Utils.Sanitize(abc.SmtpAddress, InputFormat.Msg, Utils.SanitizeType.Xml));
                    sb.Append("  ");
                }
            }
            WriteTableRow(document, textPageWriter, "To:", sb.ToString(), false);

            //Sent
            WriteTableRow(document, textPageWriter, "Sent:", Utils.Sanitize(document.Sent, InputFormat.Msg, Utils.SanitizeType.Xml), false);

            //CC
            WriteTableRow(document, textPageWriter, "CC:", Utils.Sanitize(document.Cc, InputFormat.Msg, Utils.SanitizeType.Xml), false);

            //BCC
            WriteTableRow(document, textPageWriter, "BCC:", Utils.Sanitize(document.Bcc, InputFormat.Msg, Utils.SanitizeType.Xml), false);

            // Closes table-body and then table.
            textPageWriter.WriteEndElement();
            textPageWriter.WriteEndElement();
        }

        /// <summary>
        /// The label cell is bold and the value cell regular, both at 13.3 points; every call in
        /// this file passes false for borderTop.
        /// </summary>
        static void WriteTableRow(MessageDoc document, XmlWriter textPageWriter, string firstColumnString, string secondColumnString, bool borderTop)
        {
            textPageWriter.WriteStartElement("table-row");

            WriteTableCell(textPageWriter, firstColumnString, borderTop, 13.3, true);
            WriteTableCell(textPageWriter, secondColumnString, borderTop, 13.3, false);

            textPageWriter.WriteEndElement();
        }

        /// <summary>
        /// Emits table-cell containing para containing text in Arial. The top border is added only
        /// when borderTop is set, and cells are top-aligned and wrapping.
        /// </summary>
        static void WriteTableCell(XmlWriter textPageWriter, string columnString, bool borderTop, double fontSize, bool isBold)
        {
            textPageWriter.WriteStartElement("table-cell");

            if (borderTop)
            {
                textPageWriter.WriteAttributeString("border-top-width", Convert.ToString(2.6));
                textPageWriter.WriteAttributeString("border-top-color", "000000");
            }

            textPageWriter.WriteAttributeString("align", "top");
            textPageWriter.WriteAttributeString("wrap", "true");

            textPageWriter.WriteStartElement("para");

            textPageWriter.WriteStartElement("text");
            textPageWriter.WriteAttributeString("font", "Arial");

            if (isBold)
            {
                textPageWriter.WriteAttributeString("font-weight", "bold");
            }
            textPageWriter.WriteAttributeString("font-size", fontSize.ToString());

            textPageWriter.WriteString(columnString);

            textPageWriter.WriteEndElement();

            textPageWriter.WriteEndElement();

            textPageWriter.WriteEndElement();
        }
    }
}
