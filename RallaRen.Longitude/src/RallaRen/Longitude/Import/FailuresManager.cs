using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Timers;
using Timer = System.Timers.Timer;
using RallaRen.Longitude.Converter;
using CodeProject;

namespace RallaRen.Longitude.Import
{
    /// <summary>
    /// Manages storage of failed documents, tracks their total size, 
    /// adjusts size related information when documents are deleted
    /// </summary>
    public class FailuresManager : IDisposable
    {
        #region Consts
        public const string AnyFailureValue = "Any";
        #endregion

        #region Variables
        private readonly FailedFilesProcessingSettings m_FailedFilesProcessingSettings;
        private readonly TraceSwitch m_TraceLevel;
        private readonly IDirectoryManager m_DirectoryManager;
        /// <summary>
        /// Written both by ProcessFailedFile and by OnTimerElapse, which System.Timers runs on a
        /// thread-pool thread.
        /// </summary>
        private long m_CurrentSize; // in bytes
        private FileSystemWatcher m_FileWatcher;
        /// <summary>
        /// Stays at DateTime.MinValue until the first delete event, so a tick before any delete
        /// always passes the delay check.
        /// </summary>
        private DateTime m_LastDeleted;
        private Timer m_Timer;
        #endregion

        #region Public methods

        /// <summary>
        /// The settings object is changed in place: initialization may switch off StoreFailedFiles,
        /// clear ResubmitStorage and fill FailuresToStore, so every holder of the same instance
        /// sees these changes.
        /// </summary>
        public FailuresManager(FailedFilesProcessingSettings filesProcessingSettings, 
            IDirectoryManager directoryManager)
        {
            // The level comes from the "FailuresManager" switch in the system.diagnostics section
            // of the application config.
            m_TraceLevel = new TraceSwitch("FailuresManager", "Log messages from the failures manager");
            
            m_FailedFilesProcessingSettings = filesProcessingSettings;
            m_DirectoryManager = directoryManager;
            Initialize();
        }
        #endregion

        #region Private methods

