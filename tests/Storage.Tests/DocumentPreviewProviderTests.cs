/*
 * Runs one end-to-end test of DocumentPreviewProvider against the azurite storage emulator.
 * Mappings points content source 1 at azurite; the processed-documents repository and the preview
 * storage factory both resolve through it, and the provider reads through them. The test first
 * records the document as pending and expects the provider to refuse it, then converts a text
 * file, stores its container, records it as OK with the new preview id, and expects the container
 * and its first page back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RallaRen.DocumentConversion;
using RallaRen.Library.ConfigurationStorageDAL.Business;
using RallaRen.Library.DocumentPreviewGenerator;
using RallaRen.Library.DocumentPreviewProvider;
using RallaRen.Library.Entities;
using RallaRen.LongitudePreviewServices.PreviewService;
using RallaRen.SmartPreviews.DAL.Repositories;
using RallaRen.SmartPreviews.DAL.Repositories.Azure;
using RallaRen.SmartPreviews.DAL.Repositories.Exceptions;
using Xunit;
using ProcessedDocument = RallaRen.Library.ConfigurationStorageDAL.Business.ProcessedDocument;

namespace Storage.Tests
{
    public class DocumentPreviewProviderTests
    {
        /// <summary>The configuration database's content source mapping (SQL Server), pointing at azurite.</summary>
        private class Mappings : IContentSourcePreviewMappingsRepository
        {
            private readonly string _connectionString;
            public Mappings(string connectionString) => _connectionString = connectionString;
            /// <summary>
            /// A single mapping for content source 1, matching the ContentSourceId of the OK record
            /// written below.
            /// </summary>
            public IEnumerable<ContentSourcePreviewMapping> GetContentSourcePreviewMappings() =>
                new[] { new ContentSourcePreviewMapping { ContentSourceId = 1, ConnectionString = _connectionString } };
        }

        [Fact]
        public void GeneratedContainerIsServedFromAzureOnceItsRecordIsOk()
        {
            // Three ports, handed out in order to blob, queue and table; in-memory persistence
            // leaves nothing behind after dispose.
            using (var azurite = new Emulator("azurite", p => $"--inMemoryPersistence --blobHost 127.0.0.1 --blobPort {p[0]} --queueHost 127.0.0.1 --queuePort {p[1]} --tableHost 127.0.0.1 --tablePort {p[2]}", 3))
            {
                // Only the blob and table endpoints are given, on the first and third ports; the
                // queue port is started but not used here.
                string connectionString = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;" +
                    $"BlobEndpoint=http://127.0.0.1:{azurite.Ports[0]}/devstoreaccount1;TableEndpoint=http://127.0.0.1:{azurite.Ports[2]}/devstoreaccount1;";
                var mappings = new Mappings(connectionString);
                var processed = new ProcessedDocumentsRepository(new AzureStorageConnectionStringProvider(mappings), new TestLogManager());
                var factory = new PreviewStorageFactory(new TestLogManager(), mappings, processed);
                var provider = new DocumentPreviewProvider("configuration database", processed, factory);
                const string uri = "http://site/docs/budget.txt";
                // The same two hash bytes go into both the pending and the OK record.
                var hash = new byte[] { 0x0a, 0xff };

                // The worker first records the document as pending (status New, no preview).
                new DatabaseHelper(processed, null, factory, null, null).AddNonprocessedDocument(uri, hash, DateTime.UtcNow, false);
                // While the record is pending with no preview, the test expects this exception
                // instead of a container.
                Assert.Throws<PreviewDatabaseNotAvailableException>(() => provider.GetDocumentContainer(uri, new string[0]));

                // Then the generator converts and stores the container, and the worker records it as OK.
                var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
                File.WriteAllText(path, "The quarterly budget was approved.");
                var result = new ConverterWrapper().Convert(new MemoryStream(File.ReadAllBytes(path)), RequestParameters.FromPath(path));
                // InsertDocument returns the new container's id, which the OK record stores as
                // PreviewId.
                int id = factory.GetInstance(connectionString).InsertDocument(DocumentContainerBuilder.CreateInstance(uri, result.Document));
                processed.InsertProcessedDocument(new ProcessedDocument { DocumentUri = uri, ContentSourceId = 1, Hash = hash, LastModifiedTime = DateTime.UtcNow, PreviewId = id, DocumentStatus = DocumentStatus.OK }.ToEntity());

                var container = provider.GetDocumentContainer(uri, new string[0]);
                Assert.Equal(uri, container.DocumentUri);
                Assert.True(Assert.Single(container.Documents).IsRootDocument);
                // Asks for a page with the arguments 1 and 1 and expects its XML to hold the
                // converted text.
                Assert.Contains("budget", PageXmlSerializer.Deserialize(provider.GetDocumentPage(uri, 1, 1, new string[0]).PageXml));
                File.Delete(path);
            }
        }
    }
}
