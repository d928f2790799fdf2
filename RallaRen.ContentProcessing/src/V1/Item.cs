using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;

namespace RallaRen.ContentProcessing.V1
{
    /// <summary>
    /// A top-level item that owns child items. The constructors build it empty, from the XML
    /// property format, or from that format plus raw data.
    /// </summary>
    public sealed class Item : ItemBase
    {
        /// <summary>
        /// The child items which belong to this item
        /// </summary>
        [DataMember(Name = "ChildItems", IsRequired = false)]
        public List<ChildItem> ChildItems { get; set; }

        public Item()
        {
            ChildItems = new List<ChildItem>();
        }

        /// <summary>
        /// Constructor - creates the item based on the provided XML
        /// </summary>
        /// <param name="xml">The context</param>
        public Item(string xml) : this()
        {
            ItemUtilities.DeserializeProperties(xml, this);
        }

        /// <summary>
        /// Constructor - creates the item based on the provided XML and RawData.
        /// </summary>
        /// <param name="xml">The context</param>
        /// <param name="rawData">The byte data</param>
        public Item(string xml, byte[] rawData) : this(xml)
        {
            // This replaces any RawData read from a RawData property in the XML.
            this.RawData = rawData;
        }

        /// <summary>
        /// Add a child item to the parent item 
        /// </summary>
        /// <param name="childItem">The child to add to the parent</param>
        /// <param name="cloneParentProperties">Copy the parent properties to the child item, replacing child properties of the same name</param>
        /// <param name="parentPropertiesToSkip">Parent properties not to copy to the child item (only used if cloneParentProperties is true)</param>
        public void AddChild(ChildItem childItem, bool cloneParentProperties = true, List<string> parentPropertiesToSkip = null)
        {
            childItem.ParentId = this.UniqueId;

            ProcessChildProperties(childItem, cloneParentProperties, parentPropertiesToSkip);

            this.ChildItems.Add(childItem);
        }

        /// <summary>
        /// SingleOrDefault throws if two children share the id. If no child has the id, nothing
        /// changes.
        /// </summary>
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
        /// <param name="cloneParentProperties">Copy the parent properties to the child items, replacing child properties of the same name</param>
        /// <param name="parentPropertiesToSkip">Parent properties not to copy to the child item (only used if cloneParentProperties is true)</param>
        public void AddChildRange(List<ChildItem> childItems, bool cloneParentProperties = true, List<string> parentPropertiesToSkip = null)
        {
            foreach (var childItem in childItems)
            {
                childItem.ParentId = this.UniqueId;

                ProcessChildProperties(childItem, cloneParentProperties, parentPropertiesToSkip);
            }

            // All children are processed before any is added, so if processing one throws, none of
            // them are added.
            this.ChildItems.AddRange(childItems);
        }

        /// <summary>
        /// Parent properties overwrite child properties of the same name, except names in the skip
        /// list. The same property objects are shared with the child, not copied.
        /// </summary>
        private void ProcessChildProperties(ChildItem childItem, bool cloneParentProperties, List<string> parentPropertiesToSkip)
        {
            // The non-short-circuit & evaluates both sides. That is harmless here because neither
            // side has side effects.
            if (this.ItemProperties != null & cloneParentProperties)
            {
                if (childItem.ItemProperties == null)
                {
                    childItem.ItemProperties = new List<AbstractProperty>();
                }

                if (parentPropertiesToSkip == null)
                {
                    parentPropertiesToSkip = new List<String>();
                }

                foreach (var parentProperty in this.ItemProperties.Where(p => parentPropertiesToSkip.Contains(p.Name) == false))
                {
                    // FindPropAbstract is used to find the child's property by name. Only the
                    // match it returns is removed.
                    var childProperty = childItem.ItemProperties.FindPropAbstract(parentProperty.Name);

                    if (childProperty != null)
                    {
                        childItem.ItemProperties.Remove(childProperty);
                    }

                    // The skip list was already made non-null and filtered above, so this test is
                    // always true.
                    if (parentPropertiesToSkip != null && parentPropertiesToSkip.Contains(parentProperty.Name) == false)
                    {
                        childItem.ItemProperties.Add(parentProperty);
                    }
                }
            }
        }
    }
}
