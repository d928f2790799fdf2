/*
 * Holds the in-memory model of a parsed e-mail message: header strings, a recipient list, body
 * text tagged with its format, and attachments. MessageDoc gathers these, and its recipients are
 * built by separate name and address calls that fill the last entry before starting a new one.
 * AttachObj keeps an attachment's raw bytes in a MemoryStream and can turn them into an in-memory
 * Document through the converter registry, reporting failures instead of throwing. An AttachObj
 * can also carry a nested MessageDoc for an embedded message. GetContent decodes raw property
 * bytes into text.
 */
using System.Collections.Generic;
using System.IO;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;

namespace RallaRen
{
    /// <summary>
    /// Both fields start null, and a null value means "not set yet"; AddRecipientName and
    /// AddRecipientAddress rely on this to decide whether to fill the last entry or append a new
    /// one.
    /// </summary>
    class EmailRecipient
    {
        private string m_DisplayName;
        private string m_SmtpAddress;

        public string DisplayName
        {
            get
            {
                return m_DisplayName;
            }
            set
            {
                m_DisplayName = value;
            }
        }

        public string SmtpAddress
        {
            get
            {
                return m_SmtpAddress;
            }
            set
            {
                m_SmtpAddress = value;
            }
        }
    }

    /// <summary>
    /// Immutable pair of body text and its format; the format selects the RTF, HTML or plain-text
    /// flow converter in ProcessResourcesAndPages.
    /// </summary>
    class MessageDocText
    {
        private string m_text;
        private MessageDocTextFormat m_format;

        public MessageDocText(string text, MessageDocTextFormat format)
        {
            m_text = text;
            m_format = format;
        }

        public string Text
        {
            get { return m_text; }
        }

        internal MessageDocTextFormat Format
        {
            get { return m_format; }
        }
    }

    /// <summary>
    /// The constructor sets Subject, From, Cc, Bcc and Sent to string.Empty, but FromAddress,
    /// OnBehalf and OnBehalfAddress stay null until assigned, and the header writer checks only
    /// those for null. Cc and Bcc must stay non-null because the To loop calls Contains on them.
    /// </summary>
    class MessageDoc
    {
        private string m_fromAddress;
        private string m_onBehalf;
        private string m_onBehalfAddress;
        private string m_subject;
        private MessageDocText m_bodyText;
        private List<AttachObj> m_objects;
        private string m_from;
        private string m_bcc;
        private string m_cc;
        private string m_sent;
        private List<EmailRecipient> m_to;

        public string FromAddress
        {
            get { return m_fromAddress; }
            set { m_fromAddress = value; }
        }

        public string OnBehalfAddress
        {
            get { return m_onBehalfAddress; }
            set { m_onBehalfAddress = value; }
        }

        public string OnBehalf
        {
            get { return m_onBehalf; }
            set { m_onBehalf = value; }
        }

        public string Bcc
        {
            get { return m_bcc; }
            set { m_bcc = value; }
        }

        public string Cc
        {
            get { return m_cc; }
            set { m_cc = value; }
        }

        public string Sent
        {
            get { return m_sent; }
            set { m_sent = value; }
        }

        public string Subject
        {
            get { return m_subject; }
            set { m_subject = value; }
        }

        public MessageDocText BodyText
        {
            get { return m_bodyText; }
            set { m_bodyText = value; }
        }

        /// <summary>
        /// Returns the live list with no setter; entries are added through AddAttachObj.
        /// </summary>
        public List<AttachObj> AttachedObj
        {
            get { return m_objects; }
        }

        public List<EmailRecipient> To
        {
            get { return m_to; }
        }

        public string From
        {
            get { return m_from; }
            set { m_from = value; }
        }

        /// <summary>
        /// Counts every entry in To, including one that so far has only a name or only an address.
        /// </summary>
        public int ReceiversCount
        {
            get { return m_to.Count; }
        }

        public MessageDoc()
        {
            m_subject = string.Empty;
            m_bodyText = null;
            m_from = string.Empty;
            m_bcc = string.Empty;
            m_cc = string.Empty;
            m_sent = string.Empty;
            m_to = new List<EmailRecipient>();
            m_objects = new List<AttachObj>();
        }

        public void AddAttachObj(AttachObj obj)
        {
            m_objects.Add(obj);
        }

