using System;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml;
using FromMarker = DocumentFormat.OpenXml.Drawing.Spreadsheet.FromMarker;
using System.Drawing;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace RallaRen
{
  class WorksheetResources : IWorksheetResources
  {
    public WorksheetResources(Worksheet worksheet)
    {
      if (worksheet == null)
      {
        return;
      }

      Columns columns = worksheet.GetFirstChild<Columns>();
      int maxColumnNumberFromDrawings = -1; // -1 => no drawings
      if (worksheet.WorksheetPart.DrawingsPart != null)
      {
        OOXmlUtil.RemoveAlternateContentChoiceAndUseFallback(worksheet.WorksheetPart.DrawingsPart.RootElement);
        // Look at the drawing elements 
        foreach (OpenXmlElement el in worksheet.WorksheetPart.DrawingsPart.WorksheetDrawing.ChildElements)
        {
          FromMarker fromMarker = el.GetFirstChild<FromMarker>();
          string val = fromMarker != null ? fromMarker.ColumnId.InnerText : null;
          int max = -1;
          if (fromMarker != null && !String.IsNullOrEmpty(val) && int.TryParse(val, out max) && max > maxColumnNumberFromDrawings)
          {
            maxColumnNumberFromDrawings = max;
          }

          DocumentFormat.OpenXml.Drawing.Spreadsheet.ToMarker toMarker = el.GetFirstChild<DocumentFormat.OpenXml.Drawing.Spreadsheet.ToMarker>();
          if (toMarker != null)
          {
            val = toMarker.ColumnId.InnerText;
            if (!String.IsNullOrEmpty(val) && int.TryParse(val, out max) && max > maxColumnNumberFromDrawings)
            {
              maxColumnNumberFromDrawings = max;
            }
          }
        }
      }

      ExtractResources(columns, maxColumnNumberFromDrawings + 1);

      MergeCells mergeCells = worksheet.GetFirstChild<MergeCells>();
      ExtractResources(mergeCells);

      SheetData sheetData = worksheet.GetFirstChild<SheetData>();
      ExtractResources(sheetData);

      SheetDimension sheetDimension = worksheet.GetFirstChild<SheetDimension>();
      ExtractResources(sheetDimension);

      // See if we need to update the column number based on drawings found
      ColumnNumber = Math.Max(maxColumnNumberFromDrawings, ColumnNumber);

      SheetFormatProperties propSheet = worksheet.GetFirstChild<SheetFormatProperties>();
      if (propSheet != null && propSheet.DefaultRowHeight != null)
      {
        m_defaultRowHeight = float.Parse(propSheet.DefaultRowHeight.ToString(), CultureInfo.InvariantCulture) * 1.3333334f;
      }

      SetId(worksheet);
    }

    private void SetId(Worksheet worksheet)
    {
      string uri = worksheet.WorksheetPart.Uri.OriginalString;
      if (!string.IsNullOrEmpty(uri))
      {
        string sheetId = XlsXUtil.GetSheetIdFromUri(uri);
        if (!string.IsNullOrEmpty(sheetId))
          m_id = sheetId;
      }
    }

    protected override void ExtractResources(Columns columns, int maxCols = -1)
    {
      if (columns == null)
      {
        return;
      }

      foreach (OpenXmlElement element in columns)
      {
        Column column = (Column)element;
        for (uint index = column.Min; index <= column.Max; index++)
        {
          double width = column.Width != null ? (256.0f * column.Width.Value + Math.Floor(17.27395439147949f)) / 256f * 7.41f : 64.78f;
          m_customColumnWidth.Add((int)index, IsHidden(column) ? 0d : width);
        }
      }

      // If we have drawings outside the defined columns, push their width to a standard 
      int max = m_customColumnWidth.Max(k => k.Key);
      if (maxCols > 0 && maxCols > max)
      {
        for (int i = max + 1; i <= maxCols; i++)
        {
          m_customColumnWidth.Add(i, 64.78f);  // explicitly hard-code to 64.78 as the default column width
        }
      }
    }

    private bool IsHidden(Column column)
    {
      return column != null && column.Hidden != null && column.Hidden.HasValue && column.Hidden.Value;
    }

    protected override void ExtractResources(SheetDimension sheetDimension)
    {
      if (sheetDimension == null)
      {
        return;
      }

      m_sheetDimension = IWorksheetResources.ParseCellRange(sheetDimension.Reference);
    }

    protected override void ExtractResources(MergeCells mergeCells)
    {
      if (mergeCells == null)
      {
        return;
      }

      foreach (OpenXmlElement element in mergeCells)
      {
        var range = IWorksheetResources.ParseCellRange(((MergeCell)element).Reference);
        m_mergedCells.Add(new Rectangle(range.X, range.Y, range.Width+1, range.Height+1));
      }
    }

    protected override void ExtractResources(SheetData sheetData)
    {
      if (sheetData == null)
      {
        return;
      }

      var rows = sheetData.Elements<Row>();
      if (rows == null)
      {
        return;
      }

      foreach (Row row in rows)
      {
        // We can have an implicit height set on the row
        if (row.Height != null || IsHidden(row))
        {
          m_customRowHeight.Add((int)row.RowIndex.Value, IsHidden(row) ? 0d : row.Height.Value * 1.3333333730697632); // Convert in Layout units from DXA
        }
      }
    }

    protected bool IsHidden(Row row)
    {
      // "0" means not hidden
      return row != null && row.Hidden != null && row.Hidden.HasValue && row.Hidden.Value;
    }
  }
}
