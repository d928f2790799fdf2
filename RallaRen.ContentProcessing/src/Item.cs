using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RallaRen.ContentProcessing
{
    /// <summary>
    /// An item sent to a content processing service: its properties and raw data.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "")]
    public class Item
    {
        [DataMember(Name = "ItemProperties", IsRequired = true)]
        public List<AbstractProperty> ItemProperties { get; set; }

        [DataMember(Name = "RawData", IsRequired = false)]
        public byte[] RawData { get; set; }
    }
}