        /// <summary>
        /// Sets the name on the last recipient if it has none yet, otherwise appends a new one. For
        /// example, Name "A", Address "a1", Name "B" gives [A/a1] and [B/null]. Two names in a row
        /// give two recipients with no address.
        /// </summary>
        public void AddRecipientName(string name)
        {
            if (m_to.Count == 0 || m_to[m_to.Count - 1].DisplayName != null)
            {
                m_to.Add(new EmailRecipient());
            }

            EmailRecipient recipient = m_to[m_to.Count - 1];
            recipient.DisplayName = name;
            m_to[m_to.Count - 1] = recipient;
        }

        /// <summary>
        /// Mirror of AddRecipientName for the address field, so address-then-name pairs up just as
        /// well as name-then-address.
        /// </summary>
        public void AddRecipientAddress(string address)
        {
            if (m_to.Count == 0 || m_to[m_to.Count - 1].SmtpAddress != null)
            {
                m_to.Add(new EmailRecipient());
            }

            EmailRecipient recipient = m_to[m_to.Count - 1];
            recipient.SmtpAddress = address;
            m_to[m_to.Count - 1] = recipient;
        }

        /// <summary>
        /// With isUnicode the bytes are read as UTF-16 little-endian (Encoding.Unicode), converted
        /// to UTF-8 and then decoded. The resulting string is the same as decoding the UTF-16
        /// directly. Otherwise GlobalConstants.DefaultEncoding decodes them.
        /// </summary>
        public static string GetContent(byte[] bytes, bool isUnicode)
        {
            string resultText = null;
            if (isUnicode)
            {
                byte[] utf8Data = System.Text.Encoding.Convert(System.Text.Encoding.Unicode, System.Text.Encoding.UTF8, bytes);
                resultText = System.Text.Encoding.UTF8.GetString(utf8Data);
            }
            else
            {
                resultText = GlobalConstants.DefaultEncoding.GetString(bytes);
            }
            return resultText;
        }
    }


    /// <summary>
    /// Attachment entry. InMemoryDocument stays null until a conversion succeeds. A non-null
    /// Message marks an embedded message, which the converter renders instead of calling
    /// ConvertToFixedDocument.
    /// </summary>
    class AttachObj
    {
        private string m_name;
        private MemoryStream m_data;
        private string m_cid;

        public Document InMemoryDocument;

        public string CID { get => m_cid; set => m_cid = value; }

        /// <summary>
        /// Independent of CID. Only attachments with HasCid set are offered as inline images, and
        /// CID is consulted only for them.
        /// </summary>
        public bool HasCid { get; set; }

        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public MemoryStream GetAttachObj
        {
            get { return m_data; }
        }

        public string AttachmentFolder { get; private set; }

        public MessageDoc Message { get; set; }

        /// <summary>
        /// Starts with an empty name, an empty stream and no content ID.
        /// </summary>
        public AttachObj(string attachmentFolder)
        {
            m_name = string.Empty;
            m_data = new MemoryStream();
            HasCid = false;
            m_cid = null;
            AttachmentFolder = attachmentFolder;
        }

        /// <summary>
        /// Replaces the stream rather than appending, so only the last call's bytes are kept; the
        /// new stream is positioned at 0, ready for a converter to read.
        /// </summary>
        public void AddContent(byte[] bytes)
        {
            m_data = new MemoryStream(bytes);
        }

        /// <summary>
        /// The attachment's file name decides the input format. Unconvertible formats return early,
        /// leaving InMemoryDocument null so EnumerateAttachments skips them. Any exception is
        /// wrapped in AttachmentFailedException and reported rather than rethrown, so one bad
        /// attachment does not stop the others.
        /// </summary>
        public void ConvertToFixedDocument(RequestParameters rp)
        {
            try
            {
                var embeddedRp = RequestParameters.FromBaseUriAndFileName(rp.BaseUri, m_name);

                Logger.Debug("Found e-mail attachment of type " + embeddedRp.InputFormat.ToString());

                if (!InputFormatProvider.IsConvertible(embeddedRp.InputFormat))
                    return;

                var converter = ConverterManager.Instance.GetConverter(
                    ConverterManager.Instance.ConverterInfoProvider.InputFormatToConverterType(embeddedRp.InputFormat));

                Logger.Debug("Converting e-mail attachment");
                var inmemoryDocument = converter.ConvertToFixedDocument(m_data, embeddedRp, null);
                this.InMemoryDocument = inmemoryDocument;
                this.InMemoryDocument.FileName = m_name;
            }
            catch (System.Exception ex)
            {
                ErrorHandler.ReportError(new AttachmentFailedException(m_name, ex));
            }
            // Runs after success or a reported failure, but not after the early return for
            // unconvertible formats.
            Logger.Debug("Finished converting e-mail attachment");
        }
    }
}
