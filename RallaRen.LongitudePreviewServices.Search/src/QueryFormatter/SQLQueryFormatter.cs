/*
 * Base for formatters that each produce one query string from Format(). It holds the stemming flag
 * fixed at construction and offers EncodeKeywordWithFormsof, which wraps a single keyword in a
 * FORMSOF(INFLECTIONAL) term only when that flag is on.
 */
using System;

namespace RallaRen.LongitudePreviewServices.Search.QueryFormatter
{
    public abstract class SQLQueryFormatter
    {
        protected readonly bool m_UseSQLStemming;

        public SQLQueryFormatter(bool useSQLStemming)
        {
            m_UseSQLStemming = useSQLStemming;
        }

        #region Abstract methods
        public abstract String Format();
        #endregion

        #region

        protected String EncodeKeywordWithFormsof(String keyword)
        {
            if (!m_UseSQLStemming)
                return keyword;
            
            return String.Format("FORMSOF(INFLECTIONAL, \"{0}\")", keyword);
        }
        #endregion
    }
}
