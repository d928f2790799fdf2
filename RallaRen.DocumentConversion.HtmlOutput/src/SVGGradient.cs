/*
 * Base for gradient fills: holds the colour stops and writes the definition under a number that a
 * fill url refers to.
 */
using System.Collections.Generic;

namespace RallaRen.DocumentConversion.HtmlOutput
{
  public abstract class SVGGradient
  {
    protected List<SVGGradientStop> m_gradientStops = new List<SVGGradientStop>();
    public List<SVGGradientStop> GradientStops => m_gradientStops;

    public abstract void Write(System.Xml.XmlWriter xmlWriter, string gradientNumber);
  }
}
