/*
 * Holds a typed property value for data-contract serialization, also exposes it untyped through
 * ObjectValue, and sends a type label alongside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace RallaRen.ContentProcessing.V1
{
    [DataContract(Namespace = "", Name = "PropertyOf{0}")]
    [Serializable]
    public sealed class Property<T> : AbstractProperty
    {
        [DataMember(Name = "Value")]
        public T Value { get; set; }

        [DataMember(Name = "ValueType")]
        public string ValueType
        {
            get
            {
                Type type = typeof(T);
                if (type.IsGenericType)
                {
                    // For List<string>, FullName up to its first comma ends in "System.String",
                    // and the last dotted part of that gives "list<string>".
                    var lastPartNames = type.FullName.Split(',')[0].Split('.').ToList().Last();
                    return $"List<{lastPartNames}>".ToLower();
                }
                return typeof(T).Name;
            }

            // Incoming values are discarded, so the label is always recomputed from T.
            set
            {
                // Don't need to do anything
            }
        }
      
        [IgnoreDataMember]
        public override object ObjectValue
        {
            get
            {
                return Value;
            }
            set
            {
                this.Value = (T)value;
            }
        }
    }
}
