/*
 * Builds a rounded rectangle from string attributes and hosts it inside a Canvas, which serves as
 * the shape's visual element. The constructor only creates the Rectangle and the Canvas. Draw
 * parses the radius, bounding box and optional rotation, then sizes, styles and rotates the
 * rectangle and adds it to the canvas. The width and height queries read the rectangle back, so
 * they reflect the attributes only after Draw has run, and child loading is passed on to each
 * child.
 */
namespace RallaRen.Silverlight.Drawing
{
    public class SilverlightRoundRect : ShapeBase
    {
        System.Windows.Controls.Canvas m_visualElement = null;
        System.Windows.Shapes.Rectangle rect = null;

        public SilverlightRoundRect(System.Collections.Generic.Dictionary<string, string> _attributes)
            : base(_attributes)
        {
            this.rect = new System.Windows.Shapes.Rectangle();
            this.m_visualElement = new System.Windows.Controls.Canvas();
        }
        public override void Draw()
        {
            // The radius and bb keys are read with the indexer, so a missing key throws
            // KeyNotFoundException rather than falling back to a default.
            double radius = double.Parse(m_attributes["radius"]);
            System.Windows.Rect rectangle = ShapeBase.ParseBoundingBox(m_attributes["bb"]);
            // The stroke thickness is added to each side's length, so a 100 by 50 box with a
            // stroke of 2 gives a 102 by 52 rectangle.
            rect.Height = rectangle.Height + this.StrokeThickness;
            rect.Width = rectangle.Width + this.StrokeThickness;
            rect.RadiusX = rect.RadiusY = radius;
            rect.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            rect.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            rect.Stroke = Stroke;
            rect.Fill = this.Fill;
            rect.StrokeThickness = this.StrokeThickness;

            System.Windows.Media.TransformGroup translateTransformationMatrix = new System.Windows.Media.TransformGroup();
            System.Windows.Media.RotateTransform rotateTransformationMatrix = new System.Windows.Media.RotateTransform();
            // Each missing rotation key defaults to 0, so a shape with none of them gets an
            // identity rotation about the origin.
            if (m_attributes.ContainsKey("rot")) { rotateTransformationMatrix.Angle = double.Parse(m_attributes["rot"]); }
            else { rotateTransformationMatrix.Angle = 0; }
            if (m_attributes.ContainsKey("center-x")) { rotateTransformationMatrix.CenterX = double.Parse(m_attributes["center-x"]); }
            else { rotateTransformationMatrix.CenterX = 0; }
            if (m_attributes.ContainsKey("center-y")) { rotateTransformationMatrix.CenterY = double.Parse(m_attributes["center-y"]); }
            else { rotateTransformationMatrix.CenterY = 0; }

            translateTransformationMatrix.Children.Add(rotateTransformationMatrix);

            // The group's Value is the product of its children, here only the rotation, and it is
            // copied into the inherited Transform before that becomes the rectangle's render
            // transform.
            this.Transform.Matrix = translateTransformationMatrix.Value;
            rect.RenderTransform = this.Transform;

            // The rectangle becomes visible only through the canvas that VisualElement returns.
            m_visualElement.Children.Add(rect);
        }
        public override System.Windows.Point ComputeOffset(System.Windows.FrameworkElement fe)
        {
            // Returns the point (0,0) whatever element is passed in.
            return new System.Windows.Point();
        }
        public override System.Windows.FrameworkElement VisualElement
        {
            get
            {
                return m_visualElement;
            }
        }
        public override void LoadVisualChildren()
        {
            foreach (UIElementObject uio in Children)
            {
                uio.LoadVisualChildren();
            }
        }
        public override void LoadVisualChildren(System.Windows.Controls.Canvas front, System.Windows.Controls.Canvas back)
        {
            foreach (UIElementObject uio in Children)
            {
                uio.LoadVisualChildren(front, back);
            }
        }

        public override double GetWidth()
        {
            // Before Draw sets it, this is the Rectangle's default Width, which is NaN.
            return rect.Width;
        }
        public override double GetHeight()
        {
            return rect.Height;
        }

        public override void AddClip(SilverlightPath clipPath)
        {
            // Assigning the clip replaces any clip that an earlier call set.
            rect.Clip = CopyPathGeom(clipPath);
        }
    }
}
