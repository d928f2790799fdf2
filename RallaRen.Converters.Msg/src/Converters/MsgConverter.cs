/*
 * Turns an MSG input stream into an in-memory fixed document. MsgReader parses the message, and
 * MsgConverterImpl writes it as XML into a MemoryStream. The public override then rewinds that
 * stream, builds a Document from it and adds the attachment documents collected while writing.
 * MsgConverterInfo exposes the converter's Type outside the assembly, since MsgConverter itself is
 * internal.
 */
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using System.Collections.Generic;
using System.Xml;

namespace RallaRen.Converters
{
    public static class MsgConverterInfo
    {
        public readonly static System.Type Type = typeof(MsgConverter);
    }

    internal class MsgConverter : Converter
    {
        private void ConvertToFixedDocument(
            System.IO.Stream inStm,
            System.IO.Stream outStm,
            RequestParameters rp,
            SourceDocumentProfile profile,
            ref List<Document> attachmentList
            )
        {
            // Stack level 0 with an empty attachment folder selects the top-level message; the
            // reader parses nested embedded messages itself.
            MsgReader reader = new MsgReader(inStm, 0, "", profile);

            XmlWriterSettings settings = new XmlWriterSettings();
            MsgConverterImpl.WriteFixedDocument(XmlWriter.Create(outStm, settings), reader.m_msg, rp, ref attachmentList);
        }

        public override Document ConvertToFixedDocument(System.IO.Stream inStm, RequestParameters rp, SourceDocumentProfile profile)
        {
            System.IO.Stream outStm = new System.IO.MemoryStream();
            List<Document> attachments = new List<Document>();
            ConvertToFixedDocument(inStm, outStm, rp, profile, ref attachments);
            // Writing leaves the position at the end, so the stream is rewound before the builder
            // reads the XML from it.
            outStm.Seek(0, System.IO.SeekOrigin.Begin);
            Document doc = new DocumentBuilder().CreateInMemoryDocument(outStm);
            // The attachment documents were gathered through the ref list while the XML was
            // written.
            foreach (var attachment in attachments)
            {
                doc.Attachments.Add(attachment);
            }

            return doc;
        }
    }
}
