using System.Collections.Generic;
using System.Linq;

namespace SmartPreview.Common.Utils
{
    public static partial class Util
    {
        private const int PathsPerQuery = 20;

        /// <summary>
        /// Search query texts that find the given documents by Path or crawl URL, at most
        /// PathsPerQuery documents a query.
        /// </summary>
        public static List<string> BuildQueryText(string[] documentPaths)
        {
            var queries = new List<string>();
            for (var i = 0; i < documentPaths.Length; i += PathsPerQuery)
            {
                queries.Add(string.Join(" OR ", documentPaths.Skip(i).Take(PathsPerQuery)
                    .Select(p => $"Path:\"{p}\" OR escbasecrawlurl:\"{p}\"")));
            }
            return queries;
        }
    }
}
