namespace RallaRen.Library.Entities
{
    /// <summary>
    /// A preview (content source) database: its id, display name and decrypted connection string.
    /// </summary>
    public class PreviewDatabase : BaseEntity
    {
        public int ID { get; set; }
        public string Description { get; set; }
        public string ConnectionString { get; set; }
    }
}
