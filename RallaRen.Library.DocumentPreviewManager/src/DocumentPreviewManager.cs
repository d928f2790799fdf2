/*
 * Hands queued documents to worker processes one at a time and tracks which process holds which
 * document. Documents enter a ProcessingQueue through Add or AddRange. GetNextDocument moves one
 * into m_ProcessingFiles, keyed by process id and stamped with its start time. SetDocumentStatus
 * removes the entry, updates the success, failure and ignored counters and raises FileProcessed.
 * GetProcessesToTerminate lists ids held longer than ConversionTimeout, and ProcessTerminated
 * reports such a process as failed. Stop makes later requests receive a terminate command. Where
 * both locks are needed together, m_ProcessingFiles is locked before m_FilesToProcess.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Library.DocumentPreviewManager.Data;
using RallaRen.Library.DocumentPreviewManager.Interfaces;
using RallaRen.Library.Entities.Enums;
using RallaRen.Longitude;
using RallaRen.Longitude.Import;
using RallaRen.Longitude.Converter;
using RallaRen.Longitude.Import;

#endregion

namespace RallaRen.Library.DocumentPreviewManager
{
    /// <summary>
    /// Pairs the document handed to a process with the moment it was handed out. WorkStarted feeds
    /// both TimeSpent and the timeout check.
    /// </summary>
    internal class FileDocumentInWork
    {
        public IFileDocument Document { get; set; }
        public DateTime WorkStarted { get; set; }
    }

    /// <summary>
    /// A single instance serves concurrent calls, so every access to the two collections goes
    /// through a lock on their sync roots.
    /// </summary>
    [System.ServiceModel.ServiceBehavior
        (InstanceContextMode = System.ServiceModel.InstanceContextMode.Single
            , ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple)]
    public class DocumentPreviewManager
        : IConverter, IDocumentQueueManager
        , ITimeoutsProvider
    {
        /// <summary>
        /// Read only when SetDocumentStatus gets a report from a process with no entry. It must be
        /// assigned before that happens.
        /// </summary>
        public IDocumentService DocumentService { get; set; }

        #region public members

        /// <summary>
        /// Raised from inside the lock on m_ProcessingFiles. Handlers therefore run while other
        /// processes' requests and reports wait.
        /// </summary>
        public event FileProcessedEventHandler FileProcessed;

        /// <summary>
        /// Logs the document URL, then raises the event only if someone has subscribed.
        /// </summary>
        private void OnFileProcessed(FileProcessedEventArgs args)
        {
            LogHelper.WriteVerbose($"File {args.FileDocument.DocumentUrl} processed", m_ConverterTrace);
            if (FileProcessed != null)
            {
                FileProcessed(this, args);
            }
        }

        /// <summary>
        /// The counters are incremented under the m_ProcessingFiles lock but read without any lock.
        /// </summary>
        public int TotalSuccess
        {
            get; private set;
        }

        public int TotalFailure
        {
            get; private set;
        }

        public int TotalIgnored
        {
            get; private set;
        }

        /// <summary>
        /// True only while some process holds a document. Documents still waiting in the queue do
        /// not count.
        /// </summary>
        public bool IsProcessing
        {
            get
            {
                lock (((System.Collections.ICollection) m_ProcessingFiles).SyncRoot)
                {
                    return m_ProcessingFiles.Count > 0;
                }
            }
        }

        /// <summary>
        /// Sums the prior and normal queues.
        /// </summary>
        public int PendingDocumentCount
        {
            get
            {
                LogHelper.WriteVerbose("Get PendingDocumentCount", "Lock FilesToProcess collection", m_ConverterTrace);
                lock (m_FilesToProcess.SyncRoot)
                {
                    return m_FilesToProcess.Count;
                }
            }
        }

        #endregion

        /// <summary>
        /// Defaults to five minutes. GetProcessesToTerminate reads it on every call, so a new value
        /// applies from the next check.
        /// </summary>
        public TimeSpan ConversionTimeout
        {
            get { return m_ConversionTimeout; }
            set { m_ConversionTimeout = value; }
        }

        /// <summary>
        /// Enqueues at normal priority with no duplicate check.
        /// </summary>
        public void Add(IFileDocument doc)
        {
            LogHelper.WriteVerbose($"Add File '{doc.DocumentUrl}' to FilesToProcess collection", "Lock FilesToProcess collection", m_ConverterTrace);
            lock (m_FilesToProcess.SyncRoot)
            {
                m_FilesToProcess.Enqueue(doc);
            }
            LogHelper.WriteVerbose("Unlock FilesToProcess collection", m_ConverterTrace);
        }

        /// <summary>
        /// Materialises the input once. With isPrior, documents currently held by a process
        /// (compared with Equals) are dropped first. The queue then also skips documents already in
        /// its prior queue. failedDocs receives only the items whose enqueue threw. For example,
        /// for A and B, where A is in work and B is already prior-queued, nothing is added and
        /// failedDocs is empty.
        /// </summary>
        public void AddRange(IEnumerable<IFileDocument> doc, out List<IFileDocument> failedDocs, bool isPrior)
        {
            var docs = doc.ToList();
            LogHelper.WriteVerbose(
                $"Add chunk of {docs.Count()} files FilesToProcess collection", "Lock FilesToProcess collection", m_ConverterTrace);

            //unqueued docs
            var filesToQueue = docs;
            if (isPrior)
            {
                lock (((System.Collections.ICollection)m_ProcessingFiles).SyncRoot)
                {
                    filesToQueue = docs.Where(document => 
                    !m_ProcessingFiles.Any(pair => pair.Value.Document.Equals(document))).ToList();
                }
            }

            lock (m_FilesToProcess.SyncRoot)
            {
                failedDocs = m_FilesToProcess.EnqueueRange(filesToQueue, isPrior);
            }

            LogHelper.WriteVerbose("Unlock FilesToProcess collection", m_ConverterTrace);
        }

        /// <summary>
        /// Clearing m_IsRunning makes every later GetNextDocument return Terminate. Only the
        /// constructor sets the flag back to true. With abort, the waiting queue is emptied too.
        /// Documents already handed out stay tracked and can still report status.
        /// </summary>
        public void Stop(bool abort)
        {
            m_IsRunning = false;

            if (abort)
            {
                // empty queue
                LogHelper.WriteVerbose("Aborting DocumentPreviewManager", "Lock FilesToProcess collection", m_ConverterTrace);
                lock (m_FilesToProcess.SyncRoot)
                {
                    m_FilesToProcess.Clear();
                }
                LogHelper.WriteVerbose("Unlock FilesToProcess collection", m_ConverterTrace);
            }
        }

        /// <summary>
        /// Formats with string.Format, so the placeholders must match args.
        /// </summary>
        private void WriteMessage(string messageFormat, TraceLevel level, params object[] args)
        {
            WriteMessage(string.Format(messageFormat, args), level);
        }

        #region private methods

        /// <summary>
        /// Levels other than these four, such as Off, are not written.
        /// </summary>
        private void WriteMessage(string message, TraceLevel level)
        {
            switch (level)
            {
                case TraceLevel.Error:
                    LogHelper.WriteError(message, m_ConverterTrace);
                    break;

                case TraceLevel.Warning:
                    LogHelper.WriteWarning(message, m_ConverterTrace);
                    break;

                case TraceLevel.Info:
                    LogHelper.WriteInfo(message, m_ConverterTrace);
                    break;

                case TraceLevel.Verbose:
                    LogHelper.WriteVerbose(message, m_ConverterTrace);
                    break;
            }
        }
        #endregion

        #region IConvertProcess Members

        /// <summary>
        ///   Gets next document to convert
        /// </summary>
        /// <returns>
        ///   document to convert, null - if no more files left
        /// </returns>
        public FileDocumentDataContract GetNextDocument(int processID)
        {
            WriteMessage("Process #" + processID + " requests file.", TraceLevel.Verbose);

            FileDocumentDataContract returnDoc;

            // There are four outcomes. A terminate contract is returned once stopped. Null is
            // returned if the process already holds a document. A contract with a null Document
            // and Terminate false is returned when the queue is empty. Otherwise the next dequeued
            // document is returned.
            if (!m_IsRunning)
            {
                WriteMessage("Processing already stopped. Returning termination command to process #" + processID, TraceLevel.Verbose);
                returnDoc = new FileDocumentDataContract {Document = null, Terminate = true};
            }
            else
            {
                lock (((System.Collections.ICollection) m_ProcessingFiles).SyncRoot)
                {
                    // Registering a second document for the same id would make Dictionary.Add
                    // throw. The caller receives null here instead of a contract.
                    if (m_ProcessingFiles.ContainsKey(processID))
                    {
                        WriteMessage(
                            "Attempt to request second file for processId = {0}; file (already) in process: '{1}'. Returning null",
                            TraceLevel.Error, processID, m_ProcessingFiles[processID].Document.DocumentUrl);
                        return null;
                    }

                    // Dequeue and registration both happen under the two locks. Readers that lock
                    // either collection therefore see the document in exactly one of them.
                    lock (m_FilesToProcess.SyncRoot)
                    {
                        if (m_FilesToProcess.Count == 0)
                        {
                            WriteMessage("No files found in queue. Returning null." , TraceLevel.Verbose);
                            returnDoc = new FileDocumentDataContract { Document = null, Terminate = false };
                        }
                        else
                        {
                            // ProcessingQueue.Dequeue serves prior items before normal ones.
                            returnDoc = new FileDocumentDataContract
                            {
                                Document = m_FilesToProcess.Dequeue(),
                                Terminate = false
                            };

                            WriteMessage("File '" + returnDoc.Document.DocumentUrl + "' is going to be returned", TraceLevel.Verbose);
                        }

                        // Only real documents are tracked, so an empty-queue answer never creates
                        // an entry.
                        if (returnDoc.Document != null)
                            m_ProcessingFiles.Add(processID, new FileDocumentInWork { Document = returnDoc.Document, WorkStarted = DateTime.Now });

                    }
                }
            }

            return returnDoc;
        }

        /// <summary>
        ///   Sets document processing status
        /// </summary>
        public void SetDocumentStatus(int processID, ProcessedFileDataContract status)
        {
            WriteMessage("Process #{0} reports status '{1}' for file '{2}'", TraceLevel.Verbose
                          , processID, status.ProcessedFileEventArgs.Status, status.ProcessedFileEventArgs.FileDocument.DocumentUrl);

            lock (((System.Collections.ICollection)m_ProcessingFiles).SyncRoot)
            {
                if (m_ProcessingFiles.ContainsKey(processID))
                {
                    // The entry is removed and TimeSpent is filled in only if the reported URL
                    // matches the held document. On a mismatch the entry stays, but the counters
                    // and event below still run.
                    if (m_ProcessingFiles[processID].Document.DocumentUrl == status.ProcessedFileEventArgs.FileDocument.DocumentUrl)
                    {
                        status.ProcessedFileEventArgs.DocumentConversionResult.TimeSpent = (int)(DateTime.Now - m_ProcessingFiles[processID].WorkStarted).TotalMilliseconds;
                        m_ProcessingFiles.Remove(processID);
                    }

                    //stats and notifications

                    switch (status.ProcessedFileEventArgs.Status)
                    {
                        case ProcessedFileStatus.Ignored:
                            TotalIgnored++;
                            break;
                        case ProcessedFileStatus.Success:
                            TotalSuccess++;
                            break;
                        case ProcessedFileStatus.Failure:
                            TotalFailure++;
                            break;
                    }

                    OnFileProcessed(status.ProcessedFileEventArgs);
                }
                else
                {
                    //can happen during services startup (normally: websites, backgroundtasks)
                   
                    var docUri = status.ProcessedFileEventArgs.FileDocument.DocumentUrl;
                    // With no entry for the process, the document service decides the outcome. If
                    // a preview id exists, the report becomes Success and is counted and raised.
                    // Otherwise only an error is logged, with no counter change or event.
                    var doc = DocumentService.GetProcessedDocument(docUri);
                    if (doc != null && doc.PreviewId.HasValue)//yes preview was generated
                    {
                        WriteMessage("Processing files queue doesn't contain entry for the process #{0}, but preview was successfully generated for document. Status is set to 'Success'.",
                            TraceLevel.Verbose, processID);
                        status.ProcessedFileEventArgs.Status = ProcessedFileStatus.Success;
                        TotalSuccess++;
                        OnFileProcessed(status.ProcessedFileEventArgs);
                    }
                    else
                    {
                        
                        // possible contingency; should only occur if 2 (or more) preview generators were running while services were restarted 
                        WriteMessage("Processing files queue doesn't contain entry for the process #{0} and preview wasn't generated for document, Requested document status set.", TraceLevel.Error, processID);
                    }

                }

                
            }
        }

        
        #endregion
        /// <summary>
        /// Five minutes, copied into m_ConversionTimeout by the constructor.
        /// </summary>
        private static readonly TimeSpan m_DefaultConversionTimeout = new TimeSpan(0, 5, 0); // 5 minutes

        /// <summary>
        /// Returns ids whose elapsed time is strictly greater than the timeout. For example, an
        /// entry started 5:01 ago is listed when the timeout is five minutes. Entries are not
        /// removed here; ProcessTerminated does that.
        /// </summary>
        public List<int> GetProcessesToTerminate()
        {
            lock (((System.Collections.ICollection)m_ProcessingFiles).SyncRoot)
            {
                WriteMessage("Checking timeout: Number of processing files: {0}. Processes ids: {1}",
                    TraceLevel.Verbose, m_ProcessingFiles.Count
                            , String.Join(", "
                            , m_ProcessingFiles.Keys.Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray()));

                return m_ProcessingFiles
                                .Where(documentInWork => DateTime.Now.Subtract(documentInWork.Value.WorkStarted) > m_ConversionTimeout)
                                .Select(documentInWork => documentInWork.Key)
                                .ToList();
            }
        }

        public void ProcessTerminated(object sender, int pid, ProcessedFileStatus status)
        {
            /* on IdleTimeout (5 minutes by default) all alive processes are shut down
                * - we don't want to report this as an error for the clients as new processes will be attached in that case automatically
                */
            if (ProcessedFileStatus.IdleTimeout != status)
            {
                // Apart from IdleTimeout, every status is handled here.
                lock (((System.Collections.ICollection)m_ProcessingFiles).SyncRoot)
                {
                    //check for the case when process is tried/forced to terminate by poducts monitoring and has nothing left in the queue for processing/monitoring)
                    if (m_ProcessingFiles.ContainsKey(pid))
                    {
                        // Counted as a failure whatever the status, including OutOfMemory or
                        // Timeout.
                        this.TotalFailure++;

                        var timeInMilleseconds = (int)(DateTime.Now - m_ProcessingFiles[pid].WorkStarted).TotalMilliseconds;
                        var conversionResult = new ConversionResult { TimeSpent = timeInMilleseconds };

                        // IsTimeout is true only for Timeout. The message text comes from
                        // ErrorMessageMapper.
                        OnFileProcessed(new FileProcessedEventArgs
                        {
                            ErrorMessage = ErrorMessageMapper.GetErrorMessage(status),
                            FileDocument = m_ProcessingFiles[pid].Document,
                            IsTimeout = ProcessedFileStatus.Timeout == status,
                            Status = status,
                            DocumentConversionResult = conversionResult
                        });

                        // Removed after the event, so the process id becomes free for a new
                        // document.
                        m_ProcessingFiles.Remove(pid);
                    }
                    else
                        WriteMessage(
                            "Cannot terminate process correctly. There is no entry in the current working queue for the process id = {0}", System.Diagnostics.TraceLevel.Error
                            , pid);
                }
            }
        }

        #region fields

        /// <summary>
        /// This queue is not thread-safe by itself; every call on it is wrapped in a lock on its
        /// SyncRoot.
        /// </summary>
        private readonly ProcessingQueue<IFileDocument> m_FilesToProcess = new ProcessingQueue<IFileDocument>();
        /// <summary>
        /// Keyed by process id, so each process holds at most one document at a time.
        /// </summary>
        private readonly Dictionary<int, FileDocumentInWork> m_ProcessingFiles = new Dictionary<int, FileDocumentInWork>();

        private readonly TraceSwitch m_ConverterTrace = new TraceSwitch("Document Preview Manager", "Log messages from Document Preview Manager");
        private TimeSpan m_ConversionTimeout;
        private bool m_IsRunning;
                
        #endregion

        #region .ctor

        /// <summary>
        /// Starts in the running state with the default timeout.
        /// </summary>
        public DocumentPreviewManager()
        {
            m_ConversionTimeout = m_DefaultConversionTimeout;
            m_IsRunning = true;
        }

        #endregion

    }
}
