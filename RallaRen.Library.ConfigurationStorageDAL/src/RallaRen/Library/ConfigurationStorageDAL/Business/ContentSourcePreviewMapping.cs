/*
 * Holds one content source's id, name and connection string, as built from a reader row in
 * SQLConfigurationStorage.
 */
using System.Data.SqlClient;
using RallaRen.Library.Entities;

namespace RallaRen.Library.ConfigurationStorageDAL.Business
{
    public class ContentSourcePreviewMapping : BaseEntity
    {
        public int ContentSourceId { get; set; }
        public string ConttenSourceName { get; set; }
        public string ConnectionString { get; set; }
    }
}
