/*
 * Gathers a table cell's vertical anchor, margins, fill and four borders from its tcPr element and
 * writes them as attributes on an XmlWriter. UpdateProperties copies the set attributes, stores
 * the children through AddChild, and then resolves the borders. It must therefore run before
 * WriteProperties and before the width getters, which return 0 for a side without a resolved
 * border. For each side, the cell's own line properties come first; otherwise the
 * TableCellConverter's border is used, either as line properties or as a theme line reference. The
 * background follows a similar chain: NoFill, then the cell's solid fill, then its gradient fill,
 * then the converter's fill.
 */
using System;
using System.Linq;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;

namespace RallaRen
{
  internal class PptXTableCellProperties : PptXProperties
  {
    /// <summary>
    /// Color is either a SolidFill or a LineReference, the only two kinds WriteTableBorder writes.
    /// Width is the line width in EMUs.
    /// </summary>
    class BorderInfo
    {
      public OpenXmlCompositeElement Color;
      public int Width;
    }

    private TextAnchoringTypeValues m_anchor;

    private bool m_anchorCenter;

    private int m_bottomMargin;

    private int m_leftMargin;

    private int m_rightMargin;

    private int m_topMargin;

    private BorderInfo _topBorder;
    private BorderInfo _rightBorder;
    private BorderInfo _bottomBorder;
    private BorderInfo _leftBorder;

    #region Public Properties

    public TextAnchoringTypeValues Anchor
    {
      get
      {
        return m_anchor;
      }
    }

    public bool AnchorCenter
    {
      get
      {
        return m_anchorCenter;
      }
    }

    public string FillColor { get; private set; }

    #endregion

    #region Constructors

    public PptXTableCellProperties(PptXObjectConverter parent)
      : base(parent)
    {
    }

    #endregion


    /// <summary>
    /// Zero when no border was resolved for this side, the same as when UpdateProperties has not
    /// run yet.
    /// </summary>
    public int TopBorderWidth
    {
      get
      {
        if (_topBorder != null)
          return _topBorder.Width;

        return 0;
      }
    }
    public int RightBorderWidth
    {
      get
      {
        if (_rightBorder != null)
          return _rightBorder.Width;

        return 0;
      }
    }
    public int BottomBorderWidth
    {
      get
      {
        if (_bottomBorder != null)
          return _bottomBorder.Width;

        return 0;
      }
    }
    public int LeftBorderWidth
    {
      get
      {
        if (_leftBorder != null)
          return _leftBorder.Width;

        return 0;
      }
    }

    #region Methods

    public void UpdateProperties(TableCellProperties properties, TableCellConverter tableCellConverter)
    {
      if (properties == null)
        return;

      if (properties.Anchor != null && properties.Anchor.HasValue)
        m_anchor = properties.Anchor.Value;

      if (properties.AnchorCenter != null && properties.AnchorCenter.HasValue)
        m_anchorCenter = properties.AnchorCenter.Value;

      if (properties.BottomMargin != null && properties.BottomMargin.HasValue)
        m_bottomMargin = properties.BottomMargin.Value;

      if (properties.LeftMargin != null && properties.LeftMargin.HasValue)
        m_leftMargin = properties.LeftMargin.Value;

      if (properties.TopMargin != null && properties.TopMargin.HasValue)
        m_topMargin = properties.TopMargin.Value;

      if (properties.RightMargin != null && properties.RightMargin.HasValue)
        m_rightMargin = properties.RightMargin.Value;

      // Children are stored before the border lookup so GetBorderProperties can find the cell's
      // own lnT, lnR, lnB and lnL.
      foreach (var child in properties.ChildElements)
      {
        AddChild(child);
      }

      // Re-resolves all four sides on every call, replacing borders from any earlier call.
      ParseBorderInfo(tableCellConverter);
    }

    public void WriteProperties(XmlWriter xmlWriter, TableCellConverter tableCellConverter)
    {
      // Writes the background, then the alignment, then the four borders.
      WriteCellBackground(xmlWriter, tableCellConverter);
      WriteCellVerticalAlignment(xmlWriter);
      WriteCellBorders(xmlWriter, tableCellConverter);
    }

