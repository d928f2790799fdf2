/*
 * Draws an oval as a WPF Rectangle whose corner radii are large enough to round it into an
 * ellipse. Its size comes from the bb attribute and its rotation from rot, center-x and center-y,
 * all applied through the shared Transform.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;


namespace RallaRen.Silverlight
{
    public class SilverlightOval : ShapeBase
    {
        Rectangle rect;
        public SilverlightOval(Dictionary<string, string> _attributes) : base(_attributes)
        {
            rect = new Rectangle();
        }

        public override void Draw()
        {
            // The bb key is required; the dictionary indexer throws when it is missing.
            Rect bb = ParseBoundingBox(m_attributes["bb"]);

            // The size grows by the stroke thickness: bb 100x40 with thickness 2 gives 102x42.
            // Radii equal to the larger side exceed half of each side, and WPF limits them to
            // half, so the rounded corners meet and form a full ellipse.
            rect.Height = bb.Height + StrokeThickness;
            rect.Width = bb.Width+ StrokeThickness;
            rect.RadiusX = Math.Max(rect.Width, rect.Height);
            rect.RadiusY = Math.Max(rect.Width, rect.Height);  
            
            rect.VerticalAlignment = VerticalAlignment.Top;
            rect.HorizontalAlignment = HorizontalAlignment.Left;
            rect.RenderTransform = Transform;
            rect.Stroke = Stroke;
            
            rect.Fill = Fill;
            rect.StrokeThickness = StrokeThickness;
            rect.HorizontalAlignment = HorizontalAlignment.Left;
            rect.VerticalAlignment = VerticalAlignment.Top;

            TransformGroup transgroup = new TransformGroup();    

            RotateTransform rot = new RotateTransform();
            // Rotation values are parsed with the invariant culture, so a decimal point is
            // expected regardless of locale. Missing keys give an angle and centre of 0.
            if (m_attributes.ContainsKey("rot"))
                rot.Angle = Double.Parse(m_attributes["rot"], CultureInfo.InvariantCulture);
            else
                rot.Angle = 0;

            if (m_attributes.ContainsKey("center-x"))
                rot.CenterX = Double.Parse(m_attributes["center-x"], CultureInfo.InvariantCulture);
            else
                rot.CenterX = 0;
            if (m_attributes.ContainsKey("center-y"))
                rot.CenterY = Double.Parse(m_attributes["center-y"], CultureInfo.InvariantCulture);
            else
                rot.CenterY = 0;
            transgroup.Children.Add(rot);

            // Overwrites the shared Transform's matrix with the rotation alone, replacing whatever
            // it held before Draw.
            Transform.Matrix = transgroup.Value;
            rect.RenderTransform = Transform;
        }

        /// <summary>
        /// Offset for the parent element
        /// </summary>
        public override Point ComputeOffset(FrameworkElement fe)
        {
            return new Point(0, 0);
        }

        public override FrameworkElement VisualElement
        {
            get
            {
                return rect;
            }
        }

        /// <summary>
        /// Recurses into the inherited Children; the oval itself has nothing extra to load.
        /// </summary>
        public override void LoadVisualChildren()
        {
            foreach (UIElementObject uio in Children)
            {
                uio.LoadVisualChildren();
            }
        }

        public override double GetWidth()
        {
            return rect.Width;
        }

        public override double GetHeight()
        {
            return rect.Height;
        }
        public override void AddClip(SilverlightPath clipPath)
        {
            rect.Clip = CopyPathGeom(clipPath);
        }

        public override void LoadVisualChildren(Canvas front, Canvas back)
        {
            foreach (UIElementObject uio in Children)
            {
                uio.LoadVisualChildren(front, back);
            }
        }
    }
}
