/*
 * Holds one custom attribute of a document profile as Json.NET reads it: descriptions, a numeric
 * id, string values, an isMVP flag and a date value.
 */
using Newtonsoft.Json;
using System;

namespace SmartPreviewService.Fetchers.NetDocsFetcher.Models
{
    public class CustomAttributeV1
    {
        [JsonProperty("descriptions")]
        public string[] descriptions { get; set; }
        [JsonProperty("id")]
        public int id { get; set; }
        [JsonProperty("values")]
        public string[] values { get; set; }

        [JsonProperty("isMVP")]
        public bool isMvp { get; set; }

        [JsonProperty("valueDate")]
        public DateTime valueDate { get; set; }
    }
}
