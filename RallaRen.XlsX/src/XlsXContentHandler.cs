using RallaRen.LayoutEngine;
using RallaRen.OpenXmlDrawing;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Drawing;
using System.Xml;

namespace RallaRen
{
  class XlsXContentHandler : XlsXObjectConverter, IHostDocumentContentHandler
  {
    private XlsXResources m_resources;

    public XlsXContentHandler(OpenXmlElement element, XlsXResources xlsxResources)
      : base(element)
    {
      m_resources = xlsxResources;
      HyperlinkHandler = new XlsxHyperlinkHandler(m_resources.WorkbookResources.HyperlinkResources);
    }

    public override void Convert()
    {
    }

    public override void Write(XmlWriter xmlWriter)
    {
    }

    public override XlsXResources GetResources()
    {
      return m_resources;
    }

    public void WriteHostDocumentContent(OpenXmlElement hostDocumentElement, XmlWriter pen, RectangleF bBox)
    {
      if (hostDocumentElement.LocalName == "txBody")
      {
        var converter = new TextBodyConverter(hostDocumentElement);
        converter.Convert();
        converter.Parent = this;
        var layoutArea = new LayoutArea(bBox.X, bBox.Y, bBox.Width, bBox.Height, 0);
        converter.LayoutArea = layoutArea;
        converter.Write(pen);
      }
    }
    public ISchemeColorHandler SchemeColorHandler
    {
      get { return m_resources.WorkbookResources.SchemeColorHandler; }
    }
    public bool UseNewGroupingLogic
    {
      get
      {
        return true;
      }
    }
    public MainDocumentPart GetDocumentPart()
    {
      return null;
    }
    public HyperlinkHandler HyperlinkHandler { get; set; }
    public XlsXResources Resources { get { return m_resources; } }
    public static bool IsSheetData(OpenXmlElement element)
    {
      if (element.GetType().Equals(typeof(SheetData)))
        return true;
      return false;
    }
    public static bool IsTextBody(OpenXmlElement element)
    {
      if (element.GetType().Equals(typeof(DocumentFormat.OpenXml.Drawing.Spreadsheet.TextBody)))
        return true;
      return false;
    }
    public static bool IsPicture(OpenXmlElement element)
    {
      if (element.GetType().Equals(typeof(DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture)))
        return true;
      return false;
    }
    public static bool IsShape(OpenXmlElement element)
    {
      if (element.GetType().Equals(typeof(DocumentFormat.OpenXml.Drawing.Spreadsheet.Shape)))
        return true;
      return false;
    }
    public static bool IsGroupShape(OpenXmlElement element)
    {
      if (element.GetType().Equals(typeof(DocumentFormat.OpenXml.Drawing.Spreadsheet.GroupShape)))
        return true;
      return false;
    }

    public HostDocumentContentType DocumentType
    {
      get
      {
        return HostDocumentContentType.XlsX;
      }
    }

    public IDocumentResourceHandler ResourcesHandler
    {
      get
      {
        return m_resources;
      }
    }
  }
}
