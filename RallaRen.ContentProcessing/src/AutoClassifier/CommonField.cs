/*
 * Collects the string keys used as property names and context entries, so all callers share one
 * spelling for each; they are compile-time constants, so code that uses them must be rebuilt after
 * a value changes.
 */
namespace RallaRen.ContentProcessing.AutoClassifier
{
    public static class CommonField
    {
        public const string ExecutionTriggerCustom = "Custom";

        public const string FileName = "FileName";
        public const string FileExtension = "FileExtension";
        public const string Author = "Author";
        public const string Title = "Title";
        /// <summary>
        /// Lowercase, which matches the case-insensitive "body" checks in RecordedContentManager.
        /// </summary>
        public const string Body = "body";
        public const string OriginalPath= "OriginalPath";

        public const string UniqueID = "uid";

        public const string ContentSource = "ContentSource";
        public const string ExecutionContext = "_ExecutionContext";
        public const string CallContext = "_CallContext";

        public const string Status = "Status";
        public const string Error = "Error";
        public const string Log = "_log";
    }

}
