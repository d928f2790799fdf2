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

        /// <summary>From hex digits "RRGGBB", with or without a leading '#'.</summary>
        public RGBColor(string hexCode)
        {
            uint rgb = System.Convert.ToUInt32(hexCode.TrimStart('#'), 16);
            m_value = (rgb >> 16 & 0xFF) | (rgb & 0xFF00) | (rgb & 0xFF) << 16;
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
