namespace RallaRen.Library.ImportRules
{
    /// <summary>
    /// Preview status values a document can carry to override the import rules; 0 to 2 are the
    /// rule actions (static, exclude, on demand), the forced values follow them.
    /// </summary>
    public enum PreviewStatus
    {
        ForceToPreview = 3,
        ForceToBeRemoved = 4,
        ForceToBeRemovedChunk = 5
    }
}
