// Stand-in for the SharePoint server object model's search (Microsoft.Office.Server.Search.dll): the
// search service application proxy with an in-memory index of crawled items, keyword queries of the
// form Property:"value" OR Property="value", and their relevant-results tables.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.SharePoint;

namespace Microsoft.Office.Server.Search.Administration
{
    public partial class SearchServiceApplicationProxy
    {
        private static readonly SearchServiceApplicationProxy s_Proxy = new SearchServiceApplicationProxy();

        /// <summary>The crawled items: managed property name to value.</summary>
        public List<Dictionary<string, object>> Index { get; } = new List<Dictionary<string, object>>();

        /// <summary>The farm has one search service application; every context reaches it.</summary>
        public static SearchServiceApplicationProxy GetProxy(SPServiceContext serviceContext) => s_Proxy;
    }
}

namespace Microsoft.Office.Server.Search.Query
{
    public enum KnownTableTypes
    {
        RelevantResults
    }

    public class KeywordQuery : Query
    {
        private static readonly Regex s_Clause = new Regex("(?<name>\\w+)[:=]\"(?<value>[^\"]*)\"");

        public KeywordQuery(SearchServiceApplicationProxy proxy) : base(proxy) { }

        public StringCollection SelectProperties { get; } = new StringCollection();

        /// <summary>The items matching any clause, with the selected properties as columns.</summary>
        internal override ResultTable Run() => Select(SelectProperties.Cast<string>(),
            s_Clause.Matches(QueryText).Cast<Match>().Select(c => new KeyValuePair<string, string>(c.Groups["name"].Value, c.Groups["value"].Value)));
    }

    public partial class ResultTable
    {
        internal ResultTable(DataTable table)
        {
            Table = table;
        }

        internal DataTable Table { get; }

        public KnownTableTypes TableType => KnownTableTypes.RelevantResults;

        public DataRowCollection ResultRows => Table.Rows;
    }

    public partial class ResultTableCollection : List<ResultTable>
    {
        /// <summary>The tables whose named property equals the value.</summary>
        public IEnumerable<ResultTable> Filter(string propertyName, object value)
        {
            return this.Where(t => Equals(typeof(ResultTable).GetProperty(propertyName).GetValue(t), value)).ToList();
        }
    }

    public class SearchExecutor
    {
        public ResultTableCollection ExecuteQuery(KeywordQuery query) => query.Execute();
    }
}
