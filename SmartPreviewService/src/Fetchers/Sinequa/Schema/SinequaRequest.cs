/*
 * Request body shapes for a search call: a method, profile, response type, credentials and a query
 * made of free text, an extra select clause and a list of column selections.
 */
using System.Collections.Generic;
using System.Web;

namespace SmartPreviewService.Fetchers.Sinequa.Schema
{
    public class QuerySelection
    {
        public string type { get; set; }
        public string column { get; set; }
        public string value { get; set; }
        public string op { get; set; }
    }

    public class SinequaQuery
    {
        public string text { get; set; }
        public string additionalSelectClause { get; set; }
        /// <summary>
        /// Starts empty so selections can be added without creating the list first.
        /// </summary>
        public List<QuerySelection> selections = new List<QuerySelection>();
    }

    public class SinequaRequest
    {
        public string method { get; set; }
        public string profile { get; set; }
        public SinequaQuery query { get; set; }
        public string responseType { get; set; }
        public string user { get; set; }
        public string password { get; set; }
        public string domain { get; set; }
    }
}
