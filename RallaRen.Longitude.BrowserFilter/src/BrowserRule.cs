/*
 * Named rule read by XmlSerializer from a Rule element, with Name as an attribute and Expression
 * children inside an Expressions element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RallaRen.Longitude.BrowserFilter
{
    public class BrowserRule
    {
        /// <summary>
        /// XmlSerializer needs this parameterless constructor.
        /// </summary>
        public BrowserRule()
        { }
        public BrowserRule(string name, List<Expression> regExp )
        {
            Name = name;
            Expressions = regExp;
        }
        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlArray("Expressions")]
        [XmlArrayItem(ElementName = "Expression", Type = typeof(Expression))]
        public List<Expression> Expressions { get; set; }
    }
}
