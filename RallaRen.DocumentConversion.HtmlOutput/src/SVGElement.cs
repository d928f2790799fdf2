/*
 * Base for shapes written as inline SVG. It keeps the shape's raw attributes, its parent drawing
 * and a bounding box parsed from "bb", plus settable fill, stroke and opacity properties.
 * Subclasses emit their markup in Write, and GetGenericSvgStyle turns those settings, the "rot"
 * attribute and the parent's vertical flip into one CSS style string. ParseBoundingBox is also
 * used on its own by path instructions.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Xml;

namespace RallaRen.DocumentConversion.HtmlOutput
{
  abstract class SVGElement
  {
    protected Rect m_boundingBox;
    protected Drawing m_parent;

    protected Dictionary<string, string> m_attributes = new Dictionary<string, string>();
    protected double m_fillOpacity = 1;
    protected double m_strokeOpacity = 1;
    protected SVGElement(Dictionary<string, string> attributes, Drawing parent)
    {
      // The passed dictionary replaces the empty default, so it may be null; CheckAttributeKey
      // guards against that.
      m_attributes = attributes;
      m_parent = parent;
      if (CheckAttributeKey("bb"))
      {
        m_boundingBox = ParseBoundingBox(attributes["bb"]);
      }
    }

    protected SVGElement()
    {
    }

    public string Fill { get; set; }
    public double StrokeOpacity { get { return m_strokeOpacity; } set { m_strokeOpacity = value; } }
    public SVGGradient GradientFill { get; set; }
    public Objects.SVG.SVGPattern PatternFill { get; set; }    
    public double FillOpacity { get { return m_fillOpacity; } set { m_fillOpacity = value; } }
    public string Stroke { get; set; }
    public double StrokeWidth { get; set; }
    public string StrokeDashArray { get; set; }
    public Drawing Parent => m_parent;

    public static Rect ParseBoundingBox(string bb)
    {
      // Null or empty text gives a zero-size rectangle at the origin.
      if (string.IsNullOrEmpty(bb))
      {
        return new Rect();
      }
      // Spaces and commas both act as separators, so "1,2 3,4" yields x 1, y 2, width 3 and height
      // 4. Fewer than four numbers makes the indexing throw.
      var valuesText = bb.Split(new[] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries);
      return new Rect(HtmlUtils.ParseDouble(valuesText[0]), HtmlUtils.ParseDouble(valuesText[1]), HtmlUtils.ParseDouble(valuesText[2]), HtmlUtils.ParseDouble(valuesText[3]));
    }

    public abstract void Write(XmlWriter xmlWriter, HtmlRenderingContext hctx);

    protected string GetGenericSvgStyle()
    {
      var style = new StringBuilder();
      if (Fill != null)
      {
        // With a gradient, fill and fill-opacity are left out here; such a shape refers to the
        // gradient through its own fill attribute instead.
        if (GradientFill == null)
        {
          style.AppendFormat(CultureInfo.InvariantCulture, "fill-opacity:{0};", FillOpacity);
          style.AppendFormat("fill:{0};", Fill);
        }
      }
      else
      {
        style.Append("fill:none;");
      }
      if (Stroke != null)
      {
        style.AppendFormat(CultureInfo.InvariantCulture, "stroke:{0}; stroke-width: {1}; ", Stroke, StrokeWidth);
        style.AppendFormat(CultureInfo.InvariantCulture, "stroke-opacity:{0};", StrokeOpacity);
        if (!(string.IsNullOrEmpty(StrokeDashArray)))
        {
          style.AppendFormat("stroke-dasharray:{0};", StrokeDashArray);
        }
      }
      else
      {
        style.Append("stroke:none;");
      }  
      if(CheckAttributeKey("rot"))
      {
        double centerx = 0;
        // Without center attributes, the rotation origin is 0,0.
        double centery = 0;                
        // The rotation is parsed with the invariant culture, independent of the machine's
        // culture settings.
        style.Append(XmlWriterHelper.RotateToString(double.Parse(m_attributes["rot"], CultureInfo.InvariantCulture)));
        if (CheckAttributeKey("center-x"))
        {
          centerx = HtmlUtils.ParseDouble(m_attributes["center-x"]);
        }
        if (CheckAttributeKey("center-y"))
        {
          centery = HtmlUtils.ParseDouble(m_attributes["center-y"]);
        }
        style.Append(XmlWriterHelper.TransformOriginToString(centerx, centery));        
      }
      // A flipped parent adds a half turn about the parent's center, after any rotation of the
      // shape itself.
      if (Parent.FlipY)
      {
        style.Append(XmlWriterHelper.RotateToString(180));
        style.Append(XmlWriterHelper.TransformOriginToString(Parent.CenterX, Parent.CenterY));
      }
      return style.ToString();
    }

    internal bool CheckAttributeKey(string key)
    {
      if (m_attributes == null)
        return false;
      return m_attributes.ContainsKey(key);
    }

    internal string GetAttributeValue(string key)
    {
      // Throws when the key is absent, so call CheckAttributeKey first.
      return m_attributes[key];
    }
  }
}
