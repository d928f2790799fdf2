using System.IO;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.En;
using Lucene.Net.Analysis.Miscellaneous;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Util;

namespace RallaRen.PreviewConsumption.Common.Lucene
{
    /// <summary>
    /// English analysis that ignores accents (café matches cafe): standard tokens, lower case,
    /// ASCII folding, Porter stemming. For indexing (and page text to highlight) stop words stay,
    /// so token positions follow the text; for queries they are dropped.
    /// </summary>
    public sealed class AccentInsensitiveEnglishAnalyzer : StopwordAnalyzerBase
    {
        private readonly bool m_Index;

        public AccentInsensitiveEnglishAnalyzer(LuceneVersion version, bool index)
            : base(version, EnglishAnalyzer.DefaultStopSet)
        {
            m_Index = index;
        }

        protected override TokenStreamComponents CreateComponents(string fieldName, TextReader reader)
        {
            var source = new StandardTokenizer(m_matchVersion, reader);
            TokenStream result = new StandardFilter(m_matchVersion, source);
            result = new EnglishPossessiveFilter(m_matchVersion, result);
            result = new LowerCaseFilter(m_matchVersion, result);
            result = new ASCIIFoldingFilter(result);
            if (!m_Index)
                result = new StopFilter(m_matchVersion, result, m_stopwords);
            result = new PorterStemFilter(result);
            return new TokenStreamComponents(source, result);
        }
    }
}
