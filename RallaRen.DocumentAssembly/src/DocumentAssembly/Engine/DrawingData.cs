/*
 * Holds one drawing object's position, size, rotation, fill and stroke colours, stroke width and
 * z-order as read-only values set once in the constructor.
 */
namespace RallaRen.DocumentAssembly.Engine
{
    /// <summary>
    /// This class is for storing drawing objects data to sort the z-index values.
    /// </summary>
    class DrawingData
    {
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
        public double Rotation { get; private set; }
        public string FillColorString { get; private set; }
        public string StrokeColorString { get; private set; }
        /// <summary>
        /// Nullable, but it defaults to 1 when the constructor argument is omitted.
        /// </summary>
        public double? StrokeWidth { get; private set; }
        public int ZIndex { get; private set; }

        /// <summary>
        /// ZIndex comes third, between the position and the size, so callers pass it before width
        /// and height; omitted optional arguments leave rotation at 0 and both colours null.
        /// </summary>
        public DrawingData(double x, double y,int zIndex, double width, double height, double rotation = 0,  string fillcolorString = null, string strokeColorString = null, double? strokeWidth = 1)
        {
            X = x;
            Y = y;
            ZIndex = zIndex;
            Width = width;
            Height = height;
            Rotation = rotation;
            FillColorString = fillcolorString;
            StrokeColorString = strokeColorString;
            StrokeWidth = strokeWidth;
        }
    }
}
