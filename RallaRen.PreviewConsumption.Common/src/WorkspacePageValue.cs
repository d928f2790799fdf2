/*
 * Holds the seven string fields of a page workspace item and converts them to and from a flat JSON
 * object with JavaScriptSerializer. The string constructor reads each key and leaves any missing
 * or null key as null. GetSerializedValue writes all seven keys, including null ones, so a value
 * read back from its own output has the same fields.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace RallaRen.PreviewConsumption.Common
{
    /// <summary>
    /// The value of a page workspace item: which page of which document, and the snippet cut from
    /// it, if any. Travels as a JSON object in <see cref="WorkspaceObject.value"/>.
    /// </summary>
    public class WorkspacePageValue
    {
        public string documentPath;
        public string docIndex;
        public string title;
        public string pageNumber;
        public string snippetDocumentId;
        public string snippetDocumentUri;
        public string snippetHtml;

        public WorkspacePageValue(string serializedValue)
        {
            // Get also accepts a null dictionary, leaving every field null.
            var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(serializedValue);
            documentPath = Get(values, "documentPath");
            docIndex = Get(values, "docIndex");
            title = Get(values, "title");
            pageNumber = Get(values, "pageNumber");
            snippetDocumentId = Get(values, "snippetDocumentId");
            snippetDocumentUri = Get(values, "snippetDocumentUri");
            snippetHtml = Get(values, "snippetHtml");
        }

        public WorkspacePageValue(string documentPath, string docIndex, string title, string pageNumber,
            string snippetDocumentId, string snippetDocumentUri, string snippetHtml)
        {
            this.documentPath = documentPath;
            this.docIndex = docIndex;
            this.title = title;
            this.pageNumber = pageNumber;
            this.snippetDocumentId = snippetDocumentId;
            this.snippetDocumentUri = snippetDocumentUri;
            this.snippetHtml = snippetHtml;
        }

        public string GetSerializedValue()
        {
            // Serializing a Dictionary<string, string> writes null fields as JSON null, and the
            // constructor turns these back into null.
            return new JavaScriptSerializer().Serialize(new Dictionary<string, string>
            {
                { "documentPath", documentPath }, { "docIndex", docIndex }, { "title", title },
                { "pageNumber", pageNumber }, { "snippetDocumentId", snippetDocumentId },
                { "snippetDocumentUri", snippetDocumentUri }, { "snippetHtml", snippetHtml }
            });
        }

        private static string Get(Dictionary<string, object> values, string key)
        {
            object value;
            // Values that are not strings become their ToString text, so "pageNumber": 3 in the
            // JSON is read as "3".
            return values != null && values.TryGetValue(key, out value) && value != null ? value.ToString() : null;
        }
    }
}
