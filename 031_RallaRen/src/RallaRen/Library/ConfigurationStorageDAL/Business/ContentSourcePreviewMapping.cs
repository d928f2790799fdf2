using System.Data.SqlClient;

namespace RallaRen.Library.ConfigurationStorageDAL.Business
{
    /// <summary>
    /// Connection string returned here is already decrypted.
    /// </summary>
    public class ContentSourcePreviewMapping
    {
        public int ContentSourceId { get; set; }
        public string ConttenSourceName { get; set; }
        public string ConnectionString { get; set; }
    }
}
