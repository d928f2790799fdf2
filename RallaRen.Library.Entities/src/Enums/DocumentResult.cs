namespace RallaRen.Library.Entities.Enums
{
    /// <summary>
    /// Whether a document must be processed, as decided from its stored record. The value comes
    /// back from the configuration database (CheckIfDocumentNeedToBeProcessed) or from a storage
    /// repository; the later names share the value of the first name with the same meaning.
    /// </summary>
    public enum DocumentResult
    {
        DocNotFound = 0,
        DocFoundNotModified = 1,
        DocFoundNotProcessed = 2,
        DocFromExcludedContentSource = 3,
        DocForceForReprocessing = 4,
        OutDatedFile = DocNotFound,
        SkipProcessing = DocNotFound,
        AlreadyCrawled = DocFoundNotModified,
        DocumentShouldBeUpdated = DocFoundNotModified,
        CrawlAgain = DocFoundNotProcessed,
        DocumentShouldBeCreated = DocFoundNotProcessed,
        DocumentShouldBeOverwritten = DocForceForReprocessing
    }
}
