/*
 * Splits packed shade entries into a color list and a position list of equal length, one pair per
 * entry.
 */
using System.Collections.Generic;
using System.Drawing;

namespace RallaRen
{
     public class ShadeColor
    {
        private List<Point> m_positions = new List<Point>();
        private List<RGBColor> m_colors = new List<RGBColor>();

        /// <summary>
        /// This function builds shadecolor class
        /// </summary>
        /// <param name="values">shade colors cub and pos</param>
        /// <param name="elemSize">elemSize</param>
        public ShadeColor(long[] values, ushort elemSize)
        {
            // Null or odd-length input leaves both lists empty.
            if (values != null && values.Length % 2 == 0)
            {
                long halfMask = uint.MaxValue;
                int coordinateMask = 0xFFFF;
                int halfShift = 32;
                int coordinateShift = 16;
                // Elements under 8 bytes pack a 16-bit color and a 16-bit point with 8-bit
                // coordinates; larger ones use 32 and 16 bits.
                if (elemSize < 8)
                {
                    halfMask = ushort.MaxValue;
                    coordinateMask = 0xFF;
                    halfShift = 16;
                    coordinateShift = 8;
                }
                // Every element is decoded, giving one color and one position each.
                for (int index = 0; index < values.Length; index++)
                {
                    long val = values[index];
                    uint fillColor = 0;
                    fillColor = (uint)(val & halfMask);
                    m_colors.Add(new RGBColor(fillColor));
                    {
                        // For example, with elemSize 8, val 0x0003000200FF0000 gives color
                        // 0x00FF0000 and point 0x00030002. That is x 2 and y 3 before both are
                        // divided by OfficeBinaryUtil.EmuToPx.
                        int pointVal = (int)((val >> halfShift) & halfMask);
                        int x = pointVal & coordinateMask;
                        int y = (pointVal >> coordinateShift) & coordinateMask;
                        x /= OfficeBinaryUtil.EmuToPx;
                        y /= OfficeBinaryUtil.EmuToPx;
                        m_positions.Add(new Point(x, y));
                    }
                }
            }
        }

        public List<Point> Positions
        {
            get
            {
                return m_positions;
            }
        }

        public List<RGBColor> Colors
        {
            get
            {
                return m_colors;
            }
        }
    }
}
