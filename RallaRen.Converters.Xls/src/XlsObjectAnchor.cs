using System;
using System.Collections.Generic;

namespace RallaRen
{
    /// <summary>
    /// Where a drawing stands. A client anchor (OfficeArtClientAnchorSheet, [MS-XLS] 2.5.193) gives
    /// its cells (ColL, RwT, ColR, RwB) and offsets, turned into pixels with the sheet's column
    /// widths and row heights; a child anchor or a group's rectangle gives coordinates in its
    /// group's space, and its cells stay -1 (unknown).
    /// </summary>
    internal class XlsObjectAnchor
    {
        public XlsObjectAnchor(ClientAnchorRecord record, Dictionary<int, float> colWidths, Dictionary<int, float> rowHeights)
        {
            ColL = record.Bytes.Length >= 18 ? BitConverter.ToUInt16(record.Bytes, 2) : -1;
            if (ColL == -1)
            {
                ColR = RwT = RwB = -1;
                return;
            }
            RwT = BitConverter.ToUInt16(record.Bytes, 6);
            ColR = BitConverter.ToUInt16(record.Bytes, 10);
            RwB = BitConverter.ToUInt16(record.Bytes, 14);
            // dx is in 1/1024 of the column's width, dy in 1/256 of the row's height.
            Left = Offset(colWidths, ColL, XlsDocument.DEFAULT_COLUMN_WIDTH) + BitConverter.ToUInt16(record.Bytes, 4) / 1024f * Size(colWidths, ColL, XlsDocument.DEFAULT_COLUMN_WIDTH);
            Top = Offset(rowHeights, RwT, XlsDocument.DEFAULT_ROW_HEIGHT) + BitConverter.ToUInt16(record.Bytes, 8) / 256f * Size(rowHeights, RwT, XlsDocument.DEFAULT_ROW_HEIGHT);
            Right = Offset(colWidths, ColR, XlsDocument.DEFAULT_COLUMN_WIDTH) + BitConverter.ToUInt16(record.Bytes, 12) / 1024f * Size(colWidths, ColR, XlsDocument.DEFAULT_COLUMN_WIDTH);
            Bottom = Offset(rowHeights, RwB, XlsDocument.DEFAULT_ROW_HEIGHT) + BitConverter.ToUInt16(record.Bytes, 16) / 256f * Size(rowHeights, RwB, XlsDocument.DEFAULT_ROW_HEIGHT);
        }

        public XlsObjectAnchor(ChildAnchorRecord record, Dictionary<int, float> colWidths, Dictionary<int, float> rowHeights)
            : this(record.Left, record.Top, record.Right, record.Bottom)
        {
        }

        public XlsObjectAnchor(GroupShapeRecord record, Dictionary<int, float> colWidths, Dictionary<int, float> rowHeights)
            : this(record.Left, record.Top, record.Right, record.Bottom)
        {
        }

        private XlsObjectAnchor(float left, float top, float right, float bottom)
        {
            ColL = ColR = RwT = RwB = -1;
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int ColL { get; set; }
        public int ColR { get; set; }
        public int RwT { get; set; }
        public int RwB { get; set; }

        public float Left { get; private set; }
        public float Top { get; private set; }
        public float Right { get; private set; }
        public float Bottom { get; private set; }

        private static float Size(Dictionary<int, float> sizes, int index, float defaultSize)
        {
            float size;
            return sizes.TryGetValue(index, out size) ? size : defaultSize;
        }

        /// <summary>The sum of the sizes of the columns (rows) before index.</summary>
        private static float Offset(Dictionary<int, float> sizes, int index, float defaultSize)
        {
            float offset = 0;
            for (int i = 0; i < index; i++)
                offset += Size(sizes, i, defaultSize);
            return offset;
        }
    }

    /// <summary>
    /// A drawing's rectangle on the sheet in pixels: a child's group coordinates are mapped into
    /// the rectangle of its group.
    /// </summary>
    internal class PlaceHolder
    {
        public float X { get; private set; }
        public float Y { get; private set; }
        public float Width { get; private set; }
        public float Height { get; private set; }

        public static PlaceHolder GetPlaceHolder(IXlsDrawingObject drawingObject)
        {
            XlsObjectAnchor anchor = drawingObject.Anchor;
            PlaceHolder result = new PlaceHolder
            {
                X = anchor.Left,
                Y = anchor.Top,
                Width = anchor.Right - anchor.Left,
                Height = anchor.Bottom - anchor.Top
            };
            GroupObject group = drawingObject.Parent as GroupObject;
            if (group == null || group.Anchor == null || group.CoordinateSystem == null || anchor.ColL != -1)
                return result;
            PlaceHolder outer = GetPlaceHolder(group);
            XlsObjectAnchor space = group.CoordinateSystem;
            float scaleX = space.Right != space.Left ? outer.Width / (space.Right - space.Left) : 1;
            float scaleY = space.Bottom != space.Top ? outer.Height / (space.Bottom - space.Top) : 1;
            result.X = outer.X + (anchor.Left - space.Left) * scaleX;
            result.Y = outer.Y + (anchor.Top - space.Top) * scaleY;
            result.Width *= scaleX;
            result.Height *= scaleY;
            return result;
        }
    }

    /// <summary>
    /// The cells of a sheet by row and column.
    /// </summary>
    internal class CellsMap : Dictionary<int, Dictionary<int, XlsCell>>
    {
    }
}
