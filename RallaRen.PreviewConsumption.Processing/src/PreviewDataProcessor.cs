using RallaRen.DocumentConversion.HtmlOutput;
using RallaRen.DocumentConversion.Output.Highlighting;
using RallaRen.PreviewConsumption.Common;
using RallaRen.PreviewConsumption.Common.Lucene;
using RallaRen.Thumbnails.Engine;
using RallaRen.Thumbnails.WPFRenderer;
using LongitudeSearch.LuceneCommon;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.TokenAttributes;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RallaRen.PreviewConsumption.Processing
{
    /// <summary>
    /// Preview data Processor, which performs
    /// all the work requested through
    /// the public service methods.
    /// </summary>
    /// <remarks>
    /// Logically PreviewDataProcessor is directly connected 
    /// to PreviewConsumptionService class and providing services
    /// for this class. 
    /// This class should not be exposed outside this assembly
    /// as it is introducing a layer of PreviewConsumptionService functionalities.
    /// </remarks>
    internal static class PreviewDataProcessor
    {
        #region Web API Methods

        #region Preview Methods

        /// <summary>
        /// Processes Preview Html Page
        /// </summary>
        /// <param name="preview">adapter for preview data</param>
        /// <param name="pageIndex">page number, 0 refers to first page</param>
        /// <param name="resourceUri"></param>
        /// <param name="cssUri"></param>
        /// <param name="outResources">Dictionary with resources for given page</param>
        /// <returns>Html of given page</returns>
        public static string ConvertHtmlPage(IPreview preview, int pageIndex, string resourceUri, 
            string cssUri, Dictionary<string, byte[]> outResources)
        {
            var page = preview.GetPage(pageIndex);
            if (page == null)
            {
                throw new ArgumentNullException("The provided page is null");
            }
            if (outResources == null)
            {
                throw new ArgumentNullException("The provided resource dictionary is null");
            }
            Stream stream = null;
            try
            {
                stream = new MemoryStream();

                // Start the stopwatch to measure time taken for page conversion
                var stopWatch = Stopwatch.StartNew();

                // These static renderer flags are set again on every call from the manager's
                // settings, so all callers share them.
                HtmlRenderer.PerformGCCollect = PreviewConsumptionManager.PerformGCCollect;
                HtmlRenderer.ForceInternalRendering = PreviewConsumptionManager.ForceInternalRendering;
                // The page is written to the stream from its current position, so the stream is
                // rewound before reading.
                HtmlRenderer.ConvertSinglePage(page, resourceUri, cssUri, null, stream, outResources);

                // log the time taken
                PreviewConsumptionManager.PreviewConsumptionLogger.Info(
                    $"PreviewDataProcessor: HTML Conversion for document: {preview.GetProperty("FileName")}, page: {pageIndex}, took {stopWatch.ElapsedMilliseconds} ms");

                stream.Seek(0, SeekOrigin.Begin);

                // The reader takes ownership of the stream and disposes it. Setting the variable
                // to null keeps the finally block from disposing it a second time.
                using (var sr = new StreamReader(stream))
                {
                    // Keeping the stream set s null
                    // for not trying to close the stream twice
                    stream = null;

                    return sr.ReadToEnd();
                }
            }
            finally
            {
                stream?.Dispose();
            }
        }

        /// <summary>
        /// Gets Attachment List as a formatted string
        /// </summary>
        /// <param name="preview">adapter for preview data</param>
        /// <returns>Attachment List as a formatted string</returns>
        /// <example>
        /// <list type="bullet">
        ///     <item>
        ///         <term>Id</term>
        ///         <description>Attachment Id, identifying key of attachment</description>
        ///     </item>
        ///     <item>
        ///         <term>FileName</term>
        ///         <description>File name of attachment</description>
        ///     </item>
        ///     <item>
        ///         <term>PageCount</term>
        ///         <description>Pages count of attachment</description>
        ///     </item>
        ///     <item>
        ///         <term>Parent</term>
        ///         <description>Parent Id</description>
        ///     </item>
        ///     <item>
        ///         <term>Level</term>
        ///         <description>Nesting depth</description>
        ///     </item>
        /// </list>
        /// </example>
        public static Dictionary<string, string>[] GetAttachmentList(IPreview preview)
        {
            // Document attachments count
            var attachmentsCount = (int)preview.GetProperty("AttachmentCount");
            // No attachments returns null, not an empty array.
            if (attachmentsCount == 0)
                return null;

            // Attachment list object
            var attachmentsList = new Dictionary<string, string>[attachmentsCount];

            // Attachment dictionary from Preview record
            var attachmentsDictionary = preview.GetProperty("Attachments") as Dictionary<int, Attachment>;

            // Add Attachments if the attachment dictionary is not null
            if (attachmentsDictionary != null)
            {
                // Go through the dictionary and build attachment data
                for (var i = 2; i < attachmentsDictionary.Count + 2; i++)
                {
                    // The attachment item
                    var attachmentItem = new Dictionary<string, string>();

                    // Add Attachment data
                    attachmentItem.Add("Id", i.ToString());
                    attachmentItem.Add("FileName", attachmentsDictionary[i].Document.FileName);
                    attachmentItem.Add("PageCount", attachmentsDictionary[i].Document.Pages.Count.ToString());
                    var curPos = attachmentsDictionary[i].Parent;
                    attachmentItem.Add("Parent", curPos.ToString());

                    // Calculate actual depth
                    var actualDepth = 0;
                    var curAttachment = attachmentsDictionary[i];
                    // Depth counts parent links until a parent is not an attachment key. For
                    // example, a parent of 1, the main document, stops the walk, so direct
                    // attachments have level 0. A cycle among parents would never end this loop.
                    while (curAttachment != null)
                    {
                        if (attachmentsDictionary.ContainsKey(curAttachment.Parent))
                        {
                            curAttachment = attachmentsDictionary[curAttachment.Parent];
                            actualDepth++;
                        }
                        else
                            // Stop
                            break;
                    }
                    attachmentItem.Add("Level", actualDepth.ToString());
                    // Check if attachment has an attachment
                    var hasAttachments = attachmentsDictionary.FirstOrDefault(x => x.Value.Parent == i).Key > 0;
                    attachmentItem.Add("HasAttachments", hasAttachments.ToString());

                    // Add the item to the attachment list
                    attachmentsList[i - 2] = attachmentItem;
                }
            }

            return attachmentsList;
        }

        #endregion

        #region Search Methods

        /// <summary>
        /// Gets hits
        /// </summary>
        /// <param name="preview">adapter for preview data</param>
        /// <param name="searcher">index seracher instance</param>
        /// <param name="term">search term</param>
        /// <param name="keepStopwords">in term parsing - advanced setting parameter, whether keep stop words or remove</param>
        /// <returns>hits for each page of each sub document </returns>
        /// <example>
        /// 	"DocumentHits": 
        ///	{
        ///		"1": {
        ///			"1": "3",
        ///			"4": "1",
        ///			"5": "1",
        ///			"6": "1",
        ///			"7": "2",
        ///			"9": "1",
        ///			"10": "1",
        ///			"11": "1",
        ///			"12": "1",
        ///			"14": "1",
        ///			"17": "1",
        ///			"19": "1",
        ///			"20": "1",
        ///			"21": "1",
        ///			"22": "1",
        ///			"30": "1",
        ///			"31": "2",
        ///			"33": "1",
        ///			"36": "1",
        ///			"37": "1",
        ///			"38": "1",
        ///			"41": "1"
        ///		},
        ///		"2": {
        ///		},
        ///		"3": { 
        ///		}
        /// }
        /// </example>
        public static Dictionary<string, Dictionary<string, string>> GetHits(IPreview preview, 
            IndexSearcher searcher, string term, bool keepStopwords)
        {
            // Start the stopwatch to measure time taken for producing doc hits
            var stopWatch = Stopwatch.StartNew();

            var reader = LuceneSearchHelper.GetReader((byte[])preview.GetProperty("FullTextIndex"));
            // The analyzer is chosen per call from the reader and the term. StandardAnalyzer does
            // exact, unstemmed matching for quoted phrases when the index stores plain text.
            // Otherwise the accent-insensitive analyzer is used.
            Func<LuceneVersion, bool, StopwordAnalyzerBase> analyzerCreator() => IsStandardAnalyzerCase(reader, term) 
                ? new Func<LuceneVersion, bool, StopwordAnalyzerBase>((v, _) => new StandardAnalyzer(v)) 
                : (v, index) => new AccentInsensitiveEnglishAnalyzer(v, index);

            // Get the document stemmer
            var stemmerMapping = (Dictionary<int, Stemmer>)preview.GetProperty("StemmerMapping");

            // Get attachment count
            var attachmentCount = (int) preview.GetProperty("AttachmentCount");

            // Get filename
            var fileName = preview.GetProperty("FileName").ToString();

            PreviewConsumptionManager.PreviewConsumptionLogger.Info(
                $"PreviewDataProcessor:  Getting properties StemmerMapping, AttachmentCount, FileName for document: {fileName} took {stopWatch.ElapsedMilliseconds} ms");

            // Start the stopwatch
            stopWatch = Stopwatch.StartNew();

            // Parse value
            var finalHitList = new Dictionary<string, Dictionary<string, string>>();
            var valueForNormalization = 1f;
            var parsedTerm = LuceneSearchHelper.ParseKeywordToString(term, keepStopwords);
            if (parsedTerm.Length == 0)
                // If no permitted word has been passed,
                // return empty list of results
                return finalHitList;

            // Build up preview document list result
            finalHitList.Add(1.ToString(), new Dictionary<string, string>());

            // Iterate attachments
            for (var i = 0; i < attachmentCount; i++)
                // Add attachment result item
                finalHitList.Add((i + 2).ToString(), new Dictionary<string, string>());

            // Create the query parser
            var queryParser = CreateQueryParser(stemmerMapping[1],
                analyzerCreator());

            // Create boolean phrase query object from search keyword
            var query = queryParser.Parse(parsedTerm);

            // Because standard analyzer doesn't support boolean queries, I specified how to deal with these cases.
            if (query is BooleanQuery subBooleanQuery)
            {
                // When the parser returns a boolean query, each clause is rebuilt as a term of one
                // phrase query on the plain text field. The field prefix is removed by taking the
                // part after the first colon, so "field:word" becomes "word". The clause order
                // sets the phrase word order.
                var phraseQuery = new PhraseQuery();
                foreach (var clause in subBooleanQuery.GetClauses())
                {
                    var clauseValue = clause.ToString();
                    phraseQuery.Add(
                        clauseValue.Contains(":")
                            ? new Term(LuceneIndexFieldNames.PlainText, clauseValue.Split(':')[1])
                            : new Term(LuceneIndexFieldNames.PlainText, clauseValue));
                }
                query = phraseQuery;
            }

            // For other than Prefix query, get normalization value for calculating weight
            try
            {
                // Prefix queries keep the normalization value at 1, so their scores are only
                // scaled by one million. If CreateWeight throws, the empty catch also leaves the
                // value at 1.
                if (!(query is PrefixQuery))
                {
                    valueForNormalization = query.CreateWeight(searcher).GetValueForNormalization();
                }
            }
            catch { }

            // Go through search results
            foreach (var value in searcher.Search(query, int.MaxValue).ScoreDocs)
            {
                var queryDoc = searcher.Doc(value.Doc);
                var itemType = queryDoc.GetField(LuceneIndexFieldNames.ItemType).GetStringValue();
                if (itemType == LuceneIndexItemTypes.DocumentPage.ToString())
                {
                    var documentId = queryDoc.GetField(LuceneIndexFieldNames.DocumentId).GetStringValue();
                    // Index pages are stored 1-based; subtracting 1 gives the 0-based page key
                    // used in the hit map, so stored page 1 becomes "0".
                    var pageNumberString = (Convert.ToInt32(queryDoc.GetField(LuceneIndexFieldNames.PageNumber).GetStringValue(), CultureInfo.InvariantCulture) - 1).ToString();
                    var plainText = queryDoc.Get(LuceneIndexFieldNames.PlainText);
                    var score = "0";

                    // special handling for phrase query
                    if (!string.IsNullOrEmpty(plainText) && term.StartsWith("\"") && term.EndsWith("\""))
                    {
                        var phraseTerm = term.Replace("\"", "");
                        score = CountTermFrequency(queryParser.Analyzer, plainText, phraseTerm).ToString();
                    }
                    else
                    {
                        // The raw Lucene score is scaled by one million and divided by the query's
                        // normalization value, then rounded to an integer. For example, a score of
                        // 0.000003 with a normalization value of 1 gives 3 hits. Any result that
                        // rounds to 0 is dropped by the checks below.
                        var queryWeightValue = value.Score / 0.000001f / valueForNormalization;
                        score = Convert.ToInt32(queryWeightValue).ToString();
                    }

                    // Add document
                    if (!finalHitList.ContainsKey(documentId) && score != "0")
                        finalHitList.Add(documentId, new Dictionary<string, string>());

                    // Add page
                    if (!finalHitList[documentId].ContainsKey(pageNumberString) && score != "0")
                        finalHitList[documentId].Add(pageNumberString, score);
                }
            }

            // Log the time taken
            PreviewConsumptionManager.PreviewConsumptionLogger.Info(
                $"PreviewDataProcessor:  Getting hitmap for document: {fileName}, lucene processing took {stopWatch.ElapsedMilliseconds} ms");

            // Return the built hit map
            return finalHitList;
        }

        private static bool IsStandardAnalyzerCase(IndexReader reader, string term)
        {
            // This is true only when the first indexed document stores plain text and the whole
            // term is wrapped in double quotes. The check reads document 0, so it needs an index
            // with at least one document.
            return !string.IsNullOrEmpty(reader.Document(0).Get(LuceneIndexFieldNames.PlainText)) && term.StartsWith("\"") && term.EndsWith("\"");
        }

        private static int CountTermFrequency(Analyzer analyzer, string text, string term)
        {
            int termOccurrences = 0;
            var termTokens = GetTokens(analyzer, term);
            var textTokens = GetTokens(analyzer, text);
            if (termTokens.Count == 0)
                return 0;
            for (var i = 0; i + termTokens.Count <= textTokens.Count; i++)
            {
                if (textTokens.Skip(i).Take(termTokens.Count).SequenceEqual(termTokens))
                {
                    termOccurrences++;
                }
            }
            return termOccurrences;
        }

        private static List<string> GetTokens(Analyzer analyzer, string text)
        {
            var tokens = new List<string>();
            using (TokenStream stream = analyzer.GetTokenStream("content", new StringReader(text)))
            {
                ICharTermAttribute termAttribute = stream.AddAttribute<ICharTermAttribute>();

                // Lucene requires Reset before IncrementToken and End after the last token.
                stream.Reset();

                while (stream.IncrementToken())
                {
                    tokens.Add(termAttribute.ToString());
                }

                stream.End();
            }
            return tokens;
        }

        internal static QueryParser CreateQueryParser(Stemmer documentStemmer, Func<LuceneVersion, bool, StopwordAnalyzerBase> func)
        {
            StopwordAnalyzerBase analyzer = LuceneSearchHelper.CreateAnalyzer(documentStemmer, false, func);
            QueryParser queryParser = new QueryParser(LuceneVersion.LUCENE_48, LuceneIndexFieldNames.PlainText, analyzer);
            // The scoring rewrite keeps per-term scores for wildcard and prefix expansions.
            // GetHits relies on these scores to get the hit counts.
            queryParser.MultiTermRewriteMethod = MultiTermQuery.SCORING_BOOLEAN_QUERY_REWRITE;
            return queryParser;
        }

        #endregion

        #region Highlight Methods

        /// <summary>
        /// Returns the Page's html with the tagged search terms
        /// </summary>
        /// <param name="preview">adapter for preview data</param>
        /// <param name="docIndex">Document index, 1 refers to main document</param>
        /// <param name="pageIndex">Page number, 0 refers to first page</param>
        /// <param name="termList">search terms</param>
        /// <param name="pageHtml">Html of the page to be tagged</param>
        /// <param name="keepStopwords">in term parsing - advanced setting parameter, whether keep stop words or remove</param>
        /// <returns>Page Html with tagged search terms</returns>
        public static string GetHighlightForPage(IPreview preview, int docIndex, int pageIndex, 
            Dictionary<string, string[]> termList, string pageHtml, bool keepStopwords)
        {
            PreviewConsumptionManager.PreviewConsumptionLogger.Debug("GetHighlightForPage method started.");

            // Script bodies are wrapped in CDATA before tagging. The lazy match works per script,
            // and because "." does not match newlines, a multi-line script is left unchanged.
            pageHtml = Regex.Replace(pageHtml, @"<script>(.*?)</script>", @"<script><![CDATA[$1]]></script>");

            var reader = LuceneSearchHelper.GetReader((byte[])preview.GetProperty("FullTextIndex"));
            // Keys are copied to an array because the loop adds to termList. Each term with spaces
            // also gets a hyphenated copy carrying the same values, for example "red car" adds
            // "red-car". Existing keys are never overwritten.
            foreach (var term in termList.Keys.ToArray())
            {
                var id = term.Replace(" ", "-");
                if (id != term && !termList.TryGetValue(id, out _)) 
                    termList.Add(id, termList[term]);
            }

            var stemmerMapping = (Dictionary<int, Stemmer>) preview.GetProperty("StemmerMapping");
            var analyzerStemmed  = LuceneSearchHelper.CreateAnalyzer(stemmerMapping[1], true, 
                (v, index) => new AccentInsensitiveEnglishAnalyzer(v, index));
           
            var analyzerExact = LuceneSearchHelper.CreateAnalyzer(stemmerMapping[1], true,
                (v, index) => new StandardAnalyzer(v));

            var tagIndex = new List<WordEntry>();
            var totalOccurrences = 0;

            // select correct document
            IPreview selectedPreview = preview;
            // docIndex 1 is the main document. Higher indices are read from the attachment only
            // when the document has attachments; otherwise the main document is used.
            if (docIndex > 1 && (int) preview.GetProperty("AttachmentCount") > 0)
            {
                selectedPreview = preview.GetAttachment(docIndex);
            }

            PreviewConsumptionManager.PreviewConsumptionLogger.Debug("Initialization finished.");

            // Start the stopwatch to measure time taken for tagging
            var stopWatchOverall = Stopwatch.StartNew();

            PreviewConsumptionManager.PreviewConsumptionLogger.Debug("Retrieving page text...");
            var pageText = selectedPreview.GetPageText(pageIndex);
            PreviewConsumptionManager.PreviewConsumptionLogger.Debug("Page text retrieved.");

            // Prebuild token lists for all the words that match the search term (p)
            PreviewConsumptionManager.PreviewConsumptionLogger.Debug("Building token list...");
            var tokenListStemmed = new List<LuceneCustomToken>();
            var tokenListExact = new List<LuceneCustomToken>();
            using (TokenStream stream = analyzerStemmed.GetTokenStream("content", new StringReader(pageText)))
            {
                tokenListStemmed.AddRange(LuceneSearchHelper.ConvertTokenStreamToList(stream));
            }
            using (TokenStream stream = analyzerExact.GetTokenStream("content", new StringReader(pageText)))
            {
                tokenListExact.AddRange(LuceneSearchHelper.ConvertTokenStreamToList(stream));
            }

            PreviewConsumptionManager.PreviewConsumptionLogger.Debug($"Token list built for stemmed search, number of tokens: {tokenListStemmed.Count}.");
            PreviewConsumptionManager.PreviewConsumptionLogger.Debug($"Token list built for exact search, number of tokens: {tokenListExact.Count}.");

            // Iterate through all search terms (p)
            PreviewConsumptionManager.PreviewConsumptionLogger.Debug($"Starting outer loop (number of iterations: {termList.Keys.Count}).");
            // This loop runs over the expanded list, so a term with spaces is searched both in its
            // original and its hyphenated form.
            foreach (var term in termList.Keys)
            {
                PreviewConsumptionManager.PreviewConsumptionLogger.Debug($"Processing term '{term}'.");
                // for every term we build a list of occurrences 
                var termOccurrences = new List<WordOccurrence>();
                
                // Parse the term into a keyword list
                PreviewConsumptionManager.PreviewConsumptionLogger.Debug($"Parsing keyword term '{term}'.");
                bool isStandardAnalyzerCase = IsStandardAnalyzerCase(reader, term);
                // Quoted phrases are tokenized and matched with the exact (StandardAnalyzer) token
                // list. All other terms use the stemmed token list, so keywords and page tokens
                // always go through the same analyzer.
                var keywordList = !isStandardAnalyzerCase ? 
                    LuceneSearchHelper.ParseKeywordToList(term, analyzerStemmed, keepStopwords) : 
                     LuceneSearchHelper.ParseKeywordToList(term, analyzerExact, keepStopwords);
                PreviewConsumptionManager.PreviewConsumptionLogger.Debug($"Keyword term '{term}' parsed, keyword list contains {keywordList.Count} elements.");
                // A term that leaves no keywords, for example one made only of stop words, adds no
                // entry to the tag index.
                if (keywordList.Count == 0)
                {
                    // We have no tokens which must be found (for example, we only filter only stop words in the term)...
                    continue;
                }
                                
                if (!isStandardAnalyzerCase)
                {
                    FillTagList(reader, keywordList, tokenListStemmed, termOccurrences, tagIndex, termList, ref totalOccurrences, term);
                }
                else
                {
                    FillTagList(reader, keywordList, tokenListExact, termOccurrences, tagIndex, termList, ref totalOccurrences, term);
                }
            }
            PreviewConsumptionManager.PreviewConsumptionLogger.Debug($"Outer loop finished, tagIndex contains {tagIndex.Count} entries, totalOccurrences: {totalOccurrences}.");

            PreviewConsumptionManager.PreviewConsumptionLogger.Info(
                $"PreviewDataProcessor: Getting Highlight for document: {selectedPreview.GetProperty("FileName")}, page: {pageIndex}, lucene processing took {stopWatchOverall.ElapsedMilliseconds} ms");

            // If nothing matched, or the highlighter returns null, the page is returned with only
            // the CDATA change applied.
            if (totalOccurrences > 0)
            {
                // Restart the stopwatch
                stopWatchOverall = Stopwatch.StartNew();

                // Keep the string page area of the script  
                var highTag = new HtmlHighlighter().TagTerms(selectedPreview.GetPage(pageIndex), tagIndex, pageHtml);

                // log the time taken
                PreviewConsumptionManager.PreviewConsumptionLogger.Info(
                    $"PreviewDataProcessor: Getting Highlight for document: {selectedPreview.GetProperty("FileName")}, page: {pageIndex}, term tagging took {stopWatchOverall.ElapsedMilliseconds} ms");


                if (highTag != null)
                {
                    return highTag;
                }
            }

            PreviewConsumptionManager.PreviewConsumptionLogger.Debug("GetHighlightForPage method finished.");
            return pageHtml;
        }

        private static void FillTagList(IndexReader reader, List<LuceneCustomToken> keywordList, List<LuceneCustomToken> tokenList, List<WordOccurrence> occurrences, List<WordEntry> tagIndex, Dictionary<string, string[]> termList, ref int totalOccurrences, string term)
        {
            PreviewConsumptionManager.PreviewConsumptionLogger.Debug($"Retrieving subsequences for term '{term}'.");
            // Every run of page tokens whose length equals the keyword count is tested. One
            // occurrence spans from the first token's start offset to the last token's end offset.
            // For example, tokens at 10-14 and 15-20 give start 10 and size 10.
            var tokenWindows = LuceneSearchHelper.ContiguousSubsequences(tokenList, keywordList.Count).ToList();
            PreviewConsumptionManager.PreviewConsumptionLogger.Debug($"Found {tokenWindows.Count} subsequences for term '{term}'.");
            foreach (var window in tokenWindows)
            {
                if (LuceneSearchHelper.IsSubsequenceMatches(window, keywordList))
                {
                    var firstToken = window[0];
                    var lastToken = window[window.Count - 1];

                    var occurrenceStart = firstToken.StartOffSet;
                    var occurrenceSize = lastToken.EndOffset - firstToken.StartOffSet;
                    occurrences.Add(new WordOccurrence(occurrenceStart, occurrenceSize));
                    totalOccurrences++;
                }
            }

            // An entry is added even when there are no occurrences. Quotes are removed from the
            // term text, but the colour or style values are looked up with the original key.
            tagIndex.Add(new WordEntry(term.Replace("\"", ""), occurrences, termList[term]));
        }
          
        #endregion

        #region Thubmnail Methods

        /// <summary>
        /// Gets the thumbnail for page
        /// </summary>
        /// <param name="preview">adapter for preview data</param>
        /// <param name="pageIndex">page number, 0 refers to first page</param>
        /// <param name="width">width of the thumbnail</param>
        /// <param name="height">height of the thumbnail</param>
        /// <returns>Thumbnail stream</returns>
        public static MemoryStream GetThumbnailForPage(IPreview preview, int pageIndex, int width, int height)
        {
            // Start the stopwatch to measure time taken for thumbnail retrieving
            Stopwatch stopWatch = Stopwatch.StartNew();

            var thumbnail = new ThumbnailGenerator().MakeThumbnailFromPage(preview.GetPage(pageIndex), width, height, new List<HighlightInfo>(), true);

            // log the time taken
            PreviewConsumptionManager.PreviewConsumptionLogger.Debug(
                $"PreviewDataProcessor: Getting Thumbnail for document: {preview.GetProperty("FileName")}, page {pageIndex} took {stopWatch.ElapsedMilliseconds} ms");

            return thumbnail;
        }

        #endregion

        /// <summary>
        /// Gets most relevant page
        /// </summary>
        /// <param name="preview">adapter for preview data</param>
        /// <param name="searcher">index seracher instance</param>
        /// <param name="docIndex">Document index, 1 refers to main document</param>
        /// <param name="searchTerms">search terms</param>
        /// <param name="startPageType">setting for start page, that is selected by end user</param>
        /// <param name="keepStopwords">in term parsing - advanced setting parameter, whether keep stop words or remove</param>
        /// <returns>Most relevant page index</returns>
        public static int GetRelevantPage(IPreview preview, IndexSearcher searcher, int docIndex, 
            List<string> searchTerms, PreviewConsumptionManager.StartPageType startPageType, bool keepStopwords)
        {
            // This returns 1 directly, while the other branches return 0-based index + 1, so both
            // are 1-based.
            if (startPageType == PreviewConsumptionManager.StartPageType.FirstPage)
                // First page
                return 1;

            // Dictionary of page index and its relevant score 
            var pages = new Dictionary<int, int>();

            // Start by index 0
            var startPageIndex = 0;

            // Iterate on search terms and get hits for them
            foreach (var term in searchTerms)
            {
                var hits = GetHits(preview, searcher, term, keepStopwords);
                if (hits.ContainsKey(docIndex.ToString()))
                {
                    // Add pages to calculated list
                    foreach (var pageIndex in hits[docIndex.ToString()].Keys)
                    {
                        // Scores for the same page are added up across search terms.
                        if (!pages.ContainsKey(int.Parse(pageIndex)))
                            pages[int.Parse(pageIndex)] = int.Parse(hits[docIndex.ToString()][pageIndex]);
                        else pages[int.Parse(pageIndex)] += int.Parse(hits[docIndex.ToString()][pageIndex]);
                    }
                }
            }

            // Return the appropriate page based on user settings
            if (startPageType == PreviewConsumptionManager.StartPageType.MostRelevantPage)
            {
                // The maximum starts at 0, so a document with no hits returns page 1. On equal
                // scores the first page found in dictionary order wins.
                var maxRelevantScore = 0;
                // Pick the most relevant page
                foreach (var currentPageKey in pages.Keys)
                {
                    if (maxRelevantScore < pages[currentPageKey])
                    {
                        maxRelevantScore = pages[currentPageKey];
                        startPageIndex = currentPageKey;
                    }
                }
            }
            else
            {
                if (pages.Keys.Count > 0)
                    // Pick the first (lower paged) hit
                    startPageIndex = pages.Keys.Min();
            }

            // Because highlighting accepts 1 based page index, return page index + 1
            return startPageIndex + 1;
        }

        /// <summary>
        /// Gets most relevant page
        /// </summary>
        /// <param name="preview">adapter for preview data</param>
        /// <param name="searcher">index seracher instance</param>
        /// <param name="searchTerms">search terms</param>
        /// <param name="startDocType">setting for start document, that is selected by end user</param>
        /// <param name="keepStopwords">in term parsing - advanced setting parameter, whether keep stop words or remove</param>
        /// <returns>Most relevant document index</returns>
        public static int GetRelevantDoc(IPreview preview, IndexSearcher searcher, List<string> searchTerms, 
            PreviewConsumptionManager.StartDocType startDocType, bool keepStopwords)
        {
            // Index 1 is the main document, which is also the fallback when there are no hits.
            if ((int)preview.GetProperty("AttachmentCount") == 0
                || startDocType == PreviewConsumptionManager.StartDocType.FirstDoc)
                // There is no attachments returning main page
                // else main doc selected
                return 1;

            // Dictionary of page index and its relevant score 
            var docs = new Dictionary<int, int>();

            // Start by main document
            var startDocIndex = 1;

            // Iterate on search terms and get hits for them
            foreach (var term in searchTerms)
            {
                var hits = GetHits(preview, searcher, term, keepStopwords);
                // Each document's score for a term is its best page count, not the sum of its
                // pages. The best page is chosen by comparing the counts as numbers.
                foreach (var docIndex in hits.Keys)
                {
                    // Add pages to calculated list
                    if (!docs.ContainsKey(int.Parse(docIndex)))
                    {
                        // Do initialization
                        if (hits[docIndex].Values.Count > 0)
                            docs[int.Parse(docIndex)] = hits[docIndex].Values.Max(v => int.Parse(v));
                    }
                    // Update value
                    else if (hits[docIndex].Values.Count > 0)
                        docs[int.Parse(docIndex)] += hits[docIndex].Values.Max(v => int.Parse(v));
                }
            }

            // Return the appropriate page based on user settings
            if (startDocType == PreviewConsumptionManager.StartDocType.MostRelevantDoc)
            {
                var maxRelevantScore = 0;
                // Pick the most relevant page
                foreach (var currentDocKey in docs.Keys)
                {
                    if (maxRelevantScore < docs[currentDocKey])
                    {
                        maxRelevantScore = docs[currentDocKey];
                        startDocIndex = currentDocKey;
                    }
                }
            }
            else
            {
                // This branch picks the lowest document index that has any hit.
                if (docs.Keys.Count > 0)
                    // Pick the first (lower) doc
                    startDocIndex = docs.Keys.Min();
            }
            
            return startDocIndex;
        }

        /// <summary>
        /// Gets document name
        /// </summary>
        /// <param name="preview">adapter for preview data</param>
        /// <returns>name of the document</returns>
        public static string GetDocumentName(IPreview preview)
        {
            return (string)preview.GetProperty("FileName");
        }

        /// <summary>
        /// Gets document page count
        /// </summary>
        /// <param name="preview">adapter for preview data</param>
        /// <returns>page count of the document</returns>
        public static int GetPageCount(IPreview preview)
        {
            return (int)preview.GetProperty("PageCount");
        }

        #region Css, Javascript

        /// <summary>
        /// Writes Page Css Style to the given stream
        /// </summary>
        /// <param name="sWriter">current html stream writer</param>
        public static void WritePageCssStyle(StreamWriter sWriter)
        {
            // Delegating the call to the lower (html output) assembly
            CssUtils.WritePageCssStyle(sWriter);
        }

        #endregion

        #endregion

        #region Non Web API methods

        #region Workspace Methods

        /// <summary>
        /// Get an enumerable of workspace objects that match (or partially match) the search tags, or all of them
        /// (if there are no search tags specified).
        /// </summary>
        /// <param name="workspace"></param>
        /// <param name="searchTag">search tag for filtering results</param>
        /// <returns>Enumerable of workspace objects</returns>
        public static IEnumerable<WorkspaceObject> GetWorkspaceObjects(IWorkspace workspace, string searchTag)
        {
            return workspace.GetWorkspaceObjects(searchTag);
        }

        /// <summary>
        /// Add a (new) workspace object
        /// </summary>
        /// <param name="workspace"></param>
        /// <param name="wsObj">workspace object to be added</param>
        /// <returns></returns>
        public static bool AddWorkspaceObject(IWorkspace workspace, WorkspaceObject wsObj)
        {
            return workspace.AddWorkspaceObject(wsObj);
        }

        /// <summary>
        /// Delete workspace objects
        /// </summary>
        /// <param name="workspace"></param>
        /// <param name="objectList">query/result/document workspace objects to be deleted. Any other object (such as folder) types are ignored</param>
        /// <returns>0 - opperation did not succeed, 1 - successful operation, but user has no rights to delete one or more objects, 2 - successful operation</returns>
        public static int DeleteWorkspaceObject(IWorkspace workspace, IEnumerable<WorkspaceObject> objectList)
        {
            return workspace.DeleteWorkspaceObjects(objectList);
        }

        /// <summary>
        /// Update order of workspace objects in previous step
        /// </summary>
        /// <param name="workspace"></param>
        /// <param name="objectList">list of objects in current order</param>
        /// <returns></returns>
        public static bool UpdateObjectOrder(IWorkspace workspace, IEnumerable<WorkspaceObject> objectList)
        {
            return workspace.UpdateObjectOrder(objectList);
        }

        /// <summary>
        /// Add a list of tags to a WorkspaceObject. Tags are specified in a string that is comma separated.
        /// </summary>
        /// <param name="workspace"></param>
        /// <param name="workspaceObject"></param>
        /// <param name="tagsList">comma separated string</param>
        /// <returns></returns>
        public static bool AddTags(IWorkspace workspace, WorkspaceObject workspaceObject, string tagsList)
        {
            return workspace.AddTags(workspaceObject, tagsList);
        }

        /// <summary>
        /// Get object tags
        /// </summary>
        /// <param name="workspace"></param>
        /// <param name="workspaceObject"></param>
        /// <returns>a string of comma separated tags</returns>
        public static string GetTags(IWorkspace workspace, WorkspaceObject workspaceObject)
        {
            return workspace.GetTags(workspaceObject);
        }

        /// <summary>
        /// Export a selection of workspace items to a byte array containing a zip file.
        /// </summary>
        /// <param name="workspace"></param>
        /// <param name="selectedWorkspaceItems">A comma separated string of workspace ids to be exported (if empty then all the objects are exported)</param>
        /// <returns></returns>
        public static byte[] ExportToZip(IWorkspace workspace, string selectedWorkspaceItems)
        {
            return workspace.ExportToZip(selectedWorkspaceItems);
        }

        /// <summary>
        /// Export a selection of workspace items to a Microsoft Word Documents
        /// </summary>
        /// <param name="workspace"></param>
        /// <param name="selectedWorkspaceItems">A comma separated string of workspace ids to be exported (if empty then all the objects are exported)</param>
        /// <returns></returns>
        public static byte[] ExportToWord(IWorkspace workspace, string selectedWorkspaceItems)
        {
            return workspace.ExportToWord(selectedWorkspaceItems);
        }

        /// <summary>
        /// Export a selection of workspace items to a Microsoft Power Point Presentations
        /// </summary>
        /// <param name="workspace"></param>
        /// <param name="selectedWorkspaceItems">A comma separated string of workspace ids to be exported (if empty then all the objects are exported)</param>
        /// <returns></returns>
        public static byte[] ExportToPowerPoint(IWorkspace workspace, string selectedWorkspaceItems)
        {
            return workspace.ExportToPowerPoint(selectedWorkspaceItems);
        }

        #endregion

        #endregion
    }
}
