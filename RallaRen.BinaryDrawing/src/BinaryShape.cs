using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using RallaRen.VML;
using RallaRen;
using DocumentFormat.OpenXml;

namespace RallaRen
{
	/// <summary>
	/// Class that represents a given shape within an office binary shape (Escher) file
	/// </summary>
	internal class BinaryShape
	{
		//Class attributes

		/// <summary>
		/// The name of the Shape. //need to be valid CSSIdentifier
		/// </summary>
		private string m_name = string.Empty;

		/// <summary>
		/// Indicates the version of the Office used to generate the shape
		/// </summary>
		protected ShapeOfficeVersion m_officeVersion = ShapeOfficeVersion.OtherThen2007;

		/// <summary>
		/// Indicates the guest type 
		/// </summary>
		private GuestType m_guestType;

		/// <summary>
		/// Represents the shape type
		/// </summary>
		protected ShapeTypes m_type;

		/// <summary>
		/// Represents the shapeId
		/// </summary>
		protected int m_shapeId = 0;

		/// <summary>
		/// Represents the path of the shape
		/// </summary>
		protected string m_path = string.Empty;

		/// <summary>
		/// Represents the text box rectuangle
		/// </summary>
		protected string m_textBoxRectangle = string.Empty;

		/// <summary>
		/// Represents the vml code of the shape
		/// </summary>
		protected string m_vmlCode = string.Empty;

		/// <summary>
		/// Represents the formulas of the shape
		/// </summary>
		protected List<string> m_formulas = new List<string>();

		/// <summary>
		/// Represents the adjustment properties of the sape
		/// </summary>
		protected List<string> m_adjustments = new List<string>();

		/// <summary>
		/// Represents the fill attribute of the shape
		/// </summary>
		protected string m_fill = string.Empty;
		
		/// <summary>
		/// Represents the gradient brush of the shape
		/// </summary>
		public GradientBrush m_gradBrush;

		/// <summary>
		/// Represents the stroke attribute of the shape
		/// </summary>
		protected string m_stroke = string.Empty;

		/// <summary>
		/// Represents the stroke weight of the shape
		/// </summary>
		protected string m_strokeWidth = "1";
		
		///<summary>
		/// Represents the join style of the shape
		///</summary>
		protected JoinStyle m_joinStyle = JoinStyle.Miter;

		/// <summary>
		/// Represents the coordinate size attirute of the shape
		/// </summary>
		protected string m_coordSize = "21600,21600";

		/// <summary>
		/// Represents the rotation of shape
		/// </summary>
		protected float m_rotation = 0f;

		/// <summary>
		/// Represents the shape anchor which holds rectangle of the shape
		/// </summary>
		protected IShapeAnchor m_anchor;

		/// <summary>
		/// Represents the Fill Opacity of the shape
		/// </summary>
		protected System.Byte m_fillOpacity = 0xff;

		/// <summary>
		/// Represents the fill style properties of the shape
		/// </summary>
		protected FillStyleProperties m_fillStyleProperties;

		/// <summary>
		/// Represents the line style properties of the shape
		/// </summary>
		protected LineStyleProperties m_lineStyleProperties;

		/// <summary>
		/// Represents the shape is flipped -x or not
		/// </summary>
		protected bool m_flipX = false;

		/// <summary>
		/// Represents the shape is flipped -y or not
		/// </summary>
		protected bool m_flipY = false;

		/// <summary>
		/// Represents the binary properties of the sahpe
		/// </summary>
		protected BinaryShapeProperties m_properties = null;


        /// <summary>
        /// Defaults to true and is cleared by ExtractProperties only when the container's
        /// grandparent is a DrawingGroupContainer; BuildOpenXmlElement and
        /// BuildBinaryDrawingEncapsulation both switch their coordinate handling on it.
        /// </summary>
        public bool Is_in_a_group
        {
            get { return m_is_in_a_group; }
            set { m_is_in_a_group = value; }
        }
		//Initialization

		/// <summary>
		/// Class Constructor
		/// </summary>
		public BinaryShape()
		{
		}

		/// <summary>
		/// Represents the shape anchor which holds rectangle of the shape
		/// </summary>
		public IShapeAnchor Anchor
		{
			get { return m_anchor; }
		}

        private bool m_is_in_a_group = true;

