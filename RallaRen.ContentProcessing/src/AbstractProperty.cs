using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RallaRen.ContentProcessing
{
    /// <summary>
    /// Base of the typed properties of an Item (first contract version; V1 maps it field by field).
    /// </summary>
    [Serializable]
    [DataContract(Name = "Property", Namespace = "")]
    [KnownType("KnownTypes")]
    public abstract class AbstractProperty
    {
        [DataMember(Name = "Name", IsRequired = true)]
        public string Name { get; set; }

        [IgnoreDataMember]
        public abstract object ObjectValue { get; set; }

        /// <summary>
        /// The Property&lt;T&gt; types that may stand in place of this base on the wire: the value
        /// types that the V0/V1 conversions in V1.Extensions recognise.
        /// </summary>
        public static IEnumerable<Type> KnownTypes()
        {
            return new List<Type>
            {
                typeof(Property<string>),
                typeof(Property<int>),
                typeof(Property<long>),
                typeof(Property<bool>),
                typeof(Property<Guid>),
                typeof(Property<byte[]>),
                typeof(Property<DateTime>),
                typeof(Property<double>),
                typeof(Property<decimal>),
                typeof(Property<List<string>>),
                typeof(Property<List<int>>),
                typeof(Property<List<long>>),
                typeof(Property<List<Guid>>),
                typeof(Property<List<byte[]>>),
                typeof(Property<List<DateTime>>),
                typeof(Property<List<double>>),
                typeof(Property<List<decimal>>),
            };
        }
    }
}
