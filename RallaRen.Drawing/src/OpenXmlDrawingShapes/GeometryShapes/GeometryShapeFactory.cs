/*
 * Picks the geometry wrapper from the shape type, either custom or preset geometry, and binds it
 * to the parent element. Any other type yields null, which callers must check before calling
 * Convert.
 */
namespace RallaRen.OpenXmlDrawingShapes.GeometryShapes
{
    static class GeometryShapeFactory
    {
        public static DrawingMLGeometryShape CreateGeometryShape(DrawingMLShapeProperties shapeProperties, 
                                                                 DrawingMLElement parentElement)
        {
            switch (shapeProperties.ShapeType)
            {
                case DrawingMLShapeType.Custom:
                    return new DrawingMLCustomShape(shapeProperties.CustomGeometry, parentElement);
                case DrawingMLShapeType.Preset:
                    return new DrawingMLPresetShape(shapeProperties.PresetGeometry, parentElement);
                default:
                    return null;
            }
        }
    }
}