        /// <summary>
		/// Gets the shape type property of the binaryshape
		/// </summary>
		public virtual ShapeTypes ShapeType
		{
			get
			{
				return m_type;
			}			
		}

		/// <summary>
		/// Gets the path of the binaryshape
		/// </summary>
		/// <returns></returns>
		public virtual string GetPath()
		{
			return this.m_path;
		}

		/// <summary>
		/// Gets the textbox rectangle of the binaryshape
		/// </summary>
		/// <returns></returns>
		public virtual string GetTextBox()
		{
			return this.m_textBoxRectangle;
		}

		/// <summary>
		/// Gets the vml code of the binaryshape
		/// </summary>
		/// <returns></returns>
		public virtual string GetVmlCode()
		{
			return this.m_vmlCode;
		}

		/// <summary>
		/// Gets the formulas of the binaryshape
		/// </summary>
		/// <returns></returns>
		public virtual List<string> GetFormulas()
		{
			return this.m_formulas;
		}

		/// <summary>
		/// Gets the adjustments of the binaryshape
		/// </summary>
		/// <returns></returns>
		public virtual List<string> GetAdjustments()
		{
			return this.m_adjustments;
		}

		/// <summary>
		/// Gets the fill of the binaryshape
		/// </summary>
		/// <returns></returns>
		public virtual string GetFill()
		{
			return this.m_fill;
		}

		/// <summary>
		/// Gets the strokle of the binaryshape
		/// </summary>
		/// <returns></returns>
		public virtual string GetStroke()
		{
			return this.m_stroke;
		}

		/// <summary>
		/// Gets the stroke weight of binaryshape
		/// </summary>
		/// <returns></returns>
		public virtual string GetStrokeWidth()
		{
			return this.m_strokeWidth;
		}
		
		/// <summary>
		/// Gets the join style of the binaryshape
		/// </summary>
		/// <returns></returns>
		public virtual JoinStyle GetJoinStyle()
		{
			return this.m_joinStyle;
		}

		/// <summary>
		/// Gets the coordinate size of the binaryshape
		/// </summary>
		/// <returns></returns>
		public virtual string GetCoordSize()
		{
			return this.m_coordSize;
		}

