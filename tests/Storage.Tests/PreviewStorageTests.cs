/*
 * Checks that each preview storage back end, running against a local emulator process, keeps a
 * document container intact through storage and retrieval. AssertRoundTrip is the shared check: it
 * inserts the container built by NewContainer and NewDocument, then reads the whole container and
 * one page back by the returned id. The Azure tests add checks that a second insert for the same
 * URI replaces the first, that per-document stemmers survive, and that the processed-documents
 * table is reset only for listed URIs. The Amazon test first creates and upgrades the storage
 * through the management factory, and only then opens it for previews.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ContentSourcePreviewMapping = RallaRen.Library.ConfigurationStorageDAL.Business.ContentSourcePreviewMapping;
using RallaRen.Library.Entities;
using RallaRen.Library.Entities.Enums;
using RallaRen.Library.PreviewStorageDAL.Business;
using RallaRen.SmartPreviews.DAL.Repositories;
using RallaRen.SmartPreviews.DAL.Repositories.Amazon;
using RallaRen.SmartPreviews.DAL.Repositories.Amazon.Management;
using RallaRen.SmartPreviews.DAL.Repositories.Azure;
using Xunit;

namespace Storage.Tests
{
    public class PreviewStorageTests
    {
        private const string Uri = "file:///share/Bericht über 2024.docx";

        private static Document NewDocument(int luceneId, bool isRoot, string title) => new Document
        {
            LuceneDocumentId = luceneId,
            FileName = title + ".docx",
            PageCount = 1,
            IsRootDocument = isRoot,
            Pages = new List<DocumentPage> { new DocumentPage { PageNumber = 1, PageXml = Encoding.UTF8.GetBytes("<page>" + title + "</page>"), Resources = new List<Resource> { new Resource { Key = 7 } } } },
            Resources = new List<Resource> { new Resource { Key = 7, Type = ResourceType.Image, Data = new byte[] { 9, 8, 7 } } },
            Metadata = new List<DocumentMetadata> { new DocumentMetadata { Key = "Title", Value = title } }
        };

        /// <summary>
        /// The attachment (LuceneDocumentId 1) comes first in the list and the root (id 0) second.
        /// Tests that index Documents[0] and Documents[1] rely on this order.
        /// </summary>
        private static DocumentContainer NewContainer() => new DocumentContainer
        {
            DocumentUri = Uri,
            DocumentFullTextCatalog = new byte[] { 1, 2, 3, 4, 5 },
            Documents = new List<Document> { NewDocument(1, false, "Anhang é"), NewDocument(0, true, "Bericht") }
        };

        /// <summary>Stores a container with a root and an attachment and reads back each part.</summary>
        private static int AssertRoundTrip(IPreviewStorage storage)
        {
            int id = storage.InsertDocument(NewContainer());

            DocumentContainer read = storage.GetDocumentContainer(id);
            Assert.Equal(Uri, read.DocumentUri);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, read.DocumentFullTextCatalog);
            // Read order is not assumed. Sorting by LuceneDocumentId gives 0, 1, and Reverse gives
            // 1, 0, which yields "Anhang é" then "Bericht".
            Assert.Equal(new[] { "Anhang é", "Bericht" }, read.Documents.OrderBy(d => d.LuceneDocumentId).Reverse().Select(d => d.Metadata.Single().Value));
            Assert.True(read.Documents.Single(d => d.LuceneDocumentId == 0).IsRootDocument);

            // The expected XML is the attachment's (LuceneDocumentId 1), not the root's, even
            // though the attachment sits at list index 0.
            DocumentPage page = storage.GetDocumentPage(id, 1, 1, new string[0]);
            Assert.Equal("<page>Anhang é</page>", Encoding.UTF8.GetString(page.PageXml));
            Assert.Equal(new byte[] { 9, 8, 7 }, page.Resources.Single().Data);
            Assert.Equal(ResourceType.Image, page.Resources.Single().Type);
            return id;
        }

        [Fact]
        public void AzureStorageKeepsOneContainerPerUriOnAzurite()
        {
            // The lambda receives the three allocated ports: p[0] for blob, p[1] for queue and
            // p[2] for table. The connection string below uses only the blob and table ports.
            using (var azurite = new Emulator("azurite", p => $"--inMemoryPersistence --blobHost 127.0.0.1 --blobPort {p[0]} --queueHost 127.0.0.1 --queuePort {p[1]} --tableHost 127.0.0.1 --tablePort {p[2]}", 3))
            {
                // The emulator's documented development account.
                string connectionString = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;" +
                    $"BlobEndpoint=http://127.0.0.1:{azurite.Ports[0]}/devstoreaccount1;TableEndpoint=http://127.0.0.1:{azurite.Ports[2]}/devstoreaccount1;";
                IPreviewStorage storage = new PreviewStorageFactory(new TestLogManager(), null, null).GetInstance(connectionString);

                int first = AssertRoundTrip(storage);
                // Uses the same URI as the container already stored by AssertRoundTrip.
                int second = storage.InsertDocument(NewContainer());

                Assert.NotEqual(first, second);
                // One preview remains after two inserts for one URI, so the second insert replaced
                // the first.
                Assert.Equal(1, storage.GetPreviewsNumber());
                // The first id no longer resolves once its URI has been stored again.
                Assert.ThrowsAny<Exception>(() => storage.GetDocumentContainer(first));
            }
        }

        [Fact]
        public void AzureStorageReadsBackEachDocumentsStemmer()
        {
            using (var azurite = Azurite())
            {
                IPreviewStorage storage = new PreviewStorageFactory(new TestLogManager(), null, null).GetInstance(AzuriteConnectionString(azurite));
                DocumentContainer container = NewContainer();
                // Documents[0] is the attachment (Lucene id 1) and Documents[1] is the root (id
                // 0). Ascending Lucene order on read therefore gives root 3, then attachment 2,
                // which matches the expected { 3, 2 }.
                container.Documents[0].DocumentStemmer = 2;
                container.Documents[1].DocumentStemmer = 3;

                int id = storage.InsertDocument(container);

                Assert.Equal(new byte[] { 3, 2 }, storage.GetDocumentContainer(id).Documents.OrderBy(d => d.LuceneDocumentId).Select(d => d.DocumentStemmer));
            }
        }

        [Fact]
        public void AzureCleanUpAfterDeletingResetsOnlyTheListedDocuments()
        {
            using (var azurite = Azurite())
            {
                // The connection string reaches the repository only through Mappings, which maps
                // content source 1 to the emulator.
                var repository = new ProcessedDocumentsRepository(new AzureStorageConnectionStringProvider(new Mappings(AzuriteConnectionString(azurite))), new TestLogManager());
                string deleted = "file:///share/a.docx", kept = "file:///share/b.docx";
                foreach (string uri in new[] { deleted, kept })
                {
                    // Both rows start identical apart from the URI: content source 1, preview 5,
                    // status Completed.
                    repository.InsertProcessedDocument(new ProcessedDocument { DocumentUri = uri, ContentSourceId = 1, PreviewId = 5, Hash = new byte[16], LastModifiedTime = DateTime.UtcNow, DocumentStatus = (short)DocumentStatus.Completed });
                }

                // As DeletePreviewService sends it: an empty list when no preview was deleted, then the deleted one.
                repository.CleanUpAfterDeleting("<ROOT/>");
                repository.CleanUpAfterDeleting($"<ROOT><ID URL=\"{deleted}\"/></ROOT>");

                ProcessedDocument reset = repository.GetProcessedDocument(deleted), untouched = repository.GetProcessedDocument(kept);
                // Reset means content source and preview cleared to null and the status set back
                // to New.
                Assert.Equal(new int?[] { null, null, (int)DocumentStatus.New }, new int?[] { reset.ContentSourceId, reset.PreviewId, reset.DocumentStatus });
                // The kept row shows that neither the empty "<ROOT/>" call nor the call naming the
                // other URI touched it.
                Assert.Equal(new int?[] { 1, 5, (int)DocumentStatus.Completed }, new int?[] { untouched.ContentSourceId, untouched.PreviewId, untouched.DocumentStatus });
            }
        }

        private static Emulator Azurite() =>
            new Emulator("azurite", p => $"--inMemoryPersistence --blobHost 127.0.0.1 --blobPort {p[0]} --queueHost 127.0.0.1 --queuePort {p[1]} --tableHost 127.0.0.1 --tablePort {p[2]}", 3);

        // The emulator's documented development account.
        private static string AzuriteConnectionString(Emulator azurite) =>
            "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;" +
            $"BlobEndpoint=http://127.0.0.1:{azurite.Ports[0]}/devstoreaccount1;TableEndpoint=http://127.0.0.1:{azurite.Ports[2]}/devstoreaccount1;";

        /// <summary>The configuration database's mapping, naming the one preview storage.</summary>
        private sealed class Mappings : IContentSourcePreviewMappingsRepository
        {
            private readonly string _connectionString;
            public Mappings(string connectionString) { _connectionString = connectionString; }
            /// <summary>
            /// Content source 1 matches the ContentSourceId written into the processed documents
            /// above.
            /// </summary>
            public IEnumerable<ContentSourcePreviewMapping> GetContentSourcePreviewMappings() =>
                new[] { new ContentSourcePreviewMapping { ContentSourceId = 1, ConnectionString = _connectionString } };
        }

        [Fact]
        public void AmazonStorageRoundTripsOnS3rverAndDynalite()
        {
            // Uses a fresh temporary folder per run for s3rver's data, removed at the end of the
            // test.
            string s3Data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "s3rver-" + Guid.NewGuid().ToString("N"));
            using (var s3 = new Emulator("s3rver", p => $"--silent -a 127.0.0.1 -p {p[0]} -d {s3Data}"))
            using (var dynamo = new Emulator("dynalite", p => $"--host 127.0.0.1 --port {p[0]} --createTableMs 0"))
            {
                // s3rver takes its default key pair; dynalite takes any.
                NoChunkEncoding.Register();
                // The last two fields point at the S3 and DynamoDB emulators' ports.
                string connectionString = $"S3RVER;S3RVER;previews-test;us-east-1;http://127.0.0.1:{s3.Ports[0]};http://127.0.0.1:{dynamo.Ports[0]}";
                var manager = new AmzStorageManagerFactory(new TestLogManager()).GetInstance(connectionString);
                // Storage has to be created and upgraded before the preview storage below is
                // opened on the same connection string.
                manager.CreateStorage();
                manager.UpgradeStorage(); // reads the version CreateStorage wrote to DynamoDB
                IPreviewStorage storage = new AmzPreviewStorageFactory(new TestLogManager(), null, null).GetInstance(connectionString);

                int id = AssertRoundTrip(storage);

                // One insert of the two-document container counts 2 here, whereas the Azure test
                // counts one per container.
                Assert.Equal(2, storage.GetPreviewsNumber());
                storage.DeleteDocument(id);
                Assert.Equal(0, storage.GetPreviewsNumber());
            }
            // Runs only after both emulators have been disposed at the end of the using block.
            System.IO.Directory.Delete(s3Data, true);
        }
    }
}
