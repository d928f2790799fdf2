using System;
using System.Runtime.Serialization;

namespace RallaRen.ContentProcessing.V1
{
    /// <summary>
    /// An item nested under an Item. The parent sets ParentId when the child is added.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "")]
    public sealed class ChildItem : ItemBase
    {
        /// <summary>
        /// The unique id of the object that is the parent of this object, null if the parent does not have a unique id
        /// </summary>
        [DataMember(Name = "ParentId", IsRequired = false)]
        public Guid? ParentId { get; set; }

        /// <summary>
        /// This has no DataMember, so it is not part of the data contract.
        /// </summary>
        public bool IsScheduledForDeletion { get; set; }
    }
}
