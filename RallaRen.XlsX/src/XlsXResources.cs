using RallaRen.LayoutEngine;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace RallaRen
{
  /// <summary>
  /// Holds workbook and worksheet resources; either may stay null, depending on which constructor
  /// or ExtractResources overload filled it.
  /// </summary>
  class XlsXResources : IXlsXResources, IDocumentResourceHandler
  {
    private WorksheetResources worksheetResources;
    private WorkbookResources workbookResources;
    
    public XlsXResources()
    {
    }
    
    public XlsXResources(WorkbookPart workbookPart)
    {
      workbookResources = new WorkbookResources(workbookPart);
    }

    public XlsXResources(WorksheetPart worksheetPart)
    {
      worksheetResources = new WorksheetResources(worksheetPart.Worksheet);
    }

    public XlsXResources(WorkbookPart workbookPart, WorksheetPart worksheetPart)
    {
      workbookResources = new WorkbookResources(workbookPart);
      worksheetResources = new WorksheetResources(worksheetPart.Worksheet);
    }

    /// <summary>
    /// Argument order is worksheet first, unlike the part-based overloads.
    /// </summary>
    public XlsXResources(WorksheetResources worksheetResources, WorkbookResources workbookResources)
    {
      this.workbookResources = workbookResources;
      this.worksheetResources = worksheetResources;
    }

    public void ExtractResources(WorkbookPart workbookPart, WorksheetPart worksheetPart)
    {
      workbookResources = new WorkbookResources(workbookPart);
      worksheetResources = new WorksheetResources(worksheetPart.Worksheet);
    }

    /// <summary>
    /// Single-part overloads replace only their own resources and keep the other kind from before.
    /// </summary>
    public void ExtractResources(WorkbookPart workbookPart)
    {
      workbookResources = new WorkbookResources(workbookPart);
    }

    public void ExtractResources(WorksheetPart worksheetPart)
    {
      worksheetResources = new WorksheetResources(worksheetPart.Worksheet);
    }

    /// <summary>
    /// Null until a constructor or ExtractResources supplies the matching part.
    /// </summary>
    public IWorksheetResources WorksheetResources { get { return worksheetResources; } }
    public IWorkbookResources WorkbookResources { get { return workbookResources; } }
    public void AddHyperlink(string hyperlinkKey)
    {
    }
  }
}
