namespace RallaRen.ContentProcessing.AutoClassifier
{
    /// <summary>
    /// An item read from the recorded "Document/InputProperties" XML (RecordedContentManager).
    /// </summary>
    public class Item : ContentProcessing.Item
    {
    }
}