		/// <summary>
		/// Extracts the properties of the binaryshape from the given shape container
		/// </summary>
		/// <param name="shapeContainer"></param>
		public virtual void ExtractProperties(ShapeContainer shapeContainer, GuestType guestType, IHostInfo hostInfo)
		{
			//shape properties
			this.m_properties = new BinaryShapeProperties(shapeContainer, guestType);
			//taking guest type to make difference between office file
			this.m_guestType = guestType;

			//getting the "Is_in_a_group" property of the shape
			if (shapeContainer.Parent.Parent.GetType() == typeof(DrawingGroupContainer))
			{
				Is_in_a_group = false;
			}

			// vShape may be null here, in which case id and flips keep their defaults; the metro
			// blob check further down also tests it for null.
			Shape vShape = shapeContainer.GetChild<Shape>();
			if (vShape != null)
			{
				this.m_shapeId = vShape.ShapeId;
				this.m_flipX = vShape.FlipH;
				this.m_flipY = vShape.FlipV;
			}
            // Any gradient hint (type, focus or angle) switches to the gradient brush path;
            // otherwise a plain fill colour is used and m_gradBrush stays null.
            if (m_properties.FillInfo.FillType != "" || m_properties.FillInfo.FillFocus != 0 || m_properties.FillInfo.FillAngle != 0)
            {
                ShapeFillInfo fillInfo = m_properties.FillInfo;
                m_gradBrush = new GradientBrush();
                string firstColor = GetColor(fillInfo.ColorValue, hostInfo);
                int focus = 0;
                // Focus above 100 is read as a negative value stored in an unsigned field, so it
                // is mapped back through UInt32.MaxValue + 1 before the offset of 100 is taken
                // off.
                if(fillInfo.FillFocus<=100)
                    focus = System.Convert.ToInt32(fillInfo.FillFocus);
                else
                    focus = System.Convert.ToInt32((System.UInt32.MaxValue + 1d - 100) - fillInfo.FillFocus);
                double angle = System.Convert.ToDouble(fillInfo.FillAngle);
                
                // An angle of zero is replaced by -90 before it is passed on to the brush.
                if (angle==0)
                { 
                    angle = -90;
                }
                string gradStops = "";
                // A '#' means fillColors holds an explicit stop list; without one it is read as a
                // single numeric colour for the second gradient colour.
                if(fillInfo.fillColors.Contains('#')){
                    gradStops = fillInfo.fillColors;
                    // When a ';' comes before the first '#', the text before it is a numeric
                    // colour index for the second colour, and the stop list starts after that ';'.
                    if (gradStops.IndexOf(";") < gradStops.IndexOf("#")){
                        string firstColorIndex = gradStops.Substring(0, gradStops.IndexOf(";"));
                        if (!string.IsNullOrEmpty(firstColorIndex))
                        {
                            gradStops = GetColor(System.Convert.ToUInt32(firstColorIndex), hostInfo);
                            System.Drawing.Color secondColor = ColorHelper.ParseColor(gradStops);
                            if (fillInfo.FillBackOpacity != 65536)
                            {
                                GradientBrush.SetOpacity(fillInfo.FillBackOpacity.ToString() + "f", ref secondColor);
                            }
                            m_gradBrush = new GradientBrush(ColorHelper.ParseColor(firstColor), secondColor, System.Convert.ToDecimal(angle));
                            gradStops = fillInfo.fillColors;
                            gradStops = gradStops.Substring(gradStops.IndexOf(";") + 1);
                        }
                    }
                    else
                    {
                        // Here the angle is divided by 65536, as it is for the stop positions
                        // below, while the other branches pass the angle unscaled.
                        m_gradBrush.SetAngle(System.Convert.ToDecimal(angle / 65536));
                    }
                    if (gradStops.StartsWith(";"))
                    {
                        gradStops = gradStops.Substring(1);
                    }
                    while (true)
                    {
                        if (string.IsNullOrEmpty(gradStops))
                            break;
                        string pos = "";
                        string color = "";
                        // Each stop is taken as "pos" followed by two separator characters before
                        // the '#', and the colour runs up to the next ';'. Every stop therefore
                        // needs a trailing ';', or IndexOf returns -1 and Substring throws.
                        pos = gradStops.Substring(0, gradStops.IndexOf("#") - 2);
                        if (string.IsNullOrEmpty(pos))
                            break;
                        else
                            gradStops = gradStops.Substring(pos.Length + 3);
                        color = gradStops.Substring(2, gradStops.IndexOf(";") - 2);
                        if (string.IsNullOrEmpty(color))
                            break;
                        else
                        {
                            System.Drawing.Color col = ColorHelper.ParseColor(color);
                            if (fillInfo.FillBackOpacity != 65536)
                            {
                                GradientBrush.SetOpacity(fillInfo.FillBackOpacity.ToString() + "f", ref col);
                            }
                            // Positions are 16.16 fixed point, so for example 32768 / 65536 gives
                            // 0.5.
                            m_gradBrush.AddGradientStop(System.Convert.ToDouble(pos) / 65536, col);
                            if (gradStops.Length > color.Length + 3)
                                gradStops = gradStops.Substring(color.Length + 3);
                            else
                                break;
                        }

                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(fillInfo.fillColors))
                    {
                        // With no second colour given, white is used.
                        gradStops = "ffffff";
                    }
                    else
                    {
                        gradStops = GetColor(System.Convert.ToUInt32(fillInfo.fillColors), hostInfo);
                    }
                    System.Drawing.Color secondColor = ColorHelper.ParseColor(gradStops);
                    if (fillInfo.FillBackOpacity != 65536)
                    {
                        GradientBrush.SetOpacity(fillInfo.FillBackOpacity.ToString() + "f", ref secondColor);
                    }
                    m_gradBrush = new GradientBrush(ColorHelper.ParseColor(firstColor), secondColor, System.Convert.ToDecimal(angle));
                }
                if (fillInfo.FillToLeft != 0 || fillInfo.FillToTop != 0)
                {
                    // FillToLeft and FillToTop are 16.16 fractions turned into percent: 65536 /
                    // 655.36 = 100.
                    float left = (float)(fillInfo.FillToLeft / 655.36);
                    float top = (float)(fillInfo.FillToTop / 655.36);
                    // A radial fill always forces the focus to 100, replacing any value computed
                    // above.
                    focus = 100;
                    m_gradBrush.AddSimpleRadial("radial", left, top);
                }
                m_gradBrush.SetFocus(System.Convert.ToString(focus), m_gradBrush);
            }
            else
            {
                m_fill = GetColor(m_properties.FillInfo.ColorValue, hostInfo);
            }
			// This runs after the gradient branch, so the opacity is read even when m_fill stayed
			// empty.
			m_fillOpacity = m_properties.FillInfo.ColorOpacity;
			
			m_stroke = GetColor(m_properties.StrokeInfo.ColorValue, hostInfo);
			m_strokeWidth = m_properties.StrokeInfo.Width.ToString();


			if (!string.IsNullOrEmpty(m_fill))
			{
				if(m_fillOpacity!= 255)
					m_fill = System.Convert.ToString(m_fillOpacity, 16) + m_fill;
				if (m_fill.Length % 2 != 0)
				{
					m_fill = "0" + m_fill;
				}
			}

			// If the shape has an fUseFilled property 
			if (this.m_properties.FillInfo.Style.UseFFilled && !this.m_properties.FillInfo.Style.FFilled)
			{
				// An explicit "not filled" flag overrides any fill colour extracted above.
				this.m_fill = string.Empty;
			}

			//if the shape has fUseline property
			if (this.m_properties.StrokeInfo.Style.UsedFLine && !this.m_properties.StrokeInfo.Style.FLine)
			{
				this.m_stroke = string.Empty;
			}
			else
			{
				if (this.m_properties.MasterShape == 0 || this.m_properties.StrokeInfo.Style.UsedFLine)
				{
					// There is a difference between the 2003 and 2007 versions
					// reagrding the shape properties of a line.
					if (string.IsNullOrEmpty(this.m_stroke))
					{
						// A line that is not switched off defaults to black when no colour
						// resolved, but only for shapes without a master shape or with an explicit
						// line flag.
						this.m_stroke = "000000";
					}
				}
			}

			// Rotation attribute
			this.m_rotation = this.m_properties.GeometryInfo.Rotation;

			// vShape is null-checked here.
			if (this.m_properties.HasMetroBlob && vShape != null && vShape.Instance != 100)
			{
				this.m_officeVersion = ShapeOfficeVersion.Version2007;
			}

			this.ExtractShapeAnchor(shapeContainer, hostInfo);

			// Normalisation needs both the anchor and the raw rotation, so it must run after
			// ExtractShapeAnchor and before the flip adjustment below.
			this.NormalizeShapeAnchor();

			// exchange rotation angle for flipped shapes
			if ((m_flipX && !m_flipY) || (!m_flipX && m_flipY))
			{
				if (this.m_rotation != 0)
				{
					this.m_rotation = (360 - this.m_rotation);
					this.m_properties.GeometryInfo.Rotation = this.m_rotation;
				}
			}
		}

