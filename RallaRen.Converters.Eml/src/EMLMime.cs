/*
 * Splits a multipart MIME block into typed child parts by its boundary marker, then recurses into
 * each child. Parsing, conversion and appending to the output document are passed on to the
 * children in the order they were found. When the part is multipart/alternative and an HTML body
 * appears, the plain-text siblings found before it are dropped, so that only the HTML version is
 * rendered. Splitting must run before the other calls, because they only see the children that
 * Split has added.
 */
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.Output;
using System.Text.RegularExpressions;
using RallaRen.LayoutEngine;
using RallaRen.DocumentConversion.InMemoryOutput;

namespace RallaRen
{
    internal enum MimeType
    {
        Mixed,
        Alternative
    }

    internal class EMLMime : BaseEMLObject
    {
        /// <summary>
        /// Stays Mixed unless the Content-Type header mentions "alternative"; only the HTML case in
        /// Split reads it.
        /// </summary>
        private MimeType mimeType = MimeType.Mixed;

        public EMLMime(EMLDocument parentDoc, string data)
            : base(parentDoc, data)
        {
        }

        /// <summary>
        /// Parses this instance.
        /// </summary>
        public override void Parse()
        {
            // Each child parses its own block; a nested EMLMime recurses further down.
            foreach (BaseEMLObject child in m_children)
            {
                child.Parse();
            }
        }

        public override void ConvertToInMemoryDocument(RequestParameters rp)
        {
            foreach (BaseEMLObject child in m_children)
                child.ConvertToInMemoryDocument(rp);
        }

        /// <summary>
        /// Splits this instance into the corresponding parts.
        /// </summary>
        public override void Split(SourceDocumentProfile profile)
        {
            // The header is the part of this block that comes before the parts; the boundary and
            // the multipart subtype are both read from it.
            string header = EMLExtractor.ExtractHeader(m_data);
            string mimeValue = EMLExtractor.GetAttribute(header, "Content-Type:");

            // With no header there is no boundary to split on, so no children are added and later
            // calls do nothing.
            if (string.IsNullOrEmpty(header))
                return;

            // The check is case-insensitive and matches anywhere in the value, so
            // "multipart/alternative" and "Alternative" both count.
            if (mimeValue.IndexOf("alternative", System.StringComparison.OrdinalIgnoreCase) != -1)
                mimeType = MimeType.Alternative;

            string boundary = string.Empty;
            int start = -1;
            int end = -1;
            // For a quoted value such as boundary="abc", start points just past the opening quote
            // and end at the next quote, giving "abc".
            if (header.IndexOf("boundary=\"") != -1)
            {
                start = header.IndexOf("boundary=\"") + "boundary=\"".Length;
                end = header.IndexOf("\"", start);
            }
            else //RFC 1521. Grammar without quotation marks
            {
                // For an unquoted value the boundary runs to the end of the line, or to the end of
                // the header if no CRLF follows.
                start = header.IndexOf("boundary=") + "boundary=".Length;
                end = header.IndexOf("\r\n", start) != -1 ? header.IndexOf("\r\n", start) : header.Length;
            }
            boundary = header.Substring(start, end - start);

            // We will see one block for each boundary
            Regex regexBoundary = new Regex("--" + Regex.Escape(boundary), RegexOptions.Multiline);
            // Each "--boundary" occurrence is one match; the closing "--boundary--" also matches
            // its prefix, so it ends the last real part.
            MatchCollection blocks = regexBoundary.Matches(m_data);

            if (blocks.Count > 0)
            {
                // N matches give N-1 blocks: each block is the text between the end of one marker
                // and the start of the next. Text before the first marker and after the last
                // marker is ignored.
                for (int i = 1; i < blocks.Count; i++)
                {
                    // Example: markers at index 10 and index 40, each 5 characters long, give
                    // Substring(15, 25), covering the characters from 15 up to 39.
                    string block = m_data.Substring(blocks[i - 1].Index + blocks[i - 1].Length, blocks[i].Index - blocks[i - 1].Index - blocks[i - 1].Length);
                    string blockHeader = EMLExtractor.ExtractHeader(block);
                    ContentType contentType = EMLExtractor.GetTypeOfHeader(blockHeader);
                    Logger.Debug("Found EML part of type " + contentType.ToString());
                    switch (contentType)
                    {
                        case ContentType.Image:
                            m_children.Add(new EMLImage(m_parentDoc, block));
                            break;
                        case ContentType.Text:
                            m_children.Add(new EMLText(m_parentDoc, block));
                            break;
                        case ContentType.Html:
                            // Only text children added before this HTML part are removed; a text
                            // part that comes after it is still added.
                            if (mimeType == MimeType.Alternative)
                            {
                                //We don't highlight Text content when there is HTML content.
                                m_children.RemoveAll(m => m is EMLText);
                            }
                            m_children.Add(new EMLHtml(m_parentDoc, block));
                            break;
                        case ContentType.Rtf:
                            m_children.Add(new EMLRtf(m_parentDoc, block));
                            break;
                        case ContentType.MIME:
                            m_children.Add(new EMLMime(m_parentDoc, block));
                            break;
                        case ContentType.Attachment:
                            // Flags the caller's profile so it knows that the message carries
                            // attachments; a null profile is allowed.
                            if (profile != null)
                                profile.HasAttachments = true;
                            m_children.Add(new EMLAttachment(m_parentDoc, block)); break;
                    }
                }
            }

            // Children are split after all of them have been collected, so nested multiparts find
            // their own parts only after this level is complete.
            foreach (BaseEMLObject child in m_children)
                child.Split(profile);
        }

        public override void AppendToInMemoryDocument(DocumentConversion.InMemoryOutput.Document document)
        {
            foreach (BaseEMLObject child in m_children)
                child.AppendToInMemoryDocument(document);
        }

    }
}
