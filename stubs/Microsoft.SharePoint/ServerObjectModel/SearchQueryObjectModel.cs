// Stand-in for SharePoint's search query object model (Microsoft.Office.Server.Search.dll): the search
// service application proxy as a farm proxy reached at its endpoint address, keyword and full-text SQL
// queries ("SELECT a,b FROM Scope() WHERE Property='value'") run over the proxy's in-memory index, and
// result tables read as data readers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.SharePoint.Administration;

namespace Microsoft.Office.Server.Search.Administration
{
    /// <summary>The farm's search service application proxy, under its service proxy (both stored by the farm).</summary>
    public partial class SearchServiceApplicationProxy : SPIisWebServiceApplicationProxy
    {
        private SearchServiceApplicationProxy() : base("Search Service Application", new SPIisWebServiceProxy(), null)
        {
            ServiceEndpointUri = new Uri("urn:schemas-microsoft-com:sharepoint:service:" + Id.ToString("N"));
        }
    }
}

namespace Microsoft.Office.Server.Search.Query
{
    [Flags]
    public enum ResultType { None = 0, RelevantResults = 1 }

    public enum KeywordInclusion { AllKeywords, AnyKeyword }

    public abstract class Query : IDisposable
    {
        protected Query(SearchServiceApplicationProxy proxy)
        {
            Proxy = proxy;
        }

        internal SearchServiceApplicationProxy Proxy { get; }

        public string QueryText { get; set; }

        /// <summary>
        /// KeywordInclusion and the settings below it, up to ResultTypes, are only stored, because
        /// Select never reads them. Keyword clauses therefore always match as any-of, with no
        /// duplicate trimming, stemming or timeout, whereas SharePoint's query honors these
        /// settings.
        /// </summary>
        public KeywordInclusion KeywordInclusion { get; set; }

        public bool TrimDuplicates { get; set; } = true;

        public bool EnableStemming { get; set; }

        public bool IgnoreAllNoiseQuery { get; set; }

        public int Timeout { get; set; }

        public int HighlightedSentenceCount { get; set; }

        public CultureInfo Culture { get; set; }

        public ResultType ResultTypes { get; set; } = ResultType.RelevantResults;

        /// <summary>The first matching item (0-based) that the results start at.</summary>
        public int StartRow { get; set; }

        /// <summary>Runs the query over the index: one table of relevant results.</summary>
        public ResultTableCollection Execute() => new ResultTableCollection { Run() };

        internal abstract ResultTable Run();

        /// <summary>The items where any (property, value) pair matches (names and values in any case), with the columns asked for.</summary>
        internal ResultTable Select(IEnumerable<string> columns, IEnumerable<KeyValuePair<string, string>> anyOf)
        {
            var table = new DataTable();
            foreach (var column in columns.Distinct(StringComparer.OrdinalIgnoreCase))
                table.Columns.Add(column, typeof(object));
            // Every matching item after StartRow is returned, in index order, with no relevance
            // ranking and no row limit, unlike SharePoint, which ranks results.
            foreach (var item in Proxy.Index.Where(i => anyOf.Any(c => Value(i, c.Key) is object v && string.Equals(Convert.ToString(v), c.Value, StringComparison.OrdinalIgnoreCase))).Skip(StartRow))
                table.Rows.Add(table.Columns.Cast<DataColumn>().Select(c => Value(item, c.ColumnName)).ToArray());
            return new ResultTable(table);
        }

        private static object Value(Dictionary<string, object> item, string name) =>
            item.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

        public void Dispose() { }
    }

    public class FullTextSqlQuery : Query
    {
        private static readonly Regex s_Sql = new Regex(@"^\s*SELECT\s+(?<columns>.*?)\s+FROM\s+Scope\(\)\s+WHERE\s+(?<name>\w+)\s*=\s*'(?<value>(?:[^']|'')*)'\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public FullTextSqlQuery(SearchServiceApplicationProxy proxy) : base(proxy) { }

        internal override ResultTable Run()
        {
            var sql = s_Sql.Match(QueryText);
            // Only a single SELECT with one Property='value' condition is understood, and anything
            // else throws here. SharePoint's full-text SQL also accepts other conditions such as
            // AND, CONTAINS and ORDER BY.
            if (!sql.Success)
                throw new InvalidOperationException("Unsupported full-text SQL query: " + QueryText);
            return Select(sql.Groups["columns"].Value.Split(',').Select(c => c.Trim()),
                new[] { new KeyValuePair<string, string>(sql.Groups["name"].Value, sql.Groups["value"].Value.Replace("''", "'")) });
        }
    }

    public partial class ResultTableCollection
    {
        public bool Exists(ResultType resultType) => resultType == ResultType.RelevantResults && Count > 0;

        public ResultTable this[ResultType resultType] => Exists(resultType) ? base[0] : null;
    }

    /// <summary>The table read row by row.</summary>
    public partial class ResultTable : DbDataReader
    {
        private DataTableReader m_Reader;

        private DataTableReader Reader => m_Reader ?? (m_Reader = Table.CreateDataReader());

        public int RowCount => Table.Rows.Count;

        public override int Depth => Reader.Depth;
        public override int FieldCount => Reader.FieldCount;
        public override bool HasRows => Reader.HasRows;
        public override bool IsClosed => Reader.IsClosed;
        public override int RecordsAffected => Reader.RecordsAffected;
        public override object this[int ordinal] => Reader[ordinal];
        public override object this[string name] => Reader[name];
        public override bool GetBoolean(int ordinal) => Reader.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => Reader.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => Reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => Reader.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => Reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => Reader.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => Reader.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => Reader.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => Reader.GetDouble(ordinal);
        public override IEnumerator GetEnumerator() => Reader.GetEnumerator();
        public override Type GetFieldType(int ordinal) => Reader.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => Reader.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => Reader.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => Reader.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => Reader.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => Reader.GetInt64(ordinal);
        public override string GetName(int ordinal) => Reader.GetName(ordinal);
        public override int GetOrdinal(string name) => Reader.GetOrdinal(name);
        public override string GetString(int ordinal) => Reader.GetString(ordinal);
        public override object GetValue(int ordinal) => Reader.GetValue(ordinal);
        public override int GetValues(object[] values) => Reader.GetValues(values);
        public override bool IsDBNull(int ordinal) => Reader.IsDBNull(ordinal);
        public override bool NextResult() => Reader.NextResult();
        public override bool Read() => Reader.Read();
        public override void Close() => Reader.Close();
        public override DataTable GetSchemaTable() => Reader.GetSchemaTable();
    }
}
