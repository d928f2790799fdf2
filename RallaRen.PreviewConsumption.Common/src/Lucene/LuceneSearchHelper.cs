using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.En;
using Lucene.Net.Analysis.TokenAttributes;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using LongitudeSearch.LuceneCommon;

namespace RallaRen.PreviewConsumption.Common.Lucene
{
    /// <summary>A term of analyzed text with its character offsets in that text.</summary>
    public class LuceneCustomToken
    {
        public string Term { get; set; }
        public int StartOffSet { get; set; }
        public int EndOffset { get; set; }
    }

    /// <summary>Reads a preview's full-text index and matches search terms against page text.</summary>
    public static class LuceneSearchHelper
    {
        private const string QueryParserSpecialCharacters = "+-&|!(){}[]^~?:\\/";

        /// <summary>
        /// Opens a full-text catalog as stored with the preview: the index directory's files
        /// (count, then name, length and bytes of each), deflate-compressed.
        /// </summary>
        public static IndexReader GetReader(byte[] fullTextIndex)
        {
            var directory = new RAMDirectory();
            using (var reader = new BinaryReader(new InflaterInputStream(new MemoryStream(fullTextIndex))))
            {
                var fileCount = reader.ReadInt64();
                for (var i = 0; i < fileCount; i++)
                {
                    var fileName = reader.ReadString();
                    var length = reader.ReadInt64();
                    var data = reader.ReadBytes((int)length);
                    using (var output = directory.CreateOutput(fileName, IOContext.DEFAULT))
                        output.WriteBytes(data, (int)length);
                }
            }
            return DirectoryReader.Open(directory);
        }

        public static IndexSearcher CreateSearcher(IndexReader reader)
        {
            return new IndexSearcher(reader);
        }

        /// <summary>The analyzer for a document's stemmer; index is true to analyze page text, false for queries.</summary>
        public static StopwordAnalyzerBase CreateAnalyzer(Stemmer stemmer, bool index, Func<LuceneVersion, bool, StopwordAnalyzerBase> creator)
        {
            return creator(LuceneVersion.LUCENE_48, index);
        }

        /// <summary>
        /// Makes a user's term safe for the query parser: query syntax characters are escaped,
        /// quotes and trailing wildcards kept, and English stop words dropped unless kept. Returns
        /// an empty string when no word is left.
        /// </summary>
        public static string ParseKeywordToString(string term, bool keepStopwords)
        {
            var quoted = term.Length > 1 && term.StartsWith("\"") && term.EndsWith("\"");
            var words = term.Trim('"').Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => keepStopwords || quoted || !IsStopWord(w))
                .Select(Escape)
                .Where(w => w.Length > 0)
                .ToList();
            if (words.Count == 0)
                return string.Empty;
            var result = string.Join(" ", words);
            return quoted ? "\"" + result + "\"" : result;
        }

        /// <summary>The analyzed tokens of a term (quotes and wildcards removed), stop words dropped unless kept.</summary>
        public static List<LuceneCustomToken> ParseKeywordToList(string term, Analyzer analyzer, bool keepStopwords)
        {
            var words = term.Replace("\"", " ").Replace("*", " ").Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => keepStopwords || !IsStopWord(w));
            using (var stream = analyzer.GetTokenStream("content", new StringReader(string.Join(" ", words))))
                return ConvertTokenStreamToList(stream).ToList();
        }

        public static IEnumerable<LuceneCustomToken> ConvertTokenStreamToList(TokenStream stream)
        {
            var result = new List<LuceneCustomToken>();
            var termAttribute = stream.AddAttribute<ICharTermAttribute>();
            var offsetAttribute = stream.AddAttribute<IOffsetAttribute>();
            stream.Reset();
            while (stream.IncrementToken())
            {
                result.Add(new LuceneCustomToken
                {
                    Term = termAttribute.ToString(),
                    StartOffSet = offsetAttribute.StartOffset,
                    EndOffset = offsetAttribute.EndOffset
                });
            }
            stream.End();
            return result;
        }

        /// <summary>Every run of <paramref name="length"/> consecutive tokens.</summary>
        public static IEnumerable<List<LuceneCustomToken>> ContiguousSubsequences(List<LuceneCustomToken> tokens, int length)
        {
            for (var i = 0; length > 0 && i + length <= tokens.Count; i++)
                yield return tokens.GetRange(i, length);
        }

        public static bool IsSubsequenceMatches(List<LuceneCustomToken> window, List<LuceneCustomToken> keywords)
        {
            if (window.Count != keywords.Count)
                return false;
            for (var i = 0; i < window.Count; i++)
                if (!string.Equals(window[i].Term, keywords[i].Term, StringComparison.Ordinal))
                    return false;
            return true;
        }

        private static bool IsStopWord(string word)
        {
            var lower = word.Trim('"', '*').ToLowerInvariant();
            return EnglishAnalyzer.DefaultStopSet.Contains(lower);
        }

        private static string Escape(string word)
        {
            var builder = new StringBuilder();
            foreach (var c in word)
            {
                if (c == '"')
                    continue;
                if (QueryParserSpecialCharacters.IndexOf(c) >= 0)
                    builder.Append('\\');
                builder.Append(c);
            }
            return builder.ToString();
        }
    }
}
