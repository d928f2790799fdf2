/*
 * Calls the popularity formula rewriter and the keyword query lexer and parser directly, with no
 * state shared between the tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RallaRen.Longitude.PopularityRating;
using RallaRen.SharePoint.Search.Bases;
using RallaRen.SharePoint.Search.BooleanSearch;
using RallaRen.SharePoint.Search.BooleanSearch.AntlrClasses;
using Xunit;

namespace Longitude.Tests
{
    public class QueryParserTests
    {
        [Fact]
        public void PopularityFormulaIsRewrittenForBothEngines()
        {
            var formula = new PopularityFormula("PreviewCount * 2 + SQRT(DownloadCount) - 1.5e2");
            // Each column name is wrapped in a float cast, in function form for one engine and in
            // SQL form for the other; spaces are dropped, and operators, SQRT and 1.5e2 pass
            // through unchanged.
            Assert.Equal("convert(PreviewCount, 'float')*2+SQRT(convert(DownloadCount, 'float'))-1.5e2", formula.ProcessForFloatingPoint());
            Assert.Equal("convert(float, PreviewCount)*2+SQRT(convert(float, DownloadCount))-1.5e2", formula.ProcessForFloatingPointOnSQL());
        }

        [Fact]
        public void PopularityFormulaRejectsUnknownColumnsAndCharacters()
        {
            // An unknown column fails with a plain Exception whose message names it, while a
            // character outside the grammar raises an Antlr TokenStreamException.
            Assert.Contains("Rating", Assert.Throws<Exception>(() => new PopularityFormula("Rating*2").ProcessForFloatingPoint()).Message);
            Assert.ThrowsAny<antlr.TokenStreamException>(() => new PopularityFormula("PreviewCount # 2").ProcessForFloatingPoint());
        }

        [Fact]
        public void KeywordsLexerGivesOperatorsBracketsAndQuotedKeywords()
        {
            var lexer = new KeywordsLexer(new StringReader("alpha And (-\"b c\" OR x-y) near z:w"));
            var tokens = new List<string>();
            for (var t = lexer.nextToken(); t.Type != KeywordsLexer.EOF; t = lexer.nextToken())
                tokens.Add(t.Type + "=" + t.getText());
            // And, OR and near are recognised whatever their case; a quoted phrase with its
            // leading minus and a hyphenated word each stay one token, while the colon splits z:w
            // into three.
            Assert.Equal(new[] { "13=alpha", "4=And", "9=(", "13=-\"b c\"", "5=OR", "13=x-y", "10=)", "7=near", "13=z", "11=:", "13=w" }, tokens);
        }

        [Fact]
        public void KeywordQueryWithAnUnclosedBracketIsRejected()
        {
            Assert.Throws<ParserException>(() => new KeywordExpression("apple AND (pear OR plum").GetBooleanExpressionTree());
        }
    }
}
