namespace RallaRen.Library.Entities
{
    /// <summary>
    /// Base of the entities the repositories read and write; State tells Save which procedure to run.
    /// </summary>
    public abstract class BaseEntity
    {
        /// <summary>
        /// A new entity starts as New, so saving it inserts it.
        /// </summary>
        public EntityStates State { get; set; } = EntityStates.New;
    }
}
