/*
 * Tests the conversion side of preview generation with no server: a text file goes through
 * ConverterWrapper and DocumentContainerBuilder, and the container is checked for one root
 * document, page XML holding the text and a Lucene full-text index whose hit names the page. A
 * second test checks how exceptions map to file statuses.
 */
using System;
using System.IO;
using Lucene.Net.Index;
using Lucene.Net.Search;
using RallaRen;
using RallaRen.DocumentConversion;
using RallaRen.Library.DocumentPreviewGenerator;
using RallaRen.Library.DocumentPreviewGenerator.Exceptions;
using RallaRen.Library.Entities.Enums;
using RallaRen.Library.ImportRules.Exceptions;
using RallaRen.LongitudePreviewServices.PreviewService;
using RallaRen.PreviewConsumption.Common.Lucene;
using Xunit;

namespace SmartPreview.Tests
{
    public class PreviewGeneratorTests
    {
        [Fact]
        public void ConvertedFileBecomesAContainerWithPagesAndASearchableIndex()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllText(path, "The quarterly budget was approved.");

            var result = new ConverterWrapper().Convert(new MemoryStream(File.ReadAllBytes(path)), RequestParameters.FromPath(path));
            // The URL becomes the container's DocumentUri; only the converted document is built
            // from the file.
            var container = DocumentContainerBuilder.CreateInstance("http://site/docs/budget.txt", result.Document);

            var root = Assert.Single(container.Documents);
            Assert.True(root.IsRootDocument);
            // The test expects the root document to carry Lucene document id 1.
            Assert.Equal(1, root.LuceneDocumentId);
            // PageCount must agree with the pages actually built.
            Assert.Equal(root.PageCount, root.Pages.Count);
            Assert.Contains("budget", PageXmlSerializer.Deserialize(root.Pages[0].PageXml));
            using (var reader = LuceneSearchHelper.GetReader(container.DocumentFullTextCatalog))
            {
                // Searches the PlainText field for the lower-case term budget, the form the index
                // is expected to hold.
                var hits = new IndexSearcher(reader).Search(new TermQuery(new Term("PlainText", "budget")), 10);
                // The hit's stored PageNumber field is a string, so page one reads as "1".
                Assert.Equal("1", reader.Document(Assert.Single(hits.ScoreDocs).Doc).Get("PageNumber"));
            }
        }

        [Fact]
        public void ExceptionsMapToTheirFileStatus()
        {
            Assert.Equal(ProcessedFileStatus.DatabaseError, ConversionExceptionMapper.MapException(new DatabaseException("db")));
            Assert.Equal(ProcessedFileStatus.UnsupportedFormata, ConversionExceptionMapper.MapException(new UnsupportedFormatException("fmt")));
            Assert.Equal(ProcessedFileStatus.CorruptedData, ConversionExceptionMapper.MapException(new CorruptedDataException("bad", null)));
            Assert.Equal(ProcessedFileStatus.FilterRuleFailed, ConversionExceptionMapper.MapException(new ImportRuleException("rule")));
            // An exception type without its own mapping falls back to ConverterFailure.
            Assert.Equal(ProcessedFileStatus.ConverterFailure, ConversionExceptionMapper.MapException(new InvalidOperationException()));
        }
    }
}
