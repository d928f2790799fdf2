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

    public class KeywordQuery
    {
        public KeywordQuery(SearchServiceApplicationProxy proxy)
        {
            Proxy = proxy;
        }

        internal SearchServiceApplicationProxy Proxy { get; }

        public string QueryText { get; set; }

        public StringCollection SelectProperties { get; } = new StringCollection();
    }

    public class ResultTable
    {
        internal ResultTable(DataTable table)
        {
            Table = table;
        }

        internal DataTable Table { get; }

        public KnownTableTypes TableType => KnownTableTypes.RelevantResults;

        public DataRowCollection ResultRows => Table.Rows;
    }

    public class ResultTableCollection : List<ResultTable>
    {
        /// <summary>The tables whose named property equals the value.</summary>
        public IEnumerable<ResultTable> Filter(string propertyName, object value)
        {
            return this.Where(t => Equals(typeof(ResultTable).GetProperty(propertyName).GetValue(t), value)).ToList();
        }
    }

    public class SearchExecutor
    {
        private static readonly Regex s_Clause = new Regex("(?<name>\\w+)[:=]\"(?<value>[^\"]*)\"");

        /// <summary>Returns the items matching any clause, with the selected properties as columns.</summary>
        public ResultTableCollection ExecuteQuery(KeywordQuery query)
        {
            var clauses = s_Clause.Matches(query.QueryText).Cast<Match>().ToList();
            var table = new DataTable();
            foreach (string property in query.SelectProperties)
                table.Columns.Add(property, typeof(object));
            foreach (var item in query.Proxy.Index.Where(i => clauses.Any(c =>
                i.TryGetValue(c.Groups["name"].Value, out var v) && string.Equals(Convert.ToString(v), c.Groups["value"].Value, StringComparison.OrdinalIgnoreCase))))
            {
                table.Rows.Add(table.Columns.Cast<DataColumn>().Select(c => item.TryGetValue(c.ColumnName, out var v) ? v : null).ToArray());
            }
            return new ResultTableCollection { new ResultTable(table) };
        }
    }
}