		/// <summary>
		/// Builds a Binary Drawing encapsulation basedon the binary shape.
		/// </summary>
		/// <returns>A Binary Drawing encapsulation representing the binary shape.</returns>
		public virtual BinaryDrawingEncapsulation BuildBinaryDrawingEncapsulation()
		{
			// With neither a path nor adjustments there is nothing to draw, so null is returned
			// and callers must handle it.
			if(this.m_path == string.Empty && m_adjustments.Count == 0 )
				return null;

			LineCapStyleInfo lineCapStyleInfo = new LineCapStyleInfo()
			{
				HasEndArrow = false,
				HasStartArrow = false
			};
			// we need to inform the vml constructor if we have an arrow at the start/end of the line
			if (this.m_properties != null && this.m_properties.StrokeInfo != null)
			{
				if (this.m_properties.StrokeInfo.HasStartArrow)
				{
					lineCapStyleInfo.HasStartArrow = true;
				}
				if (this.m_properties.StrokeInfo.HasEndArrow)
				{
					lineCapStyleInfo.HasEndArrow = true;
				}
			}
			// m_anchor is dereferenced after this, so ExtractProperties must have run with a known
			// guest type.
			BinaryDrawingEncapsulation vmlEncapsulation = new BinaryDrawingEncapsulation(this.m_adjustments, this.m_path, this.m_formulas,
				this.m_textBoxRectangle, this.m_type.ToString(), ColorHelper.ParseColor(this.m_stroke), (float)System.Convert.ToDouble(this.m_strokeWidth), ColorHelper.ParseColor(this.m_fill),
				this.m_coordSize, this.m_flipX, this.m_flipY, lineCapStyleInfo, m_gradBrush);
			vmlEncapsulation.Width = m_anchor.Right - m_anchor.Left;
			vmlEncapsulation.Height = m_anchor.Bottom - m_anchor.Top;
			vmlEncapsulation.X = m_anchor.Left;
			vmlEncapsulation.Y = m_anchor.Top;
            // Word shapes inside a group are scaled to match the 20-unit-per-point scale that
            // BuildOpenXmlElement uses for grouped shapes. Note that this multiplies by PtToPx
            // while that method divides by it.
            if (Is_in_a_group && m_guestType.ToString()=="Word")
            {
                //to make width and height and x and y in included in a group in word  
                vmlEncapsulation.Width = (float)(vmlEncapsulation.Width * 20 * BinaryDrawingConverter.PtToPx);
                vmlEncapsulation.Height = (float)(vmlEncapsulation.Height * 20 * BinaryDrawingConverter.PtToPx);
                vmlEncapsulation.X = (float)(vmlEncapsulation.X * 20 * BinaryDrawingConverter.PtToPx);
                vmlEncapsulation.Y = (float)(vmlEncapsulation.Y * 20 * BinaryDrawingConverter.PtToPx);
            }
            vmlEncapsulation.Rotation = m_rotation;
            return vmlEncapsulation;
		}

