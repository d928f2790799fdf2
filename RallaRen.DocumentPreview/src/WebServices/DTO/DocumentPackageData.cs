/*
 * Serializable transfer types for a document's preview. A package holds named properties whose
 * RawValue bytes are a serialized PropertyValue, a preview version number, the full-text index as
 * bytes, and the child documents, each with its LuceneDocumentId, page count and metadata. A
 * single page comes back separately as DocumentPageData: deflated page XML plus resource records.
 */
using System;
using System.Collections.Generic;

namespace RallaRen.DocumentPreview.WebServices.DTO
{
    /// <summary>
    /// A document's preview package as the viewer service hands it out: its properties, preview
    /// version, full-text index and the root document with its attachments.
    /// </summary>
    [Serializable]
    public class DocumentPackageData
    {
        public List<PropertyData> Properties { get; set; }
        public PreviewVersionData PreviewVersion { get; set; }
        public byte[] FullTextIndex { get; set; }
        public List<DocumentData> ChildDocuments { get; set; }
    }

    [Serializable]
    public class PreviewVersionData
    {
        public int VersionId { get; set; }
    }

    [Serializable]
    public class PropertyData
    {
        public string Name { get; set; }
        /// <summary>A serialized PropertyValue.</summary>
        public byte[] RawValue { get; set; }
    }

    [Serializable]
    public class DocumentData
    {
        public int LuceneDocumentId { get; set; }
        public int PageCount { get; set; }
        public string Title { get; set; }
        public byte Stemmer { get; set; }
        public List<DocumentMetadata> Metadata { get; set; }
    }

    [Serializable]
    public class DocumentMetadata
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }

    [Serializable]
    public class DocumentPageData
    {
        public int PageNumber { get; set; }
        /// <summary>The page's XML, deflate-compressed.</summary>
        public byte[] PageXml { get; set; }
        /// <summary>
        /// These two lists start empty, so a page with no resources still carries lists that can be
        /// added to without a null check. Properties, ChildDocuments and Metadata start as null
        /// instead.
        /// </summary>
        public List<ResourceData> RequestedResources { get; set; } = new List<ResourceData>();
        public List<string> RequiredResourceIds { get; set; } = new List<string>();
    }

    [Serializable]
    public class ResourceData
    {
        public string ResourceId { get; set; }
        /// <summary>
        /// Type is a bare int; its values are not defined in these types.
        /// </summary>
        public int Type { get; set; }
        public byte[] Data { get; set; }
    }

    [Serializable]
    public class IndexMetadata
    {
        public string IndexUrl { get; set; }
        public RallaRen.Library.DAL.Interface.SearchServiceType ServiceType { get; set; }
    }
}
