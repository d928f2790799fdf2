/*
 * A named value typed as T; ObjectValue exposes the same Value untyped, and only Value is written
 * under the PropertyOf{0} contract name.
 */
using System;
using System.Runtime.Serialization;

namespace RallaRen.ContentProcessing
{
    /// <summary>
    /// A named value of type T.
    /// </summary>
    [Serializable]
    [DataContract(Name = "PropertyOf{0}", Namespace = "")]
    public class Property<T> : AbstractProperty
    {
        [DataMember(Name = "Value")]
        public T Value { get; set; }

        [IgnoreDataMember]
        public override object ObjectValue
        {
            get { return Value; }
            // Assigning an object that is not a T makes this cast throw.
            set { Value = (T)value; }
        }
    }
}
