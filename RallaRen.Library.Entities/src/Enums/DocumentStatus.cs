namespace RallaRen.Library.Entities
{
    /// <summary>
    /// Status of a processed document record (ProcessedDocument.DocumentStatus holds the number).
    /// New (2) is what a record without a status, or one still waiting for its preview, has.
    /// </summary>
    public enum DocumentStatus
    {
        OK = 0,
        Failed = 1,
        New = 2,
        Invalid = 3,
        Completed = OK,
        Success = OK
    }
}
