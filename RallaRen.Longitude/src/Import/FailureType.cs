using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using RallaRen.Library.Entities.Enums;
namespace RallaRen.Longitude.Import
{

    /// <summary>
    /// Container of data, which describes type of failure of file processing
    /// </summary>
    [Serializable]
    public class FailureType
    {
        /// <summary>
        /// Name of the failure type (as defined by the end user)
        /// </summary>
        [XmlAttribute(AttributeName = "Name")]
        public string Name { get; set; }

        /// <summary>
        /// Status of preview/index generation as specified by the failure type
        /// </summary>
        [XmlElement(ElementName="Type")]
        public ProcessedFileStatus Status { get; set; }

        /// <summary>
        /// Regex expression. Failure type would match error messages, which matches this pattern
        /// </summary>
        [XmlElement(ElementName="ErrorMessagePattern")]
        public string ErrorMessagePattern { get; set; }

        /// <summary>
        /// Determines whether given failure should be processed or not
        /// </summary>
        [XmlIgnore]
        public bool Active { get; set; }
    }

    /// <summary>
    /// Defines collection of failure types
    /// </summary>
    [XmlRoot(ElementName="FailureTypes", IsNullable=false)]
    public class FailureTypeCollection
    {
        /// <summary>
        /// Consturctor
        /// </summary>
        public FailureTypeCollection()
        {
            // Starts with an empty list so a document with no Failure elements still gives a
            // usable collection.
            Failures = new List<FailureType>();
        }

        /// <summary>
        /// List of failure types defined by the end user
        /// </summary>
        [XmlElement(ElementName = "Failure", Type = typeof(FailureType))]
        public List<FailureType> Failures { get; set; }

        /// <summary>
        /// Serialize the object to the output stream
        /// </summary>
        /// <param name="ouput">output stream</param>
        public void Serialize(Stream ouput)
        {
            // Failures are written as repeated Failure elements directly under FailureTypes, with
            // no wrapping list element.
            XmlSerializer ser = new XmlSerializer(typeof(FailureTypeCollection));
            ser.Serialize(ouput, this);
        }

        /// <summary>
        /// Create an instance of the object from the given string
        /// </summary>
        /// <param name="failures">input string</param>
        /// <returns>object instance</returns>
        public static FailureTypeCollection Deserialize(string failures)
        {
            XmlSerializer ser = new XmlSerializer(typeof(FailureTypeCollection));
            using (var reader = new StringReader(failures))
            {
                // Input must be XML with a FailureTypes root; malformed XML or a different root
                // makes Deserialize throw InvalidOperationException.
                return (FailureTypeCollection)ser.Deserialize(reader);
            }
        }
    }
}
