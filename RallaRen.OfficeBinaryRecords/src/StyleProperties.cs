namespace RallaRen
{
    /// <summary>
    /// Fill Style Boolean Properties ([MS-ODRAW] 2.3.7.43): each flag with the bit telling
    /// whether it is set at all.
    /// </summary>
    public class FillStyleProperties
    {
        public bool FFilled { get; private set; }
        public bool UseFFilled { get; private set; }

        public void ExtractProperties(uint op)
        {
            FFilled = BitmaskParser.GetAsBool((int)op, 0x00000010);
            UseFFilled = BitmaskParser.GetAsBool((int)op, 0x00100000);
        }
    }

    /// <summary>
    /// Line Style Boolean Properties ([MS-ODRAW] 2.3.8.41).
    /// </summary>
    public class LineStyleProperties
    {
        public bool FLine { get; private set; }
        public bool UsedFLine { get; private set; }

        public void ExtractProperties(uint op)
        {
            FLine = BitmaskParser.GetAsBool((int)op, 0x00000008);
            UsedFLine = BitmaskParser.GetAsBool((int)op, 0x00080000);
        }
    }

    /// <summary>
    /// Reads bit fields out of flag words.
    /// </summary>
    public static class BitmaskParser
    {
        public static bool GetAsBool(int value, int mask)
        {
            return (value & mask) != 0;
        }

        /// <summary>
        /// The masked bits, shifted down to start at bit 0.
        /// </summary>
        public static int GetAsInt(int value, int mask)
        {
            int result = value & mask;
            for (int bits = mask; bits != 0 && (bits & 1) == 0; bits >>= 1)
                result >>= 1;
            return result;
        }
    }
}