    private void WriteCellVerticalAlignment(XmlWriter xmlWriter)
    {
      switch (m_anchor)
      {
        case TextAnchoringTypeValues.Bottom:
          xmlWriter.WriteAttributeString("align", "bottom");
          break;
        case TextAnchoringTypeValues.Center:
          xmlWriter.WriteAttributeString("align", "center");
          break;
        // Any anchor other than bottom or center, such as justified or distributed, is written as
        // top.
        default:
        case TextAnchoringTypeValues.Top:
          xmlWriter.WriteAttributeString("align", "top");
          break;
      }
    }

    private void WriteCellBorders(XmlWriter xmlWriter, TableCellConverter tableCellConverter)
    {
      WriteTableBorder(xmlWriter, tableCellConverter.ContentHandler.SchemeColorHandler, _topBorder, "top");
      WriteTableBorder(xmlWriter, tableCellConverter.ContentHandler.SchemeColorHandler, _rightBorder, "right");
      WriteTableBorder(xmlWriter, tableCellConverter.ContentHandler.SchemeColorHandler, _bottomBorder, "bottom");
      WriteTableBorder(xmlWriter, tableCellConverter.ContentHandler.SchemeColorHandler, _leftBorder, "left");
    }

    private void WriteCellBackground(XmlWriter xmlWriter, TableCellConverter tableCellConverter)
    {
      // A NoFill child stops the lookup, so no fill attribute is written even when the converter
      // has one.
      var noFill = GetChild<NoFill>();

      // empty tables shouldn't have a solid fill
      if (noFill != null)
        return;

      var solidFill = GetChild<SolidFill>();
      if (solidFill != null)
      {
        Parent.GetParent<PresentationConverter>().PropertiesTranslator.TranslateProperty(tableCellConverter.ContentHandler.SchemeColorHandler,
                              solidFill,
                              xmlWriter,
                              "fill");
        return;
      }

      var gradientFill = GetChild<GradientFill>();
      if (gradientFill != null)
      {
        Parent.GetParent<PresentationConverter>().PropertiesTranslator.TranslateProperty(tableCellConverter.ContentHandler.SchemeColorHandler,
                              gradientFill,
                              xmlWriter,
                              "fill");
        return;
      }

      // Reached only when the cell itself has no fill. From FillProperties only the solid fill is
      // translated.
      object objectFill = tableCellConverter.GetFill();
      if (objectFill == null)
        return;

      FillProperties fillProp = objectFill as FillProperties;
      if (fillProp != null)
      {
        solidFill = fillProp.SolidFill;
        Parent.GetParent<PresentationConverter>().PropertiesTranslator.TranslateProperty(tableCellConverter.ContentHandler.SchemeColorHandler,
                              solidFill,
                              xmlWriter,
                              "fill");
        return;
      }
      FillReference fillRef = objectFill as FillReference;
      if (fillRef != null)
      {
        Parent.GetParent<PresentationConverter>().PropertiesTranslator.TranslateProperty(tableCellConverter.ContentHandler.SchemeColorHandler,
                              fillRef,
                              xmlWriter,
                              "fill");
        return;
      }
    }

    #endregion

    private void ParseBorderInfo(TableCellConverter tableCellConverter)
    {
      _topBorder = ParseBorderInfo(tableCellConverter, "top");
      _rightBorder = ParseBorderInfo(tableCellConverter, "right");
      _bottomBorder = ParseBorderInfo(tableCellConverter, "bottom");
      _leftBorder = ParseBorderInfo(tableCellConverter, "left");
    }

