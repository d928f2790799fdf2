namespace RallaRen.Library.Entities
{
    /// <summary>
    /// Maps the URL a document is searched under to the URL it was indexed under.
    /// </summary>
    public class AlternateMapping : BaseEntity
    {
        public int Id { get; set; }
        public int Order { get; set; }
        public string IndexUrl { get; set; }
        public string SearchUrl { get; set; }
    }
}
