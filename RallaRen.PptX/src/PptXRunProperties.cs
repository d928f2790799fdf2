/*
 * Collects the character formatting of a text run from DrawingML run properties and writes it as
 * attributes on an XmlWriter. UpdateProperties can be called several times, for example once per
 * inheritance level. Each call copies only the attributes that are set into fields, so values from
 * earlier calls survive unless overridden. Child elements such as fills and fonts go through
 * AddChild, while hyperlink elements bring their own color and underline. Inside a table cell, the
 * cell's conditional text style is merged on the first call only. WriteProperties runs afterwards
 * and reads the fields and stored children, resolving colors and fonts through the presentation's
 * properties translator.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using System;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace RallaRen
{
  internal class PptXRunProperties : PptXProperties
  {
    private int m_baseline;

    private bool m_bold;

    private TextCapsValues m_capital;

    /// <summary>
    /// Size in hundredths of a point, as in the DrawingML sz attribute; WriteProperties turns the
    /// default 1800 into 18 * 1.33 = 23.94.
    /// </summary>
    private int m_fontSize = 1800;

    private int m_spacing;

    private bool m_italic;

    private TextStrikeValues m_strike;

    private TextUnderlineValues m_underline;

    private HyperlinkHandler m_hyperlinkHandler;

    /// <summary>
    /// Keeps the table-cell style merge to one pass per instance, even though UpdateProperties is
    /// called for several property levels.
    /// </summary>
    private bool m_ParentTableStylesWereApplied;

    public PptXRunProperties(PptXObjectConverter parent)
      : base(parent)
    {
    }

    /// <summary>
    /// Called from p:style. Add SolidFill to runProperties if it does not exist
    /// </summary>
    /// <param name="solidFill">SolidFill from p:style</param>
    public void UpdateSolidFillFromShape(SolidFill solidFill)
    {
      if (solidFill == null) return;

      AddChild(solidFill);
    }

    public void UpdateProperties(TextCharacterPropertiesType properties)
    {
      if (properties == null)
      {
        return;
      }

      // Update the information first
      UpdateFontStyle(properties);
      // Runs after UpdateFontStyle so hyperlink handling can read the underline that this level
      // just set.
      AddStyles(properties.ChildElements);

      // Now update the table styles if it exists.
      // The 1st and nearest style type (that contains a fontType) is taken into account.
      // Since from the 2nd type to the 1st, the fontType always override the parent's ones (not like spacing and fontSize)
      // except Scheme type, then we should take into account the nearest one.
      var textBodyConv = Parent.GetParent<TextBodyConverter>();

      // The cell style is merged after this level's own attributes, so any Bold or Italic
      // attribute present in the cell text style turns the flag on even if the run turned it off.
      if (!m_ParentTableStylesWereApplied && textBodyConv != null && textBodyConv.IsInCell)
      {
        OverwriteTextStyle(textBodyConv);
        m_ParentTableStylesWereApplied = true;
      }

      // Save the hyperlinkHandler to render relationship later
      UpdateHyperlinkHandler(properties);
    }

    /// <summary>
    /// Needs both a slide and a presentation ancestor; if either is missing it returns without
    /// touching a handler stored by an earlier call.
    /// </summary>
    private void UpdateHyperlinkHandler(TextCharacterPropertiesType properties)
    {
      var hlinkClick = properties.GetFirstChild<HyperlinkOnClick>();
      if (hlinkClick == null) return;

      var slideConverter = Parent.GetParent<SlideConverter>();
      if (slideConverter == null) return;

      var slide = slideConverter.Slide;
      var presentationConverter = Parent.GetParent<PresentationConverter>();
      if (presentationConverter == null) return;

      var presentation = presentationConverter.Presentation;
      // Takes the nearest PptXContentHandler ancestor, then the slide's content handler, then the
      // presentation's host handler if it is a PptXContentHandler.
      var converterHandler = Parent.GetParent<PptXContentHandler>() ?? slideConverter.ContentHandler ?? ((object)presentationConverter.IHostDocumentContentHandler) as PptXContentHandler;

      m_hyperlinkHandler = new PptxHyperlinkHandler(presentation, slide);

      m_hyperlinkHandler.Process(hlinkClick, converterHandler.ResourcesHandler);
    }

    private void OverwriteTextStyle(TextBodyConverter textBodyConv)
    {
      // Conditional styles are searched from the last entry backwards, so the last type holding a
      // TableCellTextStyle wins. For example, [WholeTable, FirstRow] with both holding one picks
      // FirstRow.
      var styles = textBodyConv.GetParent<TableCellConverter>().ConditionalStyles;
      if (styles != null && styles.Count > 0)
      {
        TableCellTextStyle textStyle = null; // The 1st and nearest text type

        TablePartStyleType attachedType = null; // The attached style type

        for (int i = styles.Count() - 1; i >= 0; --i)
        {
          var hasType = false;
          var type = styles[i];

          // If one type has several TableCellTextStyle children, the last one is kept.
          foreach (var child in type.ChildElements)
          {
            if (child is TableCellTextStyle)
            {
              textStyle = (TableCellTextStyle)child;
              hasType = true;
            }
          }

          if (hasType)
          {
            attachedType = type;
            break;
          }
        }

        // The font reference and its scheme color are used only when the chosen type is
        // WholeTable. The color is cloned into a new SolidFill so the reference element keeps its
        // own child.
        if (attachedType is WholeTable)
        {
          var fontReference = attachedType.GetFirstChild<FontReference>();

          if (fontReference != null)
          {
            var solidFill = new SolidFill();
            solidFill.SchemeColor = (SchemeColor)fontReference.SchemeColor?.Clone();
            AddChild(fontReference);
            AddChild(solidFill);
          }
        }

        // Add style that do not aleardy exist
        // Assume the font type is overwriten by the 'TablePartStyleType'
        if (textStyle != null)
        {
          if (textStyle.Bold != null)
          {
            m_bold = true;
          }

          if (textStyle.Italic != null)
          {
            m_italic = true;
          }

          var children = textStyle.ChildElements;

          AddStyles(children);
        }
      }
    }

    private void AddStyles(OpenXmlElementList textStyles)
    {
      foreach (var style in textStyles)
      {
        // A hyperlink takes the SolidFill among the same sibling list, or the hyperlink scheme
        // color when that list has none. HyperlinkOnClick derives from HyperlinkType, so the cast
        // below holds for both.
        if (style is HyperlinkType || style is HyperlinkOnClick)
        {
          var solidFill = (SolidFill)textStyles.FirstOrDefault(x => x.GetType() == typeof(SolidFill));
          var color = solidFill == null ? HyperlinkColor() : solidFill;

          AddChild(color);

          // Underline is forced to single only when the link has no action and no underline value
          // has been set (still zero).
          if (((HyperlinkType)style).Action == null && Underline == 0)
          {
            m_underline = TextUnderlineValues.Single;
          }
          else
          {
            m_underline = Underline;
          }
        }
        else
        {
          // A child is dropped when a stored child of the same type already holds the hyperlink
          // scheme color. For example, a stored SolidFill with hlink is not replaced by a later
          // accent fill.
          if (!CheckOverrideHyperlinkColor(style))
          {
            AddChild(style);
          }
        }
      }
    }

    private bool CheckOverrideHyperlinkColor(OpenXmlElement child)
    {
      var masterChild = Children.Find(element => element.GetType() == child.GetType());

      if (masterChild != null && masterChild.FirstChild is SchemeColor
        && ((SchemeColor)masterChild.FirstChild).Val == SchemeColorValues.Hyperlink)
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Builds a new element on each call, so every caller gets its own instance to store.
    /// </summary>
    private static SolidFill HyperlinkColor()
    {
      var color = new SchemeColor();
      color.Val = SchemeColorValues.Hyperlink;
      var solidFill = new SolidFill();
      solidFill.AppendChild(color);

      return solidFill;
    }

    /// <summary>
    /// Only attributes present are copied, so values set by an earlier level stay in place.
    /// </summary>
    private void UpdateFontStyle(TextCharacterPropertiesType properties)
    {
      if (properties.Baseline != null)
      {
        m_baseline = properties.Baseline;
      }
      if (properties.Bold != null)
      {
        m_bold = properties.Bold;
      }
      if (properties.FontSize != null)
      {
        m_fontSize = properties.FontSize;
      }
      if (properties.Italic != null)
      {
        m_italic = properties.Italic;
      }
      if (properties.Spacing != null)
      {
        m_spacing = properties.Spacing;
      }
      if (properties.Strike != null)
      {
        m_strike = properties.Strike;
      }
      if (properties.Underline != null)
      {
        m_underline = properties.Underline;
      }
      if (properties.Capital != null)
      {
        m_capital = properties.Capital.Value;
      }

      // Apply font scale if we have font scaling information on TextBody
      var textBodyProps = Parent.GetParent<TextBodyConverter>().TextBodyProperties;

      if (properties.FontSize != null && textBodyProps != null)
      {
        // FontScale is in thousandths of a percent. With sz 2000 and FontScale 62500, the size
        // becomes 2000 * 0.625 = 1250. Only a size given at this level is scaled.
        m_fontSize = (int)(properties.FontSize * (((double)textBodyProps.FontScale) / 100000d));
      }
    }

    public void UpdateProperties(TextParagraphPropertiesType paraProperties)
    {
      if (paraProperties == null)
      {
        return;
      }

      // Uses the paragraph's default run properties. A missing defRPr reaches the null check of
      // the other overload and changes nothing.
      UpdateProperties(paraProperties.GetFirstChild<DefaultRunProperties>());
    }

    public void WriteProperties(XmlWriter xmlWriter)
    {
      // Hundredths of a point divided by 100 and scaled by 1.33. The invariant culture keeps a dot
      // as the decimal separator.
      xmlWriter.WriteAttributeString("font-size", ((m_fontSize / 100.0) * 1.33).ToString(CultureInfo.InvariantCulture));
      xmlWriter.WriteAttributeString("font-style", m_italic ? "italic" : "normal");
      xmlWriter.WriteAttributeString("font-weight", m_bold ? "bold" : "normal");

      if (m_underline != TextUnderlineValues.None)
      {
        xmlWriter.WriteAttributeString("underline", m_underline.ToString());
      }

      if (m_strike != TextStrikeValues.NoStrike)
      {
        xmlWriter.WriteAttributeString("strike", m_strike.ToString());
      }

      if (m_capital == TextCapsValues.All)
      {
        xmlWriter.WriteAttributeString("capital", "allcaps");
      }
      else if (m_capital == TextCapsValues.Small)
      {
        xmlWriter.WriteAttributeString("capital", "smallcaps");
      }

      var latinFont = GetChild<LatinFont>();
      var complexScriptFont = GetChild<ComplexScriptFont>();
      var eastAsianFont = GetChild<EastAsianFont>();
      var fontReference = GetChild<FontReference>();

      var translator = Parent.GetParent<PresentationConverter>().PropertiesTranslator;

      // the last child must be written at the end, because text-color will override the previous defined values
      var filling = m_children.LastOrDefault(x => (x is SchemeColor) || (x is SolidFill) || (x is GradientFill));

      if (filling is SchemeColor)
      {
        var newChild = new SolidFill();
        newChild.SchemeColor = (SchemeColor)filling.Clone();
        translator.TranslateProperty(Parent.ContentHandler.SchemeColorHandler, newChild, xmlWriter, "color");
      }
      else if (filling is SolidFill)
      {
        translator.TranslateProperty(Parent.ContentHandler.SchemeColorHandler, (SolidFill)filling, xmlWriter, "color");
      }
      else if (filling is GradientFill)
      {
        translator.TranslateProperty(Parent.ContentHandler.SchemeColorHandler, (GradientFill)filling, xmlWriter, "color");
      }

      // Only one font is written, in the order Latin, font reference, complex script, East Asian.
      if (latinFont != null)
      {
        translator.TranslateProperty(latinFont, xmlWriter);
      }
      else if (fontReference != null)
      {
        translator.TranslateProperty(fontReference, xmlWriter);
      }
      else if (complexScriptFont != null)
      {
        translator.TranslateProperty(complexScriptFont, xmlWriter);
      }
      else if (eastAsianFont != null)
      {
        translator.TranslateProperty(eastAsianFont, xmlWriter);
      }

      // Baseline is in thousandths of a percent. 30000 writes superscript, -25000 writes
      // subscript, and anything from -10000 to 10000 writes nothing.
      if (m_baseline < -10000.0)
      {
        xmlWriter.WriteAttributeString("vertAlign", "subscript");
      }
      else if (m_baseline > 10000.0)
      {
        xmlWriter.WriteAttributeString("vertAlign", "superscript");
      }

      if (Spacing != 0)
      {
        // Spacing is in hundredths of a point, so 150 is written as 1.5.
        xmlWriter.WriteAttributeString("letter-spacing", (Spacing / 100.0f).ToString(CultureInfo.InvariantCulture));
      }
    }

    /// <summary>
    /// Sets the size directly, bypassing the text body font scale applied in UpdateFontStyle.
    /// </summary>
    internal void SetFontSize(int value)
    {
      m_fontSize = value;
    }

    public HyperlinkHandler HyperlinkHandler
    {
      get
      {
        return m_hyperlinkHandler;
      }
    }

    public int Baseline
    {
      get
      {
        return m_baseline;
      }
    }

    public bool Bold
    {
      get
      {
        return m_bold;
      }
    }

    public int FontSize
    {
      get
      {
        return m_fontSize;
      }
    }

    public int Spacing
    {
      get
      {
        return m_spacing;
      }
    }

    public TextStrikeValues Strike
    {
      get
      {
        return m_strike;
      }
    }

    public TextUnderlineValues Underline
    {
      get
      {
        return m_underline;
      }
    }
  }
}
