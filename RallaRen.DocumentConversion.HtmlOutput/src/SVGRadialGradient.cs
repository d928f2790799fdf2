/*
 * Builds an SVG radial gradient from a dictionary of attributes and writes it inside its own defs
 * element, under an id the caller supplies. The constructor chooses the focal point. When the Path
 * attribute holds a decimal point or comma, it is read as two comma-separated fractions scaled to
 * percent, and the radius becomes 0.5. Otherwise the fillRect attribute, when present, supplies
 * its first and third semicolon-separated values, and the radius stays 1. Write emits fx and fy as
 * percentages, sorts the inherited gradient stops and writes each one inside the radialGradient
 * element.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    class SVGRadialGradient : SVGGradient
    {
        private readonly double m_fX;
        private readonly double m_fY;
        private readonly double m_r = 1;

        public SVGRadialGradient(Dictionary<string, string> attributes)
        {
            string path = attributes["Path"];

            int startIndex = 0;

            if ((path.Contains(".") || path.Contains(",")))
            {
                // Each character other than a comma is appended to the slot chosen by the number
                // of commas seen so far. For "0.25,0.75" this gives "0.25" and "0.75", so fx is 25
                // and fy is 75.
                string[] numbers = new string[2];
                for (int i = 0; i < path.Length; i++)
                {
                    if (path[i].Equals(','))
                    {
                        startIndex++;
                    }
                    else
                    {
                        numbers[startIndex] += path[i].ToString(CultureInfo.CurrentCulture);
                    }
                }
                m_fX = HtmlUtils.ParseDouble(numbers[0]) * 100;
                m_fY = HtmlUtils.ParseDouble(numbers[1]) * 100;
                m_r = 0.5;
            }
            else
            {
                if (attributes.ContainsKey("fillRect"))
                {
                    string[] data = attributes["fillRect"].Split(';');
                    m_fX = HtmlUtils.ParseDouble(data[0]);
                    m_fY = HtmlUtils.ParseDouble(data[2]);
                }
            }
        }
        public override void Write(XmlWriter xmlWriter, string gradientNumber)
        {
            HtmlTag defs = new HtmlTag("defs");
            defs.StartTag(xmlWriter);
            HtmlTag gradient = new HtmlTag("radialGradient");
            gradient.AddAttribute("id", "gradient" + gradientNumber);
            gradient.AddAttribute("fx", m_fX.ToString(CultureInfo.InvariantCulture) + "%");
            gradient.AddAttribute("fy", m_fY.ToString(CultureInfo.InvariantCulture) + "%");
            gradient.AddAttribute("r", m_r.ToString(CultureInfo.InvariantCulture));
            gradient.StartTag(xmlWriter);
            GradientStops.Sort();
            foreach (SVGGradientStop gs in GradientStops)
            {
                gs.Write(xmlWriter);
            }
            gradient.EndTag(xmlWriter);
            defs.EndTag(xmlWriter);
        }
    }
}
