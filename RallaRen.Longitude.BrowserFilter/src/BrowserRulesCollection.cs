/*
 * Root Rules element whose repeated Rule children deserialize into the Rules array.
 */
using System;
using System.Xml.Serialization;

namespace RallaRen.Longitude.BrowserFilter
{
    [Serializable]
    [XmlRoot("Rules")]
    public class BrowserRulesCollection
    {
        [XmlElement("Rule")]
        public BrowserRule[] Rules { get; set; }
    }
}
