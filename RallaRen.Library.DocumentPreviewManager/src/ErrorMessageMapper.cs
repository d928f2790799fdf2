/*
 * Maps a processed-file status to the error text that ProcessTerminated puts into
 * FileProcessedEventArgs. OutOfMemory and Timeout get their own messages.
 */
using RallaRen.Library.Entities.Enums;

namespace RallaRen.Library.DocumentPreviewManager
{
    public static class ErrorMessageMapper
    {
        public const string TimeoutErrorMessage = "Conversion timeout exceeded";
        public const string OutOfMemoryErrorMessage = "Memory limit exceeded";
        public const string ConversionErrorMessage = "Error while converting";

        public static string GetErrorMessage(ProcessedFileStatus status)
        {
            switch (status)
            {
                case ProcessedFileStatus.OutOfMemory: return OutOfMemoryErrorMessage;
                case ProcessedFileStatus.Timeout: return TimeoutErrorMessage;
                case ProcessedFileStatus.Failure: return ConversionErrorMessage;
                // Every other status, including Failure, Success and Ignored, yields the generic
                // conversion message.
                default:
                    return ConversionErrorMessage;
            }
        }
    }
}