		/// <summary>
		/// Builds the respective representation of the binary shape in Open Xml and returns it.
		/// </summary>
		/// <returns>The Open Xml representation of the binary shape.</returns>
		public virtual DocumentFormat.OpenXml.OpenXmlElement BuildOpenXmlElement()
		{
			DocumentFormat.OpenXml.Vml.Shape shape = new DocumentFormat.OpenXml.Vml.Shape();
			// The type and id are written as "#_x0000_t<type number>" and "_x0000_s<shape id>".
			shape.Type = new DocumentFormat.OpenXml.StringValue("#_x0000_t" + ((int)this.m_type).ToString());
			shape.Id = new DocumentFormat.OpenXml.StringValue("_x0000_s" + this.m_shapeId);

			// add adjusments
			// the adjustment values basically always use the unit twips. 900 twips = 45 deg.
			// msdn: 3.1.3.1 adj attribute * Each adjustment value has a 15.2 fixed-point format (16 bits before the decimal point and 16 after).
			string adjusment = string.Empty;
			foreach (string adjustValue in m_adjustments)
			{
				adjusment += (adjustValue + ",");
			}
			if (adjusment.Length > 0)
			{
				// Drops the trailing comma, so for example ["5400","10800"] becomes "5400,10800".
				adjusment = adjusment.Remove(adjusment.Length - 1);
			}
			shape.Adjustment = new DocumentFormat.OpenXml.StringValue(adjusment);

			// add fill- and strokecolor
			// Filled attribute
			if (m_guestType == GuestType.Word)
			{
				// In Word an unflagged shape is always filled, and white is used when no colour
				// was resolved.
				if (this.m_properties.FillInfo.Style.UseFFilled && !this.m_properties.FillInfo.Style.FFilled)
				{
					shape.Filled = DocumentFormat.OpenXml.TrueFalseValue.FromBoolean(false);
				}
				else
				{
					shape.Filled = DocumentFormat.OpenXml.TrueFalseValue.FromBoolean(true);
					shape.FillColor = new DocumentFormat.OpenXml.StringValue("#" + (string.IsNullOrEmpty(m_fill) ? "ffffffff" : m_fill));
				}
			}
			else
			{
				if (!string.IsNullOrEmpty(m_fill))
				{
					shape.Filled = DocumentFormat.OpenXml.TrueFalseValue.FromBoolean(true);
					shape.FillColor = new DocumentFormat.OpenXml.StringValue("#" + m_fill);
				}
				else
				{
					shape.Filled = DocumentFormat.OpenXml.TrueFalseValue.FromBoolean(false);
				}
			}

			// Stroked attribute
			if (!string.IsNullOrEmpty(m_stroke))
			{
                    shape.Stroked = DocumentFormat.OpenXml.TrueFalseValue.FromBoolean(true);
                    shape.StrokeColor = new DocumentFormat.OpenXml.StringValue("#" + m_stroke);
			}
			else
			{
				shape.Stroked = DocumentFormat.OpenXml.TrueFalseValue.FromBoolean(false);
			}

			// stroke weight
			if (!string.IsNullOrEmpty(m_strokeWidth))
			{
				shape.StrokeWeight = new DocumentFormat.OpenXml.StringValue(m_strokeWidth);
			}

			// extract coordinate size
			// The size of the coordinate space for the parent shape in twips. Not needed in Word, but in other office file
			if (!string.IsNullOrEmpty(m_coordSize))
			{
				shape.CoordinateSize = new DocumentFormat.OpenXml.StringValue(m_coordSize);
			}

			// add href attribute
			if (this.m_properties.HyperlinkObject != null && !string.IsNullOrEmpty(this.m_properties.HyperlinkObject.LinkTo))
			{
				shape.Href = this.m_properties.HyperlinkObject.LinkTo;
			}

			// add the anchor and other styles (stroke, filled ecc.)
			System.Text.StringBuilder styleAttributeContents = new System.Text.StringBuilder();
			//use this style for shapes without group
			if (!Is_in_a_group)
			{
				// Ungrouped shapes write the anchor values as they are, and any zero value is
				// omitted.
				if (m_anchor.Right - m_anchor.Left != 0)
				{
					styleAttributeContents.Append("width:");
					styleAttributeContents.Append((m_anchor.Right - m_anchor.Left).ToString() + ";");
				}
				if (m_anchor.Bottom - m_anchor.Top != 0)
				{
					styleAttributeContents.Append("height:");
					styleAttributeContents.Append((m_anchor.Bottom - m_anchor.Top).ToString() + ";");
				}
				if (m_anchor.Left != 0)
				{
					styleAttributeContents.Append("margin-left:");
					styleAttributeContents.Append(m_anchor.Left.ToString() + ";");
				}
				if (m_anchor.Top != 0)
				{
					styleAttributeContents.Append("margin-top:");
					styleAttributeContents.Append(m_anchor.Top.ToString() + ";");
				}
			}
			else
			{
				// Grouped shapes use the group coordinate scale: 20 units per point divided by
				// PtToPx, truncated. For example, a width of 13.3 gives 13.3 * 20 / 1.33 = 200.
				double width = ((m_anchor.Right - m_anchor.Left) * 20 / BinaryDrawingConverter.PtToPx);
				width = System.Math.Truncate(width);
				if (width != 0)
				{
					styleAttributeContents.Append("width:");
					styleAttributeContents.Append(width.ToString() + ";");
				}
				double height = ((m_anchor.Bottom - m_anchor.Top) * 20 / BinaryDrawingConverter.PtToPx);
				height = System.Math.Truncate(height);
				if (height != 0)
				{
					styleAttributeContents.Append("height:");
					styleAttributeContents.Append(height.ToString() + ";");
				}
				#region left
                double left = (m_anchor.Left*20 / BinaryDrawingConverter.PtToPx);
				left = System.Math.Truncate(left);
				// The test is on the raw anchor value, so a small non-zero left that truncates to
				// 0 still writes "left:0".
				if (m_anchor.Left != 0)
				{
					styleAttributeContents.Append("left:"+left.ToString() + ";");
				}
				#endregion left
				#region top
                double top = (m_anchor.Top*20 / BinaryDrawingConverter.PtToPx);
				top = System.Math.Truncate(top);
				if (m_anchor.Top != 0)
				{
					styleAttributeContents.Append("top:"+top.ToString() + ";");
				}
				#endregion top
			}
			if (this.m_rotation != 0)
			{
				styleAttributeContents.Append("rotation:" + this.m_rotation.ToString() + ";");
			}
			if (this.m_flipX || this.m_flipY)
			{
				// Both flips together produce "flip:x y;".
				styleAttributeContents.Append("flip:" + (this.m_flipX ? "x " : "") + (this.m_flipY ? "y" : "") + ";");
			}
			// position:absolute is always appended last, so the style string is never empty.
			styleAttributeContents.Append("position:absolute;");
			shape.Style = new DocumentFormat.OpenXml.StringValue();
			shape.Style.Value = styleAttributeContents.ToString(); ;

			// stroke element if necessary
			if (this.m_properties != null && this.m_properties.StrokeInfo != null)
			{
				// add a stroke element to set arrow type
				if (this.m_properties.StrokeInfo.HasEndArrow || this.m_properties.StrokeInfo.HasStartArrow)
				{
					DocumentFormat.OpenXml.Vml.Stroke strokeEl = new DocumentFormat.OpenXml.Vml.Stroke();
					if (this.m_properties.StrokeInfo.HasStartArrow)
					{
						strokeEl.StartArrow = DocumentFormat.OpenXml.Vml.StrokeArrowValues.Classic;
					}
					if (this.m_properties.StrokeInfo.HasEndArrow)
					{
						strokeEl.EndArrow = DocumentFormat.OpenXml.Vml.StrokeArrowValues.Classic;
					}
					shape.AppendChild(strokeEl);
				}
			}

			return shape;
		}

