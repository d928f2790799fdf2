using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RallaRen.ContentProcessing.V1
{
    [Serializable]
    [DataContract(Namespace = "")]
    public class ItemBase
    {
        /// <summary>
        /// Each new item gets a fresh id and an empty property list. Deserializers overwrite the id
        /// when one is supplied.
        /// </summary>
        public ItemBase()
        {
            this.UniqueId = Guid.NewGuid();
            this.ItemProperties = new List<AbstractProperty>();
        }

        /// <summary>
        /// A guid that uniquely identifies the object being processed
        /// </summary>
        [DataMember(Name = "UniqueId", IsRequired = true)]
        public Guid UniqueId { get; set; }

        /// <summary>
        /// A list of properties as to how the object should be processed when passing to a content processing pipe
        /// </summary>
        [DataMember(Name = "ItemProperties", IsRequired = true)]
        public List<AbstractProperty> ItemProperties { get; set; }

        /// <summary>
        /// Raw data of the item
        /// </summary>
        [DataMember(Name = "RawData", IsRequired = false)]
        public byte[] RawData { get; set; }

        /// <summary>
        /// Writes only the properties. RawData is left out.
        /// </summary>
        public string SerializeProperties()
        {
            return ItemUtilities.SerializeProperties(this.ItemProperties);
        }

        /// <summary>
        /// Includes RawData as a base64 "RawData" property. This appends that property to
        /// ItemProperties on every call.
        /// </summary>
        public string SerializeItem()
        {
            return ItemUtilities.SerializeProperties(this.ItemProperties, this.RawData);
        }
    }
}
