/*
 * Turns one VML shape element into XML drawing output. AsignAttributtesValue fills attributes the
 * shape lacks from its shapetype, parses style, adjustments and coordinates, evaluates the
 * formulas in order, rewrites the path tokens, and sets the stroke, brush, gradient and arrow
 * state. Draw then loads the bounding box, flips, brush and stroke into the shared VMLPathDecoder,
 * which writes the path. That attribute pass must run, directly or through
 * ExtractShapeInformation, before Draw or GetTextBoxRect, because both read the Style, Parameters
 * and formula results it sets. VMLStroke holds and writes stroke color and weight, and VMLSubPath
 * collects the segments of one subpath and writes them as move-to, line-to, arc-to and curve-to
 * elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using Vml=DocumentFormat.OpenXml.Vml;
using System.Drawing;
using System.Xml;
using System.Xml.Serialization;
using System.IO;







namespace RallaRen.VML
{
	// Every shape is composed of some lines and curves shaped in the right direction
	// This class implements a closed set of paths combinations that "draws" a closed curve
	// after it the curve is filled with a color depicted by a single color property, or a color gradiant
	// depicted by two properties, the init color and the final color.  Then the figure adopts a gradient direction
	// that depends on another variable focus and an angle that define the direction of this gradient
	// pag 245 ecma if we want to go deep
	class VMLShapeResource : VMLBaseDrawing
	{
		

		VMLShape m_shapeBase;

		// This flag is used to determine if a shape has information about the path, 
		// since most of the shapes do, but some shapes contain only information about fillers or strokes
		// so it is necessary to add another path, or manually construct the path.
		bool m_hasPathInformation;
		//This is the base property that will hold all href, adjustment, height and width information
		Vml.Shape m_shape 
		{
			get;set;
		}

		List<String> m_formulaValues;
		public List<String> FormulaValues
		{
			get { return m_formulaValues;}
			set { m_formulaValues = value;}
		}

		/// <summary>
		/// Path tokens for the decoder. They come from the edge path after guideline replacement
		/// and then formula replacement, or from the fixed fallback string set in Draw.
		/// </summary>
		public String[] Parameters
		{
			get;set;
		}

		//It is used to translate the points from the actua1 world to the logical world
		PointF m_coordinateOrigin
		{
			get;set;
		}

		public PointF CoordinateSize
		{
			get;set;
		}

		/// <summary>
		/// Eight slots from ParseAdjustment, or null when neither the shape nor its shapetype has
		/// an adjustment. "#n" formula tokens index into it.
		/// </summary>
		public long[] Adjustments
		{
			get;set;
		}
		
		/// <summary>
		/// Shared decoder that receives the transform, brush, stroke and flips from this resource
		/// and writes the actual path output.
		/// </summary>
		public VMLPathDecoder PathDecoder;

		/// <summary>
		/// Starts with a default stroke (black, weight 1, visible), a default brush and no arrows.
		/// ParseStyle may later replace the bounding box passed in here.
		/// </summary>
		public VMLShapeResource(Vml.Shape _Shape, VMLShape _ShapeBase, RectangleF _BoundingBox)
		{
			Stroke=new VMLStroke();
			Brush=new VMLBrush();
			m_shape = _Shape;
			m_shapeBase = _ShapeBase;
			PathDecoder = new VMLPathDecoder(false);
			BoundingBox = _BoundingBox;
			LineCapStyle = new LineCapStyleInfo(){HasEndArrow=false,HasStartArrow=false};
		}

		public override void Draw(XmlWriter pen)
		{
			// The bounding box becomes the decoder's scale and translation. For example, a box at
			// 10,20 of size 100x50 gives ScaleX 100, ScaleY 50, TranslateX 10 and TranslateY 20.
			PathDecoder.matrix.ScaleX = BoundingBox.Width;
			PathDecoder.matrix.ScaleY = BoundingBox.Height;
			PathDecoder.matrix.TranslateX = BoundingBox.X;
			PathDecoder.matrix.TranslateY = BoundingBox.Y;
			PathDecoder.matrix.Rotation = Style.Angle;
			PathDecoder.PositionAttributtes = Style.PositionAttributes;

			// This runs before the brush and stroke are handed over. The decoder gets these same
			// objects, so switching them off here also switches them off for the resource.
			if (Style.IsInvisible)
			{
				Brush.Exists = false;
				Stroke.Exists = false;
			}

			// A gradient takes precedence, and the plain brush is cleared so the decoder sees only
			// one fill.
			if (GradBrush != null)
			{
				PathDecoder.GradientBrush = GradBrush;
				PathDecoder.Brush = null;
			}
			else
				PathDecoder.Brush = Brush;
			

			PathDecoder.Stroke = Stroke;
			PathDecoder.FlipY = Style.FlipY;
			PathDecoder.FlipX = Style.FlipX;

			if (m_hasPathInformation)
			{
				PathDecoder.Draw(pen, this.Parameters, CoordinateSize);
			}
			else
			{
				//If we have a customer shape with no formula and coordinate size we hard code it to size 1,1
				//for the formula and pathdecoder
				CoordinateSize = new PointF(1,1);

				// Each character becomes its own token, so every coordinate is a single digit. The
				// path moves to 0,0, draws lines through 1,0, 1,1 and 0,1, then closes and ends,
				// which covers the whole 1,1 coordinate space.
				string[] tokens = "m00l101101xe".Select(p=>p.ToString()).ToArray();
				Parameters = tokens;

				PathDecoder.Draw(pen, this.Parameters, CoordinateSize);
			}

			// Validity is known only after drawing, and an invalid path is only logged here, by id
			// or as "no-name".
			if (!PathDecoder.Valid)
			{
				Logger.Debug("The vml path with id:" + (m_shape.Id!=null? ((String)m_shape.Id).ToString():" no-name") + " will not be displayed.");
			}
		}

		/// <summary>
		/// ComputeRelativeSize runs against the shape before the bounding box is built, so the
		/// margins and size it yields are the ones used.
		/// </summary>
		private void ParseStyle(String style)
		{
			this.Style = new VMLShapeStyle(style);
			Style.Parse();
			Style.ComputeRelativeSize(m_shape);
			BoundingBox = new RectangleF(Style.MarginLeft, Style.MarginTop, Style.Width, Style.Height);
		}

		

		private void ParseAndAddFormulaEquation(String Equation)
		{
			string[] tokens = null;
			tokens = Equation.Split(' ');

			for (int i = 1; i < tokens.Length; ++i)
			{
				tokens[i] = tokens[i].Trim();
				
				// Substring(1) drops the first character, so the digits must follow it directly.
				// Adjustments must be non-null here, which holds only when an adjustment was
				// parsed.
				if (tokens[i].Contains("#"))
				{
					int p = Int32.Parse(tokens[i].Substring(1));
					tokens[i] = Adjustments[p].ToString();
				}
				else
				{
					// Any token containing a letter lands here. A name outside the cases below
					// throws.
					if (System.Text.RegularExpressions.Regex.IsMatch(tokens[i],"[a-zA-Z]+") )
					{
						tokens[i] = tokens[i].Trim();
						
						switch (tokens[i])
						{
							case "width":
								tokens[i] = CoordinateSize.X.ToString();
								break;
							
							case "height":
								tokens[i] = CoordinateSize.Y.ToString();
								break;
						
							case "lineDrawn":
								tokens[i] = 1.ToString();
								break;

							case "pixelLineWidth":
								// The weight is rounded to a whole number, so 1.6 becomes 2.
								tokens[i] = ((long)Math.Round(this.Stroke.Weight)).ToString();
								break;

							case "pixelWidth":
								tokens[i] = CoordinateSize.X.ToString();
								break;

							case "pixelHeight":
								tokens[i] = CoordinateSize.Y.ToString();
								break;
							default:
								throw new Exception("Unimplemented formula string value");
						}
					} 
					else
					{
						// "@n" needs n to be an index already filled, so formulas can only refer
						// to formulas that come before them.
						if(tokens[i].Contains("@"))
						{
							tokens[i] = tokens[i].Substring(1);
							tokens[i] = m_formulaValues[Int32.Parse(tokens[i])];
						}
					}
				}
			}

			VMLFormula function;
			long result;
			// An operation name missing from the map leaves function null, so the call below
			// throws.
			PathDecoder.FormulaMap.TryGetValue(tokens[0], out function);

			// After substitution, every argument must parse as a whole Int64 number, so a
			// fractional text such as "1.5" throws FormatException.
			long p1 = Int64.Parse(tokens[1]);

			long p2;
			if (tokens.Length>2)
			{
				p2 = Int64.Parse(tokens[2]);
			}
			else
			{
				p2 = 0;
			}

			long p3;
			if (tokens.Length>3)
			{
				p3 = Int64.Parse(tokens[3]);
			}
			else
			{
				p3 = 0;
			}

			result = function(p1,p2,p3);
			m_formulaValues.Add(result.ToString());
		}

		/// <summary>
		/// ",," is first turned into ",0," so an empty slot counts as zero. For example,
		/// "5400,,100" gives 5400, 0 and 100, and the remaining five slots stay 0. More than eight
		/// values throws IndexOutOfRangeException.
		/// </summary>
		private long[] ParseAdjustment(string input)
		{
			long[] arrToReturn = new long[8];
			string[] straValues = input.ToString().Replace(",," ,",0,").Split(new char[]{' ' , ','}, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < straValues.Length; ++i)
			{
				arrToReturn[i] = Int64.Parse(straValues[i]);
			}

			return arrToReturn;
		}

		//If attributtes are not defined in the source, they are taken from the shape type
		private void CopyProperties(Vml.Shape shape, Vml.Shapetype shapeType)
		{
			// Attributes are copied only where the shape has none, so the shape's own values
			// always win. Formulas are cloned so the shapetype keeps its own child.
			if (shapeType == null)
			{
				return;
			}
			
			if (shape.Adjustment == null && shapeType.Adjustment != null)
				shape.Adjustment = shapeType.Adjustment;
				
			if (shape.EdgePath == null && shapeType.EdgePath != null)
				shape.EdgePath = shapeType.EdgePath;
				
			if (shape.CoordinateOrigin == null && shapeType.CoordinateOrigin != null)
			shape.CoordinateOrigin = shapeType.CoordinateOrigin;
			
			if (shape.CoordinateSize == null && shapeType.CoordinateSize != null)
				shape.CoordinateSize = shapeType.CoordinateSize;

			Vml.Formulas _formulas = shapeType.GetFirstChild<Vml.Formulas>();
			if (shape.GetFirstChild<Vml.Formulas>() == null && _formulas != null  )
			{
				shape.AppendChild<Vml.Formulas>((Vml.Formulas)_formulas.Clone());
			}

			if (shape.Stroked == null && shapeType.Stroked != null)
				shape.Stroked = shapeType.Stroked;
				
			if (shape.Filled == null && shapeType.Filled != null)
				shape.Filled = shapeType.Filled;				
			
		}


		public void AsignAttributtesValue()
		{
			//If the shape has base-properties stored in the ShapeType node, we copy them into the
			//shape element, for future manipulation.
			if(m_shape.Type!=null && m_shape.Type.HasValue)
			{
				// Copying happens first so that the adjustment, path, formulas and coordinates
				// inherited from the shapetype are visible to every step below.
				Vml.Shapetype shapeType = GetShapeType(m_shape.Type, m_shape.Parent);
				CopyProperties(m_shape, shapeType);
			}

			//Default parameters
			if (m_shape.Adjustment != null)
			{
				Adjustments = ParseAdjustment((String)m_shape.Adjustment);
			}
			else
			{
				Adjustments = null;
			}

			if (m_shape.Style != null)
			{
				this.ParseStyle((String)m_shape.Style);
				PathDecoder.ZIndex = this.Style.ZIndex;
				PathDecoder.PositionAttributtes = this.Style.PositionAttributes;
			}

			if (m_shape.EdgePath != null)
			{
				m_hasPathInformation = true;
				// The flips come from Style, which ParseStyle sets above from the shape's style
				// attribute.
				PathDecoder.FlipX = Style.FlipX;
				PathDecoder.FlipY = Style.FlipY;
				this.Parameters = PathDecoder.ReplaceGuidelines((String)m_shape.EdgePath);
			}
			else
			{
				m_hasPathInformation = false;
			}

			this.Href = (String)m_shape.Href;

			this.RefId = (String)m_shape.Id;
			
			if (m_shape.CoordinateOrigin != null)
			{
				m_coordinateOrigin = DrawingUtil.ParseCoordinates(m_shape.CoordinateOrigin);
			}
			else
			{
				m_coordinateOrigin = new PointF();
			}

			if (m_shape.CoordinateSize != null)
			{
				CoordinateSize = DrawingUtil.ParseCoordinates(m_shape.CoordinateSize);
			}
			else
			{
				// With no coordinate size the logical space defaults to 1000 by 1000. Formula
				// "width" and "height" read this value, so it must be set before the formulas run.
				CoordinateSize = new PointF(1000,1000);
			}

			m_formulaValues = new List<String>();
			// Descendants include a formulas child appended by CopyProperties. All equations are
			// gathered in document order and evaluated in that order, which is what makes "@n"
			// indices line up.
			IEnumerable<Vml.Formulas> formulasGroup = m_shape.Descendants<Vml.Formulas>();
			if (formulasGroup.Count() != 0)
			{
				List<String> formulaStrings = new List<String>();
				foreach (Vml.Formulas formulas in formulasGroup)
				{
					foreach (Vml.Formula f in formulas.Descendants<Vml.Formula>())
					{
						formulaStrings.Add((String)f.Equation);
					}
				}

				foreach (String e in formulaStrings)
				{
					ParseAndAddFormulaEquation(e);
				}

				// Parameters is still null when there is no edge path, and then there are no
				// tokens to rewrite.
				if (Parameters != null)
				{
					this.Parameters = PathDecoder.ReplaceFormulaElements(Parameters, Adjustments, m_formulaValues);
				}
			}
			
			IEnumerable<Vml.Stroke> strokeGroup = m_shape.Descendants<Vml.Stroke>();
			if ( (strokeGroup != null)  && (strokeGroup.Count() != 0))
			{
				bool hasStartArrow = false;
				bool hasEndArrow = false;

				// An end counts as arrowed when any stroke child gives it block, classic or open.
				// Other arrow values leave it false, and LineCapStyle is replaced only when stroke
				// children exist.
				foreach (Vml.Stroke stroke in strokeGroup)
				{
					if (stroke.EndArrow!=null)
					{
						if(stroke.EndArrow.Value == Vml.StrokeArrowValues.Block || stroke.EndArrow.Value == Vml.StrokeArrowValues.Classic || stroke.EndArrow.Value == Vml.StrokeArrowValues.Open)
						{
							hasEndArrow = true;
						}
					}
					
					if (stroke.StartArrow!=null)
					{
						if(stroke.StartArrow.Value == Vml.StrokeArrowValues.Block || stroke.StartArrow.Value == Vml.StrokeArrowValues.Classic || stroke.StartArrow.Value == Vml.StrokeArrowValues.Open)
						{
							hasStartArrow = true;
						}
					}
				}

				this.LineCapStyle = new LineCapStyleInfo() {HasStartArrow=hasStartArrow,HasEndArrow=hasEndArrow};
			}



			// A stroke color containing "none" leaves the stroke untouched. A stroke weight alone
			// also makes the stroke visible.
			if (m_shape.StrokeColor != null && !m_shape.StrokeColor.Value.Contains("none"))
			{

				Stroke.SetVisible();
				Stroke.ExtractColor(m_shape.StrokeColor.Value);
			}

			if (m_shape.StrokeWeight != null)
			{
				Stroke.SetVisible();
				Stroke.ExtractWeight(m_shape.StrokeWeight);
			}

			// A fill child, or a gradient already set, takes the gradient route, and an existing
			// GradBrush is kept. Only without either does the fill color set a solid brush, so
			// with a fill child the plain brush is not colored from the fill color.
			Vml.Fill fillValue = m_shape.GetFirstChild<Vml.Fill>();
			if (fillValue != null || GradBrush != null)
			{
				if (GradBrush == null)
				{
					GradBrush = GradientBrush.GetGradBrush(fillValue, m_shape.FillColor);
				}

			}
			else
			{
				if (m_shape.FillColor != null)
				{
					Brush.SetVisible();
					Brush.ExtractColor(m_shape.FillColor);
				}
			}

			// These checks come last, so an explicit false for filled or stroked overrides any
			// visibility switched on above.
			if (m_shape != null && m_shape.Filled != null && m_shape.Filled.HasValue && m_shape.Filled.Value == false)
			{
				Brush.Exists = false;
			}

			if (m_shape != null && m_shape.Stroked != null && m_shape.Stroked.HasValue && m_shape.Stroked.Value == false)
			{
				Stroke.Exists = false;
			}

		}

		/// <summary>
		/// Stroke, brush and arrow state are handed to the decoder for this resource's own shape,
		/// and that shape's stroked or filled flags are then re-applied on the decoder.
		/// </summary>
		public override void ExtractShapeInformation(OpenXmlElement drawingElement)
		{
			// Only the element that is the very same object as m_shape is handled. If m_shape is
			// not under drawingElement, nothing is set.
			IEnumerable<Vml.Shape> Shapes = drawingElement.Descendants<Vml.Shape>();
			foreach (Vml.Shape shape in Shapes)
			{
				if (shape != m_shape)
					continue;
				AsignAttributtesValue();
				//colors and fills are different from shape to shape

				PathDecoder.Stroke = Stroke;
				PathDecoder.Brush = Brush;
				PathDecoder.ArrowHeadInfo = LineCapStyle;

				if (shape.Stroked != null && shape.Stroked.HasValue && !shape.Stroked.Value)
				{
					this.PathDecoder.Stroke.Exists = false;
				}

				// The null check covers a decoder brush cleared for a gradient.
				if (shape.Filled != null && shape.Filled.HasValue && !shape.Filled.Value && PathDecoder.Brush != null)
				{
					this.PathDecoder.Brush.Exists = false;
				}
			}
		}

		private Vml.Shapetype GetShapeType(String RefId, OpenXmlElement drawingElement)
		{
			// A matching shapetype that is a direct child of the parent takes precedence over any
			// document-wide search.
			Vml.Shapetype shapeType = drawingElement.Elements<Vml.Shapetype>().FirstOrDefault(t => t.Id != null && RefId.Contains((String)t.Id));
			if (shapeType != null)
				return shapeType;
			// The fallback searches every shapetype under the base element and returns null when
			// none matches.
			OpenXmlElement baseElement = OOXmlUtil.GetBaseElement(drawingElement);
			IEnumerable<Vml.Shapetype> shapetypes = baseElement.Descendants<Vml.Shapetype>();
			foreach (Vml.Shapetype _shapetype in shapetypes)
			{
				if (RefId.Contains((String)_shapetype.Id))
				{
					shapeType = _shapetype;
					break;
				}
			}

			return shapeType;
		}

		public override RectangleF GetTextBoxRect(OpenXmlElement drawingElement)
		{
			// The rectangle starts as the styled size at 0,0. The first group that parses rescales
			// it, and a group that throws is reported and the next one is tried.
			float width = Style.Width;
			float height = Style.Height;
			float left = Style.MarginLeft;
			float top = Style.MarginTop;

			RectangleF textBoxBoundingBox = new RectangleF(0,0,width,height);

			IEnumerable<Vml.Group> grpShapes = drawingElement.Descendants<Vml.Group>();
			foreach (Vml.Group shape in grpShapes)
			{
				try
				{
					PointF csize = DrawingUtil.ParseCoordinates(shape.CoordinateSize);
					PointF corigen = DrawingUtil.ParseCoordinates(shape.CoordinateOrigin);

					VMLShapeStyle style = new VMLShapeStyle((String)shape.Style);
					style.Parse();

					// Converts the group's logical units to its styled size. For example, a group
					// width of 200 over a coordsize of 1000 from origin 0 gives a factor of 0.2,
					// so a width of 500 becomes 100. Width and height use the absolute span, while
					// left and top keep the sign and are measured from the origin.
					width *= style.Width / Math.Abs(csize.X);
					left = (left - corigen.X) * style.Width / csize.X;

					height *= style.Height / Math.Abs(csize.Y);
					top = (top - corigen.Y) * style.Height / csize.Y;
					textBoxBoundingBox = new RectangleF(left, top, width, height);
					break;
				}
				catch (Exception e)
				{
					ErrorHandler.ReportError(e);
				}
			}

			// Every path is visited, so the last path decides the result.
			IEnumerable<Vml.Path> drawingPathGroup = drawingElement.Descendants<Vml.Path>();
			foreach (OpenXmlElement shape in drawingPathGroup)
			{
				Vml.Path _shape = (Vml.Path) shape;

				if (_shape.TextboxRectangle != null)
				{
					String textboxrect = (String)_shape.TextboxRectangle;

					// A zero style size is replaced by 1 before being passed on.
					float width2 = Style.Width == 0 ? 1 : Style.Width;
					float height2 = Style.Height == 0 ? 1 : Style.Height;

					textBoxBoundingBox = VMLPathDecoder.GetTextBB(textboxrect, m_formulaValues, CoordinateSize, width2, height2);
				
				}
				else
				{
					// Without a text box rectangle the size is kept but the position goes back to
					// 0,0, which drops any group offset computed above.
					textBoxBoundingBox = new RectangleF(0, 0, textBoxBoundingBox.Width, textBoxBoundingBox.Height);
				}
			}

			return textBoxBoundingBox;
		}

		public override void WriteShapeName(XmlWriter pen)
		{
			// The raw type reference is written as given, and "none" is written when the shape has
			// no type.
			if (m_shape.Type != null && m_shape.Type.HasValue)
			{
				pen.WriteAttributeString("vml-id", (String)m_shape.Type);
			}
			else 
			{
				pen.WriteAttributeString("vml-id", "none");
			}
		}
	}

	/// <summary>
	/// Stroke state with defaults of black, weight 1 and visible. Write emits nothing when Exists
	/// is false, and otherwise writes the color as separate A, R, G and B byte values followed by
	/// the weight.
	/// </summary>
	class VMLStroke
	{
		public float Weight
		{
			get;set;
		}

		public System.Drawing.Color Value
		{
			get;set;
		}

		public bool Exists
		{
			get;set;
		}

		public System.Drawing.Drawing2D.LineJoin LineJoin
		{
			get;set;
		}

		public VMLStroke()
		{
			Value = Color.Black;
			Exists=true;
			Weight=1;
		}

		public void SetVisible()
		{
			Exists = true;
		}

		public void SetInvisible()
		{
			Exists = false;
		}

		public void SetJoinStyle(System.Drawing.Drawing2D.LineJoin lj)
		{
			LineJoin = lj;
		}

		public void ExtractWeight(String weight)
		{
			Weight = DrawingUtil.ParseValue(weight);
		}

		public void ExtractColor(String color)
		{
			Value = DrawingUtil.ParseColor(color);
		}

		public void Write(XmlWriter pen)
		{
			if (!Exists)
				return;

			pen.WriteStartElement("stroke");

			pen.WriteStartElement("color");
			pen.WriteAttributeString("a",Value.A.ToString());
			pen.WriteAttributeString("r",Value.R.ToString());
			pen.WriteAttributeString("g",Value.G.ToString());
			pen.WriteAttributeString("b",Value.B.ToString());
			pen.WriteEndElement();

			pen.WriteStartElement("weight");
			pen.WriteAttributeString("val",Weight.ToString());
			pen.WriteEndElement();
			
			pen.WriteEndElement();
		}
	}

	// A subpath is an enclosed surface made of a set of lines, beziers and other forms,
	// it is defined by a starting point where all the output of the paths draw in that subpath
	// begins and ends, all the overlapped path segments are filled by the same color
	class VMLSubPath
	{

		/// <summary>
		/// Segments are kept in the order added. The first and last entries decide where arrow caps
		/// go in Draw.
		/// </summary>
		List<VMLPathElement> m_segments;
		PointF m_startPoint;
		bool m_isCompletePath;
		bool m_isFilled;
		bool m_isStroked;

		public bool IsFilled
		{
			set { m_isFilled = value; }
		}
		
		public bool IsStroked
		{
			set { m_isStroked = value; }
		}

		LineCapStyleInfo m_arrowHeadInfo;
		/// <summary>
		/// The first two constructors ignore the stroke and brush and leave the arrow info unset,
		/// so only the four-argument constructor carries arrow heads.
		/// </summary>
		public VMLSubPath(VMLStroke _Stroke, VMLBrush _Brush)
		{
			m_segments = new List<VMLPathElement>();
			m_isCompletePath = false;
			m_isFilled = true;
			m_isStroked = true;
		}

		public VMLSubPath(VMLStroke _Stroke, VMLBrush _Brush, PointF startPoint)
		{
			m_segments = new List<VMLPathElement>();
			m_isCompletePath = false;
			m_startPoint = startPoint;
			m_isFilled = true;
			m_isStroked = true;

		}

		public VMLSubPath(VMLStroke _Stroke, VMLBrush _Brush, PointF startPoint, LineCapStyleInfo arrowHeadInfo)
		{
			m_segments = new List<VMLPathElement>();
			m_isCompletePath = false;
			m_startPoint = startPoint;
			m_isFilled = true;
			
			// Fill is dropped only when the brush is fully transparent and at least one end has an
			// arrow, so an arrowed line is not filled.
			if (_Brush != null && _Brush.FillColor.A==0)
			{
				if (arrowHeadInfo.HasStartArrow || arrowHeadInfo.HasEndArrow)
				{
					m_isFilled = false;
				}

			}
			
			m_isStroked = true;
			m_arrowHeadInfo = arrowHeadInfo;

		}

		public void AddPathElement(VMLPathElement elem)
		{
			m_segments.Add(elem);
		}

		/// <summary>
		/// Passing true adds a line back to the start point. The subpath is marked closed either
		/// way.
		/// </summary>
		public void EndPath(bool HasLastLine)
		{
			if (HasLastLine)
			{
				m_segments.Add(new VMLPathLine(VMLLineType.Line, m_startPoint));
			}
			
			m_isCompletePath = true;
		}

		/// <summary>
		/// Writes the flags, a move-to at the start point, then one child per segment. Numbers use
		/// the invariant culture, so the decimal separator is "." in every locale.
		/// </summary>
		public void Draw(XmlWriter pen)
		{
			pen.WriteStartElement("sub-path");
			pen.WriteAttributeString("is-closed", m_isCompletePath.ToString());
			pen.WriteAttributeString("is-filled", m_isFilled.ToString());
			pen.WriteAttributeString("is-stroked", m_isStroked.ToString());
						
			pen.WriteStartElement("move-to");
			pen.WriteAttributeString("x", m_startPoint.X.ToString(System.Globalization.CultureInfo.InvariantCulture));
			pen.WriteAttributeString("y", m_startPoint.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
			pen.WriteEndElement();

		// now the segments
			foreach (VMLPathElement elem in m_segments)
			{
				switch (elem.Type)
				{
					case (VMLLineType.Line):
					{
						pen.WriteStartElement("line-to");
						pen.WriteAttributeString("x2", elem.EndPoint.X.ToString(System.Globalization.CultureInfo.InvariantCulture));
						pen.WriteAttributeString("y2", elem.EndPoint.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
						
						// Caps are written only on line segments that are the first or last list
						// entry, compared by reference. When an arc or curve sits at an end, no
						// cap is written.
						if ((m_segments[0] == elem)&&(m_arrowHeadInfo.HasStartArrow))
						{
							pen.WriteAttributeString("start-line-cap-style","arrow");
						}
						
						if ((m_segments[m_segments.Count-1] == elem)&&(m_arrowHeadInfo.HasEndArrow))
						{
							pen.WriteAttributeString("end-line-cap-style","arrow");
						}


						pen.WriteEndElement();
					}
					break;

					case (VMLLineType.ArcTo) :
					{
						VMLPathArcTo pelem = (VMLPathArcTo) elem;
						pen.WriteStartElement("arc-to");

						pen.WriteAttributeString("bb", pelem.BoundingBox.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + pelem.BoundingBox.Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + pelem.BoundingBox.Width.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + pelem.BoundingBox.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
						pen.WriteAttributeString("end-point", pelem.EndPoint.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + pelem.EndPoint.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));

						// The sweep is reduced modulo 360 while keeping its sign, so 450 gives 90,
						// -450 gives -90 and 720 gives 0. The reduced value is stored back on the
						// element.
						float length = pelem.AngleLength;
						length -= (float)(System.Math.Truncate(length/360) * 360);
						pelem.AngleLength = length;

						pen.WriteAttributeString("angle-length", pelem.AngleLength.ToString(System.Globalization.CultureInfo.InvariantCulture));
	
						// The arc-dir attribute is written only for clockwise arcs, so its absence
						// means counterclockwise.
						if (pelem.ArcDir != ArcDirection.CounterClockWise)
							pen.WriteAttributeString("arc-dir", "ClockWise");

						pen.WriteEndElement();
					}
					break;

					case (VMLLineType.Ellipse):
					{
						// Quarter ellipses are also written as arc-to, but their sweep is not
						// reduced and the direction is always written by its enum name.
						VMLPathQuarterEllipse pelem = (VMLPathQuarterEllipse) elem;
						pen.WriteStartElement("arc-to");
						
						pen.WriteAttributeString("bb", pelem.EllipseRect.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + pelem.EllipseRect.Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + pelem.EllipseRect.Width.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + pelem.EllipseRect.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
						pen.WriteAttributeString("end-point", pelem.EndPoint.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + pelem.EndPoint.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));

						pen.WriteAttributeString("angle-length", pelem.AngleLength.ToString(System.Globalization.CultureInfo.InvariantCulture));
						pen.WriteAttributeString("arc-dir", pelem.ArcDirection.ToString());

						pen.WriteEndElement();


					}
					break;

					case (VMLLineType.BezierCurve):
					{
						VMLPathCurve pelem = (VMLPathCurve) elem;
						pen.WriteStartElement("curve-to");

						// Control points 0 and 1 become cp1 and cp2, then the end point follows.
						pen.WriteAttributeString("cp1-x", pelem.ControlPoints[0].X.ToString(System.Globalization.CultureInfo.InvariantCulture));
						pen.WriteAttributeString("cp1-y", pelem.ControlPoints[0].Y.ToString(System.Globalization.CultureInfo.InvariantCulture));

						pen.WriteAttributeString("cp2-x", pelem.ControlPoints[1].X.ToString(System.Globalization.CultureInfo.InvariantCulture));
						pen.WriteAttributeString("cp2-y", pelem.ControlPoints[1].Y.ToString(System.Globalization.CultureInfo.InvariantCulture));

						

						pen.WriteAttributeString("x2", elem.EndPoint.X.ToString(System.Globalization.CultureInfo.InvariantCulture));
						pen.WriteAttributeString("y2", elem.EndPoint.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));

						pen.WriteEndElement();
					}
					break;
					
					default:
					{
						// An unrecognized segment throws after the earlier elements of this
						// sub-path have already been written.
						throw new Exception("Unrecognized path type");
					}
				}
			}

			pen.WriteEndElement();
		}
		
	}
}
