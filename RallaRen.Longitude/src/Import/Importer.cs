/*
 * Feeds document files into a converter and cleans up after each one it reports as processed. New
 * files come in through Import, which moves them into the processing directory before queuing
 * them, and interrupted or failed work is reloaded in chunks from metadata files by ResumeImport
 * and ResubmitFailed. The converter's FileProcessed event drives the cleanup: the SharePoint
 * metadata record is removed, the file is deleted or handed to the failures manager, statistics
 * are saved, and ImportComplete fires once the queue is empty. Converter, ProcessManager,
 * StatisticsService, FailedFilesProcessingSettings and ProcessingDirectory must be assigned before
 * importing. Files that cannot be deleted are kept in a list and deleted on Stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RallaRen.DocumentConversion;
using RallaRen.Library.Domain.Services;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Library.Entities;
using RallaRen.Library.Entities.Enums;
using RallaRen.Longitude.Import;
using RallaRen.Longitude.Common;
using RallaRen.Longitude.Converter;
using RallaRen.Longitude.SharepointProvider;

namespace RallaRen.Longitude.Import
{
    public class Importer : IImporter, IDisposable
    {
        private const string ConverterAlreadyAssigned = "The Converter has already been assigned";
        private const string ProcessManagerAlreadyAssigned = "The ProcessManager has already been assigned";
        private const string m_FileDoesNotHaveCorrespondingMetadata = "File does not have corresponding metadata";
        private const string m_TooOldMessage = "Too old";
        /// <summary>
        /// Loads and creates IFileDocument instances, and gives access to the SharePoint index
        /// reader used to delete metadata records.
        /// </summary>
        private readonly IFileDocumentFactory m_FileDocumentFactory;
        /// <summary>
        /// Used whenever FileAgeLimit is left at zero, so the effective limit is never zero.
        /// </summary>
        private readonly TimeSpan DefaultFileAgeLimit = TimeSpan.FromHours(12);
        private IDocumentStatisticsService m_StatisticsService;
        /// <summary>
        /// Rebuilt from m_StatisticsService on each StatisticsService assignment, and used by the
        /// FileProcessed handler to save statistics for every file.
        /// </summary>
        private StatisticsManager m_StatisticsManager;
        private readonly IDirectoryManager m_DirectoryManager;
        /// <summary>
        /// Documents whose deletion raised an IOException; Terminate retries them on Stop but not
        /// on Abort.
        /// </summary>
        private readonly List<IFileDocument> m_CleanUpList;
        private string m_ProcessingDirectory;
        private readonly TraceSwitch m_TraceLevel;
        private IProcessManager m_ProcessManager;
        /// <summary>
        /// Created from the settings in the FailedFilesProcessingSettings setter; the FileProcessed
        /// handler dereferences it, so those settings must be assigned first.
        /// </summary>
        private FailuresManager m_FailuresManager;        
        private IConverter m_Converter;
        /// <summary>
        /// Hosts the converter instance itself as the WCF service; opened when Converter is
        /// assigned and closed by Stop and Abort.
        /// </summary>
        private System.ServiceModel.ServiceHost m_ServiceHost;
        private TimeSpan m_FileAgeLimit;
        private FailedFilesProcessingSettings m_FailedFilesProcessingSettings;

        public event ImportCompleteEventHandler ImportComplete;

        public IProcessManager ProcessManager
        {
            get => m_ProcessManager;
            // Can be assigned only once; a second assignment throws ArgumentException. Watching
            // starts as soon as the value is stored, so assigning null fails with a
            // NullReferenceException.
            set
            {                
                if (m_ProcessManager != null)
                {
                    throw new ArgumentException(ProcessManagerAlreadyAssigned);
                }
                
                m_ProcessManager = value;
                m_ProcessManager.StartWatching();
            }
        }

        public IProcessingFilesProvider MainProcessingFilesProvider { get; set; }

        public IProcessingFilesProvider ResubmitProcessingFilesProvider { get; set; }

        public IDocumentStatisticsService StatisticsService
        {
            get { return m_StatisticsService; }
            set
            {
                m_StatisticsService = value;
                m_StatisticsManager = new StatisticsManager(m_StatisticsService);
            }
        }

        public IConverter Converter
        {
            get { return m_Converter; }
            // Can be assigned only once. Subscribing to FileProcessed here wires the converter's
            // completion reports to the cleanup in ConverterFileProcessedEvent before the host is
            // opened.
            set
            {
                if (m_Converter != null)
                {
                    throw new ArgumentException(ConverterAlreadyAssigned);
                }
                
                m_Converter = value;
                m_Converter.FileProcessed += ConverterFileProcessedEvent;
                
                m_ServiceHost = new System.ServiceModel.ServiceHost(m_Converter);
                m_ServiceHost.Open();
                LogHelper.WriteVerbose("Host opened.", m_TraceLevel);
            }
        }

        public int PendingDocumentsCount
        {
            // Returns 0 before a converter is assigned instead of throwing.
            get
            {
                if (m_Converter == null)
                {
                    return 0;
                }
                return m_Converter.PendingDocumentCount;
            }
        }

        public IIndexReader IndexReader
        {
            // Write-only; the value is stored on the document factory, where the FileProcessed
            // handler reads it to delete metadata.
            set { m_FileDocumentFactory.SharePointIndexReader = value; }
        }

        public TimeSpan FileAgeLimit
        {
            get
            {
                // A limit set to TimeSpan.Zero reads back as the 12-hour default.
                return m_FileAgeLimit == TimeSpan.Zero ? DefaultFileAgeLimit : m_FileAgeLimit;
            }
            set { m_FileAgeLimit = value; }
        }        

        public FailedFilesProcessingSettings FailedFilesProcessingSettings
        {
            get => m_FailedFilesProcessingSettings;
            set
            {
                m_FailedFilesProcessingSettings = value;
                m_FailuresManager = new FailuresManager(m_FailedFilesProcessingSettings, m_DirectoryManager);
            }
        }

        public Importer(IFileDocumentFactory fileDocumentFactory, IDirectoryManager directoryManager)
        {
            // Log output from this class is filtered by the "Importer" trace switch level.
            m_TraceLevel = new TraceSwitch("Importer", "Log messages from the import process");
            // Turns off image downsampling in the global document conversion settings, which
            // affects every conversion in the process, not just this importer.
            global::RallaRen.DocumentConversion.Settings.Default.Configuration.GlobalSettings.ImageDownSamplingMode = ImageDownsamplingMode.None;
            m_CleanUpList = new List<IFileDocument>();

            m_FileDocumentFactory = fileDocumentFactory;
            m_DirectoryManager = directoryManager;
        }

        /// <summary>
        /// Runs for each document the converter finishes. The steps run in order: delete the
        /// metadata record, log the status, then either hand the file to the failures manager or
        /// delete it, save statistics, and finally check whether the whole import is done.
        /// </summary>
        private void ConverterFileProcessedEvent(object sender, FileProcessedEventArgs args)
        {
            try
            {
                // A metadata deletion error is logged only at verbose level, so the file is still
                // cleaned up and counted.
                try
                {
                    //Delete metadata record for the file
                    if (m_FileDocumentFactory.SharePointIndexReader.DeleteMetadata(args.FileDocument.DocumentUrl))
                    {
                        LogHelper.WriteVerbose(string.Format("Metadata record was deleted for the file {0}", args.FileDocument.DocumentUrl), m_TraceLevel);                        

                    }
                }
                catch(Exception ex)
                {                    
                    LogHelper.WriteVerbose(string.Format("Error while deleting metadata: {0}", ex), m_TraceLevel);
                }
                
                // Set only when the failures manager keeps the file for rollback; statistics are
                // told about this.
                bool failedFileToRollback = false;
                try
                {
                    LogSingleFileImportStatus(args);
                    // Only a failure the manager accepts for this error message and status goes to
                    // ProcessFailedFile; successes and any other outcome delete the file.
                    if (m_FailuresManager.IsEnabled && m_FailuresManager.IsFailureValid(args.ErrorMessage, args.Status))
                    {
                        failedFileToRollback = m_FailuresManager.ProcessFailedFile(args);
                    }
                    else
                    {
                        args.FileDocument.Delete();
                        LogHelper.WriteVerbose(string.Format("File '{0}' deleted.", args.FileDocument.FilePath), m_TraceLevel);
                    }
                }
                finally
                {
                    // Runs in finally, so statistics are saved even when the delete or failure
                    // handling throws; that exception then reaches the outer catch and
                    // ImportComplete is skipped for this file.
                    m_StatisticsManager.SaveStatistics(args, failedFileToRollback);
                }

                // trigger import complete event once the last file has been processed
                if (Converter.PendingDocumentCount == 0 && !Converter.IsProcessing)
                {
                    // Fires when no documents are pending and the converter is idle, so it can
                    // fire more than once if new files arrive after the queue has emptied.
                    OnImportComplete(new ImportEventArgs(ImportStatus.Completed));
                }
            }
            catch (Exception e)
            {
                // Every exception stops here and is logged, so nothing is thrown back into the
                // converter that raised the event.
                LogHelper.WriteError(string.Format(@"{0}: {1} {2}", e.GetType(), e.Message, e.StackTrace), m_TraceLevel);
            }
        }        

        public string ProcessingDirectory
        {
            get
            {                
                return m_ProcessingDirectory;
            }            
            // Null throws ArgumentNullException. Each assignment replaces
            // MainProcessingFilesProvider with a provider for the new directory, discarding any
            // provider assigned directly.
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException();
                }
                m_ProcessingDirectory = value;
                MainProcessingFilesProvider = new ProcessingFilesProvider(m_ProcessingDirectory);
            }
        }

        public void ResumeImport()
        {
            LogHelper.WriteVerbose("Begin ResumeImport", m_TraceLevel);
            // Reloads metadata files left in the processing directory, queued at normal priority
            // (isPrior false).
            LoadFilesByChunks(MainProcessingFilesProvider, false);            
            LogHelper.WriteVerbose("End ResumeImport", m_TraceLevel);
        }

        public void ResubmitFailed()
        {
            // Resubmission is skipped when no resubmit storage is configured.
            // FailedFilesProcessingSettings must be assigned, or this throws
            // NullReferenceException.
            if (string.IsNullOrEmpty(FailedFilesProcessingSettings.ResubmitStorage))
            {
                return;
            }
            LogHelper.WriteVerbose("Begin Resubmit", m_TraceLevel);
            // Resubmitted files are queued with isPrior set to true.
            LoadFilesByChunks(ResubmitProcessingFilesProvider, true);
            LogHelper.WriteVerbose("End Resubmit", m_TraceLevel);
        }  

        /// <summary>
        /// Deserializes every metadata file the provider lists, in chunks of at most 200, and
        /// queues each chunk on the converter. For example, 450 files are loaded as chunks of 200,
        /// 200 and 50.
        /// </summary>
        private void LoadFilesByChunks(IProcessingFilesProvider processingFilesProvider, bool isPrior)
        {
            // The search pattern uses FailedFilesExtension for both the main and the resubmit
            // provider.
            string[] allXmls = processingFilesProvider.GetFiles($"*.{FailedFilesProcessingSettings.FailedFilesExtension}");

            LogHelper.WriteVerbose(string.Format("Found {0} files in '{1}' folder with extension '{2}'.",
                allXmls.Length, processingFilesProvider.ProcessingDirectory, FailedFilesProcessingSettings.FailedFilesExtension), m_TraceLevel);

            int count = allXmls.Length;
            
            int currentFileIndex = 0;            
            List<IFileDocument> nextFilesChunk = new List<IFileDocument>();
            
            // count drops by a full chunk size each pass, even when files in that chunk failed to
            // deserialize, so the loop always ends after reading every listed path once.
            while (count > 0)
            {
                int nextChunkSize = Math.Min(200, count);
                for (int i = 0; i < nextChunkSize; i++)
                {
                    var file = allXmls[currentFileIndex++];
                    // A file that cannot be deserialized is logged with its raw content, if it can
                    // be read, and then deleted with its document so it does not fail again on
                    // every resume.
                    try
                    {
                        nextFilesChunk.Add(m_FileDocumentFactory.Deserialize(file, processingFilesProvider.ProcessingDirectory));
                    }
                    catch (Exception ex)
                    {
                        LogHelper.WriteError(string.Format("Error while deserializing import for file {0}", file), ex.Message + ex.StackTrace, m_TraceLevel);
                        try
                        {
                            string rawXml = m_FileDocumentFactory.Create(file).GetContentAsAString();
                            LogHelper.WriteVerbose(string.Format("Content of {0} file: \n{1}", file, rawXml), m_TraceLevel);
                        }
                        catch (Exception loggingEx)
                        {
                            LogHelper.WriteVerbose(loggingEx, string.Format("Error while getting contents of file {0}", file), m_TraceLevel);
                        }                        
                        //if it is not possible to deserialize - then reimporting it will be failing every time. So, delete it
                        TryToDeleteResumeFiles(file, processingFilesProvider);                        
                    }
                }

                try
                {
                    // The converter returns documents it wants removed through
                    // fdToDeleteToCleanUp. These are deleted right away, and the ones that cannot
                    // be deleted are kept in the cleanup list.
                    m_Converter.AddRange(nextFilesChunk, out List<IFileDocument> fdToDeleteToCleanUp, isPrior);
                    TryDelete(fdToDeleteToCleanUp);

                    LogHelper.WriteVerbose($"Chunk of {nextFilesChunk.Count} loaded", m_TraceLevel);
                    // Clear runs only after AddRange succeeds. If AddRange throws, the chunk's
                    // documents stay in the list and are submitted again together with the next
                    // chunk.
                    nextFilesChunk.Clear();
                }
                catch (Exception ex)
                {
                    LogHelper.WriteWarning(
                        string.Format("Failed to resume chunk of files: {0} {1}", ex.Message, ex.StackTrace), ex.Message, m_TraceLevel);
                }

                count -= nextChunkSize;
            }
        }        

        /// <summary>
        /// Looks up every file sharing the metadata file's base name in the provider's directory to
        /// find the document that belongs to it. With fewer than two matches the document is
        /// treated as missing.
        /// </summary>
        private void TryToDeleteResumeFiles(string xmlFilePath, IProcessingFilesProvider filesProvider)
        {
            string[] resumedFiles = filesProvider.GetFiles(Path.GetFileNameWithoutExtension(xmlFilePath) + ".*");
            if (resumedFiles.Length < 2)
            {
                LogHelper.WriteWarning(
                    string.Format("Unable to find document file for the xml file {0}.", xmlFilePath), m_TraceLevel);
                // With exactly one match only that file is deleted, which is the metadata file
                // itself if it is the one that was found.
                if (resumedFiles.Length == 1)
                {
                    TryDelete(m_FileDocumentFactory.Create(resumedFiles[0]));
                }
            }
            else
            {
                try
                {
                    // Deletes the one match whose extension, compared case-insensitively, differs
                    // from the metadata extension. Single throws if two or more such files share
                    // the base name, and that exception is logged and rethrown, which ends
                    // LoadFilesByChunks.
                    TryDelete(m_FileDocumentFactory.Create(resumedFiles.ToList().Single(fi => string.Compare(Path.GetExtension(fi), string.Format(".{0}", FailedFilesProcessingSettings.FailedFilesExtension), true) != 0)));
                }
                catch (Exception ex)
                {
                    LogHelper.WriteError(string.Format("Unable to delete files {0}", string.Join("; ", resumedFiles)), ex.Message + ex.StackTrace, m_TraceLevel);
                    throw;
                }
                
            }
        }

        /// <summary>
        /// Stop lets the converter finish normally, then deletes the queued cleanup files. Both
        /// Stop and Abort need Converter and ProcessManager assigned.
        /// </summary>
        public void Stop()
        {
            Terminate(false);
            m_ServiceHost.Close();
        }

        public void Abort()
        {
            Terminate(true);
            m_ServiceHost.Close();
        }

        /// <summary>
        /// Moves each document into the processing directory, then queues all the moved ones on the
        /// converter in a single AddRange.
        /// </summary>
        protected void ConvertImport(IFileDocument[] documents)
        {
            if (documents == null)
            {
                throw new ArgumentNullException("documents", "The collection object cannot be null");
            }

            List<IFileDocument> serializedDocuments = new List<IFileDocument>();

            foreach (IFileDocument doc in documents)
            {
                try
                {
                    LogHelper.WriteVerbose("Adding file '" + doc.DisplayName + "' (" + doc.DocumentUrl + ") for import",
                                           m_TraceLevel);

                    // Called before the move, so a document that fails this check is never moved
                    // or queued.
                    doc.EnsureFileIsNotEmpty();

                    MainProcessingFilesProvider.MoveFileDocument(doc);
                    
                    serializedDocuments.Add(doc);
                }
                catch (InvalidOperationException)
                {
                    throw;
                }
                catch (IOException ex)
                {
                    // maybe someone else already processing this file - just log it and continue processing other files
                    LogHelper.WriteWarning(string.Format("Failed to move {0}", doc.DocumentUrl), ex.Message, m_TraceLevel);
                }
                catch (Exception e)
                {
                    LogHelper.WriteError(
                        string.Format("Failed to enqueue file {0} containing document URL {1}. {2} {3}",
                                      new object[] {doc.FileName, doc.DocumentUrl, e.Message, e.StackTrace}),
                        e.Message, m_TraceLevel);

                    TryDelete(doc);
                }
            }
            try
            {
                // Unlike LoadFilesByChunks, a failure here is only logged; the moved files stay in
                // the processing directory for ResumeImport to pick up later.
                m_Converter.AddRange(serializedDocuments, out List<IFileDocument> fdToDeleteToCleanUp, false);
                TryDelete(fdToDeleteToCleanUp);
            }
            catch (Exception ex)
            {
                LogHelper.WriteWarning(string.Format("Failed to enqueue new chunk of files: {0} {1}", ex.Message, ex.StackTrace), ex.Message, m_TraceLevel);
            }
        }

        private void OnImportComplete(ImportEventArgs arg)
        {
            if (ImportComplete != null)
            {
                ImportComplete(this, arg);
            }
        }

        /// <summary>
        /// Null is ignored. An IOException puts the document on the cleanup list for Terminate; any
        /// other exception from Delete reaches the caller.
        /// </summary>
        private void TryDelete(IFileDocument doc)
        {
            if (doc == null)
            {
                return;
            }
            try
            {
                doc.Delete();
                LogHelper.WriteInfo(string.Format("File {0} containing document {1} deleted", doc.FilePath, doc.DocumentUrl), m_TraceLevel);
            }
            catch (IOException ex)
            {
                LogHelper.WriteWarning(string.Format("Failed to delete {0} ({1}) - Enqueueing for later deletion", doc.DocumentUrl, doc.FilePath), 
                    string.Format("{0} {1}", ex.Message, ex.StackTrace), m_TraceLevel);
                m_CleanUpList.Add(doc);
            }
        }

        private void TryDelete(IEnumerable<IFileDocument> documents)
        {
            if (documents == null)
            {
                return;
            }
            foreach (IFileDocument doc in documents)
            {
                TryDelete(doc);
            }
        }

        /// <summary>
        /// Unlike TryDelete, every exception is logged as a warning and the loop continues, because
        /// this runs during shutdown.
        /// </summary>
        private void DeleteDocuments(IEnumerable<IFileDocument> files)
        {
            foreach (IFileDocument doc in files)
            {
                try
                {
                    doc.Delete();
                }
                catch (Exception e)
                {
                    LogHelper.WriteWarning(
                        string.Format(@"{0}: {1} {2}", e.GetType(), e.Message, e.StackTrace), m_TraceLevel);
                }
            }
        }

        private void Terminate(bool abort)
        {            
            // The converter is stopped before the process manager stops watching.
            m_Converter.Stop(abort);            
            m_ProcessManager.StopWatching();

            // Cleanup files are deleted only on a normal stop; Abort leaves them on disk.
            if (!abort && 0 < m_CleanUpList.Count)
            {
                LogHelper.WriteVerbose("Deleting failed documents", m_TraceLevel);
                // A snapshot array is deleted, and the list itself is not emptied.
                DeleteDocuments(m_CleanUpList.ToArray());
            }
        }
        
        /// <summary>
        /// Throws for a null array and returns 0 for an empty one. The factory's load splits the
        /// paths into documents that matched and paths it did not find; the matched ones are
        /// imported and the others are deleted once they are older than FileAgeLimit.
        /// </summary>
        public int Import(string[] files)
        {
            int importedCount = 0;
            if (files == null)
            {
                throw new ArgumentNullException("files", "The file array is null");
            }

            if (files.Length > 0)
            {
                LoadResult loadResult = m_FileDocumentFactory.Load(files);

                if (loadResult.MatchingFiles.Count > 0)
                {
                    // The count returned is the number of matched documents, including any that
                    // later fail to move or queue.
                    importedCount = Import(loadResult.MatchingFiles);
                }

                // FileAgeLimit falls back to its 12-hour default when unset, so this check passes
                // in practice and the warning branch is reached only through a non-zero limit.
                if (!FileAgeLimit.Equals(TimeSpan.Zero))
                {
                    PurgeDeprecatedFiles(loadResult.FilesNotFound.Select(a => m_FileDocumentFactory.Create(a)).ToList());
                }
                else
                {
                    LogHelper.WriteWarning("FileAgeLimit is not set up", m_TraceLevel);
                }
            }

            return importedCount;
        }

        /// <summary>
        /// Deletes documents last modified before now minus FileAgeLimit and returns how many were
        /// deleted. For example, at 14:00 with the default 12-hour limit, a file modified at 01:30
        /// is deleted and one modified at 03:00 is kept.
        /// </summary>
        private int PurgeDeprecatedFiles(IEnumerable<IFileDocument> fileDocuments)
        {
            int deleted = 0;
            fileDocuments.Where(a => a.LastModifiedDateTime < DateTime.Now.Subtract(FileAgeLimit)).ToList().ForEach(a =>
                                                                                                        {
                                                                                                            try
                                                                                                            {
                                                                                                                a.Delete();
                                                                                                                LogHelper.WriteInfo(
                                                                                                                    string.Format(
                                                                                                                        "File {0} deleted",
                                                                                                                        a.
                                                                                                                            FileName),
                                                                                                                    GetMessageForDeprecatedFile(), m_TraceLevel);
                                                                                                                LogHelper.WriteVerbose(
                                                                                                                    string.Format(
                                                                                                                        "{0} was last modified on {1}",
                                                                                                                        a.
                                                                                                                            FileName,
                                                                                                                        a.
                                                                                                                            LastModifiedDateTime),
                                                                                                                    m_TraceLevel);
                                                                                                                deleted++;
                                                                                                            }
                                                                                                            catch (FileNotFoundException)
                                                                                                            {
                                                                                                                LogHelper.WriteVerbose(string.Format("Cannot delete file {0}. File not found. Possibly file is already deleted", a.FileName), m_TraceLevel);
                                                                                                            }
                                                                                                            catch(Exception ex)
                                                                                                            {
                                                                                                                LogHelper.WriteError("Failed to delete file " + a.FileName, ex.Message + " " + ex.StackTrace, m_TraceLevel);
                                                                                                            }
                                                                                                        });
            if (0 < deleted)
            {
                LogHelper.WriteWarning(deleted.ToString() + " files deleted", m_TraceLevel);
            }
            return deleted;
        }

        /// <summary>
        /// Returns the list's full count once the documents are handed to ConvertImport, whatever
        /// happens to individual documents; null or empty returns 0.
        /// </summary>
        private int Import(List<IFileDocument> documents)
        {
            int docCount = 0;
            if (documents != null && documents.Count > 0)
            {
                IFileDocument[] notDeprecatedDocuments = documents.ToArray();                
                ConvertImport(notDeprecatedDocuments);
                docCount = documents.Count;
            }
            return docCount;
        }

        /// <summary>
        /// Logs a success or a failure for each status. Failures include the converter's error
        /// message, and statuses not listed are not logged.
        /// </summary>
        private void LogSingleFileImportStatus(FileProcessedEventArgs args)
        {
            string documentUrl = args.FileDocument.DocumentUrl;
            switch (args.Status)
            {
                case ProcessedFileStatus.Imported:
                case ProcessedFileStatus.ImportedWithIssues:
                // Success and the failures below are what the preview generator (RallaRen.Library.DocumentPreviewGenerator) and the process manager report.
                case ProcessedFileStatus.Success:
                    LogHelper.WriteInfo(string.Format("{0} imported", documentUrl), m_TraceLevel);
                    break;
                case ProcessedFileStatus.FileTooLarge:
                case ProcessedFileStatus.ConversionFailed:
                case ProcessedFileStatus.ReadFailed:
                case ProcessedFileStatus.ProcessingException:
                case ProcessedFileStatus.BaboBackground:
                case ProcessedFileStatus.BaboBackgroundPriority:
                case ProcessedFileStatus.PageCountLimitHit:
                case ProcessedFileStatus.FileTooOld:
                case ProcessedFileStatus.ContentMissing:
                case ProcessedFileStatus.Resumed:
                case ProcessedFileStatus.ConverterFailure:
                case ProcessedFileStatus.CorruptedData:
                case ProcessedFileStatus.UnsupportedFormata:
                case ProcessedFileStatus.UnexpectedError:
                case ProcessedFileStatus.InitilizationError:
                case ProcessedFileStatus.DatabaseError:
                case ProcessedFileStatus.ProcessTimedOut:
                case ProcessedFileStatus.MemoryLimitExceeded:
                case ProcessedFileStatus.ProcessFreed:
                    LogHelper.WriteInfo(string.Format("{0} failed", documentUrl), args.ErrorMessage, m_TraceLevel);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// A limit shorter than one second, for example 500 milliseconds, deletes every unmatched
        /// file, so the message says it has no metadata; otherwise the file is reported as too old.
        /// </summary>
        private string GetMessageForDeprecatedFile()
        {
            return FileAgeLimit.TotalSeconds < 1 ? m_FileDoesNotHaveCorrespondingMetadata : m_TooOldMessage;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Managed resources are released only on an explicit Dispose. The failures manager and
        /// service host are disposed only if they implement IDisposable.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                (m_FailuresManager as IDisposable)?.Dispose();
                (m_ServiceHost as IDisposable)?.Dispose();
            }
        }
    }
}
