/*
 * Holds the geometry and styling of one VML shape: either a custom path with its adjustment
 * values, formula list, text box rectangle and coordinate size, or a predefined shape type, plus
 * stroke, fill, gradient, flip and line-cap settings. BinaryDrawingHelper reads it. It passes a
 * VMLPathDecoder to SetFormulaValues, which evaluates the formula list in order into
 * FormulaValues, and to SetPathDecoderDrawings, which assigns this object's stroke and brush to
 * the decoder. Position, size and rotation are plain properties set after construction and copied
 * into the decoder's transform.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DocumentFormat.OpenXml;
using TAB_OX = DocumentFormat.OpenXml.Drawing;
using TAB_VML = DocumentFormat.OpenXml.Vml;
using INTERNAL = RallaRen.DocumentConversion;
using System.Text.RegularExpressions;
using System.Drawing;

namespace RallaRen.VML
{
    /// <summary>
    /// conveys the conversion between the rendering engines.Here the drawing element is made agnostic
    /// to specifc renderer and can be used by any enginee.
    /// </summary>
    public class BinaryDrawingEncapsulation
    {

        /// <summary>
        /// Raw adjustment strings; Adjustments parses them into numbers for "#n" formula operands.
        /// </summary>
        private List<string> m_adjustmenValues;
        private string m_edgePath;
        /// <summary>
        /// Formula equations, each a space-separated operation name followed by up to three
        /// operands, evaluated in list order.
        /// </summary>
        private List<string> m_formulaMap;
        private string m_textBoxRect;
        private string m_shapeName;
        private bool m_flipX;
        private bool m_flipY;

        /// <summary>
        /// Stroke and brush are built together by SetDrawings and assigned to the path decoder by
        /// SetPathDecoderDrawings.
        /// </summary>
        private VMLStroke m_stroke;
        private VMLBrush m_brush;
        private GradientBrush m_gradbrush;
        public GradientBrush Gradbrush
        {
            get
            {
                return m_gradbrush;
            }
            set
            {
                m_gradbrush = value;
            }
        }
        
        /// <summary>
        /// Builds a custom-path shape. ShapeType Other makes BinaryDrawingHelper decode EdgePath,
        /// the coordinate size string is parsed here, and FormulaValues starts empty so formula
        /// results are numbered from zero.
        /// </summary>
        public BinaryDrawingEncapsulation(List<string> _adjustmenValues,
            string _edgePath, List<string> _formulaMap, string _textBoxRect, 
            string _name, Color _strokeColor, float _width, Color _fillColor, string coordSize, bool flipX, bool flipY,LineCapStyleInfo arrowHeadInfo
            ,GradientBrush gradientBrush)
        {
            m_adjustmenValues = _adjustmenValues;
            m_edgePath = _edgePath;
            m_formulaMap = _formulaMap;
            m_textBoxRect = _textBoxRect;
            m_shapeName = _name;
            SetDrawings(_strokeColor, _width, _fillColor);
            m_coordSize = DrawingUtil.ParseCoordinates(coordSize);
            m_shapeType = PredefinedShapeType.Other;
            m_formulaValues = new List<string>();
            m_flipX = flipX;
            m_flipY = flipY;
            m_lineCapStyle = arrowHeadInfo;
            this.m_gradbrush = gradientBrush;
        }

        /// <summary>
        /// Builds a predefined shape. EdgePath, the formula lists, the text box and the coordinate
        /// size are left unset, so BinaryDrawingHelper always draws it through
        /// BinaryPredefinedShapeHelper.
        /// </summary>
        public BinaryDrawingEncapsulation(PredefinedShapeType type, Color _strokeColor,float _width,GradientBrush gb,Color _fillColor,bool flipX,bool flipY)
        {
            m_shapeType = type;
            SetDrawings(_strokeColor, _width, _fillColor);
            m_gradbrush = gb;
            m_flipX = flipX;
            m_flipY = flipY;
        }

        /// <summary>
        /// Replaces stroke and brush with new instances marked as existing, so both outline and
        /// fill start out visible.
        /// </summary>
        private void SetDrawings(Color _strokeColor, float _width,Color _fillColor)
        {
            m_stroke = new VMLStroke();
            m_brush=new VMLBrush();
            m_stroke.Value = _strokeColor;
            m_stroke.Weight = _width;
            m_stroke.Exists=true;
            m_brush.FillColor = _fillColor;
            m_brush.Exists=true;
        }

        internal void SetPathDecoderDrawings(VMLPathDecoder pathDecoder)
        {
            pathDecoder.Brush = m_brush;
            pathDecoder.Stroke = m_stroke;
        }

        /// <summary>
        /// Needs the decoder because operation names are looked up in its FormulaMap. Each equation
        /// appends exactly one value, so the result of the n-th equation sits at index n of
        /// FormulaValues.
        /// </summary>
        internal void SetFormulaValues(VMLPathDecoder PathDecoder)
        {
            foreach (string equation in m_formulaMap)
            {
                ParseAndAddFormulaEquation(equation, PathDecoder);
            }
        }

        private void ParseAndAddFormulaEquation(string Equation, VMLPathDecoder PathDecoder)
        {
            string[] splitString = null;

            splitString = Equation.Split(' ');
            VMLFormula tmpFormula;
           
            for (int i = 1; i < splitString.Length; i++)
            {
                splitString[i] = splitString[i].Trim();
                // A "#n" token reads slot n of Adjustments, so n must be 0 to 7; the array is
                // rebuilt from the strings for every such token.
                if (splitString[i].Contains("#"))
                {
                    int adj = int.Parse(splitString[i].Substring(1));
                    splitString[i] = Adjustments[adj].ToString();

                }
                else if (Regex.IsMatch(splitString[i], "[a-zA-Z]+"))
                {
                    splitString[i] = splitString[i].Trim();
                    switch (splitString[i])
                    {
                        case "width":
                            splitString[i] = CoordinateSize.X.ToString();
                            break;

                        case "height":
                            splitString[i] = CoordinateSize.Y.ToString();
                            break;
                        case "lineDrawn":
                            splitString[i] = "1";
                            break;
                        case "pixelLineWidth":
                            // The stroke weight is rounded with Math.Round's default to-even rule,
                            // e.g. 2.5 gives 2 and 3.5 gives 4.
                            splitString[i] = ((long)Math.Round(m_stroke.Weight)).ToString();
                            break;
                        case "pixelWidth":
                            splitString[i] = CoordinateSize.X.ToString();
                            break;
                        case "pixelHeight":
                            splitString[i] = CoordinateSize.Y.ToString();
                            break;


                        // Any other word throws, and no value is appended for this equation.
                        default:

                            throw new Exception("Unimplemented formula string value");
                    }
                }
                else if (splitString[i].Contains("@"))
                {
                    // "@n" takes the n-th stored result, so it can only refer to equations earlier
                    // in the list.
                    splitString[i]=splitString[i].Substring(1);
                    splitString[i] = m_formulaValues[int.Parse(splitString[i])];
                }
            }
            // Token 0 selects the operation delegate from the decoder's map.
            PathDecoder.FormulaMap.TryGetValue(splitString[0], out tmpFormula);
            // The operands must be integers. A fractional width written by
            // ToString makes long.Parse throw.
            long param1 = long.Parse(splitString[1]);
            long param2;
            long param3;
            // Missing second and third operands default to 0, so a one-operand equation calls the
            // operation with (x, 0, 0).
            if (splitString.Length > 2)
            {
                param2 = long.Parse(splitString[2]);
            }
            else
            {
                param2 = 0;
            }

            if (splitString.Length > 3)
            {
                param3 = long.Parse(splitString[3]);
            }
            else
            {
                param3 = 0;
            }

            // The result is stored as a string so later "@n" substitutions and the path decoder
            // treat it like any other token.
            long finalFormulaResult = tmpFormula(param1, param2, param3);
            m_formulaValues.Add(finalFormulaResult.ToString());

        }
        PointF m_coordSize;

        public PointF CoordinateSize
        {
            get { return m_coordSize; }
        }

        public List<string> AdjustmenValues
        {
            get { return m_adjustmenValues; }

            set { m_adjustmenValues = value; }
        }

        /// <summary>
        /// Parses the adjustment strings into a fresh eight-slot array on each read. The index
        /// advances before parsing, so a string that fails to parse leaves its slot 0; e.g. ["100",
        /// "x", "300"] gives 100, 0, 300, 0, 0, 0, 0, 0. Every failure, including a ninth entry
        /// with no slot, goes to ErrorHandler.ReportError instead of being thrown.
        /// </summary>
        public long[] Adjustments
        {
            get
            {
                long[] adjstmnts = new long[8];
                int count = 0;
                foreach (string item in m_adjustmenValues)
                {
                    try
                    {
                        adjstmnts[count++] = long.Parse(item);

                    }
                    catch (Exception _err)
                    {
                        ErrorHandler.ReportError(_err);
                    }
                }
                return adjstmnts;
            }
        }


        public string EdgePath
        {
            get { return m_edgePath; }

        }

        public List<string> FormulaMap
        {
            get { return m_formulaMap; }
        }

        private List<string> m_formulaValues;
        /// <summary>
        /// Filled only by SetFormulaValues; BinaryDrawingHelper passes it to the path decoder and
        /// to the text box calculation.
        /// </summary>
        public List<string> FormulaValues
        {
            get { return m_formulaValues; }
        }

        public string TextBoxRect
        {
            get { return m_textBoxRect; }
        }

        public string Name
        {
            get { return m_shapeName; }
        }


        private PredefinedShapeType m_shapeType;
        private LineCapStyleInfo m_lineCapStyle;

        public PredefinedShapeType ShapeType
        {
            get { return m_shapeType; }
        }

        /// <summary>
        /// Width, Height, X, Y and Rotation are set by the caller after construction and become the
        /// decoder matrix's scale, translation and rotation.
        /// </summary>
        public float Width
        {
            get
            {
                return m_width;
            }
            set
            {
                m_width = value;
            }
        }
        private float m_height;
        public float Height
        {
            get
            {
                return m_height;
            }
            set
            {
                m_height = value;
            }
        }
        private float m_width;

        public float X
        {
            get
            {
                return m_x;
            }
            set
            {
                m_x = value;
            }
        }
        private float m_x;
        public float Y
        {
            get
            {
                return m_y;
            }
            set { this.m_y = value; }
        }
        private float m_y;
       

        public float Rotation
        {
            get
            {
                return m_rotation;
            }
            set
            {
                m_rotation = value;
            }
        }
        private float m_rotation;

        /// <summary>
        /// Written through RoundedEdgeAngle and read back only through the internal EdgeAngle
        /// property.
        /// </summary>
        private float m_roundedEdgeAngle;
        public float RoundedEdgeAngle
        {
            set
            {
                m_roundedEdgeAngle = value;
            }
        }

        internal VMLStroke Stroke
        {
            get
            {
                return m_stroke;
            }
        }


        internal VMLBrush Brush
        {
            get
            {
                return m_brush;
            }
        }

        internal float EdgeAngle
        {
            get
            {
                return m_roundedEdgeAngle;
            }
        }


        internal bool FlipX
        {
            get
            {
                return m_flipX;
            }
        }

        internal bool FlipY
        {
            get
            {
                return m_flipY;
            }
        }

        /// <summary>
        /// Handed to the path decoder as its arrow head settings.
        /// </summary>
        public LineCapStyleInfo LineCapStyle
        {
            get { return m_lineCapStyle; }
            set { m_lineCapStyle = value; }
        }
    }
}
