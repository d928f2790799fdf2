namespace RallaRen.Library.Entities
{
    /// <summary>
    /// Persistence state of an entity. Callers name the same state in more than one way.
    /// </summary>
    public enum EntityStates
    {
        New,
        Unchanged,
        Dirty,
        Deleted,
        Persisted = Unchanged,
        Updated = Dirty,
        Changed = Dirty
    }
}
