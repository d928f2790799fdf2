namespace RallaRen.ContentProcessing.AutoClassifier
{
    /// <summary>
    /// A property read from the recorded "Document/InputProperties" XML (RecordedContentManager).
    /// </summary>
    public class Property<T> : ContentProcessing.Property<T>
    {
    }
}