		/// <summary>
		/// Extracts the attribute anchorOfShape of the BinaryShape.
		/// </summary>
		/// <param name="shapeContainer">The shape to extract the anchor from.</param>
		/// <param name="hostInfo">The host application information.</param>
		private void ExtractShapeAnchor(ShapeContainer shapeContainer, IHostInfo hostInfo)
		{
			switch (this.m_guestType)
			{
				case GuestType.Excel:					
					this.m_anchor = ExcelBinaryUtil.GetShapeAnchor(shapeContainer, hostInfo);					
					break;

				case GuestType.PowerPoint:					
					this.m_anchor = PowerPointBinaryUtil.GetShapeAnchor(shapeContainer, hostInfo);					
					break;

				case GuestType.Word:					
					this.m_anchor = WordBinaryUtil.GetShapeAnchor(shapeContainer, hostInfo);					
					break;

				default:
					// do nothing;
					break;
			}
		}

		/// <summary>
		/// There are some cases, where the shape anchor yields wrong results. In thies cases we try to fix the
		/// anchor data. Particularly reject rotated shapes whose rotation is bigger then 45 degrees.
		/// </summary>
		private void NormalizeShapeAnchor()
		{
			// shape rotated more than 45 Degrees
			// ensure rotation between 0 - 360 degrees
			if (this.m_rotation < 0)
			{
				this.m_rotation += 360;
			}
			// Rotations in [45,135) or [225,315) are treated as near-perpendicular. For these,
			// width and height are swapped and the corner is rotated 90° about the centre so the
			// anchor matches the rotated bounding box. The check assumes the rotation is below 360
			// once negatives have been wrapped.
			if (((this.m_rotation >= 45) && (this.m_rotation < 135))
				|| ((this.m_rotation >= 225) && (this.m_rotation < 315)))
			{
				// fix Microsoft's shape anchor position
				float height = m_anchor.Right - m_anchor.Left;
				float width = m_anchor.Bottom - m_anchor.Top;
				PointF shapeAnchorTopLeftCorner = new PointF(m_anchor.Left, m_anchor.Bottom);
				OfficeBinaryUtil.RotatePoint(90.0f, ref shapeAnchorTopLeftCorner,
					this.m_anchor.Left + (height / 2.0f), this.m_anchor.Top + (width / 2.0f));
				this.m_anchor = new ShapeAnchor(shapeAnchorTopLeftCorner.X, shapeAnchorTopLeftCorner.Y,
					shapeAnchorTopLeftCorner.X + width, shapeAnchorTopLeftCorner.Y + height);
			}
		}
		/// <summary>
		/// Gets a string of the rgb color, returned by the correct method.
		/// </summary>
		/// <param name="colorValue">The color value.</param>
		/// <param name="hostInfo">Representation of the host application.</param>
		/// <returns>A string of the rgb color.</returns>
		private string GetColor(uint? colorValue, IHostInfo hostInfo)
		{
			// A missing colour gives an empty string, which later means "no fill" or "no stroke".
			if (!colorValue.HasValue) { return string.Empty; }

			switch (this.m_guestType)
			{
				case GuestType.Excel:
					return ExcelBinaryUtil.GetRgbColor(colorValue.Value, hostInfo);

				case GuestType.PowerPoint:
					return PowerPointBinaryUtil.GetRgbColor(colorValue.Value, hostInfo);

				case GuestType.Word:
					return WordBinaryUtil.GetRgbColor(colorValue.Value, hostInfo);

				default:
					// do nothing;
					return string.Empty;
			}
		}

		/// <summary>
		/// Returns the binary shape properties.
		/// </summary>
		public BinaryShapeProperties Properties
		{
			get
			{
				return m_properties;
			}
		}
	}
}
