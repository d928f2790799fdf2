namespace SmartPreviewAppWeb.Proxy
{
    /// <summary>
    /// One item of a GetPreviewStatus request (JSON); only its Url is read.
    /// </summary>
    public class DocumentInformation
    {
        public string Url { get; set; }
    }
}
