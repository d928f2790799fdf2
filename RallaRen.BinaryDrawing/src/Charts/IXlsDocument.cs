using System.Collections.Generic;

namespace RallaRen
{
    /// <summary>
    /// The workbook a chart belongs to: it names the sheets that chart formulas point at and keeps
    /// the cells that charts refer to. Implemented by the XLS converter's document and by the
    /// minimal document that hosts an embedded chart.
    /// </summary>
    public interface IXlsDocument
    {
        /// <summary>Sheet name (or "First:Last") of an XTI index of the EXTERNSHEET record.</summary>
        string GetITXIString(ushort index);

        void AddCellToReference(string sheetName, ChartCellReference cell);

        /// <summary>The kept cell at a 1-based row and a 0-based column, or null.</summary>
        ChartCellReference GetCellFromReference(string sheetName, ushort rowIndex, ushort colIndex);

        List<ChartCellReference> GetCellsFromReference(CellReference cellReference);

        SST DocumentSST { get; }

        List<FONT> DocumentFontList { get; }
    }
}
