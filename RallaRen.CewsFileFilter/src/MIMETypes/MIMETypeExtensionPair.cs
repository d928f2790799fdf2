/*
 * Holds one MIME type name with its primary extension. Name and Extension map to XML attributes,
 * while XmlSerializer skips the Extensions list, so that list starts empty after deserialization.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RallaRen.CewsFileFilter.MIMETypes
{
    public class MIMETypeExtensionPair
    {
        //default constructor is required for xmlSerializer
        public MIMETypeExtensionPair()
        {
            Extensions = new List<string>();
        }

        [XmlAttribute]
        public string Name
        {
            get;
            set;
        }

        [XmlAttribute]
        public string Extension
        {
            get;
            set;
        }

        [XmlIgnore]
        public List<string> Extensions
        {
            get;
            set;
        }

        public void AddExtension(string extension)
        {
            // The check is exact and case-sensitive, so "PDF" and "pdf" are kept as two entries.
            if (!Extensions.Contains(extension))
            {
                Extensions.Add(extension);
            }
        }
    }
}
