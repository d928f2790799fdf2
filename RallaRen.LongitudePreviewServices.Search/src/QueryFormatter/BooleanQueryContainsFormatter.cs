using RallaRen.SharePoint.Search.BooleanSearch;

namespace RallaRen.LongitudePreviewServices.Search.QueryFormatter
{
public class BooleanQueryContainsFormatter : BooleanQueryFormatter
{
    /// <summary>
    /// Constructor: Create a new BooleanQueryContainsFormatter instance
    /// </summary>
    /// <param name="expression">The top level parsed keyword expression.</param>
    public BooleanQueryContainsFormatter(KeywordExpression expression, bool useSQLStemming)
        : base(expression, useSQLStemming)
    {
    }

    /// <summary>
    /// Converts the keyword value into a CONTAINS-compatible string predicate.
    /// It covers 2 important rules on SQL free-text search.  
    /// 1st, stemming/thesaurus will be disabled (= ‘exact’ search) when including the wildcard (*) or quotation marks (“”) in the search keyword
    /// 2nd, The wildcard (*) only allows for ‘prefix’ search, making CONTAINS comparable to the google-type search 
    /// <para>e.g. whale* and “cat” go to CONTAINS(text, ‘whale*’ OR ‘cat’)</para>
    /// <para>whale goes to CONTAINS(text, ‘FORMSOF(INFLECTIONAL, whale)’)</para>
    /// </summary>
    protected override string EncodeValue(string value)
    {
        // A term counts as quoted only if it both starts and ends with a double quote.
        if (value.EndsWith("*") || (value.StartsWith("\"") && value.EndsWith("\"")))
        {
            return EncodeKeywordForContains(value);
        }
        else
        {
            // FORMSOF puts the term in its own quotes, so a stemmed term is not quoted again.
            return m_UseSQLStemming ? EncodeKeywordWithFormsof(value.Replace("'", "''")) : EncodeKeywordForContains(value);
        }
    }

    private static string EncodeKeywordForContains(string keyword)
    {
        // CONTAINS treats a trailing-wildcard term as a prefix only inside double quotes, so
        // whale* becomes "whale*". A term with an ampersand is quoted unless it is already fully
        // quoted, so a&b becomes "a&b".
        if (keyword.EndsWith("*") || (keyword.Contains("&") && (!keyword.StartsWith("\"") || !keyword.EndsWith("\""))))
        {
            keyword = "\"" + keyword + "\"";
        }

        // Doubling apostrophes keeps the term valid inside a single-quoted SQL literal, so O'Neil
        // becomes O''Neil.
        if (keyword.Contains("'"))
        {
            keyword = keyword.Replace("'", "''");
        }

        return keyword; 
    }
}
}
