namespace RallaRen.Longitude.Log
{
    /// <summary>
    /// These are format strings; {0} takes the file or source name.
    /// </summary>
    public class InfoLogMessages
    {
        /// <summary>
        /// The file has been imported
        /// </summary>
        public const string FileImported = "{0} imported";

        /// <summary>
        /// The file has failed to import
        /// </summary>
        public const string FileFailed = "{0} failed";

        /// <summary>
        /// Starting the import process
        /// </summary>
        public const string StartImport = "Importing from {0}";

        /// <summary>
        /// StopImporting the import process
        /// </summary>
        public const string EndImport = "Import completed.";

        /// <summary>
        /// Initializes a new instance of InfoLogMessages.
        /// </summary>
        public InfoLogMessages()
        {
        }
    }
}
