/*
 * A Json.NET model of file metadata, with each property bound to its snake_case JSON name. Size
 * and NumVersions are ints, so they hold values up to Int32.MaxValue.
 */
using Newtonsoft.Json;

namespace SmartPreviewService.Fetchers.Egynte.Models
{
    public class EgnyteFileDetails
    {
        /// <summary>
        /// Kept as the raw JSON string; no date parsing is done here.
        /// </summary>
        [JsonProperty("uploaded")]
        public string Uploaded { get; set; }

        [JsonProperty("checksum")]
        public string Checksum { get; set; }

        [JsonProperty("size")]
        public int Size { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("locked")]
        public bool Locked { get; set; }

        [JsonProperty("group_id")]
        public string GroupId { get; set; }

        [JsonProperty("entry_id")]
        public string EntryId { get; set; }

        [JsonProperty("is_folder")]
        public bool IsFolder { get; set; }

        /// <summary>
        /// Kept as the raw JSON string, like Uploaded.
        /// </summary>
        [JsonProperty("last_modified")]
        public string LastModified { get; set; }

        [JsonProperty("uploaded_by")]
        public string UploadedBy { get; set; }

        [JsonProperty("num_versions")]
        public int NumVersions { get; set; }

        [JsonProperty("parent_id")]
        public string ParentId { get; set; }
    }
}
