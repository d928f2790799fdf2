namespace RallaRen.ContentProcessing.V1
{
    /// <summary>
    /// Holder for well-known property names.
    /// </summary>
    public class Constants
    {
        // Must start with upper case!
        public const string ChildItemsPropertyName = "ChildItems";

        // Must start with upper case!
        public const string ErrorCodePropertyName = "ErrorCode";

        // Must start with upper case!
        public const string LogEntryPropertyName = "Logs";

        // Must start with upper case!
        public const string MessagePropertyName = "Message";

        // Must start with upper case!
        public const string LevelPropertyName = "Level";

        // Must start with upper case!
        public const string ParentIdPropertyName = "ParentId";

        // Must start with upper case!
        public const string RawDataPropertyName = "RawData";

        // Must start with upper case!
        public const string UniqueIdPropertyName = "UniqueId";

        // Must start with upper case!
        public const string ProcessedItemType = "ProcessedItemType";
    }
}
