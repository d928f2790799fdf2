using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using RallaRen.Longitude.Import.HashCalculation;
using RallaRen.Longitude.SharepointProvider;

namespace RallaRen.Longitude.Import
{
    /// <summary>
    /// <see cref="IFileDocumentFactory" />
    /// This is a base class which can be used as a base for file document factories
    /// </summary>
    public partial class BaseFileDocumentFactory : IFileDocumentFactory
    {
        #region Constants
        /// <summary>
        /// Thread count accepted by ThreadsToCalculateMd5 is clamped into this inclusive range;
        /// e.g. 0 becomes 1 and 25 becomes 10, each with a logged warning.
        /// </summary>
        private const int LowerMd5ThreadsBound = 1;
        private const int UpperMd5ThreadsBound = 10;

        /// <summary>
        /// Default extension of the metadata file ("lmf")
        /// </summary>
        protected const string DEFAULT_METADATAFILE_EXTENSION = "lmf";

        /// <summary>
        /// "FilePath" index name
        /// </summary>
        protected const string FilePathFieldName = "FilePath";

        /// <summary>
        /// "ContentSource" field name
        /// </summary>
        protected const string ContentSourceNameFieldName = "ContentSource";

        /// <summary>
        /// "ContentType" field name
        /// </summary>
        protected const string ContentTypeFieldName = "ContentType";

        /// <summary>
        /// "ContentClass" field name
        /// </summary>
        protected const string ContentClassFieldName = "ContentClass";

        /// <summary>
        /// "LastModifiedTime" field name
        /// </summary>
        protected const string LastModifiedTimeFieldName = "LastModifiedTime";

        /// <summary>
        /// "DocumentUrl" field name
        /// </summary>
        protected const string DocumentUrlFieldName = "Path";

        /// <summary>
        /// "Hash" index name
        /// </summary>
        protected const string HashFieldName = "Hash";
        #endregion

        #region Fields

        /// <summary>
        /// Sharepoint index reader instance
        /// </summary>
        protected IIndexReader m_SharepointIndexReader;

        /// <summary>
        /// TraceSwitch instance
        /// </summary>
        protected TraceSwitch m_TraceSwitch;

        /// <summary>
        /// Number of threads which will be used to compute MD5 hashes
        /// </summary>
        protected int m_ThreadsToCalculateMd5 = 5;

        /// <summary>
        /// Metadata file extension
        /// </summary>
        protected string m_MetadataFileExtension = DEFAULT_METADATAFILE_EXTENSION;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public BaseFileDocumentFactory()
        {
            // Messages from this class go through this switch, so its configured level decides
            // which verbose and warning messages are written.
            m_TraceSwitch = new TraceSwitch("FileDocumentFactory", "Logs messages from the incoming document identification process");
        }
        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets metadata file extension
        /// This extension is used while building the full path
        /// for the corresponding metadata file
        /// </summary>
        public string MetadataFileExtension
        {
            get
            {
                return m_MetadataFileExtension;
            }
            set
            {
                // Null or empty falls back to "lmf", so the extension is never empty.
                m_MetadataFileExtension = string.IsNullOrEmpty(value) ? DEFAULT_METADATAFILE_EXTENSION : value;
            }
        }

        /// <summary>
        /// Gets or sets the number of threads which will be used to calculate MD5 hashes of the doucments
        /// </summary>
        public int ThreadsToCalculateMd5
        {
            get
            {
                return m_ThreadsToCalculateMd5;
            }
            set
            {
                // The raw value is stored first so the warnings can report what was passed before
                // it is clamped.
                m_ThreadsToCalculateMd5 = value;

                if (m_ThreadsToCalculateMd5 < LowerMd5ThreadsBound)
                {
                    LogHelper.WriteWarning(string.Format("Too small number ({0}) has been passed as the MD5 threads number. It cannot be less than {1}. It was set to {1}",
                        m_ThreadsToCalculateMd5, LowerMd5ThreadsBound), m_TraceSwitch);

                    m_ThreadsToCalculateMd5 = LowerMd5ThreadsBound;
                }
                else if (m_ThreadsToCalculateMd5 > UpperMd5ThreadsBound)
                {
                    LogHelper.WriteWarning(string.Format("Too big number ({0}) has been passed as the MD5 threads number. It cannot be more than {1}. It was set to {1}",
                        m_ThreadsToCalculateMd5, UpperMd5ThreadsBound), m_TraceSwitch);

                    m_ThreadsToCalculateMd5 = UpperMd5ThreadsBound;
                }
            }
        }
        #endregion

