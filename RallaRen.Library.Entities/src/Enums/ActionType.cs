namespace RallaRen.Library.Entities
{
    /// <summary>
    /// What an import rule does with a matching document. The values 0, 1 and 2 are also the
    /// preview status values a document can carry (static, exclude, on demand).
    /// </summary>
    public enum ActionType
    {
        IndexedStaticDocuments = 0,
        Exclude = 1,
        GenerateOnTheFly = 2,
        Remove = 3,
        QueuedPreview = 4,
        SendFile = 5,
        PreGenerate = IndexedStaticDocuments,
        Ignore = Exclude,
        RuntimeConversion = GenerateOnTheFly
    }
}
