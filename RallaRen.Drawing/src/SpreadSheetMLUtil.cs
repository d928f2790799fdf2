/*
 * Converts a spreadsheet drawing anchor marker into pixel coordinates by summing the sizes of all
 * preceding columns or rows and adding the marker's EMU offset converted to pixels.
 */
using DocumentFormat.OpenXml.Vml.Spreadsheet;
using DocumentFormat.OpenXml.Vml;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;

namespace RallaRen
{
    class SpreadSheetMLUtil
    {
        /// <summary>
        /// Columns with an entry in CustomColumnWidth use it and the rest use DefaultColumnWidth;
        /// for column 2 this sums columns 0 and 1. Unparsable id or offset text counts as 0.
        /// </summary>
        public static float GetXPosition(IXlsXResources resources, DocumentFormat.OpenXml.Drawing.Spreadsheet.MarkerType marker)
        {
            int columnId = 0;
            int.TryParse(marker.ColumnId.Text, out columnId);

            int columnOffsetEMU = 0;
            int.TryParse(marker.ColumnOffset.Text, out columnOffsetEMU);

            float xPosition = 0;

            for (int i = 0; i < columnId; i++)
            {
                if (resources.WorksheetResources.CustomColumnWidth.ContainsKey(i))
                {
                    xPosition += (float)resources.WorksheetResources.CustomColumnWidth[i];
                }
                else
                {
                    xPosition += (float)resources.WorksheetResources.DefaultColumnWidth;
                }
            }

            // The offset is in EMUs within the anchored cell and is converted to pixels before
            // being added.
            xPosition += (float)DrawingUtil.EMUToPixel(columnOffsetEMU);

            return xPosition;
        }

        /// <summary>
        /// Same scheme for rows, using CustomRowHeight and DefaultRowHeight.
        /// </summary>
        public static float GetYPosition(IXlsXResources resources, DocumentFormat.OpenXml.Drawing.Spreadsheet.MarkerType marker)
        {
            int rowId = 0;
            int.TryParse(marker.RowId.Text, out rowId);

            int rowOffsetEMU = 0;
            int.TryParse(marker.RowOffset.Text, out rowOffsetEMU);

            float yPosition = 0;

            for (int i = 0; i < rowId; i++)
            {
                if (resources.WorksheetResources.CustomRowHeight.ContainsKey(i))
                {
                    yPosition += (float)resources.WorksheetResources.CustomRowHeight[i];
                }
                else
                {
                    yPosition += resources.WorksheetResources.DefaultRowHeight;
                }
            }

            yPosition += (float)DrawingUtil.EMUToPixel(rowOffsetEMU);

            return yPosition;
        }
    }
}
