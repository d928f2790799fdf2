/*
 * Models for a document profile as Json.NET deserializes it, plus a container that pairs a profile
 * with its content stream. DocInfoV1Profile groups the custom attributes, the location, the
 * standard attributes and an error string. StandardAttributes carries the fixed fields, such as
 * names, timestamps, version counts and size.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace SmartPreviewService.Fetchers.NetDocsFetcher.Models
{
    /// <summary>
    /// Read-only pairing of a profile and a content stream. It keeps the references it is given and
    /// does not open, rewind or dispose the stream.
    /// </summary>
    public class DocumentData
    {
        private DocInfoV1Profile _profile = null;
        private Stream _content = null;

        public DocumentData(DocInfoV1Profile profile, Stream content)
        {
            _profile = profile;
            _content = content;

        }

        public DocInfoV1Profile Profile
        {
            get { return _profile; }
        }

        public Stream Content
        {
            get { return _content; }
        }
    }

    public class Location
    {
        /// <summary>
        /// The JSON key "location" maps to the property named account, so the C# name differs from
        /// the wire name.
        /// </summary>
        [JsonProperty("location")]
        public string account { get; set; }
        [JsonProperty("cabinet")]
        public string cabinet { get; set; }
    }

    /// <summary>
    /// Json.NET leaves any property whose key is absent from the body at its default, such as null
    /// for the list and objects and DateTime.MinValue for the dates.
    /// </summary>
    public class DocInfoV1Profile
    {
        [JsonProperty("customAttributes")]
        public List<CustomAttributeV1> customAttributes { get; set; }
        [JsonProperty("location")]
        public Location location { get; set; }
        [JsonProperty("standardAttributes")]
        public StandardAttributes standardAttributes { get; set; }
        [JsonProperty("error")]
        public string error { get; set; }
    }

    public class StandardAttributes
    {
        [JsonProperty("created")]
        public DateTime created { get; set; }
        [JsonProperty("createdBy")]
        public string createdBy { get; set; }
        [JsonProperty("envId")]
        public string envId { get; set; }
        [JsonProperty("extension")]
        public string extension { get; set; }
        [JsonProperty("id")]
        public string id { get; set; }
        [JsonProperty("modified")]
        public DateTime modified { get; set; }
        [JsonProperty("modifiedBy")]
        public string modifiedBy { get; set; }
        [JsonProperty("name")]
        public string name { get; set; }
        [JsonProperty("officialVer")]
        public int officialVer { get; set; }
        /// <summary>
        /// Declared as int, so a size above Int32.MaxValue makes Json.NET throw during
        /// deserialization, while syncMod is a long.
        /// </summary>
        [JsonProperty("size")]
        public int size { get; set; }
        [JsonProperty("syncMod")]
        public long syncMod { get; set; }
        [JsonProperty("url")]
        public string url { get; set; }
        [JsonProperty("versions")]
        public int versions { get; set; }

    }


}