        #region Initializations
        /// <summary>
        /// Manager's initialization
        /// </summary>
        private void Initialize()
        {
            LogHelper.WriteVerbose(string.Format("Failed files will{0} be saved{1}",
                m_FailedFilesProcessingSettings.StoreFailedFiles ? string.Empty : " not",
                m_FailedFilesProcessingSettings.StoreFailedFiles ? " to " + m_FailedFilesProcessingSettings.FailedFilesStorage : string.Empty),
                m_TraceLevel);

            #region Resubmit directory
            // An empty resubmit setting disables resubmit; nothing further is checked for it.
            if (string.IsNullOrEmpty(m_FailedFilesProcessingSettings.ResubmitStorage))
            {
                LogHelper.WriteWarning(string.Format("Resubmit folder setting is empty. Functionality will be disabled."), m_TraceLevel);
            }
            else
            {
                LogHelper.WriteVerbose(string.Format("Resubmit folder setting found: {0}",
                    m_FailedFilesProcessingSettings.ResubmitStorage), m_TraceLevel);
             
                // Create the folder for the incoming failed file
                if (!m_DirectoryManager.Exists(m_FailedFilesProcessingSettings.ResubmitStorage))
                {
                    LogHelper.WriteInfo(string.Format("Resubmit folder '{0}' doesn't exist and will be created.", m_FailedFilesProcessingSettings.ResubmitStorage), m_TraceLevel);
                    try
                    {
                        m_DirectoryManager.CreateDirectory(m_FailedFilesProcessingSettings.ResubmitStorage);
                        LogHelper.WriteInfo(string.Format("Resubmit folder '{0}' created.", m_FailedFilesProcessingSettings.ResubmitStorage), m_TraceLevel);
                    }
                    catch (Exception e)
                    {
                        // Remove information since resubmit won't happen
                        m_FailedFilesProcessingSettings.ResubmitStorage = string.Empty;
                        LogHelper.WriteError(string.Format("Failed to create resubmit folder. Resubmit functionality will be disabled. Error occured: {0}", e), m_TraceLevel);
                    }
                }
            }
            #endregion

            #region Failed folder
            if (m_FailedFilesProcessingSettings.StoreFailedFiles)
            {
                // Path.GetFullPath resolves a relative name against the current working directory,
                // not the executable's folder.
                if (string.IsNullOrEmpty(m_FailedFilesProcessingSettings.FailureTypesFile)
                    || !File.Exists(Path.GetFullPath(m_FailedFilesProcessingSettings.FailureTypesFile)))
                {
                    m_FailedFilesProcessingSettings.StoreFailedFiles = false;
                    LogHelper.WriteWarning(string.Format("Failure types file '{0}' was not found!" +
                        " Hence failed files storing functionality will be disabled.", m_FailedFilesProcessingSettings.FailureTypesFile), m_TraceLevel);
                }
                else
                {
                    // Deserialize file
                    FailureTypeCollection failureTypeCollection = null;
                    try
                    {
                        // FileMode.Open still throws if the file vanished after the exists check;
                        // the catch below treats that as a parse failure.
                        using (FileStream fileStream = File.Open(Path.GetFullPath(m_FailedFilesProcessingSettings.FailureTypesFile), FileMode.Open))
                        {
                            StreamReader sr = new StreamReader(fileStream);
                            string inputValues = sr.ReadToEnd();

                            LogHelper.WriteVerbose(string.Format("Trying to parse failure types: '{0}'", inputValues), m_TraceLevel);
                            failureTypeCollection = FailureTypeCollection.Deserialize(inputValues);
                        }
                    }
                    catch (Exception)
                    {
                        m_FailedFilesProcessingSettings.StoreFailedFiles = false;
                        LogHelper.WriteWarning(string.Format("Unable to parse failure types file '{0}'!" +
                            " Hence failed files storing functionality will be disabled.", m_FailedFilesProcessingSettings.FailureTypesFile), m_TraceLevel);
                    }
                    // Both conditions are needed: a failed read leaves the collection null, and
                    // Deserialize may also return null.
                    if (m_FailedFilesProcessingSettings.StoreFailedFiles
                        && failureTypeCollection != null)
                    {
                        // Generate the real collection of the failures which will get stored
                        var selectedFailuresList = m_FailedFilesProcessingSettings.SelectedFailures;

                        // Set status for each failure type
                        failureTypeCollection.Failures.ForEach(
                            ft => ft.Active = selectedFailuresList.Contains(ft.Name));

                        // Holds every listed type, active or not, so GetDirectory can match an
                        // inactive type and decline the file.
                        m_FailedFilesProcessingSettings.FailuresToStore = failureTypeCollection.Failures.ToList();

                        // Counts all types from the file, not only those marked active.
                        if (m_FailedFilesProcessingSettings.FailuresToStore.Count == 0)
                        {
                            LogHelper.WriteWarning("No failure type was selected." +
                                " Please update 'FailuresToStore' setting in the application config file." +
                                " Failure files storing functionality disabled", m_TraceLevel);
                        }
                        else
                        {
                            LogHelper.WriteVerbose(string.Format("Available failures (from FailureTypes.xml) with status :\n{0}",
                                string.Join("\n", m_FailedFilesProcessingSettings.FailuresToStore.Select(i => i.Name + (i.Active ? " - [Active]" : " - [NOT Active]")).ToArray())),
                                m_TraceLevel);

                            // Create the folder for the incoming failed file
                            if (!m_DirectoryManager.Exists(m_FailedFilesProcessingSettings.FailedFilesStorage))
                            {
                                LogHelper.WriteWarning(string.Format("Directory provided for the failed files was not found." +
                                    " '{0}' will be created.", m_FailedFilesProcessingSettings.FailedFilesStorage), m_TraceLevel);
                                try
                                {
                                    m_DirectoryManager.CreateDirectory(m_FailedFilesProcessingSettings.FailedFilesStorage);
                                }
                                catch (Exception e)
                                {
                                    m_FailedFilesProcessingSettings.StoreFailedFiles = false;
                                    LogHelper.WriteWarning(string.Format("Failed to create '{0}' directory. Failed files " +
                                        "storing functionality will be disabled. Error occured: {1}",
                                        m_FailedFilesProcessingSettings.FailedFilesStorage, e),
                                        m_TraceLevel);
                                }
                            }

                            // The limit is in megabytes; 0 or below means unlimited, as in
                            // FailedDocumentCanBeAdded.
                            LogHelper.WriteInfo(string.Format("Failures storage {0}",
                                m_FailedFilesProcessingSettings.FailedFilesStorageSize > 0 ?
                                    "limit set to " + m_FailedFilesProcessingSettings.FailedFilesStorageSize.ToString() + "Mb"
                                    : "is not limited"), m_TraceLevel);
                        }
                    }
                }
            }
            #endregion

            // Determine the size of the Failed folder
            if (m_FailedFilesProcessingSettings.StoreFailedFiles)
            {
                m_CurrentSize = GetTotalFileSize();
                // FileSystemWatcher.Path throws if the directory does not exist, so this must
                // follow the folder creation above.
                InitializeDeleteTracking(); // After we are sure that the folder is created
            }
            else
            {
                m_CurrentSize = 0;
            }
        }

