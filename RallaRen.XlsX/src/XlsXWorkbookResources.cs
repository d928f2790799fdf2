using System.Collections.Generic;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Fonts = DocumentFormat.OpenXml.Spreadsheet.Fonts;

namespace RallaRen
{
  public class XlsxSchemeColorHandler : ISchemeColorHandler
  {
    private ColorScheme colorScheme;
    public XlsxSchemeColorHandler(ColorScheme colorScheme)
    {
      this.colorScheme = colorScheme;
    }

    public Color2Type GetColor(SchemeColorValues color)
    {
      switch (color)
      {
        case SchemeColorValues.Accent1:
          return colorScheme.Accent1Color;
        case SchemeColorValues.Accent2:
          return colorScheme.Accent2Color;
        case SchemeColorValues.Accent3:
          return colorScheme.Accent3Color;
        case SchemeColorValues.Accent4:
          return colorScheme.Accent4Color;
        case SchemeColorValues.Accent5:
          return colorScheme.Accent5Color;
        case SchemeColorValues.Accent6:
          return colorScheme.Accent6Color;
        case SchemeColorValues.Dark1:
        case SchemeColorValues.Text1:
          return colorScheme.Dark1Color;
        case SchemeColorValues.Dark2:
        case SchemeColorValues.Text2:
          return colorScheme.Dark2Color;
        case SchemeColorValues.Light1:
        case SchemeColorValues.Background1:
          return colorScheme.Light1Color;
        case SchemeColorValues.Light2:
        case SchemeColorValues.Background2:
          return colorScheme.Light2Color;
        case SchemeColorValues.FollowedHyperlink:
          return colorScheme.FollowedHyperlinkColor;
        case SchemeColorValues.Hyperlink:
          return colorScheme.Hyperlink;
        default:
          return null;
      }
    }
  }

  public class WorkbookResources : IWorkbookResources
  {
    public WorkbookResources(WorkbookPart workbookPart)
    {
      m_hyperlinkResources = new Dictionary<string, string>();

      if (workbookPart == null)
      {
        return;
      }

      if (workbookPart.SharedStringTablePart != null)
      {
        ExtractResources(workbookPart.SharedStringTablePart);
      }

      if (workbookPart.WorkbookStylesPart != null)
      {
        ExtractResources(workbookPart.WorkbookStylesPart.Stylesheet);
      }

      if (workbookPart.ThemePart != null)
      {
        ExtractResources(workbookPart.ThemePart);
      }

      if (workbookPart.Workbook.DefinedNames != null)
      {
        ExtractResources(workbookPart.Workbook.DefinedNames);
      }
    }

    private Dictionary<string, string> m_hyperlinkResources;
    private void ExtractResources(DefinedNames definedNames)
    {
      foreach (OpenXmlElement child in definedNames)
      {
        var defName = (DocumentFormat.OpenXml.Spreadsheet.DefinedName) child;
        if (IsValidValue(defName))
        {
          DefinedNames.Add(defName.Name, defName.Text);
        }
      }
    }

    private bool IsValidValue(DocumentFormat.OpenXml.Spreadsheet.DefinedName defName)
    {
      return !string.IsNullOrEmpty(defName.Name) && !string.IsNullOrEmpty(defName.Text)
                                                 && !DefinedNames.ContainsKey(defName.Name);


    }

    protected override void ExtractResources(SharedStringTablePart sharedStringTablePart)
    {
      if (sharedStringTablePart == null)
      {
        return;
      }

      foreach (SharedStringItem item in sharedStringTablePart.SharedStringTable)
      {
        m_sharedString.Add(item);
      }
    }

    protected override void ExtractResources(Stylesheet stylesheet)
    {
      if (stylesheet == null)
      {
        return;
      }

      Borders borders = stylesheet.Borders;
      if (borders != null)
      {
        foreach (OpenXmlElement item in borders)
        {
          Border border = (Border)item;
          m_borderList.Add(border);
        }
      }
      CellFormats cellFormats = stylesheet.CellFormats;
      if (cellFormats != null)
      {
        foreach (OpenXmlElement item in cellFormats)
        {
          CellFormat cellFormat = (CellFormat)item;
          m_cellFormatList.Add(cellFormat);
        }
      }
      CellStyles cellStyles = stylesheet.CellStyles;
      if (cellStyles != null)
      {
        foreach (OpenXmlElement item in cellStyles)
        {
          CellStyle cellStyle = (CellStyle)item;
          m_cellStyleList.Add(cellStyle);
        }
      }
      Fonts fonts = stylesheet.Fonts;
      if (fonts != null)
      {
        foreach (OpenXmlElement item in fonts)
        {
          DocumentFormat.OpenXml.Spreadsheet.Font fnt = (DocumentFormat.OpenXml.Spreadsheet.Font)item;
          m_fontList.Add(fnt);
        }
      }
      Fills fills = stylesheet.Fills;
      if (fills != null)
      {
        foreach (OpenXmlElement item in fills)
        {
          DocumentFormat.OpenXml.Spreadsheet.Fill fill = (DocumentFormat.OpenXml.Spreadsheet.Fill)item;
          m_fillList.Add(fill);
        }
      }
      NumberingFormats numFmts = stylesheet.NumberingFormats;
      if (numFmts != null)
      {
        foreach (OpenXmlElement item in numFmts)
        {
          NumberingFormat numFmt = (NumberingFormat)item;
          m_numberFormatList.Add(numFmt);
        }
      }
      CellStyleFormats cellStyleFormats = stylesheet.CellStyleFormats;
      if (cellStyleFormats != null)
      {
        foreach (OpenXmlElement item in cellStyleFormats)
        {
          CellFormat cellFormat = (CellFormat)item;
          m_cellFormatStyleList.Add(cellFormat);
        }
      }
    }

    protected override void ExtractResources(ThemePart themePart)
    {
      ColorScheme colorScheme = themePart.Theme.ThemeElements.ColorScheme;
       
      schemeColorHandler = new SchemeColorHandler(colorScheme);
      OpenXmlElement colorElement = colorScheme;
      foreach (OpenXmlElement item in colorElement.ChildElements)
      {
        m_themeColorList.Add((Color2Type)item);
      }
    }

    public override ISchemeColorHandler SchemeColorHandler
    {
      get { return schemeColorHandler; }
    }

    protected SchemeColorHandler schemeColorHandler;
  }
}
