/*
 * Wraps one typed property value so that it can travel as bytes. The private constructor limits
 * Value to the types accepted by the CreatePropertyValue overloads. Serialize writes the whole
 * object with BinaryFormatter into a new MemoryStream, and Deserialize reads such a stream back
 * into a PropertyValue.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace RallaRen.DocumentPreview.Common
{
    /// <summary>
    /// A typed document property value as it travels in <c>PropertyData.RawValue</c>: scalars and
    /// arrays of int, decimal, bool, DateTime, Uri and string, serialized to a stream.
    /// </summary>
    [Serializable]
    public class PropertyValue
    {
        /// <summary>
        /// Only the CreatePropertyValue overloads call this, so Value holds an int, decimal, bool,
        /// DateTime, Uri or string, an array of one of them, or null when a null reference or array
        /// is passed.
        /// </summary>
        private PropertyValue(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }

        public static PropertyValue CreatePropertyValue(int value) { return new PropertyValue(value); }
        public static PropertyValue CreatePropertyValue(int[] value) { return new PropertyValue(value); }
        public static PropertyValue CreatePropertyValue(decimal value) { return new PropertyValue(value); }
        public static PropertyValue CreatePropertyValue(decimal[] value) { return new PropertyValue(value); }
        public static PropertyValue CreatePropertyValue(bool value) { return new PropertyValue(value); }
        public static PropertyValue CreatePropertyValue(bool[] value) { return new PropertyValue(value); }
        public static PropertyValue CreatePropertyValue(DateTime value) { return new PropertyValue(value); }
        public static PropertyValue CreatePropertyValue(DateTime[] value) { return new PropertyValue(value); }
        public static PropertyValue CreatePropertyValue(Uri value) { return new PropertyValue(value); }
        public static PropertyValue CreatePropertyValue(Uri[] value) { return new PropertyValue(value); }
        public static PropertyValue CreatePropertyValue(string value) { return new PropertyValue(value); }
        public static PropertyValue CreatePropertyValue(string[] value) { return new PropertyValue(value); }

        /// <summary>The serialized value, positioned at its start.</summary>
        public Stream Serialize()
        {
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, this);
            // After the write the position is at the end, so a caller reading without this rewind
            // would get no bytes.
            stream.Position = 0;
            return stream;
        }

        public static PropertyValue Deserialize(Stream stream)
        {
            // Reading starts at the stream's current position; a stream whose root object is not a
            // PropertyValue makes the cast throw InvalidCastException.
            return (PropertyValue)new BinaryFormatter().Deserialize(stream);
        }
    }
}
