using System;
using RallaRen.OfficeBinaryRecords;

namespace RallaRen
{
    /// <summary>
    /// A rectangle of four 32-bit values: left, top, right, bottom.
    /// </summary>
    public abstract class RectangleRecord : Record
    {
        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Right { get; private set; }
        public int Bottom { get; private set; }

        protected internal override void Parse()
        {
            if (Bytes.Length < 16)
                return;
            Left = BitConverter.ToInt32(Bytes, 0);
            Top = BitConverter.ToInt32(Bytes, 4);
            Right = BitConverter.ToInt32(Bytes, 8);
            Bottom = BitConverter.ToInt32(Bytes, 12);
        }
    }

    /// <summary>OfficeArtFSPGR: the coordinate system of a group's children.</summary>
    [OfficeRecord(0xF009)]
    public class GroupShapeRecord : RectangleRecord
    {
    }

    /// <summary>OfficeArtChildAnchor: a shape's place inside its group.</summary>
    [OfficeRecord(0xF00F)]
    public class ChildAnchorRecord : RectangleRecord
    {
    }

    /// <summary>
    /// OfficeArtClientAnchor: a top-level shape's place, in the host's own layout (Bytes).
    /// </summary>
    [OfficeRecord(0xF010)]
    public class ClientAnchorRecord : Record
    {
    }

    /// <summary>
    /// OfficeArtClientTextbox: the host's text of a shape; a container of host records in a
    /// presentation, a text id in Bytes elsewhere.
    /// </summary>
    [OfficeRecord(0xF00D)]
    public class ClientTextBoxRecord : Record
    {
    }

    /// <summary>
    /// OfficeArtClientData: the host's data of a shape. Its body is kept as Bytes; a
    /// presentation reads the records inside with ExtractChildren.
    /// </summary>
    [OfficeRecord(0xF011)]
    public class ClientDataRecord : Record
    {
        protected internal override bool KeepsBody
        {
            get { return true; }
        }

        public void ExtractChildren()
        {
            OfficeRecordManager.ParseChildren(this, Bytes, 0);
        }
    }
}
