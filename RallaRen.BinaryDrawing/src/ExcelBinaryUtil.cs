using System;
using System.Text;

namespace RallaRen
{
    class ExcelBinaryUtil
    {
        /// <summary>
        /// Function to get the shape anchor information from shape container.
        /// </summary>
        /// <param name="shapeContainer"></param>
        /// <returns></returns>
        public static IShapeAnchor GetShapeAnchor(ShapeContainer shapeContainer, IHostInfo hostInfo)
        {
            // Excel shapes take their anchor only from the host; without one, the call is
            // unsupported.
            if (hostInfo != null)
            {
                if (hostInfo.ShapeAnchor != null)
                {
                    return hostInfo.ShapeAnchor;
                }
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// Function to get the color as string as rgb(red,green,blue);
        /// For excel without info about host color table.
        /// </summary>
        /// <param name="color">Uint color value to be converted.</param>
        /// <returns></returns>
        public static string GetRgbColor(uint color)
        {
            byte[] colorInBytes = BitConverter.GetBytes(color);
            // Only values whose high byte is 0 are plain RGB; any other flagged colour gives an
            // empty string.
            if (colorInBytes[3] == 0)
            {
                RgbColor rgbColor = new RgbColor(color, true);
                return rgbColor.GetRgbSixDigit;
            }
            Logger.Debug("This kind of color is not implemented yet!");
            return String.Empty;
        }

        /// <summary>
        /// Function to get the color as string as rgb(red,green,blue);
        /// using host color table.
        /// </summary>
        /// <param name="color">Uint color value to be converted.</param>
        /// <returns></returns>
        public static string GetRgbColor(uint color, IHostInfo hostInfo)
        {
            if (hostInfo == null)
            {
                return GetRgbColor(color);
            }
            if (hostInfo.ShapeColor == null)
            {
                return GetRgbColor(color);
            }
            // Values up to 0xFFFFFF are resolved through the host colour table.
            if (color <= 0xFFFFFF)
            {
                return hostInfo.ShapeColor.GetShapeColor(color);
            }
            else
            {
                byte[] temp = BitConverter.GetBytes(color);
                // Passes only when the high byte has no bits other than 0x10. The index must then
                // sit in the low byte alone.
                if ((temp[3] & 0x10) == temp[3])
                {
                    if (temp[2] != 0 || temp[1] != 0)
                    {
                        return String.Empty;
                    }
                    return getMapping(temp[0]);
                }
                else
                {
                    return "";
                }
            }
        }
        public static string getMapping(byte red)
        {
            // Indices 0 to 17 map to fixed colours; anything else gives an empty string.
            switch (red)
            {
                case 0: return "C0C0C0";
                case 1: return "000000";
                case 2: return "C0C0C0";
                case 3: return "0000FF";
                case 4: return "FFFFFF";
                case 5: return "FFFFFF";
                case 6: return "0000FF";
                case 7: return "FFFFFF";
                case 8: return "C0C0C0";
                case 9: return "000000";
                case 10: return "C0C0C0";
                case 11: return "C0C0C0";
                case 12: return "E0E0E0";
                case 13: return "FFFFCC";
                case 14: return "000000";
                case 15: return "000000";
                case 16: return "C0C0C0";
                case 17: return "FFFFFF";
                default: return String.Empty;
            }

        }
    }
}
