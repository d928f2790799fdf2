/*
 * Renders a path made of sub-paths as a padded, absolutely placed svg element. Its bounding box
 * starts as the parent drawing's area and grows as each sub-path is added. GetStyle sizes and
 * places the svg from that box, and Write shifts the content back by the same padding, so the two
 * padding formulas must stay in step. Filled sub-paths without markers are merged into one path
 * element, while the rest write themselves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Xml;
using RallaRen.DocumentConversion.HtmlOutput.Objects.SVG;
using Attribute = RallaRen.DocumentConversion.HtmlOutput.Objects.SVG.Attribute;

namespace RallaRen.DocumentConversion.HtmlOutput
{
  class SVGPath : SVGElement
  {
    private readonly List<SVGSubPath> m_subPaths = new List<SVGSubPath>();

    public SVGPath(Dictionary<string, string> attributes, Drawing parent)
      : base(attributes, parent)
    {
      // Because union only grows the box, starting from the drawing's full size keeps the box at
      // least that large, even for a small path.
      m_boundingBox = new Rect(0, 0, parent.Width, parent.Height);
    }

    /// <summary>
    /// The cast binds before the division, so stroke 7.5 gives 7 / 6 + 1 = 2, and any stroke under
    /// 6 gives 1.
    /// </summary>
    public int Multiplier => (int)StrokeWidth / 6 + 1;

    public string PathId { get; set; }

    private string GetStyle()
    {
      StringBuilder style = new StringBuilder();
      if (m_subPaths.Exists(x => x.HasStartMarker || x.HasEndMarker))
      {
        // Markers need more room: each side gets at least 6 px or (Multiplier + 1) × stroke. For
        // example, stroke 7.5 adds 22.5 per side, 45 in all.
        style.AppendFormat("width:{0}px;",
          Math.Ceiling(m_boundingBox.Width + Math.Max(12, (Multiplier + 1) * 2 * StrokeWidth)));
        style.AppendFormat("height:{0}px;",
          Math.Ceiling(m_boundingBox.Height + Math.Max(12, (Multiplier + 1) * 2 * StrokeWidth)));
        style.AppendFormat("left:{0}px; top:{1}px;",
          Math.Min(m_boundingBox.X, 0) - (Math.Max(6, (Multiplier + 1) * StrokeWidth)),
          Math.Min(m_boundingBox.Y, 0) - (Math.Max(6, (Multiplier + 1) * StrokeWidth)));
      }
      else
      {
        style.AppendFormat("width:{0}px;", Math.Ceiling(m_boundingBox.Width + 2 * StrokeWidth));
        style.AppendFormat("height:{0}px;", Math.Ceiling(m_boundingBox.Height + 2 * StrokeWidth));
        // Only a negative box origin moves the svg; X = -10 with stroke 2 puts left at -12.
        style.AppendFormat("left:{0}px; top:{1}px;", Math.Min(m_boundingBox.X, 0) - StrokeWidth,
          Math.Min(m_boundingBox.Y, 0) - StrokeWidth);
      }

      if (Parent.FlipY)
      {
        style.Append(XmlWriterHelper.RotateToString(180));
        style.Append(XmlWriterHelper.TransformOriginToString(Parent.CenterX, Parent.CenterY));
      }
      return style.ToString();
    }


    private void UpdateBoundingBox(Rect rect)
    {
      if (!(m_boundingBox.Contains(rect)))
      {
        m_boundingBox = Rect.Union(m_boundingBox, rect);
      }
    }

    public void AddSubPath(SVGSubPath subPath)
    {
      m_subPaths.Add(subPath);
      UpdateBoundingBox(subPath.BoundingBox);
    }

    public override void Write(XmlWriter xmlWriter, HtmlRenderingContext hctx)
    {
      HtmlTag svgTag = new HtmlTag("svg");
      svgTag.AddAttribute("class", "svgPG");
      string style = GetStyle();
      if (!string.IsNullOrEmpty(style))
      {
        svgTag.AddAttribute("style", style.ToString());
      }
      svgTag.StartTag(xmlWriter);
      if (GradientFill != null)
      {
        // The gradient is defined inside this svg and Fill is replaced by its url, so the fill
        // attributes below point at it.
        string gradientNumber = hctx.GetNewGradientValue();
        GradientFill.Write(xmlWriter, gradientNumber);
        Fill = $"url(#gradient{gradientNumber})";
      }
      PatternFill?.Write(xmlWriter, Stroke);
      HtmlTag gTag = new HtmlTag("g");
      if (m_subPaths.Exists(x => x.HasStartMarker || x.HasEndMarker))
      {
        // Shifts the content by the same amount GetStyle moved and padded the svg, so the box's
        // most negative corner lands just inside the padding.
        gTag.AddAttribute("transform",
          FormattableString.Invariant($"translate({Math.Abs(Math.Min(m_boundingBox.X, 0)) + (Math.Max(6, (Multiplier + 1) * StrokeWidth))},{Math.Abs(Math.Min(m_boundingBox.Y, 0)) + (Math.Max(6, (Multiplier + 1) * StrokeWidth))})"));
      }
      else
      {
        gTag.AddAttribute("transform",
          FormattableString.Invariant($"translate({Math.Abs(Math.Min(m_boundingBox.X, 0)) + StrokeWidth},{Math.Abs(Math.Min(m_boundingBox.Y, 0)) + StrokeWidth})"));
      }
      gTag.StartTag(xmlWriter);
      HtmlTag pathTag = new HtmlTag("g");
      if (PatternFill != null && PatternFill.Defs != null)
      {
        // A pattern with definitions wins over every other fill setting: the fill refers to the
        // pattern's id, and no stroke attributes are set on this group.
        pathTag.AddAttribute("fill", "url(#" + PatternFill.Defs.Pattern.Attributes
                                               .Find(x => x.Name == "id").Value + ")");
      }
      else
      {
        if (Fill != null)
        {
          if (GradientFill == null)
          {
            pathTag.AddAttribute("fill-opacity", FillOpacity.ToString(CultureInfo.InvariantCulture));
          }
          pathTag.AddAttribute("fill", Fill);
          // Even-odd filling lets an inner sub-path cut a hole in an outer one when they share a
          // path element.
          pathTag.AddAttribute("fill-rule", "evenodd");
        }
        else
        {
          pathTag.AddAttribute("fill", "none");
        }
        if (Stroke != null)
        {
          pathTag.AddAttribute("stroke", Stroke);
          pathTag.AddAttribute("stroke-opacity", StrokeOpacity.ToString(CultureInfo.InvariantCulture));
          if (!string.IsNullOrEmpty(StrokeDashArray))
          {
            pathTag.AddAttribute("stroke-dasharray", StrokeDashArray);
          }
        }
        pathTag.AddAttribute("stroke-width", StrokeWidth.ToString(CultureInfo.InvariantCulture));
      }
      if (PatternFill != null)
      {
        // With a pattern, the content is drawn twice: first with the plain Fill, then with the
        // fill built above, so the pattern is laid over the solid colour.
        var backup = pathTag.Attributes["fill"];
        pathTag.Attributes["fill"] = Fill;
        pathTag.StartTag(xmlWriter);
        WriteSvgContent(xmlWriter, hctx);
        pathTag.EndTag(xmlWriter);
        pathTag.Attributes["fill"] = backup;
      }
      pathTag.StartTag(xmlWriter);
      WriteSvgContent(xmlWriter, hctx);
      gTag.EndTag(xmlWriter);
      pathTag.EndTag(xmlWriter);
      svgTag.EndTag(xmlWriter);
    }

    public void WriteSvgContent(XmlWriter xmlWriter, HtmlRenderingContext hctx)
    {
      // Merging filled, marker-free sub-paths into one d string lets even-odd filling act across
      // them; they are drawn first, under the others.
      StringBuilder defaultFilledPath = new StringBuilder();
      foreach (var subPath in m_subPaths)
      {
        if (subPath.IsFilled && !subPath.HasEndMarker && !subPath.HasStartMarker)
        {
          subPath.Write(defaultFilledPath);
        }
      }
      if (defaultFilledPath.Length != 0)
      {
        var svgFilledRect = new HtmlTag("path");
        svgFilledRect.AddAttribute("d", defaultFilledPath.ToString());
        if (!string.IsNullOrEmpty(PathId))
        {
          // The id goes only on the merged path, so it is not written when no sub-path qualifies.
          svgFilledRect.AddAttribute("id", PathId);
        }
        svgFilledRect.StartTag(xmlWriter);
        svgFilledRect.EndTag(xmlWriter);
      }
      foreach (SVGSubPath subPath in m_subPaths)
      {
        // Unfilled sub-paths and those with markers are written by themselves, after and above the
        // merged path.
        if (!subPath.IsFilled || subPath.HasEndMarker || subPath.HasStartMarker)
        {
          subPath.Write(xmlWriter, hctx);
        }
      }
    }
  }
}
