namespace RallaRen.Library.ConfigurationStorageDAL.Business
{
    /// <summary>
    /// State of an export file in the configuration database (sp_GetFile's Status column).
    /// </summary>
    public enum ExportStatus
    {
        Working = 0,
        Done = 1,
        Error = 2
    }

    /// <summary>
    /// An export file read back by token: its state, its data once Done, its message on Error.
    /// </summary>
    public class ExportResult
    {
        public ExportResult(ExportStatus status, byte[] data, string errorMessage)
        {
            Status = status;
            Data = data;
            ErrorMessage = errorMessage;
        }

        public ExportStatus Status { get; private set; }
        public byte[] Data { get; private set; }
        public string ErrorMessage { get; private set; }
    }
}
