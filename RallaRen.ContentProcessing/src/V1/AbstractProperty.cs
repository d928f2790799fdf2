/*
 * Defines the serializable base for a named property whose typed value is reached as an untyped
 * object, and tells the data contract serializer which closed Property<T> types may stand in for
 * it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RallaRen.ContentProcessing.V1
{
    /// <summary>
    /// As a data contract, only members marked DataMember are serialized, so IsScheduledForDeletion
    /// and ObjectValue are neither written nor read.
    /// </summary>
    [Serializable]
    [DataContract(Name = "Property", Namespace = "")]
    [KnownType("KnownTypes")]
    public abstract class AbstractProperty
    {
        /// <summary>
        /// Name of property
        /// </summary>
        [DataMember(Name = "Name", IsRequired = true)]
        public string Name { get; set; }

        /// <summary>
        /// Boolean indicating whether the property is scheduled for deletion
        /// </summary>
        public bool IsScheduledForDeletion { get; set; }

        /// <summary>
        /// Returns stored value as an object
        /// </summary>
        [IgnoreDataMember]
        public abstract object ObjectValue { get; set; }

        /// <summary>
        /// Called by the serializer through the KnownType attribute; a Property&lt;T&gt; whose T is
        /// not listed here cannot be deserialized as this base type. The list has nine scalar types
        /// and the List&lt;T&gt; of each.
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
                typeof(Property<List<bool>>),
                typeof(Property<List<Guid>>),
                typeof(Property<List<byte[]>>),
                typeof(Property<List<DateTime>>),
                typeof(Property<List<double>>),
                typeof(Property<List<decimal>>),
            };
        }
    }
}
