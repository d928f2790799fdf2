namespace RallaRen.ContentProcessing
{
    /// <summary>
    /// Error codes a service sets on ProcessedItem.ErrorCode (0 means none).
    /// </summary>
    public enum CustomErrorCode
    {
        RawDataIsEmpty = 1
    }
}
