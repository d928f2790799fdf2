using System;
using System.Runtime.Serialization;

namespace SmartPreview.Common.Contracts
{
    /// <summary>
    /// Fault payload for input the service could not deserialize: the value and the type it should have been.
    /// </summary>
    [DataContract]
    public class SerializerEx : CorrelationEx
    {
        [DataMember]
        public string Value { get; set; }

        [DataMember]
        public string Type { get; set; }

        public SerializerEx(string value, Type type)
        {
            Value = value;
            Type = type == null ? string.Empty : type.FullName;
        }
    }
}
