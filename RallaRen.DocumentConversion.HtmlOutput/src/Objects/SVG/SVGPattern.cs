/*
 * Writes one pattern definition as SVG markup: a defs element holding a pattern element, whose
 * attributes and empty child elements are copied from the Defs data, each child given the caller's
 * stroke colour.
 */
using System.Collections.Generic;
using System.Xml;

namespace RallaRen.DocumentConversion.HtmlOutput.Objects.SVG
{
    public class SVGPattern
    {
        public Defs Defs { get; set; }
        
        public void Write(XmlWriter xmlWriter, string stroke)
        {
            if(Defs == null)
                return;

           HtmlTag  defs= new HtmlTag("defs");
           HtmlTag pattern = new HtmlTag("pattern");
            FillAttributes(pattern, Defs.Pattern.Attributes);
                
            List<HtmlTag> tags = new List<HtmlTag>();

            // Each child gets a style of the given stroke plus a fixed width of 1, e.g. stroke
            // "#FF0000" yields "stroke:#FF0000; stroke-width:1;", and output then nests defs,
            // pattern, children and the closing tags in that order.
            foreach (var patternTag in Defs.Pattern.Tags)
            {
                var tag  = new HtmlTag(patternTag.Name);
                FillAttributes(tag, patternTag.Attributes);
                tag.AddAttribute("style", "stroke:" + stroke + "; stroke-width:1;");
                tags.Add(tag);
            }

            defs.StartTag(xmlWriter);
            pattern.StartTag(xmlWriter);
            foreach (var tag in tags)
            {
                tag.StartTag(xmlWriter);
                tag.EndTag(xmlWriter);
            }
            pattern.EndTag(xmlWriter);
            defs.EndTag(xmlWriter);
        }

        private void FillAttributes(HtmlTag tag, List<Attribute> attributes)
        {
            foreach (var patternAttribute in attributes)
            {
                tag.AddAttribute(patternAttribute.Name, patternAttribute.Value);
            }
        }
    }
}
