using System;
using System.Collections.Generic;
using System.Linq;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.DocumentConversion;
using System.Drawing;
using System.Xml;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace RallaRen
{
    /// <summary>
    /// path for a path object in PDF
    /// </summary>
    /// 

    internal class PDFPath
    {
         
        string[] m_info;
         ClippingType m_clippingType;
        PointF m_currentPoint;
        PointF m_startingPoint;
        bool m_isFilled = true;
        bool m_isStroked = true;
        bool m_isClosed = true;

        bool subPathOpen;

        PathType m_type;

        
        /// <summary>
        /// The path clipping type
        /// </summary>
         public ClippingType ClippingType
        {
            get
            {
                return m_clippingType;
            }
            set
            {
                m_clippingType = value;
            }
        }
        /// <summary>
        /// the info on the path
        /// </summary>
         public string[] Info
        {
            get
            {
                return m_info;
            }
            set
            {
                m_info = value;
            }
        }
       
        /// <summary>
        /// The path type
        /// </summary>        
         public PathType Type
        {
            get
            {
                return m_type;
            }
            set
            {
                m_type = value;
            }
        }
        /// <summary>
        /// the currentPoint. it is also the last point on the path
        /// </summary>
        public PointF CurrentPoint
        {
            get
            {
                return m_currentPoint;
            }
            set
            {
                m_currentPoint = value;
            }
        }
   
         /// <summary>
         /// Default constructor
         /// </summary>
         public PDFPath()
         {
             m_currentPoint.X = -1;
             m_currentPoint.Y = -1;
             m_startingPoint.X = -1;
             m_startingPoint.Y = -1;
             subPathOpen = false;
         }
        /// <summary>
        /// a constructor for only one subpath of the path
        /// </summary>
         public PDFPath( bool isFilled , bool isStroked, bool isClosed):this()
         {
             m_isFilled = isFilled;
             m_isStroked = isStroked;
             m_isClosed = isClosed;
         }

        /// <summary>
        /// Sets the current point of the path and starts a new path at it
        /// </summary>
        /// <param name="x">x-coordinate</param>
        /// <param name="y">y-cooordinate</param>
         public void SetCurrentPoint(string x, string y, XmlWriter pen )
         {
             m_currentPoint.X = float.Parse(x, CultureInfo.InvariantCulture);
             m_currentPoint.Y = float.Parse(y, CultureInfo.InvariantCulture);
             m_startingPoint = m_currentPoint;

             if (subPathOpen == true)
                 EndSubPath(pen);
             StartSubPath(pen);
             pen.WriteStartElement("move-to");
             pen.WriteAttributeString("x", x);
             pen.WriteAttributeString("y", y);
             pen.WriteEndElement();

          }
         /// <summary>
         /// Add the point (x, y) in the path, 
         /// creating a line from the former current point to the new point
         /// and setting (x,y) to the  current point of the path.
         /// </summary>
         /// <param name="x">x-Coordinate</param>
         /// <param name="y">y-Coordinate</param>
         public void DrawLine(string x, string y, XmlWriter pen)
         {
             if (subPathOpen == false)
                 return;
             m_currentPoint.X = float.Parse(x, CultureInfo.InvariantCulture);
             m_currentPoint.Y = float.Parse(y, CultureInfo.InvariantCulture);
             pen.WriteStartElement("line-to");
             pen.WriteAttributeString("x2", x);
             pen.WriteAttributeString("y2", y);
             pen.WriteEndElement();

          
         }


         /// <summary>
         /// Draw a line from the word current point of the subpath to the staring point o fthe subpath
         /// </summary>
         public void ClosePath(XmlWriter pen)
         {
             DrawLine( m_startingPoint.X.ToString(CultureInfo.InvariantCulture), m_startingPoint.Y.ToString(CultureInfo.InvariantCulture), pen);
         
             m_currentPoint = m_startingPoint;
             if (subPathOpen == true)
                 EndSubPath(pen);
         }
         /// <summary>
         /// Appends a rentangle with lower left point with coordinates x, y, width width w  and height h to the path
         /// </summary>
         /// <param name="x"> the x-coordinate of the lower left point</param>
         /// <param name="y"> the y-coordinate of the lower left point</param>
         /// <param name="width">the width of the rectangle</param>
         /// <param name="height">the height of the rectangle</param>
         public void DrawRectangle(string x, string y, string width, string height, XmlWriter pen)
         {
             float fx = float.Parse(x, CultureInfo.InvariantCulture);
             float fy = float.Parse(y, CultureInfo.InvariantCulture);

             float fwidth = float.Parse(width, CultureInfo.InvariantCulture);
             float fheight = float.Parse(height, CultureInfo.InvariantCulture);
             if (subPathOpen == true)
                 EndSubPath(pen);
             StartSubPath(pen);
             pen.WriteStartElement("move-to");
             pen.WriteAttributeString("x", x);
             pen.WriteAttributeString("y", y);
             pen.WriteEndElement();

             pen.WriteStartElement("line-to");
             pen.WriteAttributeString("x2", (fx + fwidth).ToString(CultureInfo.InvariantCulture));
             pen.WriteAttributeString("y2", y);
             pen.WriteEndElement();

             pen.WriteStartElement("line-to");
             pen.WriteAttributeString("x2", (fx + fwidth).ToString(CultureInfo.InvariantCulture));
             pen.WriteAttributeString("y2", (fy + fheight).ToString(CultureInfo.InvariantCulture));
             pen.WriteEndElement();

             pen.WriteStartElement("line-to");
             pen.WriteAttributeString("x2", (x));
             pen.WriteAttributeString("y2", (fy + fheight).ToString(CultureInfo.InvariantCulture));
             pen.WriteEndElement();

             pen.WriteStartElement("line-to");
             pen.WriteAttributeString("x2", x);
             pen.WriteAttributeString("y2", y);
             pen.WriteEndElement(); 
          
             EndSubPath(pen);
         }

         /// <summary>
         /// Add a Bezier curve from the current point of the path to the point (x3, y3) 
         /// using (x1, y1) and (x2, y2) as Bezier control points
         /// </summary>
         /// <param name="x1"> the x-cooordinate of the first control point</param>
         /// <param name="y1"> the y-cooordinate of the first control point</param>
         /// <param name="x2"> the x-cooordinate of the second control point</param>
         /// <param name="y2"> the y-cooordinate of the second control point</param>
         /// <param name="x3"> the x-cooordinate of the target  point</param>
         /// <param name="y3"> the y-cooordinate of the target  point</param>
         public void DrawBezierCurve(string x1, string y1, string x2, string y2, string x3, string y3, XmlWriter pen)
         {
             if (subPathOpen == false)
                 return;

             m_currentPoint.X = float.Parse (x3, CultureInfo.InvariantCulture);
             m_currentPoint.Y = float.Parse (y3, CultureInfo.InvariantCulture);
             pen.WriteStartElement("curve-to");
             pen.WriteAttributeString("x2", x3);
             pen.WriteAttributeString("y2", y3);
             pen.WriteAttributeString("cp1-x", x1);
             pen.WriteAttributeString("cp1-y", y1);
             pen.WriteAttributeString("cp2-x", x2);
             pen.WriteAttributeString("cp2-y", y2);
             pen.WriteEndElement();


         }
         /// <summary>
         /// draw Bezier from the current point of the path to the point (x3, y3)
         /// using the current point and (x2, y2) as Bezier control points
         /// </summary>
         /// <param name="x2"> the x-cooordinate of the second control point</param>
         /// <param name="y2"> the y-cooordinate of the second control point</param>
         /// <param name="x3"> the x-cooordinate of the target point</param>
         /// <param name="y3"> the  y-cooordinate of the target point</param>
         /// <param name="pen"> the xml writer the graphics are written to</param>
         public void DrawBezierCurveV(string x2, string y2, string x3, string y3, XmlWriter pen)
         {
             if (subPathOpen == false)
                 return;
             DrawBezierCurve(m_currentPoint.X.ToString(CultureInfo.InvariantCulture), m_currentPoint.Y.ToString(CultureInfo.InvariantCulture), x2, y2, x3, y3, pen);
         }
         /// <summary>
         /// Draws Bezier from the current point of the path to the point (x3, y3)
         /// using (x1, y1) and the target point as Bezier control points
         /// </summary>
         /// <param name="x1">the x-cooordinate of the Bezier control point</param>
         /// <param name="y1">the y-cooordinate of the Bezier control point</param>
         /// <param name="x3">the x-cooordinate of the Bezier control point and target</param>
         /// <param name="y3">the y-cooordinate of the Bezier control point and target</param>
         public void DrawBezierCurveY(string x1, string y1, string x3, string y3, XmlWriter pen)
         {
             if (subPathOpen == false)
                 return;
             DrawBezierCurve(x1, y1, x3, y3, x3, y3, pen);
         }

         /// <summary>
         /// Closes the drawing: writes the stroke and fill style
         /// using the graphic state on the top of the stack
        /// </summary>
        public void WriteEndDrawing(XmlWriter pen,
                                              Stack<GraphicState> states,
                                              bool no_op,
                                              Document document,
                                              ResourcesHandler resourceHandler,
                                              RallaRen.DocumentConversion.SourceDocumentProfile profile,
                                              RallaRen.DocumentConversion.SettingsScope ss,
                                              int pageIndex)
         {
             if (subPathOpen == true)
                 EndSubPath(pen);

             if (no_op == false)
             {
                 Color currentColor = Color.Black;
                 Pattern pat = null;
                 Color currentStrokeColor = Color.Black;
                 double currentLineWidth = 1;
                 if (states.Count > 0)
                 {
                     currentStrokeColor = states.Peek().CurrentStrokeColor.Color;
                     currentColor = states.Peek().CurrentColor.Color;
                     pat = states.Peek().CurrentColor.Pattern;
                     currentLineWidth = states.Peek().LineWidth;
                 }

                 m_startingPoint.Y = -1;
                 m_startingPoint.Y = -1;
                 m_currentPoint = m_startingPoint;
                 if (m_isStroked == true)
                 {
                     pen.WriteStartElement("stroke");
                     pen.WriteStartElement("color");
                     pen.WriteAttributeString("a", currentStrokeColor.A.ToString());
                     pen.WriteAttributeString("r", currentStrokeColor.R.ToString());
                     pen.WriteAttributeString("g", currentStrokeColor.G.ToString());
                     pen.WriteAttributeString("b", currentStrokeColor.B.ToString());
                     pen.WriteEndElement();
                     pen.WriteStartElement("weight");
                     pen.WriteAttributeString("val", currentLineWidth.ToString(CultureInfo.InvariantCulture));
                     pen.WriteEndElement();
                     pen.WriteEndElement();
                 }


                 if (m_isFilled == true)
                 {
                     pen.WriteStartElement("fill");
                     if (pat == null)
                     {
                         pen.WriteStartElement("color");
                         pen.WriteAttributeString("a", currentColor.A.ToString());
                         pen.WriteAttributeString("r", currentColor.R.ToString());
                         pen.WriteAttributeString("g", currentColor.G.ToString());
                         pen.WriteAttributeString("b", currentColor.B.ToString());
                         pen.WriteEndElement();

                     }
                     else
                     {
                         pat.Write(pen, document, resourceHandler, profile, ss, pageIndex);
                     }
                     pen.WriteEndElement();
                 }
             }
             pen.WriteEndElement();
             pen.WriteEndElement();
        }

 
        /// <summary>
        /// starts the drawing of the path: writes the clipping, line style and transform
        /// of the graphic state on the top of the stack and opens the path element.
        /// </summary>
        public void WriteStartDrawing ( Single pageHeight, XmlWriter pen, Stack<GraphicState> states)
        {
            Matrix currentTransformationMatrix = (states.Count == 0) ? new Matrix() : states.Peek().CurrentTransform;
            m_startingPoint.X = -1;
            m_startingPoint.Y = -1;
            m_currentPoint = m_startingPoint;

 
            pen.WriteStartElement("drawing");

            if (m_type == PathType.ClipPath)
                pen.WriteAttributeString("clip-path", "true");
            else
                pen.WriteAttributeString("clip-path", "false");

            if (m_clippingType == ClippingType.NonZeroWindingNumberRule)
                pen.WriteAttributeString("intersection", "non-zero-winding-number-rule");
            else
                pen.WriteAttributeString("intersection", "even-odd-rule");
            if (states.Count > 0)
            {
            pen.WriteAttributeString("miter-limit", states.Peek().MiterLimit.ToString(CultureInfo.InvariantCulture));
            pen.WriteAttributeString("line-cap", states.Peek().LineCapStyle.ToString());
            pen.WriteAttributeString("line-join", states.Peek().LineJoinStyle.ToString());
            if (!string.IsNullOrEmpty(states.Peek().DashArray))
                pen.WriteAttributeString("dash-array", states.Peek().DashArray);
            }


            pen.WriteAttributeString("pos", "absolute");
            pen.WriteAttributeString("use-transform", bool.TrueString);

            using (Matrix m = new Matrix(1, 0, 0, (-1), 0, pageHeight))
            {
                m.Multiply(currentTransformationMatrix, MatrixOrder.Prepend);

                m.Multiply(PDFConstants.GraphicStateOperators.DpiAdjustmentMatrix, MatrixOrder.Append);

                if (states.Count > 0)
                    m.Scale(1, states.Peek().Scaling, MatrixOrder.Prepend);

                pen.WriteAttributeString("transform", string.Format("{0}, {1}, {2}, {3}, {4}, {5}",
                m.Elements[0].ToString(CultureInfo.InvariantCulture),
                m.Elements[1].ToString(CultureInfo.InvariantCulture),
                m.Elements[2].ToString(CultureInfo.InvariantCulture),
                m.Elements[3].ToString(CultureInfo.InvariantCulture),
                 m.Elements[4].ToString(CultureInfo.InvariantCulture),
                 m.Elements[5].ToString(CultureInfo.InvariantCulture)

                  ));
            }

            pen.WriteStartElement("path");
          }


        private void StartSubPath(XmlWriter pen)
        {
            subPathOpen = true;
            pen.WriteStartElement("sub-path");
            pen.WriteAttributeString("is-closed", m_isClosed.ToString());
            pen.WriteAttributeString("is-filled", m_isFilled.ToString());
            pen.WriteAttributeString("is-stroked", m_isStroked.ToString());
           
        }
        private void EndSubPath(XmlWriter pen)
        {
            subPathOpen = false;
            pen.WriteEndElement();
        }
    }
     
}
