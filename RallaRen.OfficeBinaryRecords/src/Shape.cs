/*
 * Reads a shape record's first 8 bytes as a 32-bit shape id and a 32-bit flag word, whose single
 * bits the Boolean properties test.
 */
using System;
using RallaRen.OfficeBinaryRecords;

namespace RallaRen
{
    /// <summary>
    /// OfficeArtFSP: the shape's id and flags; Instance is the shape type (MSOSPT).
    /// </summary>
    [OfficeRecord(0xF00A)]
    public class Shape : Record
    {
        private uint m_flags;

        public int ShapeId { get; private set; }

        public bool ShapeIsGroup
        {
            get { return (m_flags & 0x0001) != 0; }
        }

        public bool ShapeIsOleObject
        {
            get { return (m_flags & 0x0010) != 0; }
        }

        public bool FlipH
        {
            get { return (m_flags & 0x0040) != 0; }
        }

        public bool FlipV
        {
            get { return (m_flags & 0x0080) != 0; }
        }

        protected internal override void Parse()
        {
            // A body shorter than 8 bytes leaves ShapeId at 0 and every flag false.
            if (Bytes.Length < 8)
                return;
            ShapeId = BitConverter.ToInt32(Bytes, 0);
            m_flags = BitConverter.ToUInt32(Bytes, 4);
        }
    }
}
