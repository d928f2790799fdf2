#pragma warning disable 1591
using System.Collections.Generic;
using System.Xml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml;
using System.Drawing;
using RallaRen.OpenXmlDrawingShapes.GeometryShapes;

namespace RallaRen.OpenXmlDrawingShapes
{
    /// <summary>
    /// Represents the path element of a DrawingML custom shape
    /// </summary>
    internal class FreeFormPath
    {
        private float m_offsetX;
        private float m_offsetY;

        private float m_centerX;
        private float m_centerY;

        private DrawingMLCustomShape m_parent;

        private List<FreeFormSubPath> m_subPaths = new List<FreeFormSubPath>();
        private Path m_path;
        private bool m_defaultFill;
        private float m_scaleFactorX = 1;
        private float m_scaleFactorY = 1;

        private bool m_isFilled = true;
        private bool m_isStroked = true;

        private PathFillModeValues m_fillType = PathFillModeValues.Norm; 

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="_path">The path description derived from the OOXmlSpecialization tree.</param>
        /// <param name="_parent">The custom shape containing this path description.</param>
        public FreeFormPath(Path _path, DrawingMLCustomShape _parent)
        {
            m_path = _path;
            m_parent = _parent;
        }

        /// <summary>
        /// The conversion/parsing routine for the path element/custom shape.
        /// </summary>
        public void Convert()
        {
            // A fill mode on the path overrides the shape-level fill type, and None means the path
            // is not filled.
            m_fillType = m_path.Fill != null ? m_path.Fill.Value : m_parent.Parent.FillType;
            m_defaultFill = m_parent.Parent.DefaultFill;

            m_isFilled = m_fillType == PathFillModeValues.None ? false : true;
            // A path is stroked unless its stroke attribute is explicitly false.
            m_isStroked = m_path.Stroke != null ? m_path.Stroke.Value : true;
            PointF currentEndPoint = new PointF();
            
            //Parse each path element and craete the corresponding PathLine object
            foreach (OpenXmlElement elem in m_path)
            {
                // Each element receives the previous end point, so relative segments chain from
                // where the last segment ended.
                FreeFormElement newElem = FreeFormElementFactory.CreateFreeFormElement(elem, currentEndPoint);
                currentEndPoint = newElem.EndPoint;
                
                // A close marker only flags the current subpath; it never starts a new one.
                if (newElem is FreeFormClosePath)
                    SetClosedSubPath();
                else
                    AddElement(newElem);
            }
            DrawingMLShapeProperties shapeProps = m_parent.Parent.ShapeProperties;
            if(shapeProps.Transform2DProperties!=null)
            {
                m_offsetX = shapeProps.Transform2DProperties.OffsetX.EMUToPixel();
                m_offsetY = shapeProps.Transform2DProperties.OffsetY.EMUToPixel();
                m_centerX = shapeProps.Transform2DProperties.ExtentsWdith.EMUToPixel() / 2;
                m_centerY = shapeProps.Transform2DProperties.ExtentsHeight.EMUToPixel() / 2;
                // Scaling is set after parsing because AdjustCoordinates only marks subpaths that
                // already exist.
                this.AdjustCoordinates(shapeProps.Transform2DProperties.ExtentsWdith, shapeProps.Transform2DProperties.ExtentsHeight);
            }
        }

        /// <summary>
        /// The drawing routine.
        /// </summary>
        public void Draw(XmlWriter writer)
        {
            foreach(FreeFormSubPath subPath in m_subPaths)
            {
                //Apply the default fill
                subPath.DefaultFill = m_defaultFill;

                //Apply path level fill properties
                //This overwrites shape level properties
                //When no gradient is rendered (e.g unsupported theme type)
                //apply the simple brush and the local color
                if(m_parent.Parent.GradientBrush != null && m_parent.Parent.GradientBrush.fillColor.Count !=0)
                {
                    subPath.IsFilled = true;
                }
                else
                {
                    subPath.IsFilled = m_isFilled;
                }
                subPath.Draw(writer);
            }
        }

        public void AdjustCoordinates(long adjX, long adjY)
        {
            if (m_path.Width != null)
                m_scaleFactorX = (float)adjX / (float)m_path.Width.Value;
            if (m_path.Height != null)
                m_scaleFactorY = (float)adjY / (float)m_path.Height.Value;

            m_centerX = adjX.EMUToPixel() / 2;
            m_centerY = adjY.EMUToPixel() / 2;

            foreach (FreeFormSubPath path in m_subPaths)
            {
                path.IsScaled = true;
                path.ScaleX = m_scaleFactorX;
                path.ScaleY = m_scaleFactorY;
            }
        }

        /// <summary>
        /// Add a new path element
        /// </summary>
        /// <param name="pathLine">The path element</param>
        private void AddElement(FreeFormElement pathLine)
        {
            // A moveTo closes the previous subpath if it ends at its start, then opens a new
            // subpath. An exact type match is used, so subclasses of moveTo do not count.
            if(pathLine.GetType() == typeof(FreeFormMoveTo))
            {
                if(m_subPaths.Count != 0)
                    m_subPaths[m_subPaths.Count - 1].TestAndSetClosed();
                //Add a new open path if we encounter a moveTo
                m_subPaths.Add(new FreeFormSubPath());
            }
            //Add an element to the last path
            m_subPaths[m_subPaths.Count -1].AddElement(pathLine);
        }

        private void SetClosedSubPath()
        {
            if(m_subPaths.Count !=0)
                m_subPaths[m_subPaths.Count -1].ClosedPath = true;
        }
    }
}
#pragma warning restore 1591
