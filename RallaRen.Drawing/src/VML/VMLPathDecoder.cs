/*
 * Turns a VML path string into drawing output written as one 'path' element through an XmlWriter.
 * ReplaceGuidelines normalizes the raw text into a flat array of command and number tokens, and
 * ReplaceFormulaElements substitutes '@n' formula references from a list of computed values. Draw
 * then walks the tokens and builds VMLSubPath objects. Each point is divided by the coordinate
 * size, then scaled by matrix and optionally mirrored. Subpaths are written at each 'e' command,
 * and the fill (gradient or plain brush) and the stroke come last inside the same element.
 * GetTextBB converts a text box rectangle given in the same units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Xml;
using System.Diagnostics;


namespace RallaRen.VML
{
	/// <summary>
	/// Draw reads matrix, FlipX, FlipY, Stroke, Brush, GradientBrush and ArrowHeadInfo, so these
	/// must be set before calling it.
	/// </summary>
	class VMLPathDecoder
	{
		/// <summary>
		/// Commands Draw accepts. SeparateCommandsFromNumbers also uses them to wrap each command
		/// in commas. Entries with no case in Draw, such as t and qb, fall to its default branch.
		/// </summary>
		List<string> DrawingPrimitives;
		/// <summary>
		/// Two-letter commands whose letters ReplaceGuidelines deletes before tokenizing; only the
		/// letters are removed, not any numbers after them.
		/// </summary>
		List<string> IgnoredPrimitives;
		/// <summary>
		/// Maps a formula name to its evaluator; 'prod' and 'product' share one function.
		/// </summary>
		public Dictionary<string, VMLFormula> FormulaMap { get; set; }
		//path values
		public VMLMatrix matrix { get; set; }
		public VMLStroke Stroke { get; set; }
		public VMLBrush Brush { get; set; }
		public GradientBrush GradientBrush { get; set; }
	
		public bool LeaveMarginSpace { get; set; }
		public bool FlipX { get; set; }
		public bool FlipY { get; set; }
		public LineCapStyleInfo ArrowHeadInfo { get; set; }
		/// <summary>
		/// Becomes false after Draw meets 'al' or a command with no case; Draw stops at the next
		/// token, and nothing here sets it back to true.
		/// </summary>
		public bool Valid { 
			get { return m_isValid;}
		}
		public long ZIndex { get; set; }
		bool m_isValid = true;
		public Dictionary<string, string> PositionAttributtes;
		public VMLPathDecoder(bool leaveSpace){
			FormulaMap = new Dictionary<string,VMLFormula>(10);
			InitFormulaMap();
			//mount operand list
			InitPrimitives();
			
			matrix = new VMLMatrix();
			LeaveMarginSpace = leaveSpace;
			PositionAttributtes = new Dictionary<string, string>(10);
		}
		/// <summary>
		/// Order matters to SeparateCommandsFromNumbers: single letters are wrapped first, and its
		/// regex guards keep the letters inside two-letter commands such as ar, wr, ae, at, al and
		/// qx together so the plain Replace can wrap them whole later.
		/// </summary>
		void InitPrimitives(){
			DrawingPrimitives = new List<string>();
			IgnoredPrimitives = new List<string>();
			
            DrawingPrimitives.Add("m");
			DrawingPrimitives.Add("l");
			DrawingPrimitives.Add("c");
			DrawingPrimitives.Add("x");
			DrawingPrimitives.Add("e");
			DrawingPrimitives.Add("t");
			DrawingPrimitives.Add("r");
			DrawingPrimitives.Add("v");
			DrawingPrimitives.Add("nf");
			DrawingPrimitives.Add("ns");
			DrawingPrimitives.Add("ae");
			DrawingPrimitives.Add("al");
			DrawingPrimitives.Add("at");
			DrawingPrimitives.Add("ar");
			DrawingPrimitives.Add("wa");
			DrawingPrimitives.Add("wr");
			DrawingPrimitives.Add("qx");
			DrawingPrimitives.Add("qy");
			DrawingPrimitives.Add("qb");
            
			IgnoredPrimitives.Add("ha");
			IgnoredPrimitives.Add("hb");
			IgnoredPrimitives.Add("hc");
			IgnoredPrimitives.Add("hd");
			IgnoredPrimitives.Add("he");
			IgnoredPrimitives.Add("hf");
			IgnoredPrimitives.Add("hg");
			IgnoredPrimitives.Add("hh");
			IgnoredPrimitives.Add("hi");
		}
		void InitFormulaMap(){
			FormulaMap.Add("val",new VMLFormula(VMLFormulas.vmlval));
			FormulaMap.Add("sum",new VMLFormula(VMLFormulas.vmlsum));
			FormulaMap.Add("product", new VMLFormula(VMLFormulas.vmlproduct));
			FormulaMap.Add("prod", new VMLFormula(VMLFormulas.vmlproduct));
			FormulaMap.Add("mid", new VMLFormula(VMLFormulas.vmlmid));
			FormulaMap.Add("abs", new VMLFormula(VMLFormulas.vmlabs));
			FormulaMap.Add("min", new VMLFormula(VMLFormulas.vmlmin));
			FormulaMap.Add("max", new VMLFormula(VMLFormulas.vmlmax));
			FormulaMap.Add("if", new VMLFormula(VMLFormulas.vmlif));
			FormulaMap.Add("mod", new VMLFormula(VMLFormulas.vmlmod));
			FormulaMap.Add("atan2", new VMLFormula(VMLFormulas.vmlatan2));
			FormulaMap.Add("sin", new VMLFormula(VMLFormulas.vmlsin));
			FormulaMap.Add("cos", new VMLFormula(VMLFormulas.vmlcos));
			FormulaMap.Add("cosatan2", new VMLFormula(VMLFormulas.vmlcosatan2));
			FormulaMap.Add("sinatan2", new VMLFormula(VMLFormulas.vmlsinatan2));
			FormulaMap.Add("sqrt", new VMLFormula(VMLFormulas.vmlsqrt));
			FormulaMap.Add("sumangle", new VMLFormula(VMLFormulas.vmlsumangle));
			FormulaMap.Add("ellipse", new VMLFormula(VMLFormulas.vmlellipse));
            FormulaMap.Add("tan",new VMLFormula(VMLFormulas.vmtan));
		}
		
		//String manipulation to split commands and values to be used in the format "command,value,...,value"
        // Implicit zero-padding of paths....
        private static string ReplaceCase1(Match m)
        {
            char[] padded = new char[m.Value.Length + 1];
            int ctrChar = -1;
            
            foreach (char c in m.Value)
            {
                padded[++ctrChar] = c;
            }
            padded[m.Length - 1] = '0';
            padded[m.Length] = ',';
            return new string(padded);
        } // End of ReplaceCase1()

        //Replacement for match case 2
        private static string ReplaceCase2(Match m)
        {
            char[] padded = new char[m.Value.Length + 1];
            int ctrChar = 0;
            foreach (char c in m.Value)
            {
                padded[++ctrChar] = c;
            }
            padded[0] = ',';
            padded[1] = '0';
            return new string(padded);
        } // End of ReplaceCase2()

        //Replacemente for match case 3
        private static string ReplaceCase3(Match m)
        {
            return ("" + m.Value[0] + "," + m.Value[1] + ",");
        } // End of ReplaceCase3()

        /*method: ImplicitZeroPadding
         *desc: perform zero-padding of the the path
         * 
         *param: text - A string representing the path
         */
        private static string ImplicitZeroPadding(string text)
        {
            string rgCase1 = "[a-z]+,";
            string rgCase2 = ",[a-z]+";

            MatchEvaluator Case1Replace = new MatchEvaluator(ReplaceCase1);
            MatchEvaluator Case2Replace = new MatchEvaluator(ReplaceCase2);
            // Case 1 runs first, so a command with commas on both sides, ',x,', becomes ',x0,' and
            // then ',0x0,' after case 2.
            text = Regex.Replace(text, rgCase1, Case1Replace);
            text = Regex.Replace(text, rgCase2, Case2Replace);

            return text;
        } // End of ImplicitZeroPadding()
 
		//param separation
		private string SeparateCommandsFromNumbers(string text){
			//For each supported command, we must invoke the appropriate method and 
            // for each one of them, we need to verify the screenshots to guarantee 
            // that they are not alocated within a tag, ie.. m3,4 because m is part of '3'
            MatchEvaluator Case3Replace = new MatchEvaluator(ReplaceCase3);

            // The regex cases need one character before the letter and keep it in the replacement.
            // The excluded characters are first letters of other commands that end in that letter,
            // so a letter inside such a command is left alone here.
            foreach (string opr in DrawingPrimitives)
            {
                // Special case, since ',' is not composing a command, we must 
                // specify that we need any other that this one. Otherwise for each x we have a ',x,'
                if (opr == "x")
                    text = Regex.Replace(text, "[^q]" + opr, Case3Replace);
                else if(opr == "r")
                    text = Regex.Replace(text, "[^aw]" + opr, Case3Replace);
                else if(opr == "e")
                    text = Regex.Replace(text, "[^ah]" + opr, Case3Replace);
                else if(opr == "c")
                   text = Regex.Replace(text, "[^h]" + opr, Case3Replace);
                else if( opr == "t")
                    text = Regex.Replace(text, "[^a]" + opr, Case3Replace);
                else if(opr == "l")
                    text = Regex.Replace(text, "[^a]" + opr, Case3Replace);
                else
                {
                    text = text.Replace(opr, ("," + opr + ","));
                }
            }

            //remove double commas
            text = Regex.Replace(text, "[,][,]+", ",");
			
			return text;
		}

		/// <summary>
		/// Reads the pair at i and i+1 and divides each value by the coordinate size, giving a
		/// fraction of the shape box. For example, '10800' with CoordinateSize.X 21600 gives 0.5.
		/// float.Parse throws on a non-numeric token.
		/// </summary>
		private PointF GetRealValue(int i, string[] PathParameters, PointF CoordinateSize)
		{
			return new PointF((float.Parse(PathParameters[i])/CoordinateSize.X),
			                  (float.Parse(PathParameters[1 + i])/CoordinateSize.Y));
		}
		

		private float GetRealValue(int i, string[] PathParameters, float coord)
		{
			return (float.Parse(PathParameters[i]) / coord);
		}

		/// <summary>
		/// Mirrors within 0..ScaleX and 0..ScaleY, so it must run after ScalePoint. For example,
		/// with ScaleX 200 and FlipX set, 50 becomes 150.
		/// </summary>
		void FlipPoint(ref PointF point){
			if(FlipX)
				point.X = (matrix.ScaleX - point.X);
			if(FlipY)
				point.Y = (matrix.ScaleY-point.Y);
		}

		/// <summary>
		/// Turns a fraction of the box into output units by multiplying by the matrix scale; no
		/// translation is applied here.
		/// </summary>
		void ScalePoint(ref PointF point)
		{
			point.X *= matrix.ScaleX;
			point.Y *= matrix.ScaleY;
		}
		/// <summary>
		/// Scales first, then flips. Draw stores transformed points in lastPoint and keeps
		/// untransformed ones in currentPoint.
		/// </summary>
		void TransformPoint(ref PointF point){
			ScalePoint(ref point);
			FlipPoint(ref point);
		}
		/// <summary>
		/// Stroke is always written, so it must be set; Brush is only needed when GradientBrush is
		/// null.
		/// </summary>
		void WriteDrawings(XmlWriter pen)
		{   
			//assumes only brush or grad. brush is set. Never both.
			if (GradientBrush != null)
				GradientBrush.Write(pen);
			else
				Brush.Write(pen);
			Stroke.Write(pen);
		}

		/// <summary>
		/// PathParameters should come from ReplaceGuidelines and ReplaceFormulaElements, so each
		/// token is either a command or a number. Path points are divided by CoordinateSize, then
		/// scaled and flipped, while arc bounding boxes are only scaled. Throws on an empty or
		/// unknown token.
		/// </summary>
		public void Draw(XmlWriter pen, string[] PathParameters, PointF CoordinateSize)
		{
			// lastPoint is the last transformed point and is the start of quarter ellipses.
			// currentPoint is the untransformed pen position that the relative commands r and v
			// add to.
			PointF lastPoint = new PointF();
			PointF currentPoint = new PointF();
			// Holds subpaths closed by x until the next e draws them.
			List<VMLSubPath> filledAndStrokedPath = new List<VMLSubPath>();
			// Holds open subpaths. Line, curve and arc commands append to the last one, so 'm' (or
			// 'ar'/'wr') must come before them.
			List<VMLSubPath> subPaths = new List<VMLSubPath>();
			
			pen.WriteStartElement("path");

            // Only logs a message; drawing continues.
            if (matrix.TranslateX < 0 || matrix.TranslateY < 0)
            {
                Logger.Debug("The shape/textbox may exceed page margin");
            }

			// i is advanced inside each case, not by the for header; each case consumes its
			// command token and its numbers.
			for(int i = 0; i < PathParameters.Length;)
			{
				// Set by 'al' or the default branch. It stops decoding, but the fill and stroke
				// below are still written.
				if (!m_isValid)
					break;
				if (PathParameters[i] == "") {
					i++;
					throw new Exception("Empty Parameter in Path Exception");
				}
				if(!DrawingPrimitives.Contains(PathParameters[i]))
				{
                    Logger.Debug("The vml path has an unrecognized command");
                    throw new Exception("Unrecognized Command");
				}
				
				switch(PathParameters[i])
				{
						//move command (start a new subpath)
					case "m":
						// Reads exactly two numbers and starts a new subpath at the transformed
						// point, carrying ArrowHeadInfo.
						lastPoint = new PointF((float.Parse(PathParameters[++i])/CoordinateSize.X),
						                  (float.Parse(PathParameters[++i])/CoordinateSize.Y));
						currentPoint = lastPoint;
						TransformPoint(ref lastPoint);
						i++;
						subPaths.Add(new VMLSubPath(Stroke,Brush,lastPoint,ArrowHeadInfo));
						break;
					case "l": //line abs
						i++;
						// Any token containing a digit counts as a number, so the loop reads pairs
						// until the next command token. For example, 'l,10,0,10,10,e' adds two
						// lines.
						while(Regex.IsMatch(PathParameters[i],"[0-9]+"))
						{
							lastPoint = new PointF((float.Parse(PathParameters[i])/CoordinateSize.X),
							                       (float.Parse(PathParameters[1 + i])/CoordinateSize.Y));
							currentPoint = lastPoint;
							TransformPoint(ref lastPoint);
							i+=2;
							subPaths.Last().AddPathElement(new VMLPathLine(VMLLineType.Line, lastPoint));
						}
						break;
					case "r": //line rel
						i++;
						while(Regex.IsMatch(PathParameters[i],"[0-9]+"))
						{
							// Each pair is added to the untransformed currentPoint, which then
							// moves. With size 1, 'r,1,0,1,0' from (0,0) reaches (1,0) and then
							// (2,0).
							lastPoint = new PointF((float.Parse(PathParameters[i])/CoordinateSize.X) + currentPoint.X,
							                       (float.Parse(PathParameters[1 + i])/CoordinateSize.Y)+ currentPoint.Y);
							currentPoint = lastPoint;
							TransformPoint(ref lastPoint);
							i+=2;
							subPaths.Last().AddPathElement(new VMLPathLine(VMLLineType.Line, lastPoint)); 
						}
						break;
					case "c":
						i++;
						// Takes six numbers per segment: two control points, then the end point,
						// all absolute.
						while(Regex.IsMatch(PathParameters[i],"[0-9]+"))
						{
							PointF[] ctrlPoints = new PointF[2];
							ctrlPoints[0] = (new PointF((float.Parse(PathParameters[i])/CoordinateSize.X),
									          (float.Parse(PathParameters[1 + i])/CoordinateSize.Y)));
							i+=2;
							ctrlPoints[1] = (new PointF((float.Parse(PathParameters[i])/CoordinateSize.X),
							                            (float.Parse(PathParameters[1 + i])/CoordinateSize.Y)));
							i+=2;
							PointF endPoint = (new PointF((float.Parse(PathParameters[i])/CoordinateSize.X),
							                              (float.Parse(PathParameters[1 + i])/CoordinateSize.Y)));
							i+=2;
							currentPoint = endPoint;
							TransformPoint(ref ctrlPoints[0]);
							TransformPoint(ref ctrlPoints[1]);
							TransformPoint(ref endPoint);
							lastPoint = endPoint;
							subPaths.Last().AddPathElement(new VMLPathCurve(VMLLineType.BezierCurve,endPoint,ctrlPoints));
						}
						break;
					case "v":
						i++;
						while(Regex.IsMatch(PathParameters[i], "[0-9]+"))
						{
							PointF[] ctrlPoints = new PointF[2];
							// All three points are offset from the same currentPoint, the
							// segment's start, because currentPoint moves only after the end point
							// is read.
							ctrlPoints[0] = (new PointF((float.Parse(PathParameters[i])/CoordinateSize.X) + currentPoint.X,
							                            (float.Parse(PathParameters[1 + i])/CoordinateSize.Y) + currentPoint.Y));
							i+=2;
							ctrlPoints[1] = (new PointF((float.Parse(PathParameters[i])/CoordinateSize.X) + currentPoint.X,
							                            (float.Parse(PathParameters[1 + i])/CoordinateSize.Y) + currentPoint.Y));
							i+=2;
							PointF endPoint = (new PointF((float.Parse(PathParameters[i])/CoordinateSize.X) + currentPoint.X,
							                              (float.Parse(PathParameters[1 + i])/CoordinateSize.Y) + currentPoint.Y));
							i+=2;
							currentPoint = endPoint;
							TransformPoint(ref ctrlPoints[0]);
							TransformPoint(ref ctrlPoints[1]);
							TransformPoint(ref endPoint);
							lastPoint = endPoint;
							subPaths.Last().AddPathElement(new VMLPathCurve(VMLLineType.BezierCurve,endPoint,ctrlPoints));
						} 
						break;
					case "e": //end the drawing of outlines of a shape 
						// Open subpaths join the closed ones, and every one is drawn now, closed
						// ones first; both lists end up empty.
						filledAndStrokedPath.AddRange(subPaths);
						subPaths.Clear();
						foreach (VMLSubPath p in filledAndStrokedPath)
						{
							p.Draw(pen);
						}
						filledAndStrokedPath.RemoveRange(0, filledAndStrokedPath.Count);
						i++;
						break;
					case "x": //close the shape
						// Closes the last subpath and takes it out of the open list, so later line
						// commands append to the open subpath before it.
						subPaths.Last().EndPath(true);
						filledAndStrokedPath.Add(subPaths.Last());
						subPaths.RemoveAt(subPaths.Count -1);
						i++;
						break;
					case "qx": //Elliptical quadrant
						i++;
						// Each point adds a quarter ellipse from the previous transformed point.
						// The side flag alternates per segment, starting true here and false for
						// qy.
						bool EllipseSide1 = true;
						while(Regex.IsMatch(PathParameters[i],"[0-9]+"))
						{
							 PointF oldPoint = lastPoint;
							 lastPoint = new PointF((float.Parse(PathParameters[i])/CoordinateSize.X),
							                       (float.Parse(PathParameters[1 + i])/CoordinateSize.Y));
							 currentPoint = lastPoint;
							 TransformPoint(ref lastPoint);
							 subPaths.Last().AddPathElement(new VMLPathQuarterEllipse(VMLLineType.Ellipse,oldPoint,lastPoint,EllipseSide1));
							 EllipseSide1 = !EllipseSide1;
	                         i+=2;
						}
						break;
					case "qy": //Elliptical quadrant2 (through e,v)
						i++;
						bool EllipseSide2 = false;
						while(Regex.IsMatch(PathParameters[i],"[0-9]+"))
						{
							 PointF oldPoint = lastPoint;
							 lastPoint = new PointF((float.Parse(PathParameters[i])/CoordinateSize.X),
							                       (float.Parse(PathParameters[1 + i])/CoordinateSize.Y));
							 currentPoint = lastPoint;
							 TransformPoint(ref lastPoint);
							 subPaths.Last().AddPathElement(new VMLPathQuarterEllipse(VMLLineType.Ellipse,oldPoint,lastPoint,EllipseSide2));
							 EllipseSide2 = !EllipseSide2;
							 i+=2;
						}
						break;
					case "nf": //do not fill next shape
						// Applies to the last open subpath and to the last closed one still
						// waiting for e, whichever exist.
						if (subPaths.Count != 0)
							subPaths.Last().IsFilled = false;
						if (filledAndStrokedPath.Count != 0)
							filledAndStrokedPath.Last().IsFilled = false;
						i++;
						break;
					case "ns": //do not stroke next shape
						if (subPaths.Count != 0)
							subPaths.Last().IsStroked = false;
						if (filledAndStrokedPath.Count != 0)
							filledAndStrokedPath.Last().IsStroked = false;
						i++;
						break;
					case "al": //arc to
						i++;
						// Marks the decoder invalid and skips the numbers in groups of six; the
						// main loop then stops at its next pass.
						m_isValid = false;
						while(Regex.IsMatch(PathParameters[i],"[0-9]+"))
						{
							i+=6;
						}
						break;
					case "ae":
						i++;
						// Numbers are skipped in groups of six without drawing, and Valid is left
						// unchanged.
						while(Regex.IsMatch(PathParameters[i],"[0-9]+"))
						{
							i+=6;
						}
						break;
					case "at":
						i++;
						while(Regex.IsMatch(PathParameters[i],"[0-9]+"))
						{
                            // Takes eight numbers per arc: two corners of the bounding box, then
                            // the start and end points. The box is scaled but not flipped, while
                            // the points are scaled and flipped.
                            PointF boundingBoxWH = GetRealValue(i, PathParameters, CoordinateSize);
							PointF boundingBoxXY = GetRealValue(i + 2, PathParameters, CoordinateSize);
							
							ScalePoint(ref boundingBoxWH);
							ScalePoint(ref boundingBoxXY);
							
							// Width and height are corner differences: corners (10,20) and
							// (110,70) give a 100 by 50 box.
							RectangleF boundingBox = new RectangleF(boundingBoxWH.X, boundingBoxWH.Y, boundingBoxXY.X - boundingBoxWH.X, boundingBoxXY.Y - boundingBoxWH.Y);
							
							PointF startAngle = GetRealValue(i + 4, PathParameters, CoordinateSize);
							PointF endAngle = GetRealValue(i + 6, PathParameters, CoordinateSize);

							currentPoint = endAngle;
							
							TransformPoint(ref startAngle);
							TransformPoint(ref endAngle);
							
							lastPoint = endAngle;
							
							// A straight line to the arc's start joins the arc to the current
							// path.
							subPaths.Last().AddPathElement(new VMLPathLine(VMLLineType.Line, startAngle));
							
							// A single flip mirrors the drawing and reverses the turn. 'at' and
							// 'ar' are counterclockwise with no flip or both flips, and clockwise
							// with exactly one; 'wa' and 'wr' use the opposite choice.
							ArcDirection dir = ((!FlipX && !FlipY) || (FlipX && FlipY)) ? ArcDirection.CounterClockWise : ArcDirection.ClockWise;
							
							subPaths.Last().AddPathElement(new VMLPathArcTo(VMLLineType.ArcTo, startAngle, endAngle, boundingBox, dir));
							i+=8;
						}
						break;
					case "ar":
						i++;
						bool firstTimearar = true;
						
						while(Regex.IsMatch(PathParameters[i],"[0-9]+"))
						{
							PointF boundingBoxWarWH = GetRealValue(i, PathParameters, CoordinateSize);
							PointF boundingBoxWarXY = GetRealValue(i + 2, PathParameters, CoordinateSize);
							
							ScalePoint(ref boundingBoxWarWH);
							ScalePoint(ref boundingBoxWarXY);
							
							RectangleF boundingBoxWar = new RectangleF(boundingBoxWarWH.X, boundingBoxWarWH.Y, boundingBoxWarXY.X - boundingBoxWarWH.X, boundingBoxWarXY.Y - boundingBoxWarWH.Y);
							
							PointF startAngleWAR = GetRealValue(i + 4, PathParameters, CoordinateSize);
							PointF endAngleWAR = GetRealValue(i + 6, PathParameters, CoordinateSize);
						
							currentPoint = endAngleWAR;
							
							TransformPoint(ref startAngleWAR);
							TransformPoint(ref endAngleWAR);
							
							lastPoint = endAngleWAR;
							
							// Unlike 'at', the first arc starts a new subpath at its own start
							// point instead of drawing a line to it. Later arcs in the same run
							// append to that subpath.
							if (firstTimearar)
							{
								// No ArrowHeadInfo is passed here, unlike 'm'.
								subPaths.Add(new VMLSubPath(Stroke,Brush,startAngleWAR));
								firstTimearar = false;
							}
							
							ArcDirection dir = ((!FlipX && !FlipY) || (FlipX && FlipY)) ? ArcDirection.CounterClockWise : ArcDirection.ClockWise;
						
							subPaths.Last().AddPathElement(new VMLPathArcTo(VMLLineType.ArcTo,startAngleWAR,endAngleWAR,boundingBoxWar,dir));
							
						    i+= 8;
							 
						}
						break;
						
					case "wr":
						i++;
						bool firstTimewr = true;
						
						while(Regex.IsMatch(PathParameters[i],"[0-9]+"))
						{
							PointF boundingBoxWrWH = GetRealValue(i, PathParameters, CoordinateSize);
							PointF boundingBoxWrXY = GetRealValue(i + 2, PathParameters, CoordinateSize);
							
							ScalePoint(ref boundingBoxWrWH);
							ScalePoint(ref boundingBoxWrXY);
							
							RectangleF boundingBoxWr = new RectangleF(boundingBoxWrWH.X, boundingBoxWrWH.Y, boundingBoxWrXY.X - boundingBoxWrWH.X, boundingBoxWrXY.Y - boundingBoxWrWH.Y);
							
							PointF startAngleWR = GetRealValue(i + 4, PathParameters, CoordinateSize);
							PointF endAngleWR = GetRealValue(i + 6, PathParameters, CoordinateSize);
						
							currentPoint = endAngleWR;
							
							TransformPoint(ref startAngleWR);
							TransformPoint(ref endAngleWR);
							
							lastPoint = endAngleWR;
							
							// Follows the same new-subpath rule as 'ar'.
							if (firstTimewr) {
								subPaths.Add(new VMLSubPath(Stroke,Brush,startAngleWR));
								firstTimewr = false;
							}
							
							ArcDirection dir = ((!FlipX && !FlipY) || (FlipX && FlipY)) ? ArcDirection.ClockWise : ArcDirection.CounterClockWise;
							
							subPaths.Last().AddPathElement(new VMLPathArcTo(VMLLineType.ArcTo,startAngleWR,endAngleWR,boundingBoxWr,dir));
							
						    i+= 8;
						}
						break;
					case "wa":
						i++;
						while(Regex.IsMatch(PathParameters[i],"[0-9]+"))
						{
							PointF boundingBoxWaWH = GetRealValue(i, PathParameters, CoordinateSize);
							PointF boundingBoxWaXY = GetRealValue(i + 2, PathParameters, CoordinateSize);
							
							ScalePoint(ref boundingBoxWaWH);
							ScalePoint(ref boundingBoxWaXY);
							
							RectangleF boundingBoxWa = new RectangleF(boundingBoxWaWH.X, boundingBoxWaWH.Y, boundingBoxWaXY.X - boundingBoxWaWH.X, boundingBoxWaXY.Y - boundingBoxWaWH.Y);
							
							PointF startAngleWa = GetRealValue(i + 4, PathParameters, CoordinateSize);
							PointF endAngleWa = GetRealValue(i + 6, PathParameters, CoordinateSize);
							
							currentPoint = endAngleWa;
							
							TransformPoint(ref startAngleWa);
							TransformPoint(ref endAngleWa);
							
							lastPoint = endAngleWa;
							
							// As in 'at', a line to the start point comes before the arc.
							subPaths.Last().AddPathElement(new VMLPathLine(VMLLineType.Line, startAngleWa));
							
							ArcDirection dir = ((!FlipX && !FlipY) || (FlipX && FlipY)) ? ArcDirection.ClockWise : ArcDirection.CounterClockWise;
							
							
							subPaths.Last().AddPathElement(new VMLPathArcTo(VMLLineType.ArcTo,startAngleWa,endAngleWa,boundingBoxWa,dir));
							
							i+=8;
						}
						break;
					default:
						// Reached by listed commands without a case, such as 't' and 'qb'. i is
						// not advanced, so the validity check ends the loop on the next pass.
						Logger.Debug("Unimplemented path command:" + PathParameters[i]);
						m_isValid = false;
						break;
				}
			}
			
			// Fill and stroke follow the subpaths inside the same 'path' element. Subpaths never
			// followed by 'e' are not written.
			WriteDrawings(pen);
			filledAndStrokedPath.RemoveRange(0, filledAndStrokedPath.Count);
			pen.WriteEndElement();
		}

		/// <summary>
		/// Normalizes raw VML path text into a comma-separated token array. Returns null for empty
		/// input or for text that is empty after cleanup. Example: 'm0,0l21600,0e' gives m, 0, 0,
		/// l, 21600, 0, e.
		/// </summary>
		public string[] ReplaceGuidelines(string text)
		{
			if(text.Length == 0){
				return null;
            }
			string[] Params = null;
			MatchEvaluator ignorePrimitive = delegate(Match target) {
				return "";
			};
			
			for(int i=0; i < IgnoredPrimitives.Count; i++)
			{
						// Builds a pattern such as '[h][a]' and deletes those two letters wherever
						// they appear.
						text = Regex.Replace(text,("["+IgnoredPrimitives[i][0]+"]"+"["+IgnoredPrimitives[i][1]+"]"), ignorePrimitive);
			}
			
			text = text.Trim();
			text = text.Replace("\t", " ");
			// Whitespace becomes single commas: runs collapse to one space, spaces after ',' or
			// ';' are dropped, and the rest turn into commas.
			while (text.Contains("  "))
			{
				text = text.Replace("  ", " ");
			}
			text = text.Replace(", ", ",");
			text = text.Replace("; ", ";");
			text = text.Replace(" ", ",");

			if(text.Length == 0){
				return Params;
            }

            string pathText;
            // A formula reference directly following a number is separated from it by a comma
            pathText = "";
            pathText += text[0].ToString();
            for (int x = 1; x < text.Length; x++)
            {
                // For example, '10@3' becomes '10,@3', so the reference becomes its own token.
                if (text[x] == '@' && text[x - 1] >= '0' && text[x - 1] <= '9')
                {

                    pathText += ",";

                }
                pathText += text[x].ToString();
            }

            
			// Replace ",," with ",0,"
            while (pathText.Contains(",,"))
            {
                // Repeated because Replace does not rescan its own output: ',,,' first becomes
                // ',0,,' and then ',0,0,'.
                pathText = pathText.Replace(",,", ",0,");
            }


			//pad leading and trailing commas with zero
			if(pathText[0] == ','){
                // A missing first or last value also means zero.
                pathText = "0" + pathText;

            }
			if(pathText[pathText.Length - 1] == ','){
                pathText = pathText + "0";

            }
            // Implicit zero-padding
            pathText = ImplicitZeroPadding(pathText);
            pathText = SeparateCommandsFromNumbers(pathText);
			
			// Drops the first and last character; for a path that starts and ends with a command,
			// these are the wrapping commas.
			pathText = pathText.Substring(1, pathText.Length - 2);
			
			pathText = pathText.Replace(",,",",");

			Params = pathText.Split(',');
			

			return Params;
		}
		
		public string[] ReplaceFormulaElements(string[] Params, long[] Adjustment, List<string> FormulaValues)
		{
			for(int i = 0; i < Params.Length; i++)
			{
				if(Params[i].Contains('@'))
				{
					Params[i] = FormulaValues[int.Parse(Params[i].Substring(1))];
				}
			}
			return Params;
		}
		
		private void ExtractPathInformation(string edgePath, long[] Adjustment, List<string> FormulaValues, VMLMatrix _matrix){
			string[] Params = ReplaceGuidelines(edgePath);
			Params = ReplaceFormulaElements(Params, Adjustment, FormulaValues);
			// ScalePoint and FlipPoint read matrix during Draw.
			matrix = _matrix;
		}

        public static RectangleF GetTextBB(string textBoxRect, List<string> formulaValues, PointF coordinateSize, float scaleX, float scaleY)
        {
            RectangleF textBoxBB;
            string[] splitted = textBoxRect.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (splitted.Length == 4)
            {
                //remove spaces
                for (int i = 0; i < splitted.Length; ++i)
                {
                    splitted[i] = splitted[i].Trim();
                    if (splitted[i].Contains('@'))
                    {
                        //integer may have an invalid format(eg: "0000020") need to be casted to int then to string again.
                        splitted[i] = formulaValues[int.Parse(splitted[i].Substring(1, splitted[i].Length - 1))].ToString();
                    }
                }
                PointF xyTopLeft = new PointF(float.Parse(splitted[0]) / coordinateSize.X * scaleX, float.Parse(splitted[1]) / coordinateSize.Y * scaleY);
                PointF xyBottomRight = new PointF(float.Parse(splitted[2]) / coordinateSize.X * scaleX, float.Parse(splitted[3]) / coordinateSize.Y * scaleY);

                textBoxBB = new RectangleF(xyTopLeft.X, xyTopLeft.Y, xyBottomRight.X - xyTopLeft.X, xyBottomRight.Y - xyTopLeft.Y);
            }
            else
            {
                Logger.Debug("Could not parse vml TextBox path. Text may not be displayed properly.");
                textBoxBB = new RectangleF(0, 0, 0, 0);
            }

            return textBoxBB;
        }
	}
}
