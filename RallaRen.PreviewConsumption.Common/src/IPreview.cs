using RallaRen.DocumentConversion.InMemoryOutput;

namespace RallaRen.PreviewConsumption.Common
{
    /// <summary>Hands out the preview of a document (docIndex 1 is the document, higher ones its attachments).</summary>
    public interface IPreviewProvider
    {
        IPreview GetPreviewForDocument(string documentId, int docIndex);
    }

    /// <summary>One document's preview: pages, text, metadata, properties and attachments.</summary>
    public interface IPreview
    {
        Page GetPage(int pageIndex);
        Metadata GetMetadata(string metadataKey);
        /// <summary>Named properties: FileName, StemmerMapping, FullTextIndex, Parent, AttachmentCount, PageCount, Attachments.</summary>
        object GetProperty(string propertyName);
        IPreview GetAttachment(int index);
        string GetPageText(int pageIndex);
        byte[] GetPageThumbnail(int pageIndex);
        void SetPageThumbnail(int pageIndex, byte[] thumbnail);
    }

    /// <summary>Caches page resources (images, CSS) per document.</summary>
    public interface IResourceCache
    {
        void CacheResource(string documentKey, string resourceName, byte[] resourceBytes);
        System.Collections.Generic.Dictionary<string, byte[]> GetExistingResources(string documentKey);
        System.DateTime? GetLastModifiedTime(string documentKey, string resourceName);
        byte[] TryGetResource(string documentKey, string resourceName);
    }

    /// <summary>An attachment of a preview: its content and the index of its parent document.</summary>
    public class Attachment
    {
        public Attachment(Document document, int parent)
        {
            Document = document;
            Parent = parent;
        }

        public Document Document { get; private set; }
        public int Parent { get; private set; }
    }
}
