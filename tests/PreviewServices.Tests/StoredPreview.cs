/*
 * Sets up real SQL Server state for the service-client tests. Each instance takes an
 * eight-hex-digit name prefix from a new GUID, so every run gets its own set of three databases.
 * The constructor's steps depend on one another in order: the databases are created first, then
 * the single registered preview database is read back from the configuration database, then the
 * converted document is inserted there, and the returned preview id is written into the
 * processed-document record. The public fields expose the connection strings, the temp file and
 * the ids that the tests compare against.
 */
using System;
using System.IO;
using System.Linq;
using RallaRen.DocumentConversion;
using RallaRen.Library.DAL.Repositories.Configuration;
using RallaRen.Library.DocumentPreviewGenerator;
using RallaRen.Library.Entities;
using RallaRen.Library.Entities.Enums;
using RallaRen.Longitude.Administration;
using RallaRen.SmartPreviews.DAL.Repositories.SqlServer;
using RallaRen.SmartPreviews.Logging;
using ProcessedDocument = RallaRen.Library.ConfigurationStorageDAL.Business.ProcessedDocument;

namespace Tests.Shared
{
    /// <summary>
    /// New configuration, user profiles and preview databases on the SQL Server stand-in, made by DatabaseCreationHelper with
    /// the shipped scripts (as the web administration's CreateDatabasesTask makes them), and a text file whose preview is
    /// stored as the preview generator's ConvertDocumentsWorker stores it: the converted container in the preview database
    /// (SQLPreviewStorage), the document's record in the configuration database, and the import's statistics entry.
    /// </summary>
    public sealed class StoredPreview
    {
        /// <summary>
        /// Configuration, UserProfiles and Preview are connection strings; File is the temp text
        /// file's path and DocumentUri is its file URI.
        /// </summary>
        public readonly string Configuration, UserProfiles, Preview, File, DocumentUri;
        public readonly int PreviewDatabaseId, PreviewId;

        public StoredPreview(string dataSource, string text)
        {
            // The "p" prefix makes the name start with a letter; for example a prefix p1a2b3c4d
            // gives the catalog p1a2b3c4dConfiguration.
            string name = "p" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Windows integrated authentication with a five-second connect timeout, so an
            // unreachable server fails quickly.
            string ConnectionString(string database) => $"Data Source={dataSource};Initial Catalog={name}{database};Integrated Security=True;Connect Timeout=5";
            Configuration = ConnectionString("Configuration");
            UserProfiles = ConnectionString("UserProfiles");
            Preview = ConnectionString("PreviewCache");
            // Runs the creation, deletion and registration scripts, registering the preview-cache
            // and user-profile databases in the configuration database that the next steps read.
            new DatabaseCreationHelper(DatabaseScripts.CreateConfigurationDatabaseInstance, DatabaseScripts.CreateConfigurationDatabase,
                DatabaseScripts.CreateUserProfileDatabaseInstance, DatabaseScripts.CreateUserProfileDatabase, DatabaseScripts.CreatePreviewCacheDatabase,
                DatabaseScripts.DeleteConfigurationDatabase, DatabaseScripts.DeletePreviewCacheDatabase, DatabaseScripts.RegisterPreviewCacheDatabase,
                DatabaseScripts.RegisterUserProfilesDatabase).CreateDatabases(Configuration, UserProfiles, Preview, "default");

            // The same unique name gives the file, so parallel instances do not overwrite each
            // other's documents.
            File = Path.Combine(Path.GetTempPath(), name + ".txt");
            System.IO.File.WriteAllText(File, text);
            DocumentUri = new Uri(File).AbsoluteUri;
            var logManager = new SmartPreviewsLogManager();
            var configuration = new SimpleConnectionStringProvider(Configuration);
            // Single() throws unless exactly one preview database is registered, which the
            // creation step above is expected to leave.
            var previewDatabase = new PreviewDatabasesRepository(configuration).GetAll().Single();
            PreviewDatabaseId = previewDatabase.ID;
            // The request parameters come from the path, so the ".txt" extension is what selects
            // the conversion of the bytes read back from the file.
            var result = new ConverterWrapper().Convert(new MemoryStream(System.IO.File.ReadAllBytes(File)), RequestParameters.FromPath(File));
            // InsertDocument returns the stored container's id; it becomes PreviewId, which the
            // viewer test compares with the version it receives.
            PreviewId = new PreviewStorageFactory(logManager).GetInstance(previewDatabase.ConnectionString).InsertDocument(DocumentContainerBuilder.CreateInstance(DocumentUri, result.Document));
            // Links the document URI to the preview database id (as ContentSourceId) and to the
            // stored preview, marked OK.
            new ProcessedDocumentsRepository(configuration, logManager).InsertProcessedDocument(new ProcessedDocument
            {
                DocumentUri = DocumentUri, ContentSourceId = PreviewDatabaseId, PreviewId = PreviewId, LastModifiedTime = DateTime.UtcNow,
                Hash = new byte[16], DocumentStatus = DocumentStatus.OK
            }.ToEntity());
            // FileSize is the text's character count.
            new DocumentStatisticsRepository(configuration).Save(new ProcessedDocumentInfo
            {
                DocumentUri = DocumentUri, ServerName = Environment.MachineName, FileExtension = "txt", FileSize = text.Length, FileStatus = ProcessedFileStatus.Success
            });
        }
    }
}
