/*
 * Models one drawing element of the rendered page tree and builds its WPF visual.
 * ExtractProperties reads an attribute dictionary (transform, rotation, flips, size, centre,
 * z-index, stroke settings and clip flag) into fields. One of the LoadVisualChildren overloads
 * then loads the children, draws each non-chart shape with this object's LayoutOptions and
 * optional clip path, and adds every child visual to a zero-sized Canvas. Finally it gives that
 * canvas the RenderTransform built by GetMatrixTransform, which uses either the parsed transform
 * plus rotation or an anchor-based scale, rotate and translate chain. ExtractProperties must run
 * before loading, because loading reads the LayoutOptions it creates.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;


namespace RallaRen.Silverlight
{
	/// <summary>
	/// Summary description for DrawingObject.
	/// </summary>
	internal class DrawingObject : SelectableElement
	{
		
        //No Object Name
        public static string NOT_DEFINED_RESESOURCE = "notdef";

		/// <summary>
		/// Stroke settings are stored as the raw integers from "line-cap" and "line-join"; this
		/// class does not interpret them.
		/// </summary>
		private int m_lineCapStyle = 0;
        private int m_lineJoinStyle = 0 ;
		private string m_intersectionType = string.Empty;
		private string m_dashArray = string.Empty;
		private double m_miterLimit = 1;
		private bool m_clipPathFlag = false;
        /// <summary>
        /// The Canvas supplied by the creator; it receives every child visual and the final
        /// RenderTransform.
        /// </summary>
        private Canvas m_visualElement ;
		/// <summary>
		/// Replaced by the parsed "transform" attribute; until then it is the identity matrix.
		/// </summary>
		private MatrixTransform m_transform = new MatrixTransform();
		/// <summary>
		/// Only written through the ClipPath setter; when set, it is added to every drawn shape
		/// during loading.
		/// </summary>
		private SilverlightPath m_clipPath ; 
        /// <summary>
        /// Set by GraphicStateObject when it moves this object's visual onto its front or back
        /// canvas.
        /// </summary>
        private UIElementObject m_actualParent;

		/// <summary>
		/// Filled from the "flipY" attribute; FlipV returns this field, not _flipV.
		/// </summary>
		private bool _flipY = false;

        public int LineCapStyle
        {
            get { return m_lineCapStyle; }
            set { m_lineCapStyle = value; }
        }

        public int LineJoinStyle
        {
            get { return m_lineJoinStyle; }
            set { m_lineJoinStyle = value; }
        }

        public double MiterLimit
        {
            get { return m_miterLimit; }
            set { m_miterLimit = value; }
        }

        public string DashArray
        {
            get { return m_dashArray; }
        }

        public string IntersectionType
        {
            get { return m_intersectionType; }
        }

        public bool ClipPathFlag
        {
            get { return m_clipPathFlag; }
        }       

        public UIElementObject ActualParent
        {
            get { return m_actualParent; }
            set { m_actualParent = value; }
        }

		/// <summary>
		/// Filled from "flip-v" and used as ScaleY in GetMatrixTransform.
		/// </summary>
		private bool _flipV = false;
		public bool FlipV
		{
			get { return _flipY; }
		}
		/// <summary>
		/// Filled from "flip-h" and used as ScaleX in GetMatrixTransform; FlipH itself returns
		/// _flipX, which comes from "flipX".
		/// </summary>
		private bool _flipH = false;
		public bool FlipH
		{
			get { return _flipX; }
		}
		private bool _flipX = false;

        private double m_angle = 0;
		/// <summary>
		/// True only when the last ExtractProperties call saw a "z-index" key, even if its value
		/// failed to parse.
		/// </summary>
		private bool m_hasZIndex = false;
		private long m_zIndex;
		private double m_width ;
		private double m_height ;
		private double m_centerX ;
		private double m_centerY ;
		/// <summary>
		/// Parsed from "extended-width" and "extended-height" but not read anywhere in this class.
		/// </summary>
		private double m_extendedWidth ;
		private double m_extendedHeight ;
		private LayoutOptions m_layoutOptions ;

		public bool HasZIndex
		{
			get { return m_hasZIndex; }
		}
		public string RefId { get; set; }

        public long ZIndex 
		{ 
			get { return m_zIndex; }
			set { m_zIndex = value; }
		}

		public double Angle
		{
			get { return m_angle; }
            set { m_angle = value; }
		}

        public MatrixTransform Transform
        {
            get { return m_transform; }
        }

        public double Width 
		{
			get { return m_width; }
			set { m_width = value; }
		}

        public double Height 
		{
			get { return m_height ; }
			set { m_height = value; }
		}

		public double CenterX
		{
			get { return m_centerX; }
		}

		public double CenterY
		{
			get { return m_centerY; }
		}

        public SilverlightPath ClipPath
        {
          set { m_clipPath = value; }
        }

        public LayoutOptions LayoutOptions
		{
            get { return m_layoutOptions; }
		}        

		/// <summary>
		/// The canvas starts at zero size, anchored at its top-left corner, so placement comes only
		/// from child positions and the RenderTransform.
		/// </summary>
		public DrawingObject(Canvas visualElement)
		{
			m_visualElement = visualElement;
            m_visualElement.Width = 0 ;
            m_visualElement.Height= 0 ;
            m_visualElement.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            m_visualElement.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            m_clipPath = null ;
			RefId = NOT_DEFINED_RESESOURCE;
		}

        /// <summary>
        /// Each numeric TryParse writes straight into its field, so a value that fails to parse
        /// sets that field to 0 (or false for flips). Miter limit, line cap and line join parse
        /// into locals and keep their earlier values on failure.
        /// </summary>
        public void ExtractProperties(Dictionary<string, string> attributes, PageRenderingOptions renderingOptions)
        {
            if (attributes.ContainsKey("transform"))
            {
                m_transform = XmlSAXParser.ParseTransformAttribute(attributes["transform"]);
            }

            // Rotation is ignored while rasterizing for print, leaving the angle at its earlier
            // value (0 by default).
            if (!renderingOptions.CheckSelectiveRenderModeOption(SelectivePageRenderModeOptions.RasterizeForPrint))
            {
                if (attributes.ContainsKey("rot"))
                {
                    double.TryParse(attributes["rot"], out m_angle);
                }
            }

            if (attributes.ContainsKey("flipY"))
            {
                bool.TryParse(attributes["flipY"], out _flipY);
            }
			if (attributes.ContainsKey("flipX"))
			{
				bool.TryParse(attributes["flipX"], out _flipX);
			}
			//There was a change in naming convention of the flipX & flipY variable in WebRendering
			if (attributes.ContainsKey("flip-v"))
			{
				// The "flip-v" and "flip-h" keys are read separately from "flipY" and "flipX" into
				// different fields, so both spellings can be present at once.
				bool.TryParse(attributes["flip-v"], out _flipV);
			}
			if (attributes.ContainsKey("flip-h"))
			{
				bool.TryParse(attributes["flip-h"], out _flipH);
			}
			if (attributes.ContainsKey("extended-width"))
			{
				double.TryParse(attributes["extended-width"], out m_extendedWidth);
			}
			if (attributes.ContainsKey("extended-height"))
			{
				double.TryParse(attributes["extended-height"], out m_extendedHeight);
			}
			if (attributes.ContainsKey("width"))
			{
                double.TryParse(attributes["width"], out m_width) ;
			}
			if (attributes.ContainsKey("center-x"))
			{
				double.TryParse(attributes["center-x"], out m_centerX);
			}
            if (attributes.ContainsKey("height"))
			{
                double.TryParse(attributes["height"], out m_height );
			}
			if (attributes.ContainsKey("center-y"))
			{
				double.TryParse(attributes["center-y"], out m_centerY);
			}
			if (attributes.ContainsKey("z-index"))
			{
				// A present but unparsable "z-index" gives ZIndex 0, which GraphicStateObject
				// places on the front canvas.
				long.TryParse(attributes["z-index"], out m_zIndex);
				m_hasZIndex = true;
			}
			else
			{
				m_hasZIndex = false;
			}

			if (attributes.ContainsKey("src"))
			{
				RefId = attributes["src"];
			}

			// Only the exact string "true" sets the flag, and nothing here clears it again.
			if (attributes.ContainsKey("clip-path") && attributes["clip-path"] == "true")
			{
				m_clipPathFlag = true;
			}

			if (attributes.ContainsKey("intersection"))
			{
				m_intersectionType = attributes["intersection"];
			}

			if (attributes.ContainsKey("dash-array"))
			{
				m_dashArray = attributes["dash-array"];
			}

			double miterLimit;
			if (attributes.ContainsKey("miter-limit") && double.TryParse(attributes["miter-limit"], out miterLimit))
			{
				m_miterLimit = miterLimit;
			}

			int lineCap;
            if (attributes.ContainsKey("line-cap") && int.TryParse(attributes["line-cap"], out lineCap))
            {
                m_lineCapStyle = lineCap;
            }

            int lineJoin;
            if (attributes.ContainsKey("line-join") && int.TryParse(attributes["line-join"], out lineJoin))
            {
                m_lineJoinStyle = lineJoin;
            }           

			// Objects that carry a clip path are marked as not rasterizable.
			m_isRasterizable = !m_clipPathFlag;

			// Links the visual back to this object; RegisterAsHyperlink later replaces the Tag
			// with an ElementInfo when Href is set.
			m_visualElement.Tag = this;
            // Built from the same attribute dictionary; GetMatrixTransform and every drawn child
            // shape depend on it.
            m_layoutOptions = new LayoutOptions(attributes);
        }

        /// <summary>
        /// Children are loaded before any is drawn or added, so nested groups already hold their
        /// own visuals when they are attached here.
        /// </summary>
        public override void LoadVisualChildren()
        {
            foreach (UIElementObject child in Children)
            {
                child.LoadVisualChildren();
            }

            // The transform is built before the loop, so an angle taken from a child path below
            // changes Angle but not this call's transform.
            MatrixTransform transform = GetMatrixTransform(); 
			for ( int i = 0; i < Children.Count; ++i )
			{
				UIElementObject child = Children[i];
				// When several child paths carry a rotation, the last one in child order wins.
				if ( child is SilverlightPath && ((SilverlightPath)child).Rotation != 0)
				{
					m_angle = ((SilverlightPath)child).Rotation;
				}

				// Chart objects are added without being drawn here and without receiving the clip.
				if ((child is ShapeBase) && !(child is ChartObject))
				{
					ShapeBase shape = (ShapeBase)child;
					shape.LayoutOptions = m_layoutOptions;
					shape.Draw();

                    if (m_clipPath != null)
                    {
                        shape.AddClip(m_clipPath);
                    }
				}

				// Every child visual is added, drawn or not, in child order, which sets their
				// stacking within the canvas.
				m_visualElement.Children.Add(child.VisualElement);
            }

            m_visualElement.RenderTransform = transform;

            RegisterAsHyperlink();
        }

		/// <summary>
		/// Same steps as the overload without parameters, but the front and back canvases are
		/// passed down so nested GraphicStateObjects can move absolutely positioned drawings onto
		/// them.
		/// </summary>
		public override void LoadVisualChildren(Canvas front, Canvas back)
		{
			foreach ( UIElementObject child in Children )
			{
				child.LoadVisualChildren(front, back);
			}
			
			MatrixTransform transform = GetMatrixTransform();

			for ( int i = 0; i < Children.Count; ++i )
			{
				UIElementObject child = Children[i];
				if ( child is SilverlightPath && ((SilverlightPath)child).Rotation != 0 )
				{
					m_angle = ((SilverlightPath)child).Rotation;
				}
				if ((child is ShapeBase) && !(child is ChartObject ))
				{
					ShapeBase shape = (ShapeBase)child;
					shape.LayoutOptions = m_layoutOptions;
					shape.Draw();
                    if (m_clipPath != null)
                    {
                        shape.AddClip(m_clipPath);
                    }
				}
				m_visualElement.Children.Add(child.VisualElement);
			}

			m_visualElement.RenderTransform = transform;

            RegisterAsHyperlink();
		}

        /// <summary>
        /// Runs after the transform is set, so a linked object ends with an ElementInfo Tag instead
        /// of the DrawingObject Tag.
        /// </summary>
        private void RegisterAsHyperlink()
        {
            // Check if the object is a link
            if (!string.IsNullOrEmpty(this.Href))
            {
                ElementInfo info = new ElementInfo();
                info.GeneratingObject = this;
                this.VisualElement.Tag = info;

            }
        }

        public override FrameworkElement VisualElement
        {
            get { return m_visualElement; }
        }

		/// <summary>
		/// Returns the first child that is a ShapeBase, as GetFirstChildOfType finds it.
		/// </summary>
		internal ShapeBase GetDrawing()
		{
			return this.GetFirstChildOfType<ShapeBase>();
		}

		public override string InnerText
		{
			get { return ""; }
		}

		/// <summary>
		/// Starts from the parent, not this object, and returns the nearest Paragraph ancestor, or
		/// null when none exists.
		/// </summary>
		public override UIElementObject ContainingParagraph
		{
            get
            {
                UIElementObject ele = this;
                while (ele.Parent != null)
                {
                    ele = ele.Parent;
                    if (ele is Paragraph)
                    {
                        return ele;
                    }
                }
                return null;
            }
		}

		public override int Id { get; set; }

		/// <summary>
		/// Builds a fresh MatrixTransform on each call; m_layoutOptions must already be set by
		/// ExtractProperties.
		/// </summary>
		private MatrixTransform GetMatrixTransform()
		{
			MatrixTransform matrixTransform = new MatrixTransform();
			// With UseTransform and a zero angle, the parsed matrix is copied unchanged.
			if ( m_layoutOptions.UseTransform )
			{
				matrixTransform.Matrix = m_transform.Matrix;
				if ( m_angle != 0 )
				{
					RotateTransform rt = new RotateTransform()
					{
						Angle = m_angle,
						CenterX = 0,
						CenterY = 0
					};

					// Shifts X by height times the sine of the angle. For example, angle 90 and
					// height 50 give OffsetX + 50, moving the shape right by its height after it
					// turns about its origin.
					TranslateTransform tt = new TranslateTransform()
					{
						X = matrixTransform.Matrix.OffsetX + m_height * Math.Sin(m_angle * Math.PI / 180),
						Y = matrixTransform.Matrix.OffsetY
					};

					TransformGroup tg = new TransformGroup();
					if ( m_angle != 0 )
					{
						tg.Children.Add(rt);
					}
					tg.Children.Add(tt);
					// The result keeps only the parsed matrix's offsets, combined with the
					// rotation; its other components are replaced.
					matrixTransform.Matrix = tg.Value;
				}
			}
			else
			{
				// Without UseTransform, placement comes from the layout anchor instead of the
				// parsed "transform".
				if ( Double.IsNaN(m_angle) || Double.IsInfinity(m_angle) )
				{
					//No Rotation
					m_angle = 0;
				}

				// This checks the "flipX" and "flipY" values and writes the negated angle back
				// into m_angle, so Angle reports it afterwards.
				if ( FlipH == true && FlipV == true )
				{
					m_angle *= -1;
				}

                RotateTransform rt = new RotateTransform()
                {
                    Angle = m_angle,
                    CenterX = CenterX,
                    CenterY = CenterY
                };

                TranslateTransform tt = new TranslateTransform()
                {
                    X = m_layoutOptions.Anchor.X,
                    Y = m_layoutOptions.Anchor.Y
                };

                // This flips about the centre read from "center-x" and "center-y", using the
                // "flip-h" and "flip-v" values.
                ScaleTransform st = new ScaleTransform()
                {
                    ScaleX = _flipH ? -1 : 1,
                    ScaleY = _flipV ? -1 : 1,
                    CenterX = CenterX,
                    CenterY = CenterY
                };

				// The group applies its children in order: the shape is first flipped about its
				// centre, then rotated about the same centre, then moved to the anchor.
				TransformGroup tg = new TransformGroup();
				tg.Children.Add(st);
				tg.Children.Add(rt);
				tg.Children.Add(tt);
				matrixTransform.Matrix = tg.Value;             
			}
			return matrixTransform;
		}
	}
}
