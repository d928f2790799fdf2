// Stand-in for the SPWorks search service application client: the connector framework's document
// service is a host that is not rebuilt. It serves the documents the host has loaded into it.
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using SPWorks.Search.ServiceApp.Services;

namespace SPWorks.Search.ServiceApp.Services
{
    public class StringMetadata
    {
        public IEnumerable<string> Value { get; set; }
    }

    public class MetadataItem
    {
        public string Name { get; set; }

        public object Value { get; set; }

        public StringMetadata AsStringMetadata() => new StringMetadata { Value = new[] { Convert.ToString(Value) } };
    }

    public class DocumentData
    {
        public byte[] filedata { get; set; }

        public string filename { get; set; }

        public string extension { get; set; }

        public List<MetadataItem> Metadata { get; set; } = new List<MetadataItem>();
    }
}

namespace SPWorks.Search.ServiceApp.Client
{
    public class DocumentServiceClient
    {
        /// <summary>The documents the connector service holds, by their spworks:// address.</summary>
        public static Dictionary<string, DocumentData> Documents { get; } = new Dictionary<string, DocumentData>(StringComparer.OrdinalIgnoreCase);

        public DocumentServiceClient(SPServiceContext serviceContext) { }

        public DocumentData GetDocumentData(string documentUri, bool includeContent)
        {
            DocumentData data;
            if (!Documents.TryGetValue(documentUri, out data))
                throw new KeyNotFoundException("The connector service has no document " + documentUri);
            return data;
        }
    }
}
