using System;
using System.Runtime.Serialization;

namespace RallaRen.ContentProcessing.V1
{
    /// <summary>
    /// The processed form of a child item, linked to its parent by ParentId.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "")]
    public sealed class ProcessedChildItem : ProcessedItemBase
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
