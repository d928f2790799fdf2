using System;

namespace RallaRen.Library.Entities
{
    /// <summary>
    /// Thrown when an entity fails its validation and is not saved.
    /// </summary>
    [Serializable]
    public class EntityValidationException : ApplicationException
    {
        public EntityValidationException(string message) : base(message)
        {
        }
    }
}
