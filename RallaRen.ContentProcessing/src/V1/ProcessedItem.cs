using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace RallaRen.ContentProcessing.V1
{
    /// <summary>
    /// A processed top-level item with its processed children.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "")]
    public sealed class ProcessedItem : ProcessedItemBase
    {
        public enum ProcessedItemType { Single, Multiple }

        /// <summary>
        /// Whether this item stands for a single item or for multiple items
        /// </summary>
        [DataMember(Name = "ProcessedItemType", IsRequired = true)]
        public ProcessedItemType ProcessingItemType { get; set; }

        /// <summary>
        /// The child items which belong to this item
        /// </summary>
        [DataMember(Name = "ChildItems", IsRequired = false)]
        public List<ProcessedChildItem> ChildItems { get; set; }

        public ProcessedItem()
        {
            this.ChildItems = new List<ProcessedChildItem>();
        }

        #region Child item processing

        /// <summary>
        /// Add a child item to the parent item 
        /// </summary>
        /// <param name="childItem">The child to add to the parent</param>
        /// <param name="cloneParentProperties">Copy any parent properties to the child item that don't exist in the child already (recommended)</param>
        /// <param name="parentPropertiesToSkip">Parent properties not to copy to the child item (only used if cloneParentProperties is true)</param>
        public void AddChild(ProcessedChildItem childItem, bool cloneParentProperties = true, List<string> parentPropertiesToSkip = null)
        {
            childItem.ParentId = this.UniqueId;

            ProcessChildProperties(childItem, cloneParentProperties, parentPropertiesToSkip);

            this.ChildItems.Add(childItem);
        }

        public void RemoveChild(Guid childItemId)
        {
            var child = this.ChildItems.Where(it => it.UniqueId == childItemId).SingleOrDefault();

            if (child != null)
            {
                this.ChildItems.Remove(child);
            }
        }

        /// <summary>
        /// Add a child item to the parent item 
        /// </summary>
        /// <param name="childItems">The child items to add to the parent</param>
        /// <param name="cloneParentProperties">Copy any parent properties to the child item that don't exist in the child already (recommended)</param>
        /// <param name="parentPropertiesToSkip">Parent properties not to copy to the child item (only used if cloneParentProperties is true)</param>
        public void AddChildRange(List<ProcessedChildItem> childItems, bool cloneParentProperties = true, List<string> parentPropertiesToSkip = null)
        {
            foreach (var childItem in childItems)
            {
                childItem.ParentId = this.UniqueId;

                ProcessChildProperties(childItem, cloneParentProperties, parentPropertiesToSkip);
            }

            this.ChildItems.AddRange(childItems);
        }

        /// <summary>
        /// Unlike Item, this never overwrites: parent properties are added only when the child has
        /// no property of that name and the name is not skipped. The shared property instances are
        /// not copied.
        /// </summary>
        private void ProcessChildProperties(ProcessedChildItem childItem, bool cloneParentProperties, List<string> parentPropertiesToSkip)
        {
            // The list is made non-null here, so the null check below is always true.
            parentPropertiesToSkip = parentPropertiesToSkip ?? new List<String>();

            if (this.ItemProperties != null & cloneParentProperties)
            {
                if (childItem.ItemProperties == null)
                {
                    childItem.ItemProperties = new List<AbstractProperty>();
                }

                foreach (var parentProperty in this.ItemProperties)
                {
                    // When FindPropAbstract finds a child property by this name, the child's value
                    // is kept.
                    var childProperty = childItem.ItemProperties.FindPropAbstract(parentProperty.Name);

                    if (childProperty == null)
                    {
                        if (parentPropertiesToSkip != null && parentPropertiesToSkip.Contains(parentProperty.Name) == false)
                        {
                            childItem.ItemProperties.Add(parentProperty);
                        }
                    }
                }
            }
        }

        #endregion
    }
}
