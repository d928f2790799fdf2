/*
 * Reads every setting from the application configuration, then walks the processed-documents table
 * in fixed-size row windows. Each window comes back grouped by content source id. For each group,
 * SharePointProvider.RunQuery yields an old-to-new URI map, which is written to the processed
 * documents table, its statistics table and the Preview Cache database for that id. The row window
 * then advances by the batch size, optionally pulled back by the number of rows updated. The loop
 * stops once a window returns fewer rows than the batch size.
 */
using System.Configuration;
using System.Diagnostics;
using RallaRen.PreviewCacheUpdater.Logging;

namespace RallaRen.PreviewCacheUpdater
{
    public static class BatchExecutor
    {
        public static void ExecuteInBatches()
        {
            // The same connection string serves both the lookup of Preview Cache databases and
            // every update of the two processed-documents tables.
            var configurationDatabaseConnectionString = ConfigurationManager.AppSettings["DBConnectionString"];

            var previewCacheConnectionStrings =
                PreviewsDBManager.GetConnectionStringsForPreviewCacheTables(configurationDatabaseConnectionString);
            
            var commandStringFormat = ConfigurationManager.AppSettings["GetBatchCommand"];
            var processedDocumentsTableName = ConfigurationManager.AppSettings["ProcessedDocumentsTableName"];
            var processedDocumentsStatisticsTableName = ConfigurationManager.AppSettings["ProcessedDocumentsStatisticsTableName"];
            var documentContainerTableName = ConfigurationManager.AppSettings["DocumentContainerTableName"];
            var uriColumnName = ConfigurationManager.AppSettings["DocumentUriColumnName"];
            var uriHashColumnName = ConfigurationManager.AppSettings["DocumentUriHashColumnName"];
            var contentSourceIdColumnName = ConfigurationManager.AppSettings["ContentSourceIdColumnName"];
            
            var idColumnName = ConfigurationManager.AppSettings["ProcessedDocumentsTablePrimaryKey"];

            var sharePointSiteAddress = ConfigurationManager.AppSettings["SharePointSiteAddress"];
            var pathPropertyName = ConfigurationManager.AppSettings["SharePointPathPropertyName"];
            var escbasecrawlurlPropertyName = ConfigurationManager.AppSettings["SharePointEscbasecrawlurlPropertyName"];
            
            // int.Parse throws if any of these numeric settings is missing or not a number, so a
            // bad setting stops the run before any row is touched.
            var maxSharePointQueryLength = int.Parse(ConfigurationManager.AppSettings["MaxSharePointQueryLength"]);
            var startRow = int.Parse(ConfigurationManager.AppSettings["StartRow"]);

            var batchSize = int.Parse(ConfigurationManager.AppSettings["BatchSize"]);

            // Only the text true, in any letter case, turns adjustment on; a missing setting
            // throws, because AppSettings returns null and ToLowerInvariant is then called on it.
            var shouldAdjustStartRow =  ConfigurationManager.AppSettings["AdjustStartRow"].ToLowerInvariant() == "true";

            int currentBatchSize = 0;
            // The do-while always runs at least one window and repeats while a window is full; a
            // window holding exactly batchSize rows triggers one more fetch, which may return
            // nothing and end the loop.
            do
            {
                var batchExecutionStopwatch = Stopwatch.StartNew();
                var batchToProcess = PreviewsDBManager.GetBatchFromDb(
                    commandStringFormat,
                    startRow,
                    batchSize,
                    configurationDatabaseConnectionString,
                    processedDocumentsTableName,
                    uriColumnName,
                    idColumnName,
                    contentSourceIdColumnName);

                // Reset for each window; it counts every fetched row, including those under id -1
                // that are skipped, so the loop condition sees the full window size.
                currentBatchSize = 0;
                int rowsUpdatedInCurrentBatch = 0;
                foreach (var contentSourceIdAndDocumentBatchTuple in batchToProcess)
                {
                    currentBatchSize += contentSourceIdAndDocumentBatchTuple.Value.Count;

                    // GetColumnValuesAsDictionary files rows whose content source id is NULL under
                    // key -1, and such rows have no Preview Cache database to update.
                    if (contentSourceIdAndDocumentBatchTuple.Key == -1)
                    {
                        ExceptionManager.LogInfo($"Skipping the update for a batch of " +
                                                 $"{contentSourceIdAndDocumentBatchTuple.Value.Count} " +
                                                 $"results because no previews were generated.");

                        continue;
                    }

                    var documentPathsFoundInSharePoint =
                        SharePointProvider.RunQuery(
                            sharePointSiteAddress,
                            contentSourceIdAndDocumentBatchTuple.Value,
                            maxSharePointQueryLength,
                            pathPropertyName,
                            escbasecrawlurlPropertyName);

                    // Only this table's updated-row count feeds the start-row adjustment; the
                    // counts returned by the other two updates are discarded.
                    var rowsUpdatedOnProcessedDocuments = PreviewsDBManager.UpdateSingleColumnValues(
                        configurationDatabaseConnectionString,
                        processedDocumentsTableName,
                        uriColumnName,
                        documentPathsFoundInSharePoint,
                        true,
                        uriHashColumnName);

                    rowsUpdatedInCurrentBatch += rowsUpdatedOnProcessedDocuments;

                    PreviewsDBManager.UpdateSingleColumnValues(
                        configurationDatabaseConnectionString,
                        processedDocumentsStatisticsTableName,
                        uriColumnName,
                        documentPathsFoundInSharePoint,
                        true,
                        uriHashColumnName);

                    // The indexer throws KeyNotFoundException if the group's content source id has
                    // no entry in the connection string map, which ends the run. Passing false
                    // here means only the URI column is rewritten in the document container table,
                    // not its hash column.
                    PreviewsDBManager.UpdateSingleColumnValues(
                        previewCacheConnectionStrings[contentSourceIdAndDocumentBatchTuple.Key],
                        documentContainerTableName,
                        uriColumnName,
                        documentPathsFoundInSharePoint,
                        false,
                        uriHashColumnName);
                }

                startRow += batchSize;

                if (shouldAdjustStartRow)
                {
                    // Example: startRow 1, batch size 100 and 30 updated rows give 101 - 30 = 71
                    // as the next start row.
                    startRow -= rowsUpdatedInCurrentBatch;

                    ExceptionManager.LogInfo($"Will adjust next StartRow by starting with {startRow} " +
                                             $"because {rowsUpdatedInCurrentBatch} items were " +
                                             $"updated in the current run.");
                }

                // Integer division truncates, so 1999 ms is logged as 1 second.
                var batchExecutionTime = batchExecutionStopwatch.ElapsedMilliseconds / 1000;
                ExceptionManager.LogInfo($"Processing a batch of {batchSize} items took {batchExecutionTime} seconds.");
            }
            while (currentBatchSize >= batchSize);
        }
    }
}
