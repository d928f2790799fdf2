/*
 * Checks how KeywordExpression parses a keyword query and how the two formatters print it:
 * BooleanQueryFormatter as bracketed Boolean text, and BooleanQueryContainsFormatter as a
 * CONTAINS-style condition whose bool argument turns stemming on or off.
 */
using RallaRen.LongitudePreviewServices.Search.QueryFormatter;
using RallaRen.SharePoint.Search.BooleanSearch;
using Xunit;

namespace PreviewServices.Tests
{
    public class BooleanQueryFormatterTests
    {
        [Fact]
        public void BooleanKeywordQueryIsParsedAndFormattedWithItsBrackets()
        {
            var expression = new KeywordExpression("apple and (pear OR NOT plum)");
            Assert.True(expression.IsQueryBoolean);
            Assert.Equal("(apple AND (pear OR NOT plum))", new BooleanQueryFormatter(expression, false).Format());
        }

        [Fact]
        public void ContainsFormatterPutsNegatedTermsLastAndStemsOnlyPlainWords()
        {
            var expression = new KeywordExpression("NOT plum AND \"big dog\" whale*");
            // Traced: plum comes first in the input but moves last because it is negated; the
            // quoted phrase and the wildcard term are only quoted, and only plum is wrapped in
            // FORMSOF.
            Assert.Equal("(\"big dog\" AND \"whale*\" AND NOT FORMSOF(INFLECTIONAL, \"plum\"))",
                new BooleanQueryContainsFormatter(expression, true).Format());
        }

        [Fact]
        public void ContainsFormatterStemsATermWithAnAmpersandInOneQuote()
        {
            var expression = new KeywordExpression("AT&T");
            Assert.Equal("FORMSOF(INFLECTIONAL, \"AT&T\")", new BooleanQueryContainsFormatter(expression, true).Format());
            Assert.Equal("\"AT&T\"", new BooleanQueryContainsFormatter(expression, false).Format());
        }
    }
}
