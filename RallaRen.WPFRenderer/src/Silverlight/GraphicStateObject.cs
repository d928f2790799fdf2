/*
 * Groups child elements under one zero-sized Canvas that shares layout options and may be clipped.
 * Loading first loads every child, then draws the non-chart shapes with this object's
 * LayoutOptions and adds their visuals under an identity transform. The front/back overload also
 * lifts absolutely positioned drawings that have a z-index onto the supplied front or back canvas,
 * based on the z-index sign. The two overloads place the clip geometry differently: one uses the
 * clip path's parent transform, the other uses ClipTransform.
 */
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;


namespace RallaRen.Silverlight
{
	/// <summary>
	/// Summary description for GraphicStateObject.
	/// </summary>
	internal class GraphicStateObject : UIElementObject
	{
        /// <summary>
        /// When non-null, its computed geometry becomes this canvas's Clip at the end of loading.
        /// </summary>
        private SilverlightPath m_clipPath;
        /// <summary>
        /// Read only by the front/back overload, as the transform for the clip geometry.
        /// </summary>
        private System.Windows.Media.Transform m_clipTransform;
        private Canvas m_visualElement ;
		/// <summary>
		/// Exposed through Transform but not applied; loading always sets an identity
		/// RenderTransform.
		/// </summary>
		private MatrixTransform m_transform = new MatrixTransform();
        private UIElementObject m_actualParent;
        protected LayoutOptions m_layoutOptions;

		public SilverlightPath ClipPath { get { return m_clipPath; } set { m_clipPath = value; } }

        public System.Windows.Media.Transform ClipTransform { get { return m_clipTransform; } set { m_clipTransform = value; } }

		public UIElementObject ActualParent
        {
            get { return m_actualParent; }
            set { m_actualParent = value; }
        }

        public MatrixTransform Transform
        {
            get { return m_transform ; }
        }

        public LayoutOptions LayoutOptions
        {
            get { return m_layoutOptions; }
        }
        
		/// <summary>
		/// The canvas starts at zero size and is anchored top-left, so children position themselves
		/// relative to its origin.
		/// </summary>
		public GraphicStateObject(Canvas visualElement)
		{
			m_visualElement = visualElement;
            m_visualElement.Width = 0 ;
            m_visualElement.Height= 0 ;
            m_visualElement.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            m_visualElement.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            m_clipPath = null ;
		}

        /// <summary>
        /// All children are loaded before any is drawn or attached, so nested containers are
        /// already complete when they are added.
        /// </summary>
        public override void LoadVisualChildren()
		{
            // Load the page children
            for (int i = 0; i < Children.Count; i++)
            {
                Children[i].LoadVisualChildren();
            }

            // Add the page children to the m_visualElement 
            for (int i = 0; i < Children.Count; i++)
            {
                UIElementObject child = Children[i];
                if ((child is ShapeBase) && !(child is ChartObject ))
                {
                    ShapeBase shape = (ShapeBase)child;
                    shape.LayoutOptions = m_layoutOptions;
                    shape.Draw();
                }

                m_visualElement.Children.Add(child.VisualElement);
            }

            // Set the transform on the page
            m_visualElement.RenderTransform = new MatrixTransform() { Matrix = Matrix.Identity};

            // Set the clip
            if (m_clipPath != null)
            {
				System.Windows.Media.Geometry geometry = m_clipPath.ComputeClipGeometry();
				// The clip is placed with the RenderTransform of the clip path's parent visual, so
				// that parent must be set and already loaded. This overload does not call Draw on
				// the clip path before computing its geometry.
				geometry.Transform = m_clipPath.Parent.VisualElement.RenderTransform;
				m_visualElement.Clip  = geometry ;
            }
        }

        public override void LoadVisualChildren(Canvas front, Canvas back)
        {
            // Load the page children
            for (int i = 0; i < Children.Count; i++)
            {
                Children[i].LoadVisualChildren(front,back);
            }

            // Add the page children to the m_visualElement 
            for (int i = 0; i < Children.Count; i++)
            {
                UIElementObject child = Children[i];
                if ((child is ShapeBase) && !(child is ChartObject))
                {
                    ShapeBase shape = (ShapeBase)child;
                    shape.LayoutOptions = m_layoutOptions;
                    shape.Draw();
                }

                // Drawings are lifted out only when they are absolutely positioned and have a
                // z-index. A z-index of 0 or more goes to the front canvas and a negative one goes
                // to the back. ActualParent records this container, because the visual no longer
                // sits under its canvas.
                if (child is DrawingObject)
                {
                    DrawingObject grahic = (DrawingObject)child;
                    if ((grahic.LayoutOptions.Position == Position.Absolute) && grahic.HasZIndex == true)
                    {
                        grahic.ActualParent = this;
                        if (grahic.ZIndex >= 0)
                            front.Children.Add(child.VisualElement);
                        else
                            back.Children.Add(child.VisualElement);
                    }
                    else
                    {
                        m_visualElement.Children.Add(child.VisualElement);
                    }
                }
                else
                {
                    m_visualElement.Children.Add(child.VisualElement);
                }
            }

            // Set the transform on the container
            m_visualElement.RenderTransform = new MatrixTransform() { Matrix = System.Windows.Media.Matrix.Identity };

            // Set the clip
            if (m_clipPath != null)
            {
                // The clip path is drawn first so its geometry can be computed, then placed with
                // ClipTransform. When ClipTransform is null, the geometry is applied without a
                // transform.
                m_clipPath.Draw();
                System.Windows.Media.Geometry geometry = m_clipPath.ComputeClipGeometry();
                geometry.Transform = m_clipTransform;
                m_visualElement.Clip = geometry;
            }
        }
       
		public override FrameworkElement VisualElement
        {
			get { return m_visualElement; }
        }
	}
}
