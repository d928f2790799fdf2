#pragma warning disable 1591
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Presentation;
using RallaRen.OpenXmlDrawingShapes.GeometryShapes;
using System.Drawing;

namespace RallaRen.OpenXmlDrawingShapes
{
    /// <summary>
    /// Represents a DrawingML shape. All shape elements should subclass this class. Use the GeometryShapeFactory to get the specific derived class that handles the specific shape element.
    /// </summary>
    internal class DrawingMLShape : DrawingMLElement
    {
        /// <summary>
        /// The Geometry Shape object
        /// </summary>
        protected readonly DrawingMLGeometryShape m_geometryShape;

        /// <summary>
        /// Background picture
        /// </summary>
        protected readonly DrawingMLPicture m_backgroundPicture;

        /// <summary>
        /// This is null when no geometry shape could be created for the shape properties.
        /// </summary>
        public RectangleF? TextBoxRect
        {
            get
            {
                if (m_geometryShape == null)
                    return null;

                return m_geometryShape.TextBoxRect;
            }
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="parentSlide">The slide containing the shape.</param>
        /// <param name="_rootDrawingElement">The root drawing element.</param>
        /// <param name="_foreignDocumentHandler">The handler to be used with the host document.</param>
        public DrawingMLShape(Slide parentSlide,
                              OpenXmlElement _rootDrawingElement,
                              IHostDocumentContentHandler _foreignDocumentHandler)
        : base(_rootDrawingElement, _foreignDocumentHandler)
        {
            this.ExtractProperties();
            this.ProcessProperties(parentSlide);

            // The factory may return null; Convert, Draw and IsValid all depend on that case.
            this.m_geometryShape = GeometryShapeFactory.CreateGeometryShape(m_shapeProperties, this);

            // A picture fill on the shape becomes a second picture drawn under the geometry. It is
            // built from the same root element.
            if(m_shapeProperties.BlipFillProperties!=null)
                m_backgroundPicture = new DrawingMLPicture(parentSlide, m_rootDrawingElement, this.m_foreignDocumentHandler);
        }

        protected override void WriteBackground(XmlWriter pen)
        {
            // With a picture fill, the picture replaces the default background, so nothing is
            // written here.
            if (m_backgroundPicture == null)
                base.WriteBackground(pen);
        }

        /// <summary>
        /// Implement this method to add the layouting code.
        /// Remark: The base class will check IsValid and exit if false.
        /// </summary>
        public override void Convert()
        {
            if (this.m_geometryShape == null)
                return;

            this.m_geometryShape.Convert();
            if (this.m_backgroundPicture != null)
                this.m_backgroundPicture.Convert();
        }

        /// <summary>
        /// The drawing routine for drawing the shape.
        /// </summary>
        public override void Draw(XmlWriter writer)
        {
            if (this.m_geometryShape == null)
                return;
            
            // The picture is drawn before the geometry so it sits behind the outline.
            if(this.m_backgroundPicture!=null)
                this.m_backgroundPicture.Draw(writer);
            this.m_geometryShape.Draw(writer);
        }

        /// <summary>
        /// See DrawingMLElement::IsValid.
        /// </summary>
        public override bool IsValid
        {
            get { return m_geometryShape != null && m_geometryShape.IsValid; }
        }

        #region IDrawingMLGroupItem Members

        public override void AdjustToGroupCallback()
        {
            // Group sizes are in pixels here, but the geometry expects EMU.
            m_geometryShape.AdjustCoordinates(DrawingUtil.PixelToEMU(Width), DrawingUtil.PixelToEMU(Height));
        }

        public override void AdjustGeometryToGroupCallback(float _width, float _height)
        {
            m_geometryShape.AdjustCoordinates(DrawingUtil.PixelToEMU(_width), DrawingUtil.PixelToEMU(_height));
        }

        #endregion
    }
}
#pragma warning restore 1591