        /// <summary>
        /// Initiate tracking of the deleted files
        /// </summary>
        private void InitializeDeleteTracking()
        {
            // If after initial size check other process deleted files from the folder, then the folder size should be rechecked
            // Wait for the entire DelayAfterDeleteMs after the last delete to happen
            m_Timer = new Timer(2 * m_FailedFilesProcessingSettings.DelayAfterDelete);
            // AutoReset stays true, so the timer keeps ticking until the delay check stops it.
            m_Timer.Elapsed += OnTimerElapse;

            // Stored files sit in per-type subfolders, so deletes there must be seen too.
            m_FileWatcher = new FileSystemWatcher
            {
                IncludeSubdirectories = true,
                Path = m_FailedFilesProcessingSettings.FailedFilesStorage
            };
            // Only deletes trigger a recount; files this class stores are added to the running
            // total directly.
            m_FileWatcher.Deleted += OnDelete;

            m_FileWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Check if there is any activity withing the failed files folder - if there was -
        /// wait for until there is no activity in the folder for at least <c>DelayAfterDeleteMs</c>.
        /// As soon as the condition is met - folder size is being recalculated.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTimerElapse(object sender, ElapsedEventArgs e)
        {
            if ((DateTime.UtcNow - m_LastDeleted).TotalMilliseconds >= m_FailedFilesProcessingSettings.DelayAfterDelete)
            {
                // If the delay passed after the last delete - recalc the folder size
                ((Timer)sender).Stop();
                // The recount replaces the running total, including files stored while waiting, so
                // nothing is counted twice.
                m_CurrentSize = GetTotalFileSize();
            }
        }

        /// <summary>
        /// Add last modified time and initiate recalculation of the failed folder size
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDelete(object sender, FileSystemEventArgs e)
        {
            // A later delete only moves this time forward; a running timer is not restarted but
            // its next tick waits out the delay again.
            m_LastDeleted = DateTime.UtcNow;

            if (!m_Timer.Enabled)
            {
                m_Timer.Start();
            }
        }
        #endregion

        /// <summary>
        /// Determines which folder can be used to save failed file
        /// </summary>
        /// <param name="args">Document information</param>
        /// <returns>A string containing failure type (converter service setting),
        /// <c>string.Empty</c> if error message doesn't belong to any specified failure</returns>
        public string GetDirectory(FileProcessedEventArgs args)
        {
            // Check if failure belongs to any pre-determined
            foreach (var failureType in m_FailedFilesProcessingSettings.FailuresToStore)
            {
                // The first match in the order of the types file wins, so an inactive type can
                // shadow a later active one with the same status.
                if (failureType.Status == args.Status)
                {
                    // Current failure type can be used to perform additional check  
                    if (string.IsNullOrEmpty(failureType.ErrorMessagePattern)
                        || Regex.IsMatch(args.ErrorMessage, failureType.ErrorMessagePattern, RegexOptions.IgnoreCase))
                    {
                        LogHelper.WriteVerbose(string.Format("Failure of file {0} matched to failure type {1}" +
                            " which is {2}", args.FileDocument.FileName, failureType.Name, failureType.Active ? "active" : "NOT active. File won't be saved."),
                            m_TraceLevel);

                        // Return string.Empty only if specified failure type is not active
                        return failureType.Active ? failureType.Name : string.Empty;
                    }
                }
            }
            // No type matched the status and message.
            return string.Empty;
        }

        #region Properties

        /// <summary>
        /// Checks if failures manager is enabled
        /// </summary>
        public bool IsEnabled
        {
            get { return m_FailedFilesProcessingSettings != null
                && m_FailedFilesProcessingSettings.StoreFailedFiles; }
        }
        #endregion
        #endregion

        #region Main methods
        /// <summary>
        /// Calculates size of all the files in a 'failed files' folder (recursively)
        /// </summary>
        /// <returns></returns>
        private long GetTotalFileSize()
        {
            LogHelper.WriteVerbose("Receiving of failed folder size.", m_TraceLevel);
            // Sum in bytes of every file in all subfolders, comparable with m_CurrentSize.
            return FastDirectoryEnumerator.EnumerateFiles(m_FailedFilesProcessingSettings.FailedFilesStorage, "*", SearchOption.AllDirectories).Sum(f => f.Size);
        }
        #endregion

        /// <summary>
        /// False for an empty message or the Processing and ProcessingFailure statuses; any other
        /// status with a message counts.
        /// </summary>
        public bool IsFailureValid(string errorMessage, RallaRen.Library.Entities.Enums.ProcessedFileStatus status)
        {
            // No need to save  files that don't have any processing errors and exceptions
            if (String.IsNullOrEmpty(errorMessage) 
                || status == RallaRen.Library.Entities.Enums.ProcessedFileStatus.ProcessingFailure
                || status == RallaRen.Library.Entities.Enums.ProcessedFileStatus.Processing)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Checks failure type against specified list of failures to store and stores
        /// file if failure type is found in the list
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public bool ProcessFailedFile(FileProcessedEventArgs args)
        {
            // Resolved before the size check, so the match is logged even for a file deleted for
            // size.
            string directoryName = GetDirectory(args); // Get directory based on failure

            // The size check comes first: once the folder is full, documents are deleted whatever
            // their failure type.
            if (!FailedDocumentCanBeAdded(args.FileDocument.FileSize))
            {
                LogHelper.WriteInfo(string.Format("Failed folder has exceeded size limit" +
                    " of '{0}'. '{1}' file will be deleted.", m_FailedFilesProcessingSettings.FailedFilesStorageSize,
                    args.FileDocument.FileName), m_TraceLevel);

                args.FileDocument.Delete();
            }
            else if (String.IsNullOrEmpty(directoryName))
            {
                LogHelper.WriteVerbose(string.Format("Failure type {0} with error message '{1}'" +
                    " is not handled because it doesn't fit any selected failure type.", args.Status, 
                    args.ErrorMessage), m_TraceLevel);

                args.FileDocument.Delete();
            }
            else
            {
                // Each failure type gets its own subfolder named after the type's Name.
                string failedFolder = Path.Combine(m_FailedFilesProcessingSettings.FailedFilesStorage, directoryName);

                try
                {
                    try
                    {
                        if (!Directory.Exists(failedFolder))
                        {
                            LogHelper.WriteVerbose(string.Format("Trying to create directory '{0}' for failure '{1}'...",
                                failedFolder, directoryName), m_TraceLevel);
                            Directory.CreateDirectory(failedFolder);
                            LogHelper.WriteVerbose(string.Format("Directory '{0}' for failure '{1}' created.",
                                failedFolder, directoryName), m_TraceLevel);
                        }
                    }
                    catch (Exception)
                    {
                        LogHelper.WriteError(String.Format("Failed to create folder '{0}'", failedFolder), m_TraceLevel);
                      throw; // throw needed so the outer try can catch and delete the original document
                    }

                    // Keep current path to be able to create a message
                    string oldPath = args.FileDocument.FilePath;

                    // Move failed file to a different folder specified in the parameter "directoryName"
                    args.FileDocument.Transfer(failedFolder);

                    LogHelper.WriteInfo(String.Format("{2} ({0}) will be moved to the '{1}' folder.", oldPath,
                        failedFolder, args.FileDocument.DocumentUrl), m_TraceLevel);
                    
                    // Add new file size to the current size of the folder gather statistic.
                    m_CurrentSize += args.FileDocument.FileSize;

                    // True only when the document was moved into the failed folder.
                    return true;
                }
                catch (Exception e)
                {
                    // Handles only file related errors (unauthorized access, path can't be found, disk memory error and etc.)
                    // If failed files can't be moved - delete the original file
                    LogHelper.WriteError(String.Format("Failed to move failed file '{0}' to the folder '{1}'." +
                        " File will be deleted. Error occured: {2}", args.FileDocument.DocumentUrl, failedFolder, e),
                        m_TraceLevel);
                    args.FileDocument.Delete();
                }
            }
            // False means the document was not kept and has been deleted.
            return false;
        }

        /// <summary>
        /// Checks if document can be added to the failed folder
        /// </summary>
        /// <param name="fileSize">File size in bytes</param>
        /// <returns></returns>
        private bool FailedDocumentCanBeAdded(long fileSize)
        {
            // Integer division truncates to whole megabytes. With limit 5120, 5,368,700,000 bytes
            // gives 5119 and is allowed, while 5,369,000,000 gives 5120 and is refused.
            return m_FailedFilesProcessingSettings.FailedFilesStorageSize <= 0
                || ((m_CurrentSize + fileSize) / 1024 / 1024) < m_FailedFilesProcessingSettings.FailedFilesStorageSize;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The file watcher and the timer are released here.
            if (disposing)
            {
                // free managed resources
                if (m_FileWatcher != null)
                {
                    m_FileWatcher.EnableRaisingEvents = false;
                    m_FileWatcher.Dispose();
                }
                if (m_Timer != null)
                {
                    m_Timer.Dispose();
                }
            }
        }
        #endregion
    }
}
