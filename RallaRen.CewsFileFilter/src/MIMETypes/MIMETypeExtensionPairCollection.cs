/*
 * Holds the MIME type table, serialized as a MIMETypes root element with one MIMEType child per
 * entry, such as <MIMEType Name="text/html" Extension="html" />. Callers can add entries and test
 * whether a name is present. Name lookups ignore case using the current culture.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace RallaRen.CewsFileFilter.MIMETypes
{
    [XmlRoot(ElementName = "MIMETypes", IsNullable = false)]
    public class MIMETypeExtensionPairCollection
    {
        public MIMETypeExtensionPairCollection()
        {
            MIMETypes = new List<MIMETypeExtensionPair>();
        }

        [XmlElement("MIMEType", typeof(MIMETypeExtensionPair))]
        public List<MIMETypeExtensionPair> MIMETypes
        {
            get;
            set;
        }

        public void AddMIMEType(string name, string extension)
        {
            // SingleOrDefault throws if the list already holds two entries with this name, which a
            // deserialized document can contain. For an existing name only the Extensions list
            // grows, and its primary Extension stays the first one added.
            var existing = MIMETypes.SingleOrDefault(m => string.Compare(m.Name, name, true) == 0);
            if (existing == null)
            {
                MIMETypes.Add(new MIMETypeExtensionPair() { Extension = extension, Extensions = new List<string> { extension }, Name = name });
            }
            else
            {
                existing.AddExtension(extension);
            }
        }

        public bool HasMIMEType(string mime)
        {
            return MIMETypes.Any(m => string.Compare(m.Name, mime, true) == 0);
        }

        public void Serialize(Stream ouput)
        {
            var serializer = new XmlSerializer(typeof(MIMETypeExtensionPairCollection));
            serializer.Serialize(ouput, this);
        }

        public static MIMETypeExtensionPairCollection Deserialize(string xmlMIMETypes)
        {
            var serializer = new XmlSerializer(typeof(MIMETypeExtensionPairCollection));
            using (var reader = new StringReader(xmlMIMETypes))
            using (var xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
            {
                return (MIMETypeExtensionPairCollection)serializer.Deserialize(xmlReader);
            }
        }
    }
}
