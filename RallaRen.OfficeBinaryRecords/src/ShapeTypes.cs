namespace RallaRen
{
    /// <summary>
    /// Shape types (MSOSPT, the Instance of a shape record) that the converters name.
    /// </summary>
    public enum ShapeTypes
    {
        NotPrimitive = 0,
        Rectangle = 1,
        RoundRectangle = 2,
        Ellipse = 3,
        Line = 20,
    }

    /// <summary>
    /// Fill types (MSOFILLTYPE, the fillType property).
    /// </summary>
    public enum ShapeFillType
    {
        solid = 0,
        pattern = 1,
        texture = 2,
        picture = 3,
        shade = 4,
        /// <summary>msofillShadeCenter: a gradient from the focus rectangle outwards.</summary>
        shaperadial = 5,
        shadeshape = 6,
        shadescale = 7,
        shadetitle = 8,
        background = 9,
    }
}
