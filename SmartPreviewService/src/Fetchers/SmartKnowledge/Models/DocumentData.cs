namespace SmartPreviewService.Fetchers.SmartKnowledge.Models
{
    /// <summary>
    /// A document as the SmartHub answers it: its id (the name the preview gets) and its content.
    /// </summary>
    public class DocumentData
    {
        public string Id { get; set; }

        /// <summary>
        /// The file's bytes (base64 in the JSON answer).
        /// </summary>
        public byte[] Blob { get; set; }
    }
}
