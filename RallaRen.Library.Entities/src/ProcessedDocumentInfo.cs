using System.Data;
using RallaRen.Library.Entities.Enums;

namespace RallaRen.Library.Entities
{
    /// <summary>
    /// Statistics entry written for every processed file.
    /// </summary>
    public class ProcessedDocumentInfo : BaseEntity
    {
        public string DocumentUri { get; set; }
        public string ServerName { get; set; }
        public string FileExtension { get; set; }
        public int FileSize { get; set; }
        public int TimeTaken { get; set; }
        public ProcessedFileStatus FileStatus { get; set; }
        public bool? OcrPerformed { get; set; }
        public bool? HasAttachments { get; set; }
        public string FailureMessage { get; set; }
        public bool WasSavedInFailureStorage { get; set; }
        public int? PreviewSize { get; set; }
        public bool ProcessedOnline { get; set; }
    }

    /// <summary>
    /// Counts of processed files for the farm and for one server.
    /// </summary>
    public class ProcessedDocumentsStatistics
    {
        public int TotalFilesCountFarm { get; set; }
        public int SucceededCountFarm { get; set; }
        public int FailedCountFarm { get; set; }
        public int FilesPerHourFarm { get; set; }
        public int FilesizePerHourFarm { get; set; }
        public int TotalFilesCountServer { get; set; }
        public int SucceededCountServer { get; set; }
        public int FailedCountServer { get; set; }
        public int FilesPerHourServer { get; set; }
        public int FilesizePerHourServer { get; set; }
    }

    /// <summary>
    /// An open reader over the report rows; disposing the reader closes its connection.
    /// </summary>
    public class ProcessedDocumentsStatisticsForReport
    {
        public IDataReader DataReader { get; set; }
        public string DataBaseServerName { get; set; }
        public string DataBaseName { get; set; }
    }
}
