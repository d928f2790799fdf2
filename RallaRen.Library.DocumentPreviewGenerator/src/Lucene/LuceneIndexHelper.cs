/*
 * Builds the index in an in-memory Lucene directory and returns that directory serialized to
 * bytes. It also fills the caller's documentStemmers map with one entry per document number, which
 * tells the caller which stemmer each numbered document was indexed with.
 */
using System.Collections.Generic;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Lucene.Net.Util;
using LongitudeSearch.LuceneCommon;
using RallaRen.DocumentConversion;
using RallaRen.LongitudePreviewServices.PreviewService;
using RallaRen.PreviewConsumption.Common.Lucene;
using Document = RallaRen.DocumentConversion.InMemoryOutput.Document;

namespace RallaRen.Library.DocumentPreviewGenerator.Lucene
{
    /// <summary>
    /// Builds a preview's full-text index: one Lucene document per page, the root document as
    /// DocumentId 1 and the attachments from 2 on in the order given, analyzed the way the preview
    /// consumption searches it.
    /// </summary>
    internal static class LuceneIndexHelper
    {
        public static byte[] ConstructFullTextIndex(Document input, string documentUri, List<Document> attachments, Dictionary<int, Stemmer> documentStemmers)
        {
            var documents = new List<Document> { input };
            // Attachments follow the root in list order, so with two attachments the root gets
            // DocumentId 1 and they get 2 and 3.
            documents.AddRange(attachments);

            using (var directory = new RAMDirectory())
            {
                var config = new IndexWriterConfig(LuceneVersion.LUCENE_48, new AccentInsensitiveEnglishAnalyzer(LuceneVersion.LUCENE_48, true));
                using (var writer = new IndexWriter(directory, config))
                {
                    for (int i = 0; i < documents.Count; i++)
                    {
                        int documentId = i + 1;
                        // Indexer assignment replaces any entry the caller already had for this
                        // number instead of throwing on a duplicate key.
                        documentStemmers[documentId] = Stemmer.English;
                        foreach (var page in documents[i].Pages)
                        {
                            // Page numbers are stored one-based: PageIndex 0 is stored as 1.
                            writer.AddDocument(new global::Lucene.Net.Documents.Document
                            {
                                // The item type, document id and page number are indexed as whole,
                                // untokenized strings, and only the page text is analyzed; a page
                                // with no text gets an empty string.
                                new StringField(LuceneIndexFieldNames.ItemType, LuceneIndexItemTypes.DocumentPage.ToString(), Field.Store.YES),
                                new StringField(LuceneIndexFieldNames.DocumentId, documentId.ToString(), Field.Store.YES),
                                new StringField(LuceneIndexFieldNames.PageNumber, (page.PageIndex + 1).ToString(), Field.Store.YES),
                                new TextField(LuceneIndexFieldNames.PlainText, page.GetPageText(documents[i].Resources) ?? string.Empty, Field.Store.YES)
                            });
                        }
                    }
                    // Commit writes the added pages into the directory before it is serialized.
                    writer.Commit();
                }
                return LuceneIndexSerializer.Serialize(directory);
            }
        }
    }
}
