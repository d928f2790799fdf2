namespace RallaRen.Library.DocumentPreviewSettings.Interface
{
    /// <summary>
    /// Reads and writes the document viewer's settings kept by the site that shows the previews.
    /// </summary>
    public interface IViewerPropertyHandler
    {
        void AddProperty(string Name, object obj, string siteURL);

        object GetProperty(string Name, string siteURL);

        string FormatUrl(string UrlString);
    }
}