        #region Protected methods

        /// <summary>
        /// Get a list of files which should be indexed after running some built-in filters
        /// </summary>
        /// <param name="documentList">initial list of documents</param>
        /// <param name="leastSessionId">least session id which should be included in the list of files to process</param>
        /// <param name="pendingFiles">initial list of files to process. They have not been yet filtered</param>
        /// <param name="filesWithErrors">files which do not have corresponding metadata file</param>
        /// <returns></returns>
        protected DataTable GetFilesToBeProcessed(DataTable documentList, int leastSessionId, string[] pendingFiles, out string[] filesWithErrors)
        {
            // The input table is changed in place: a FilePath column is added, so a table that
            // already has one would make Add throw.
            documentList.Columns.Add(FilePathFieldName, typeof(string));

            // Clone copies the schema, including the new FilePath column, but no rows, so rows
            // copied below line up column for column.
            DataTable filteredList = documentList.Clone();

            // in fact the column itself is the primary key. Let's set it to optimize further "Find" queries
            documentList.PrimaryKey = new DataColumn[] { documentList.Columns["LongitudeIdentifier"] };

            List<string> filesWithoutCorrespondingMetadata = new List<string>();

            for (int i = 0; i < pendingFiles.Length; i++)
            {
                // Kept outside the try so HandleBrokenFile gets the name, or empty if indexing
                // failed before it was read.
                string pendingFile = string.Empty;

                try
                {
                    pendingFile = pendingFiles[i];
                    int sessionId;
                    Guid id;
                    string sName;

                    // Parse file name to obtain session ID and GUID
                    BaseFileDocument.ParseFileName(pendingFile, out sessionId, out id, out sName);

                    // Files are sorted by name which implies sorting by session Id
                    if (sessionId == leastSessionId)
                    {
                        // Index keys are stored with braces around the GUID, so the parsed id is
                        // wrapped to match; a missing row gives null, not an exception.
                        DataRow drDocIDs = documentList.Rows.Find("{" + id + "}");

                        // Build corresponding FileDocument object, if metadata file and the document itself exist
                        if (drDocIDs != null)
                        {
                            // exclude the pending file if it corresponds to the nested file (file contents of the container file)
                            if (CheckIfFileIsNestedFile(pendingFile, drDocIDs))
                            {
                                // Nested files are skipped silently; they are neither added to the
                                // result nor reported as errors.
                                continue;
                            }

                            // The path is written into the source row before copying so the
                            // filtered row carries it for BuildDocumentObjects.
                            drDocIDs[FilePathFieldName] = pendingFile;

                            // ItemArray copies values into a new row of the clone, since a row
                            // cannot belong to two tables.
                            filteredList.Rows.Add(drDocIDs.ItemArray);
                        }
                        else
                        {
                            filesWithoutCorrespondingMetadata.Add(pendingFile);
                            LogHelper.WriteVerbose(string.Format("File {0} does not have corresponding metadata and hence ignored.", pendingFile), m_TraceSwitch);
                        }
                    }
                    else
                    {
                        // as files are sorted by name we do not need to check the rest of them
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one file is handed off and the loop goes on with the next file,
                    // so one broken name does not stop the batch.
                    HandleBrokenFile(ex, pendingFile);
                }
            }

            filesWithErrors = filesWithoutCorrespondingMetadata.ToArray();

            return filteredList;
        }

        /// <summary>
        /// Calculate hashes for the provided list of files before processing
        /// This way we can use multithreading and get better performance
        /// </summary>
        /// <param name="documents"></param>
        protected void PreComputeMD5Hashes(IFileDocument[] documents)
        {
            // Hashes are computed here once for all documents so the work can be spread over
            // m_ThreadsToCalculateMd5 threads.
            LogHelper.WriteVerbose(string.Format("Start computing hashes for {0} documents", documents.Length), m_TraceSwitch);

            Md5HashCalculator hashCalculator =
                new Md5HashCalculator(m_ThreadsToCalculateMd5);

            DateTime dtStart = DateTime.Now;

            hashCalculator.ComputeHashes(documents);
            // Timing uses wall clock; e.g. 125 seconds is logged as "2m 5s".
            TimeSpan duration = DateTime.Now.Subtract(dtStart);

            LogHelper.WriteVerbose(
                string.Format("{0} MD5 hashes computed in {1}m {2}s",
                    documents.Length,
                    (int)duration.TotalMinutes,
                    duration.Seconds),
                m_TraceSwitch);
        }

        /// <summary>
        /// Create file document objects from the provided data table built from a webservice output
        /// If an error occurs while creating a file document object it's name will be added to the returned filesWithErrors list.
        /// This list is supposed to be used after the method execution to move those files to the failed folder.
        /// </summary>
        /// <param name="table">Data table which contains information needed to build file document objects</param>
        /// <param name="filesWithErrors">out parameter which contains a file names which has thrown an exception while creating a file document object</param>
        /// <returns></returns>
        protected List<IFileDocument> BuildDocumentObjects(DataTable table, out string[] filesWithErrors)
        {
            int sessionID;
            Guid id;
            string sName;

            // Parse file name to obtain session ID and GUID
            BaseFileDocument.ParseFileName(table.Rows[0][FilePathFieldName].ToString(), out sessionID, out id, out sName);

            List<string> lFilesWithErrors = new List<string>();
            List<IFileDocument> lDocumentsObjects = new List<IFileDocument>();

            foreach (DataRow drDocumentProperties in table.Rows)
            {
                try
                {
                    // Any exception here, including a bad property, only fails this row: its path
                    // is listed as an error and the rest go on.
                    IFileDocument fileDocument = CreateFileDocument(drDocumentProperties, sessionID);
                    lDocumentsObjects.Add(fileDocument);
                }
                catch (Exception exception)
                {
                    // the document does not have correct properties and this exception cannot be processed here
                    string filePath = (string)drDocumentProperties[FilePathFieldName];
                    lFilesWithErrors.Add(filePath);
                    LogHelper.WriteWarning(
                        string.Format("Cannot create FileDocument object for file {0}. Exception information: {1}",
                            filePath,
                            exception.ToString()),
                        m_TraceSwitch);
                }
            }

            filesWithErrors = lFilesWithErrors.ToArray();

            return lDocumentsObjects;
        }
        #endregion

        #region IFileDocumentFactory Members

        /// <summary>
        /// <see cref="IFileDocumentFactory" />
        /// </summary>
        public IIndexReader SharePointIndexReader
        {
            get
            {
                return m_SharepointIndexReader;
            }
            set
            {
                m_SharepointIndexReader = value;
            }
        }

        /// <summary>
        /// <see cref="IFileDocumentFactory" />
        /// </summary>
        public LoadResult Load(string[] files)
        {
            // A null array is a caller error, while an empty one is a normal case and returns
            // LoadResult.Empty.
            if (files == null)
            {
                throw new ArgumentNullException("files");
            }

            if (files.Length == 0)
            {
                return LoadResult.Empty;
            }

            int nLeastSessionID;
            Guid guidLeastSessionFileID;
            string sName;

            // Parse file name to obtain session ID and GUID
            BaseFileDocument.ParseFileName(Convert.ToString(files[0]), out nLeastSessionID, out guidLeastSessionFileID, out sName);

            List<string> loadedFilesWithErrors = new List<string>();

            string[] filesWithErrors;

            // load all metadata from SharePoint index that corresponds to the session ID
            DataTable tableToBeProcessed = GetFilesToBeProcessed(m_SharepointIndexReader.GetDocumentsBySessionID(nLeastSessionID), nLeastSessionID, files, out filesWithErrors);

            loadedFilesWithErrors.AddRange(filesWithErrors);

            // Only the metadata errors exist at this point, so they are returned alone with no
            // documents.
            if (tableToBeProcessed == null || tableToBeProcessed.Rows.Count == 0)
            {
                // nothing to process with the provided files
                return new LoadResult(null, filesWithErrors);
            }

            List<IFileDocument> docObjects = BuildDocumentObjects(tableToBeProcessed, out filesWithErrors);

            loadedFilesWithErrors.AddRange(filesWithErrors);

            // make the app work faster by precomputing the document hashes
            PreComputeMD5Hashes(docObjects.ToArray());

            return new LoadResult(docObjects, loadedFilesWithErrors.ToArray());
        }
        #endregion
    }
}
