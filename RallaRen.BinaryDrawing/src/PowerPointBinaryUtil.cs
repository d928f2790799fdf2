using RallaRen;
namespace RallaRen {
    internal class PowerPointBinaryUtil
    {
        public static int MasterCoordinates = 576;
        public const int PIXEL_PER_INCH = 96;
        public const int POINTS_PER_INCH = 72;
        public const int EMU_PER_INCH = 914400;
        public const int EMU_PER_PIXEL = 9525;
        public const int EMU_PER_POINTS = 12700;

        /// <summary>
        /// Gets the shape anchor of the given shape from the client anchor record.
        /// </summary>
        /// <param name="shapeContainer">The current shape container.</param>
        /// <returns>PowerPoint shape anchor.</returns>
        public static IShapeAnchor GetShapeAnchor(ShapeContainer shapeContainer, IHostInfo hostInfo)
        {
            // An anchor supplied by the host takes precedence over the client anchor record.
            if (hostInfo.ShapeAnchor != null) { return hostInfo.ShapeAnchor; }

            ClientAnchorRecord clientAnchorRecord = shapeContainer.GetChild<ClientAnchorRecord>();
            // A missing client anchor gives an all-zero anchor.
            if (clientAnchorRecord == null) { return new ShapeAnchor(); }

            ShapeAnchor retValue = new ShapeAnchor()
            {
                Top = ((float)System.BitConverter.ToInt16(clientAnchorRecord.Bytes, 0) / MasterCoordinates * PIXEL_PER_INCH),
                Left = ((float)System.BitConverter.ToInt16(clientAnchorRecord.Bytes, 2) / MasterCoordinates * PIXEL_PER_INCH),
                Right = ((float)System.BitConverter.ToInt16(clientAnchorRecord.Bytes, 4) / MasterCoordinates * PIXEL_PER_INCH),
                Bottom = ((float)System.BitConverter.ToInt16(clientAnchorRecord.Bytes, 6) / MasterCoordinates * PIXEL_PER_INCH)
            };

            return retValue;
        }

        /// <summary>
        /// Gets a string of the rgb color in PowerPoint.
        /// </summary>
        /// <param name="color">The color value.</param>
        /// <returns>A string of the rgb color.</returns>
        public static string GetRgbColor(uint color)
        {
            byte[] bytes = System.BitConverter.GetBytes(color);
            // Only colours whose high byte is zero are converted; any other high byte gives an
            // empty string.
            if (bytes[3] == 0)
            {
                RgbColor rgbColor = new RgbColor(color, true);
                return rgbColor.GetRgbSixDigit;

            }
            else
            {
                Logger.Debug("This kind of color is not implemented yet!");
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets a string of the rgb color, returned by the correct method.
        /// </summary>
        /// <param name="color">The color value.</param>
        /// <param name="hostInfo">Representation of the host application.</param>
        /// <returns>A string of the rgb color.</returns>
        public static string GetRgbColor(uint color, IHostInfo hostInfo)
        {
            if (hostInfo == null || hostInfo.ShapeColor == null)
            {
                return GetRgbColor(color);
            }
            else
            {
                return hostInfo.ShapeColor.GetShapeColor(color);
            }
        }

        /// <summary>
        /// Converts an Emu to pixel.
        /// </summary>
        /// <param name="val">The Emu value to convert.</param>
        /// <returns>The pixel value corresponding to the Emu.</returns>
        public static int EMUToPixel(int val)
        {
            // Integer division truncates, so for example 19049 EMU gives 1 px.
            return val / EMU_PER_PIXEL;
        }

        /// <summary>
        /// Converts a pixel value to Emu.
        /// </summary>
        /// <param name="val">The pixel value to convert.</param>
        /// <returns>The Emu value corresponding to the pixel value.</returns>
        public static int PixelToEMU(float val)
        {
            return (int)(val * EMU_PER_PIXEL);
        }
    }
}
