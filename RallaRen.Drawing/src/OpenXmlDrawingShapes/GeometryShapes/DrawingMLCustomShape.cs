using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using RallaRen.OpenXmlDrawingShapes.GeometryShapes.PresetShapes;
using DocumentFormat.OpenXml.Drawing;
using Path = DocumentFormat.OpenXml.Drawing.Path;

namespace RallaRen.OpenXmlDrawingShapes.GeometryShapes
{
    /// <summary>
    /// Custom geometry: formulas are evaluated once for the whole shape, and each path in the path
    /// list becomes its own freeform path.
    /// </summary>
    class DrawingMLCustomShape : DrawingMLGeometryShape
    {
        private readonly List<FreeFormPath> m_freeFormPathList = new List<FreeFormPath>();
        private CustomGeometry m_customShapeGeometry;
        private GeometryProcessor _geometryProcessor;
        private RectangleF? _textBoxRect;

        public DrawingMLCustomShape(CustomGeometry _customShape, DrawingMLElement _parent)
            : base(_parent)
        {
            m_customShapeGeometry = _customShape;
        }

        public override void Convert()
        {
            _geometryProcessor = new GeometryProcessor(m_parent.ShapeName, m_parent.Width, m_parent.Height);

            var adjustmentValues = _geometryProcessor.ParseAdjustmentValues(m_customShapeGeometry.AdjustValueList)
                                   ?? new Dictionary<string, string>();
            var shapesGeometryParser = new ShapesGeometryParser();
            // Wrap into a surrounding <root> so that a single XML document is generated.
            using (var reader = new StringReader("<root>" + m_customShapeGeometry.OuterXml + "</root>"))
                shapesGeometryParser.LoadShapes(reader);

            // Single throws unless exactly one shape is parsed from the wrapped geometry.
            PresetShapeElement shapeGeometry = shapesGeometryParser.ParsedShapes.Single().Value;

            _geometryProcessor.ComputePathElements(adjustmentValues, shapeGeometry.Formulas, shapeGeometry.TextBoxRect);
            // Stored separately so AdjustCoordinates can rescale it later without touching the
            // processor.
            _textBoxRect = _geometryProcessor.TextBoxRect;

            // custom shape => multiple single freeform path elements, because
            // if every path would be in its own subpath, relative values would be overridden
            // (every path element begins at point X=0 and Y=0)
            foreach (var child in m_customShapeGeometry.PathList)
            {
                // path => single freeform path element
                var freeformPath = new FreeFormPath((Path)child, this);
                freeformPath.Convert();
                m_freeFormPathList.Add(freeformPath);
            }
        }

        // write the path information from the m_pathLst into an XMLWriter
        public override void Draw(XmlWriter writer)
        {
            // custom shape => multiple single freeform path elements, because
            // if every path would be in its own subpath, relative values would be overridden
            // (every path element begins at point X=0 and Y=0)

            writer.WriteStartElement("path");

            foreach (var freeformPath in m_freeFormPathList)
            {
                freeformPath.Draw(writer);
            }
            m_parent.WriteDrawings(writer);

            writer.WriteEndElement();
        }

        public override void AdjustCoordinates(long adjX, long adjY)
        {
            foreach (var path in m_freeFormPathList)
            {
                path.AdjustCoordinates(adjX, adjY);
            }
            if (_textBoxRect.HasValue)
            {
                // adjX and adjY gives the absolute offset of the shape w.r.t co-ordinate system
                // adjX / width is the relative offset of the shape w.r.t co-ordinate system
                float adjXscaled = DrawingUtil.EMUToPixel(adjX) / _geometryProcessor.Width;
                float adjYscaled = DrawingUtil.EMUToPixel(adjY) / _geometryProcessor.Height;

                // relative offset of the text box from the shape
                RectangleF adjustedRect = new RectangleF(_textBoxRect.Value.X * adjXscaled, _textBoxRect.Value.Y * adjYscaled,
                                                         _textBoxRect.Value.Width * adjXscaled, _textBoxRect.Value.Height * adjYscaled);
                _textBoxRect = adjustedRect;
            }
        }

        public override bool IsValid
        {
            // A custom shape that has no paths counts as invalid.
            get { return m_freeFormPathList.Count > 0; }
        }

        public override RectangleF? TextBoxRect
        {
            get { return _textBoxRect; }
        }
    }
}
