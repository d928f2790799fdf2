/*
 * Response shapes for the search call: a profile, method result, error code and message, and a
 * list of result documents.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace SmartPreviewService.Fetchers.Sinequa.Schema
{
    public class SinequaResult
    {
        public string Profile { get; set; }
        public Result Result { get; set; }
        public string methodresult { get; set; }
        public string ErrorCodeText { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class Result
    {
        public List<Doc> Docs { get; set; }
    }

    public class Doc
    {
        /// <summary>
        /// Doc declares no other members, so every JSON property of a document lands in
        /// DocumentInfo.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<object, JToken> DocumentInfo { get; set; }
    }
}
