/*
 * Lists the possible outcomes of processing a file; FailureType.Status and
 * ProcessedDocumentInfo.FileStatus both hold these values.
 */
namespace RallaRen.Library.Entities.Enums
{
    /// <summary>
    /// Outcome of processing one file; the failure type table keys its rows by these values.
    /// </summary>
    public enum ProcessedFileStatus
    {
        /// <summary>
        /// No member sets a value, so each one's number is its position counting from Success = 0;
        /// inserting or reordering members changes what stored numbers mean.
        /// </summary>
        Success,
        Imported,
        ImportedWithIssues,
        NotProcessed,
        Processing,
        Resumed,
        Ignored,
        Excluded,
        Failure,
        ProcessingFailure,
        ProcessingException,
        ConversionFailed,
        ConverterFailure,
        ContentMissing,
        CorruptedData,
        DatabaseError,
        ExportFinish,
        FileTooLarge,
        FileTooOld,
        FilterRuleFailed,
        IdleTimeout,
        Timeout,
        ProcessTimedOut,
        ProcessFreed,
        InitilizationError,
        MemoryLimitExceeded,
        OutOfMemory,
        PageCountLimitHit,
        ReadFailed,
        UnexpectedError,
        UnsupportedFormata,
        BaboBackground,
        BaboBackgroundPriority
    }
}
