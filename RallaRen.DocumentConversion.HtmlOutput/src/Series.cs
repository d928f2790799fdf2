/*
 * Reads one chart series from its attributes and keeps display-ready strings. Colours become CSS
 * hex, and the chart type, label position and number format are mapped to the names and templates
 * the chart output uses, with defaults for missing values. The static helpers can also be called
 * directly to turn document enum names into option fragments.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace RallaRen.DocumentConversion.HtmlOutput
{
  class Series
  {
    private string m_Name = string.Empty;
    private string m_Type = string.Empty;
    private string m_Grouping = string.Empty;
    private string m_Color = string.Empty;
    public string Angle { get; set; }
    public string HoleSize { get; set; }
    public string Name => m_Name;
    private string m_ScatterStyle = string.Empty;

    private string m_AxisId = string.Empty;

    /// <summary>
    /// When their attributes are absent, labels default to no position, black text and a clear
    /// background.
    /// </summary>
    private string m_labelPosition = "none";
    private string m_labelTextColor = "#000";
    private string m_labelBackColor = "transparent";

    public string AxisID => m_AxisId;
    public string Type => m_Type;
    public string Grouping => m_Grouping;
    public string Color => m_Color;
    public string Opacity { get; private set; }
    public string LabelTextColor => m_labelTextColor;
    public string LabelBackColor => m_labelBackColor;
    public string LabelPosition => m_labelPosition;
    public string ScatterStyle => m_ScatterStyle;
    public string OutlineColor { get; set; }
    protected List<Category> m_Categories = new List<Category>();
    public List<Category> Categories { get { return m_Categories; } set { m_Categories = value; } }
    public string FormatCode { get; private set; }
    public bool DataMarkers { get; private set; }

    public Series(Dictionary<string, string> attributes)
    {
      if (attributes.ContainsKey("title"))
      {
        m_Name = attributes["title"];
      }
      if (attributes.ContainsKey("axis"))
      {
        m_AxisId = attributes["axis"];
      }
      if (attributes.ContainsKey("type"))
      {
        var nType = attributes["type"];
        m_Type = GetSeriesType(nType);
      }
      if (attributes.ContainsKey("grouping"))
      {
        m_Grouping = attributes["grouping"];
      }
      if (attributes.ContainsKey("color"))
      {
        m_Color = GetColor(attributes["color"]);
      }
      if (attributes.ContainsKey("opacity"))
      {
        Opacity = attributes["opacity"];
      }
      if (attributes.ContainsKey("scatter-style"))
      {
        m_ScatterStyle = attributes["scatter-style"];
      }
      if (attributes.ContainsKey("data-markers"))
      {
        // Convert.ToBoolean accepts "true" or "false" in any letter case and throws on any other
        // text; without the attribute, markers are shown.
        DataMarkers = Convert.ToBoolean(attributes["data-markers"]);
      }
      else
      {
        DataMarkers = true;
      }
      if (attributes.ContainsKey("labelPosition"))
      {
        // An absent attribute gives "none", but a present yet unknown value gives "auto".
        m_labelPosition = GetLabelPosition(attributes["labelPosition"]);
      }
      if (attributes.ContainsKey("labelTextColor"))
      {
        m_labelTextColor = attributes["labelTextColor"];
      }
      if (attributes.ContainsKey("labelBackColor"))
      {
        m_labelBackColor = attributes["labelBackColor"];
      }
      if (attributes.ContainsKey("format-code"))
      {
        FormatCode = GetFormatCode(attributes["format-code"]);
      }
      else
      {
        // Without a format, the value is printed as it is.
        FormatCode = "{0}";
      }
      if (attributes.ContainsKey("outlineColor"))
      {
        OutlineColor = GetColor(attributes["outlineColor"]);
      }
      if (attributes.ContainsKey("angle"))
      {
        Angle = attributes["angle"];
      }
      if (attributes.ContainsKey("hole-size"))
      {
        HoleSize = attributes["hole-size"];
      }
    }

    private string GetLabelPosition(string labelPosition)
    {
      // Maps the document's PascalCase names to camelCase ones; any other text becomes "auto".
      switch (labelPosition)
      {
        case "OutsideEnd":
          return "outsideEnd";
        case "InsideEnd":
          return "insideEnd";
        case "Bottom":
          return "bottom";
        case "Top":
          return "top";
        case "Left":
          return "left";
        case "Right":
          return "right";
        case "InsideBase":
          return "insideBase";
        case "Center":
          return "center";
        default:
          return "auto";
      }
    }

    public static string GetColor(string attribute)
    {
      // Keeps the last six hex digits, so "FF336699" gives "#336699"; shorter text such as "ABC"
      // passes through as "#ABC".
      var color = "#" + attribute;
      if (color.Length > 7)
      {
        color = "#" + color.Substring(color.Length - 6, 6);
      }
      // This is checked after trimming; "none" is short enough to survive the trim and becomes a
      // plain "none" with no hash.
      if (color == "#none")
      {
        color = "none";
      }

      return color;
    }

    /// <summary>
    /// Turns a spreadsheet number format into a template around "{0}": "0.00 USD" gives "{0} USD".
    /// A grouped "$#,##0.00" gives "${0},##0.00", which the chart's labels read as the number
    /// format "$##0.00".
    /// </summary>
    public static string GetFormatCode(string formatCode)
    {
      // Quoted text is returned without a {0} template: the quotes are dropped and each % becomes
      // \"%\", so 0.0"%" gives 0.0\"%\".
      if (formatCode.Contains("\""))
      {
        formatCode = formatCode.Replace("\"", "");
        formatCode = formatCode.Replace("%", "\\\"%\\\"");
        return formatCode;
      }
      if (String.IsNullOrEmpty(formatCode))
      {
        return "{0}";
      }
      // The lazy prefix stops at the first run of 0, ., # or ?, and everything after that run is
      // the suffix. So "0%" gives "{0}%", and text with none of those characters, such as
      // "General", gives "{0}".
      var regex = new Regex(@"^(?<prefix>.*?)((0|\.|#|\?)+)(?<suffix>.*?)$");
      MatchCollection matches = regex.Matches(formatCode);
      if (matches.Count == 0)
      {
        return "{0}";
      }
      var prefix = matches[0].Groups["prefix"];
      var suffix = matches[0].Groups["suffix"];
      // Doubled braces emit a literal {0} between the prefix and the suffix.
      return String.Format("{0}{{0}}{1}", prefix, suffix);
    }

    public static string GetSeriesType(string type)
    {
      // Surface charts are drawn as lines; any unlisted type gives an empty string, the same as
      // having no type attribute.
      switch (type)
      {
        case "ColumnChart":
          return "column";
        case "BarChart":
          return "bar";
        case "PieChart":
          return "pie";
        case "AreaChart":
          return "area";
        case "SurfaceChart":
        case "LineChart":
          return "line";
        case "BubbleChart":
          return "bubble";
        case "ScatterChart":
          return "scatter";
        case "DoughnutChart":
          return "donut";
        case "RadarChart":
          return "radarLine";
        case "FilledRadarChart":
          return "radarArea";
        case "StockChart":
          return "ohlc";
        default:
          return String.Empty;
      }
    }


    public static string GetGrouping(string grouping)
    {
      // Each fragment starts with a comma so it can be appended after other options; an unknown
      // grouping adds nothing.
      switch (grouping)
      {
        case "Clustered":
          return ", spacing : 0";
        case "Stacked":
          return ", stack : true";
        case "PercentStacked":
          return ", stack: {type: \"100%\"}";
        default:
          return "";
      }
    }

    public static string GetScatterStyleString(string scatterStyle)
    {
      // Smooth and straight lines hide their markers; plain markers and any unknown style give a
      // plain scatter.
      switch (scatterStyle)
      {
        case "SmoothMarker":
          return "type: \"scatterLine\" , style: \"smooth\", markers:{visible: false}";
        case "LineMarker":
          return "type: \"scatterLine\" , style: \"scatterLine\", markers:{visible: false}";
        case "Marker":
          return "type: \"scatter\"";
        default:
          return "type: \"scatter\"";
      }
    }
  }
}
