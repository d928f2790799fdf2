using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// Rectangle placed by its bounding box and turned by an optional rotation around an optional
    /// centre.
    /// </summary>
    public class SilverlightRect : ShapeBase
    {
        Rectangle rect = new Rectangle();
        public SilverlightRect(Dictionary<string, string> _attributes)
            : base(_attributes)
        {
            this.rect = new Rectangle();
        }

        /// <summary>
        /// Implementing the abstract method Draw in SilverlightObject, to 
        /// create the Rectangle, and set it attributes
        /// </summary>
        public override void Draw()
        {
            // Needs a "bb" attribute, otherwise the lookup throws.
            Rect rectBounds = ShapeBase.ParseBoundingBox(m_attributes["bb"]);
            // Stroke thickness is added to the size. Example: a 100 by 50 box with stroke 2
            // becomes 102 by 52.
            this.rect.Height = rectBounds.Height+this.StrokeThickness;
            this.rect.Width = rectBounds.Width+this.StrokeThickness;
            this.rect.VerticalAlignment = VerticalAlignment.Top;
            this.rect.HorizontalAlignment = HorizontalAlignment.Left;
            this.rect.Stroke = this.Stroke;
            this.rect.Fill = this.Fill;
            this.rect.StrokeThickness = this.StrokeThickness;
            TransformGroup tg=new TransformGroup();
            RotateTransform Rotation=new RotateTransform();
            TranslateTransform Translation=new TranslateTransform();
            // Missing "rot", "center-x" or "center-y" default to 0; values are read with the
            // invariant culture.
            if (m_attributes.ContainsKey("rot"))
            {
                Rotation.Angle = Double.Parse(m_attributes["rot"], CultureInfo.InvariantCulture);
            }
            else
            {
                Rotation.Angle = 0;
            }
            if (m_attributes.ContainsKey("center-x"))
            {
                Rotation.CenterX = Double.Parse(m_attributes["center-x"], CultureInfo.InvariantCulture);
            }
            else
            {
                Rotation.CenterX = 0;
            }
            if (m_attributes.ContainsKey("center-y"))
            {
                Rotation.CenterY = Double.Parse(m_attributes["center-y"], CultureInfo.InvariantCulture);
            }
            else
            {
                Rotation.CenterY = 0;
            }
            // The transform group holds only the rotation, so the inherited Transform gets a pure
            // rotation matrix and any earlier matrix on it is replaced.
            tg.Children.Add(Rotation);
            this.Transform.Matrix = tg.Value;
            this.rect.RenderTransform = Transform;
        }


        /// <summary>
        /// Implementing the abstract method from SilverlightObject. It 
        /// is to compute the offset needed to position the rectangle. Offset is zero in this case
        /// </summary>
        /// <param name="fe">The FrameworkElement to use to determine the offset</param>
        /// <returns>The computed offset for this rectangle</returns>
        public override Point ComputeOffset(FrameworkElement fe)
        {
            return new Point(0, 0);
        }

        /// <summary>
        /// Returns the Shape for this SilverlightRect
        /// </summary>
        public override FrameworkElement VisualElement
        {
            get
            {
                return rect;
            }
        }


        public override void LoadVisualChildren()
        {
            foreach (UIElementObject ic in Children)
                ic.LoadVisualChildren();
        }

        public override void LoadVisualChildren(Canvas front, Canvas back)
        {
            foreach (UIElementObject ic in Children)
                ic.LoadVisualChildren(front, back);
        }

        /// <summary>
        /// Returns the stroke-padded size set in Draw.
        /// </summary>
        public override double GetWidth()
        {
            return rect.Width;
        }

        public override double GetHeight()
        {
            return rect.Height;
        }

        public override void AddClip(SilverlightPath _clipPath)
        {
            rect.Clip = CopyPathGeom(_clipPath);
        }


    }
}
