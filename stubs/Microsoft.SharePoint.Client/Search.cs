// Stand-in for Microsoft.SharePoint.Client.Search.Query (CSOM search): queries and their result tables.
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Microsoft.SharePoint.Client.Search.Query
{
    public class KeywordQuery
    {
        public KeywordQuery(ClientContext context) { Context = context; }

        public ClientContext Context { get; }
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        public StringCollection SelectProperties { get; } = new StringCollection();
        public string QueryText { get; set; }
    }

    public class ResultTable
    {
        public string TableType { get; set; }
        public IEnumerable<IDictionary<string, object>> ResultRows { get; set; } = new List<IDictionary<string, object>>();
    }

    public class ResultTableCollection : List<ResultTable> { }

    public class SearchExecutor
    {
        private readonly ClientContext _context;

        public SearchExecutor(ClientContext context) { _context = context; }

        /// <summary>The results fill in when the context executes; until then each query has an empty collection.</summary>
        public ClientResult<IDictionary<string, ResultTableCollection>> ExecuteQueries(string[] queryIds, KeywordQuery[] queries, bool handleExceptions)
        {
            // This stub ignores the queries and fills the value at once with an empty collection
            // for each id, whereas in CSOM the value holds nothing until the context executes.
            var value = new Dictionary<string, ResultTableCollection>();
            foreach (var id in queryIds)
                value[id] = new ResultTableCollection();
            return new ClientResult<IDictionary<string, ResultTableCollection>> { Value = value };
        }
    }
}
