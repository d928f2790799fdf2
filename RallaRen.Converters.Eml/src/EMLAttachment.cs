/*
 * Parses one MIME attachment part of an e-mail and converts its content into an in-memory
 * document. Parse splits the raw text at the first Content-Type header and the blank line after
 * it, reads the header attributes, then decodes the body according to its transfer encoding.
 * ConvertToInMemoryDocument depends on the charset, filename and decoded data that Parse sets, so
 * Parse must run first. Conversion errors are reported rather than thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.Output;


namespace RallaRen
{
    class EMLAttachment : BaseEMLObject
    {
        private string attachmentData;
        private string filename = String.Empty;
        private string content_transfer_encoding = String.Empty;
        private string name = String.Empty;
        private string content_disposition = String.Empty;
        private string charset = String.Empty;
        private byte[] attachmentBytes;

        public EMLAttachment(EMLDocument parentDoc,string data)
            :base(parentDoc,data)
        {
        }

        public override void Parse()
        {
            Regex REMailHeaderFSep = new Regex("Content-Type:.*");
            Match FMailHeaderFSMatch = REMailHeaderFSep.Match(this.m_data);
            Regex REMailHeaderLSep = new Regex("\r\n\r\n");
            Match FMailHeaderLSMatch = REMailHeaderLSep.Match(this.m_data, FMailHeaderFSMatch.Length);
            // Headers run from the Content-Type match up to the blank line, and the body is
            // everything after it; for example "Content-Type: x\r\nA: b\r\n\r\nDATA" yields
            // headers "Content-Type: x\r\nA: b" and body "DATA".
            string textAttributes = m_data.Substring(FMailHeaderFSMatch.Index, FMailHeaderLSMatch.Index - FMailHeaderFSMatch.Index);
            attachmentData = m_data.Substring(FMailHeaderLSMatch.Index + FMailHeaderLSMatch.Length);
            this.ExtractAttachmentAttribute(textAttributes);
            // This must run before decoding, because both branches below use the charset it fills
            // in.
            this.ExtractTextAttribute(textAttributes);

            // Any other transfer encoding leaves the body text as is and attachmentBytes null.
            switch (content_transfer_encoding)
            {
                case "base64":
                    Encoding encoding = Encoding.GetEncoding(this.charset);
                    byte[] decbuffer = Convert.FromBase64String(attachmentData);
                    attachmentData = encoding.GetString(decbuffer);
                    // The raw bytes are kept so conversion can use them directly instead of
                    // re-encoding the charset-decoded text.
                    attachmentBytes = decbuffer;
                    break;
                case "quoted-printable":
                    attachmentData = EMLExtractor.GetQuotedPrintableHandleData(this.attachmentData,this.charset);
                    break;
            }
        }

        /// <summary>
        /// The attachment is only registered with its parent document here; no content is written
        /// to the given document.
        /// </summary>
        public override void AppendToInMemoryDocument(DocumentConversion.InMemoryOutput.Document document)
        {
            this.m_parentDoc.AddAttachment(this);
        }

        public override void ConvertToInMemoryDocument(RequestParameters rp)
        {                                    
            rp.SetInputFormat(filename);
            // The filename decides the format first, and the name attribute is used only when that
            // format is indefinite.
            if (InputFormatProvider.IsIndefinite(rp.InputFormat))
                rp.SetInputFormat(name);
            Logger.Debug("Found e-mail attachment of type " + rp.InputFormat.ToString());
            if (!InputFormatProvider.IsConvertible(rp.InputFormat))
                return;
            
            Stream stream = null;            
            // Decoded base64 bytes are used when present; otherwise the text is encoded back to
            // bytes with the part's charset.
            stream = new MemoryStream(this.attachmentBytes ?? Encoding.GetEncoding(this.charset).GetBytes(this.attachmentData));
            Converter converter = ConverterManager.Instance.GetConverter(ConverterManager.Instance.ConverterInfoProvider.InputFormatToConverterType(rp.InputFormat));            
            Logger.Debug("Converting e-mail attachment");
            try
            {
                 // The converter gets its own parameters, built from the base URI and the
                 // attachment's filename.
                 RequestParameters rp2 = RequestParameters.FromBaseUriAndFileName(rp.BaseUri, this.filename);
                this.m_inMemoryDocument = converter.ConvertToFixedDocument(stream, rp2, null);
            }
            catch (Exception e)
            {
                // The failure is wrapped with the filename and reported, and m_inMemoryDocument
                // keeps its previous value.
                ErrorHandler.ReportError(new AttachmentFailedException(this.filename, e));
            }
            Logger.Debug("Finished converting e-mail attachment");
        }
        
        private void ExtractAttachmentAttribute(string textAttributes)
        {            
            filename = EMLExtractor.GetAttribute(textAttributes, "filename=");
            name = EMLExtractor.GetAttribute(textAttributes, "name=");
            content_transfer_encoding = EMLExtractor.GetAttribute(textAttributes, "Content-Transfer-Encoding:");
            content_disposition = EMLExtractor.GetAttribute(textAttributes, "Content-Disposition:");
            string content_typeAttr = EMLExtractor.GetAttribute(textAttributes, "Content-Type:");
        }

        public string FileName
        {
            get
            {
                return this.filename;
            }
        }

        public string Name
        {
            get
            {
                return this.name;
            }
        }

       public void ExtractTextAttribute(string textAttributes)
        {            
            // When no charset attribute is found, the default encoding's body name is used, so the
            // Encoding.GetEncoding calls always get a name.
            charset = EMLExtractor.GetAttribute(textAttributes, "charset");
            if (charset == String.Empty)
                charset = GlobalConstants.DefaultEncoding.BodyName;
         }
    }
}
