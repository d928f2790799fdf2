using System.Collections.Generic;
using System.IO;

namespace RallaRen.Longitude.Import
{
    /// <summary>
    /// This class is the container for FailedFilesProcessing settings
    /// </summary>
    public class FailedFilesProcessingSettings
    {
        /// <summary>
        /// Tells whether move failed file locally or not
        /// </summary>
        public bool StoreFailedFiles { get; set; }

        /// <summary>
        /// Folder where failed files are stored
        /// </summary>
        public string FailedFilesStorage { get; set; }

        /// <summary>
        /// Storage size in MB
        /// </summary>
        public int FailedFilesStorageSize { get; set; }

        /// <summary>
        /// Folder where resubmit files are stored
        /// </summary>
        public string ResubmitStorage { get; set; }

        /// <summary>
        /// Location of the failure types configuration (xml) file 
        /// </summary>
        public string FailureTypesFile { get; set; }

        /// <summary>
        /// Failed files' extension
        /// </summary>
        public string FailedFilesExtension { get; set; }

        /// <summary>
        /// List of selected failures. List must contain names of the failures defines in failure types configuration file
        /// </summary>
        public List<string> SelectedFailures { get; set; }

        /// <summary>
        /// List of failures which will be stored inside the connector. 
        /// </summary>
        public List<FailureType> m_FailuresToStore;

        /// <summary>
        /// List of failures which will be stored inside the connector. 
        /// </summary>
        public List<FailureType> FailuresToStore 
        {
            get
            {
                return m_FailuresToStore;
            }
            set
            {
                m_FailuresToStore = value;
                // Setting a null or empty list also turns StoreFailedFiles off; setting a
                // non-empty list never turns it back on.
                if (m_FailuresToStore == null || m_FailuresToStore.Count == 0)
                {
                    StoreFailedFiles = false;
                }
            }
        }

        /// <summary>
        /// Delay in seconds after a file is deleted from the storage
        /// </summary>
        public int DelayAfterDelete { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="failedFilesStorage">folder where failed files are stored</param>
        /// <param name="resubmitStorage">folder where resubmit files are stored</param>
        /// <param name="failedFilesExtension">failed files' extension</param>
        public FailedFilesProcessingSettings(string failedFilesStorage, string resubmitStorage, string failedFilesExtension)
            : this(false, failedFilesStorage, -1, resubmitStorage, failedFilesExtension)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="storeFailedFiles">defines whether move files to the local storage or not</param>
        /// <param name="failedFilesStorage">folder where failed files are stored</param>
        /// <param name="failedFilesStorageSize">Storage size in MB</param>
        /// <param name="resubmitStorage">folder where resubmit files are stored</param>
        /// <param name="failedFilesExtension">failed files' extension</param>
        public FailedFilesProcessingSettings(bool storeFailedFiles, string failedFilesStorage, int failedFilesStorageSize, string resubmitStorage, string failedFilesExtension)
        {
            StoreFailedFiles = storeFailedFiles;
            // Without a storage folder storing is forced off and the remaining fields, including
            // ResubmitStorage and the extension, stay unset.
            if (string.IsNullOrEmpty(failedFilesStorage))
            {
                StoreFailedFiles = false;
            }
            else
            {
                // we are not checking whether directory exist here - we will do it in the future
                FailedFilesStorage = Path.GetFullPath(failedFilesStorage);
                FailedFilesStorageSize = failedFilesStorageSize;
                FailedFilesExtension = failedFilesExtension;
                // An empty or null resubmit folder is stored as an empty string, never null, while
                // the storage folder is set.
                ResubmitStorage = string.IsNullOrEmpty(resubmitStorage) ? string.Empty : Path.GetFullPath(resubmitStorage);
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="storeFailedFiles">defines whether move files to the local storage or not</param>
        /// <param name="failedFilesStorage">folder where failed files are stored</param>
        /// <param name="failedFilesStorageSize">Storage size in MB</param>
        /// <param name="resubmitStorage">folder where resubmit files are stored</param>
        /// <param name="failureTypesFile">file which contains configruation of the failure types</param>
        /// <param name="selectedFailures">list of failure types which has to be stored locally</param>
        /// <param name="delayAfterDelete">Delay in seconds after a file is deleted from the storage.</param>
        /// <param name="failedFilesExtension">Failed files' extension.</param>
        public FailedFilesProcessingSettings(bool storeFailedFiles, string failedFilesStorage, int failedFilesStorageSize,
            string resubmitStorage, string failureTypesFile, List<string> selectedFailures, int delayAfterDelete, string failedFilesExtension)
            : this(storeFailedFiles, failedFilesStorage, failedFilesStorageSize, resubmitStorage, failedFilesExtension)
        {
            // These are assigned after the chained constructor, so they are set even when storing
            // was turned off there.
            FailureTypesFile = failureTypesFile;
            SelectedFailures = selectedFailures;
            DelayAfterDelete = delayAfterDelete;
        }
    }
}
