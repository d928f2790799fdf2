using System;
using System.Collections.Generic;

namespace RallaRen.Library.Entities
{
    /// <summary>
    /// Search properties of one document, as the preview status and rule checks read them.
    /// PreviewStatusValue is -1 when the document carries no preview status.
    /// </summary>
    public class DocumentInformation
    {
        public string Url { get; set; }
        public string Extension { get; set; }
        public DateTime LastModified { get; set; }
        public long FileSize { get; set; }
        public string ContentType { get; set; }
        public int PreviewStatusValue { get; set; } = -1;

        /// <summary>
        /// The properties under the names import rules and filter settings use (size in KB); the
        /// preview status is present only when the document carries one.
        /// </summary>
        public Dictionary<string, object> GetPropertiesDictionary()
        {
            var properties = new Dictionary<string, object>
            {
                { "size", (int)(FileSize / 1024) },
                { "contenttype", ContentType },
                { "extension", Extension },
                { "lastmodifiedtime", LastModified }
            };
            if (PreviewStatusValue != -1)
            {
                properties.Add("PreviewStatusValue", PreviewStatusValue);
            }

            return properties;
        }

        public override string ToString()
        {
            return string.Format("{0} ({1}, {2} bytes, modified {3:u}, preview status {4})", Url, ContentType, FileSize, LastModified, PreviewStatusValue);
        }
    }
}
