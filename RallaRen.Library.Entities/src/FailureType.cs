using RallaRen.Library.Entities.Enums;

namespace RallaRen.Library.Entities
{
    /// <summary>
    /// A row of the failure type table: the status and its display title.
    /// </summary>
    public class FailureType : BaseEntity
    {
        public ProcessedFileStatus Status { get; set; }
        public string Title { get; set; }
    }
}
