namespace RallaRen
{
    /// <summary>
    /// A color stored red byte first (OfficeArtCOLORREF, and the LongRGB of a workbook palette):
    /// 0xAABBGGRR read as a little-endian value.
    /// </summary>
    public class RGBColor
    {
        private readonly uint m_value;

        public RGBColor(uint colorValue)
        {
            m_value = colorValue;
        }

        public byte RedByte
        {
            get { return (byte)m_value; }
        }

        public byte GreenByte
        {
            get { return (byte)(m_value >> 8); }
        }

        public byte BlueByte
        {
            get { return (byte)(m_value >> 16); }
        }

        /// <summary>"RRGGBB".</summary>
        public string HexCode6Digits
        {
            get { return RedByte.ToString("X2") + GreenByte.ToString("X2") + BlueByte.ToString("X2"); }
        }

        /// <summary>"AARRGGBB", the fourth byte first.</summary>
        public string HexCode8Digits
        {
            get { return ((byte)(m_value >> 24)).ToString("X2") + HexCode6Digits; }
        }
    }
}
