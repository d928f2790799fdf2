/*
 * Holds true/false facts about a source document: attachments, OCR and pre-OCR.
 */
namespace RallaRen.DocumentConversion
{
    public class SourceDocumentProfile
    {
        public bool HasAttachments { get; set; }

        public bool IsOCRed { get; set; }
        public bool IsPreOCRed { get; set; }
    }
}
