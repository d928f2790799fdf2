/*
 * Keeps one Azure table row per processed document, keyed by the MD5 of the document URL as
 * partition key and a numeric id string as row key. Callers check a document's state, read one or
 * many records, upsert a record, and reset preview links. The batch reads and cleanups take an XML
 * list of URL attributes and turn it into one OR filter over partition keys. Row ids come from the
 * unique-id generator scoped by the table name. Hashes are stored as lowercase hex strings and
 * converted back to bytes on read.
 */
using RallaRen.Library.Entities;
using RallaRen.Library.Entities.Enums;
using RallaRen.SmartPreviews.DAL.Repositories.Azure.Entities;
using Azure;
using Azure.Data.Tables;
using RallaRen.Longitude.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure
{
    public class ProcessedDocumentsRepository : SingleTableRepository, IProcessedDocumentsRepository
    {
        private readonly ILongitudeLog _logger;

        /// <summary>
        /// Binds to the ProcessedDocuments table; the table itself is created lazily on the first
        /// query, not here.
        /// </summary>
        public ProcessedDocumentsRepository(AzureStorageConnectionStringProvider connectionStringProvider, ILogManager logManager) : 
            base(connectionStringProvider.GetAzureStorageConnectionString(), "ProcessedDocuments", logManager)
        {
            _logger = logManager.GetLogger(GetType());
        }

        public DocumentResult CheckIfDocumentShouldBeProcessed(string documentUrl, byte[] hash, DateTime modifiedTime, string contentSourceName)
        {
            TableClient table = GetTable();

            // Only the first row found in the URL's partition is considered.
            var documentEntry = table.Query<ProcessedDocumentEntity>()
                .Where(x => x.PartitionKey == CalculateMd5(documentUrl))
                .FirstOrDefault();

            // A missing record, or one whose preview link was cleared as CleanUpAfterDeleting
            // does, means a fresh preview is needed.
            if (documentEntry == null || documentEntry.PreviewId == null)
            {
                return DocumentResult.DocumentShouldBeCreated;
            }

            //Document Older
            if (documentEntry.LastModifiedTime != null
                && documentEntry.LastModifiedTime.Value > modifiedTime)
            {
                // The stored copy is newer than the incoming modified time, so the incoming
                // version is ignored; equal times fall through to the hash check.
                return DocumentResult.SkipProcessing;
            }

            // A hash equal to the stored one means the existing preview is updated, and a
            // different hash means it is overwritten. The stored hash is lowercase hex, so the
            // incoming bytes go through HashToString before comparing.
            if (documentEntry.Hash == HashToString(hash))
            {
                return DocumentResult.DocumentShouldBeUpdated;
            }

            return DocumentResult.DocumentShouldBeOverwritten;
        }

        public ProcessedDocument GetProcessedDocument(string documentUrl)
        {
            var documentEntry = GetTable().Query<ProcessedDocumentEntity>()
                .Where(x => x.PartitionKey == CalculateMd5(documentUrl))
                .FirstOrDefault();

            if (documentEntry == null)
                return null;

            // RowKey must parse as an int. A missing modified time becomes DateTime.MinValue
            // marked as UTC, matching the UTC value InsertProcessedDocument writes.
            return new ProcessedDocument
            {
                ProcessedDocumentId = Convert.ToInt32(documentEntry.RowKey),
                DocumentUri = documentEntry.DocumentUri,
                PreviewId = documentEntry.PreviewId,
                ContentSourceId = documentEntry.ContentSourceId,
                Hash = ParseHash(documentEntry.Hash),
                LastModifiedTime = DateTime.SpecifyKind(documentEntry.LastModifiedTime ?? DateTime.MinValue, DateTimeKind.Utc),
                DocumentStatus = (short)documentEntry.DocumentStatus
            };
        }

        /// <summary>
        /// Expects XML whose root children each carry a URL attribute, such as &lt;r&gt;&lt;u
        /// URL="a"/&gt;&lt;u URL="b"/&gt;&lt;/r&gt;. Returns one item per child in document order,
        /// duplicates included.
        /// </summary>
        public List<ProcessedDocument> GetProcessedDocumentsById(string xmlIds)
        {
            _logger.Debug(nameof(GetProcessedDocumentsById), $"Method started for XML: '{xmlIds}'.");
            TableClient table = GetTable();

            XDocument xmlDocument = XDocument.Parse(xmlIds);

            // One query fetches every listed partition at once rather than one query per URL.
            string filterCondition = GetFilterConditionFromXml(xmlDocument);
            _logger.Debug(nameof(GetProcessedDocumentsById), $"Generated filter condition is: '{filterCondition}'.");

            var existingEntries = table
                .Query<ProcessedDocumentEntity>(filter: filterCondition)
                .ToList();
            _logger.Debug(nameof(GetProcessedDocumentsById), $"Query is executed and returned {existingEntries.Count} items.");

            var documents = new List<ProcessedDocument>();
            foreach (XElement urlAttribute in xmlDocument.Root.Elements())
            {
                var item = new ProcessedDocument
                {
                    DocumentUri = (string)urlAttribute.Attribute("URL")
                };

                // Matching compares the stored DocumentUri string itself, not its hash, so the URL
                // must equal the stored one exactly.
                var entry = existingEntries.FirstOrDefault(x =>
                   x.DocumentUri == item.DocumentUri);

                if (entry != null)
                {
                    item.ContentSourceId = entry.ContentSourceId;
                    item.DocumentStatus = (short)entry.DocumentStatus;
                    item.Hash = ParseHash(entry.Hash);
                    item.PreviewId = entry.PreviewId;
                    item.ProcessedDocumentId = Convert.ToInt32(entry.RowKey);
                    item.LastModifiedTime = DateTime.SpecifyKind(entry.LastModifiedTime ?? DateTime.MinValue, DateTimeKind.Utc);
                }
                else
                {
                    // A URL with no record comes back with only its URI and status New; all other
                    // fields keep their defaults.
                    item.DocumentStatus = (short)DocumentStatus.New;
                }

                documents.Add(item);
            }

            _logger.Debug(nameof(GetProcessedDocumentsById), $"Method finished, returning {documents.Count} items.");
            return documents;
        }

        /// <summary>
        /// Turns a hex string back into bytes, two characters per byte, so "0aff" gives {0x0A,
        /// 0xFF}. A trailing odd character is ignored because the length is halved with integer
        /// division.
        /// </summary>
        private byte[] ParseHash(string hash)
        {
            byte[] bytes = new byte[hash.Length / 2];
            for (int index = 0; index < bytes.Length; index++)
            {
                string byteValue = hash.Substring(index * 2, 2);
                bytes[index] = byte.Parse(byteValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return bytes;
        }


        public PreviewKey InsertProcessedDocument(ProcessedDocument processedDocument)
        {
            var stopwatch = Stopwatch.StartNew();

            TableClient table = GetTable();

            var partitionKey = CalculateMd5(processedDocument.DocumentUri);
            var existingDocumentResult = table.Query<ProcessedDocumentEntity>()
                .Where(x => x.PartitionKey == partitionKey)
                .FirstOrDefault();

            // Reusing the existing row key keeps a document's id stable across re-inserts; only a
            // URL seen for the first time draws a new id.
            var newDocument = new ProcessedDocumentEntity
            {
                PartitionKey = partitionKey,
                RowKey = existingDocumentResult == null ? GenerateNextUniqueId().ToString() : existingDocumentResult.RowKey,
                ContentSourceId = processedDocument.ContentSourceId,
                DocumentStatus = processedDocument.DocumentStatus,
                DocumentUri = processedDocument.DocumentUri,
                Hash = HashToString(processedDocument.Hash),
                LastModifiedTime = processedDocument.LastModifiedTime.ToUniversalTime(),
                PreviewId = processedDocument.PreviewId
            };

            // The upsert writes the row whether or not it existed, so the earlier query only
            // decides the row key and the return value.
            table.UpsertEntity(newDocument);

            stopwatch.Stop();
            _logger.Debug("InsertProcessedDocument", $"Processed document record for document '{processedDocument.DocumentUri}' was inserted in {stopwatch.ElapsedMilliseconds} ms.");

            // The result describes the preview the record pointed at before this write, taken from
            // the row read earlier. It is null when there was no record or the record lacked
            // either preview field.
            if (existingDocumentResult == null || existingDocumentResult.ContentSourceId == null || existingDocumentResult.PreviewId == null)
            {
                return null;
            }

            return new PreviewKey
            {
                PreviewDatabaseId = existingDocumentResult.ContentSourceId.Value,
                DocumentContainerId = existingDocumentResult.PreviewId.Value
            };
        }

        /// <summary>
        /// Filters on row key alone, across all partitions. Only the first match is deleted, and an
        /// unknown id does nothing.
        /// </summary>
        public void DeleteProcessedDocument(int processedDocumentId)
        {
            TableClient table = GetTable();

            var processedDocument = table.Query<ProcessedDocumentEntity>()
                .Where(x => x.RowKey == processedDocumentId.ToString())
                .FirstOrDefault();

            if (processedDocument != null)
            {
                table.DeleteEntity(processedDocument);
            }
        }

        /// <summary>
        /// Resets to New every row in the URL's partition whose stored hash differs from the given
        /// one, and returns how many were reset. When no rows match, no request is sent.
        /// </summary>
        public int MarkPreviewAsDeleted(string url, byte[] hash)
        {
            TableClient table = GetTable();

            var existingDocuments = table.Query<ProcessedDocumentEntity>()
                .Where(x => x.PartitionKey == CalculateMd5(url))
                .Where(x => x.Hash != HashToString(hash))
                .ToList();

            if (existingDocuments.Any())
            {
                var ongoingTransaction = new List<TableTransactionAction>();
                foreach (var document in existingDocuments)
                {
                    document.DocumentStatus = (int)DocumentStatus.New;
                    ongoingTransaction.Add(new TableTransactionAction(TableTransactionActionType.UpdateMerge, document));
                }
                // All these rows share one partition key, which a table transaction requires, so
                // they are updated together.
                table.SubmitTransaction(ongoingTransaction);
            }

            return existingDocuments.Count;
        }

        /// <summary>
        /// Clears the preview link and resets the status for every record of the listed URLs, so
        /// that CheckIfDocumentShouldBeProcessed then reports them as needing creation.
        /// </summary>
        public void CleanUpAfterDeleting(string xmlIds)
        {
            TableClient table = GetTable();

            XDocument xmlDocument = XDocument.Parse(xmlIds);
            string filterCondition = GetFilterConditionFromXml(xmlDocument);
            // Null means the XML root had no child elements, so there is nothing to query.
            if (filterCondition == null)
            {
                return;
            }

            var existingEntries = table.Query<ProcessedDocumentEntity>(filterCondition).ToList();

            // A table transaction may only touch one partition, so one transaction is sent per
            // partition key.
            foreach (var partition in existingEntries.GroupBy(x => x.PartitionKey))
            {
                var ongoingTransaction = new List<TableTransactionAction>();
                foreach (var item in partition)
                {
                    item.ContentSourceId = null;
                    item.PreviewId = null;
                    item.DocumentStatus = (int)DocumentStatus.New;

                    // Replace writes the whole entity, so the cleared preview fields replace the
                    // stored ones rather than being merged in.
                    ongoingTransaction.Add(new TableTransactionAction(TableTransactionActionType.UpdateReplace, item));
                }

                table.SubmitTransaction(ongoingTransaction);
            }
        }

        /// <summary>
        /// Builds an OData filter with one partition-key test per URL joined by "or". For example,
        /// two URLs give "PartitionKey eq '&lt;md5 a&gt;' or PartitionKey eq '&lt;md5 b&gt;'".
        /// Returns null when the root has no elements. Keys are hex, so no quote escaping is
        /// needed.
        /// </summary>
        private string GetFilterConditionFromXml(XDocument xmlDocument)
        {
            string? filterCondition = null;
            foreach (XElement urlAttribute in xmlDocument.Root.Elements())
            {
                var key = CalculateMd5((string?)urlAttribute.Attribute("URL"));
                var currentCondition = $"PartitionKey eq '{key}'";

                filterCondition = filterCondition == null ? currentCondition : $"{filterCondition} or {currentCondition}";
            }

            return filterCondition;
        }
    }
}