    /// <summary>
    /// A cell line element without a width or solid fill returns null here and does not fall back
    /// to the converter's border. The side is then left unwritten.
    /// </summary>
    private BorderInfo ParseBorderInfo(TableCellConverter tableCellConverter, string side)
    {
      LinePropertiesType borderLineProperties = GetBorderProperties(side);
      if (borderLineProperties != null)
      {
        return GetTableBorderFromLineProperties(tableCellConverter, borderLineProperties);
      }

      object borderTableCell = tableCellConverter.GetBorder(side);

      borderLineProperties = borderTableCell as LinePropertiesType;
      if (borderLineProperties != null)
      {
        return GetTableBorderFromLineProperties(tableCellConverter, borderLineProperties);
      }

      LineReference borderLineRef = borderTableCell as LineReference;
      if (borderLineRef != null)
      {
        return GetTableBorderFromLineReference(tableCellConverter, borderLineRef);
      }

      return null;
    }

    private void WriteTableBorder(XmlWriter xmlWriter, ISchemeColorHandler schemeColorHandler, BorderInfo border, string side)
    {
      if (border == null)
        return;

      string attributeName = String.Format("border-{0}-width", side);
      // Converts the EMU width to pixels by dividing by EMU_TO_PX.
      xmlWriter.WriteAttributeString(attributeName, (border.Width / PptXConverterImpl.EMU_TO_PX).ToString());

      attributeName = String.Format("border-{0}-color", side);
      // A Color of any other type leaves only the width attribute for this side.
      if (border.Color is SolidFill)
      {
        Parent.GetParent<PresentationConverter>().PropertiesTranslator.TranslateProperty(schemeColorHandler,
                              (SolidFill)border.Color,
                              xmlWriter,
                              attributeName);
      }
      else if (border.Color is LineReference)
      {
        Parent.GetParent<PresentationConverter>().PropertiesTranslator.TranslateProperty(schemeColorHandler,
                              (LineReference)border.Color,
                              xmlWriter,
                              attributeName);
      }
    }

    private BorderInfo GetTableBorderFromLineReference(TableCellConverter tableCellConverter, LineReference borderLineRef)
    {
      if (borderLineRef.Index == null)
        return null;

      // Theme line style indices are 1-based. Index 1 maps to idx 0, and index 0 gives -1, which
      // means no border.
      int idx = (int)borderLineRef.Index.Value - 1;
      if (idx < 0)
        return null;

      // A content handler is built from the table's theme part to reach the theme resolver. This
      // assumes the cell converter's grandparent is a TableConverter.
      PptXContentHandler pptxContentHandler = new PptXContentHandler((tableCellConverter.Parent.Parent as TableConverter).ThemePart,
                null, null, null, RallaRen.DocumentConversion.SmartArtFallback.Never);
      Outline outline = pptxContentHandler.ThemeResolver.GetLineStyle(idx) as Outline;
      // The reference itself is kept as the color, so the translator resolves it against the theme
      // when writing.
      return new BorderInfo()
      {
        Color = borderLineRef,
        Width = outline.Width.Value
      };
    }

    private BorderInfo GetTableBorderFromLineProperties(TableCellConverter tableCellConverter, LinePropertiesType borderLineProperties)
    {
      if (borderLineProperties.Width == null || !borderLineProperties.Width.HasValue)
      {
        return null;
      }

      // First<SolidFill> returns the first solid fill child or null. Lines with other fill kinds
      // yield no border.
      var fill = borderLineProperties.ChildElements.First<SolidFill>();
      if (fill == null)
        return null;

      return new BorderInfo()
      {
        Color = fill,
        Width = borderLineProperties.Width.Value
      };
    }

    /// <summary>
    /// Maps a side name to the cell's own line element. Unknown names give null, which falls
    /// through to the converter's border.
    /// </summary>
    private LinePropertiesType GetBorderProperties(string side)
    {
      if (side == "top")
      {
        return GetChild<TopBorderLineProperties>();
      }
      if (side == "bottom")
      {
        return GetChild<BottomBorderLineProperties>();
      }
      if (side == "left")
      {
        return GetChild<LeftBorderLineProperties>();
      }
      if (side == "right")
      {
        return GetChild<RightBorderLineProperties>();
      }
      return null;
    }
  }
}
