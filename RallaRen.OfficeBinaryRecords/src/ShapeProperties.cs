using System;
using System.Collections.Generic;
using RallaRen.OfficeBinaryRecords;

namespace RallaRen
{
    /// <summary>
    /// OfficeArtFOPT and its secondary and tertiary forms: Instance properties of 6 bytes each,
    /// then the complex data of the complex ones in the same order.
    /// </summary>
    [OfficeRecord(0xF00B, 0xF121, 0xF122)]
    public class ShapeProperties : Record
    {
        private readonly List<ShapeProperty> m_properties = new List<ShapeProperty>();

        public List<ShapeProperty> Properties
        {
            get { return m_properties; }
        }

        protected internal override void Parse()
        {
            int count = Math.Min(Instance, Bytes.Length / 6);
            int complexOffset = count * 6;
            for (int i = 0; i < count; i++)
            {
                ushort opid = BitConverter.ToUInt16(Bytes, i * 6);
                ShapeProperty property = new ShapeProperty();
                property.pid = (ShapePropertyId)(opid & 0x3FFF);
                property.fBid = (opid & 0x4000) != 0;
                property.fComplex = (opid & 0x8000) != 0;
                property.op = BitConverter.ToUInt32(Bytes, i * 6 + 2);
                if (property.fComplex)
                {
                    // op is the length of the complex data; a table cut short keeps what is there.
                    int length = (int)Math.Min(property.op, (uint)Math.Max(0, Bytes.Length - complexOffset));
                    property.opComplex = new byte[length];
                    Array.Copy(Bytes, complexOffset, property.opComplex, 0, length);
                    complexOffset += length;
                }
                m_properties.Add(property);
            }
        }
    }

    /// <summary>
    /// One shape property (OfficeArtFOPTE): its id, its value, and the complex data when the
    /// value is a length.
    /// </summary>
    public class ShapeProperty
    {
        public ShapePropertyId pid;
        public bool fBid;
        public bool fComplex;
        public uint op;
        public byte[] opComplex;
    }
}
