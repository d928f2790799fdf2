using System.Collections.Generic;
using RallaRen.CewsFileFilter;

namespace RallaRen.FastProxyService.FileFilters
{
    internal static class FileItemExtensions
    {
        /// <summary>
        /// The document's properties under the names import rules use (size in KB), as
        /// DocumentInformation gives them; the preview status only when the document carries one.
        /// </summary>
        public static Dictionary<string, object> GetPropertiesDictionary(this FileItem item)
        {
            var properties = new Dictionary<string, object>
            {
                { "size", (item.Data?.Length ?? 0) / 1024 },
                { "contenttype", item.ContentType },
                { "extension", item.Extension },
                { "lastmodifiedtime", item.LastModifiedTime }
            };
            if (item.PreviewStatusValue != -1)
                properties.Add("PreviewStatusValue", item.PreviewStatusValue);
            return properties;
        }
    }
}
