/*
 * Evaluates the guide formulas of a preset DrawingML shape into numbers in EMU, for a shape of the
 * given pixel size. The constructor fills one table with size-derived and fixed constants and
 * another that maps operator tokens to PrstFormula delegates. ComputePathElements evaluates the
 * adjustment values first and the remaining guides second, in list order, and stores each result
 * under its name so later guides can use it. It also derives the text box rectangle in pixels. Any
 * operand token resolves as a constant first, then as an evaluated guide, then as a literal
 * number, and otherwise reads as 0.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using DocumentFormat.OpenXml.Drawing;

namespace RallaRen.OpenXmlDrawingShapes.GeometryShapes
{
    /// <summary>
    /// Helper that computes the values from a set of formulas
    /// </summary>
    internal class GeometryProcessor
    {
        
        /// <summary>
        /// Null until ComputePathElements receives a text box map with exactly four entries.
        /// </summary>
        private RectangleF? m_textBoxRect;
        private string _shapeName;
        private float _width;
        private float _height;
        /// <summary>
        /// Size-derived and fixed values in EMU, built once in the constructor. In GetRawValue
        /// these names take priority over guide names.
        /// </summary>
        private readonly Dictionary<string, double> m_constantValuesMap = new Dictionary<string, double>(10);
        /// <summary>
        /// Maps the operator token, the first word of a guide formula, to the delegate that
        /// computes it.
        /// </summary>
        private readonly Dictionary<string, PrstFormula> m_formulaMap = new Dictionary<string, PrstFormula>(10);
        /// <summary>
        /// Results of evaluated guides, by name. A later guide with the same name overwrites the
        /// stored value.
        /// </summary>
        private readonly Dictionary<string, double> m_parameters = new Dictionary<string, double>(10);
        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="shapeName">The shape name.</param>
        /// <param name="width">The width of the shape in pixels.</param>
        /// <param name="height">The height of the shape in pixels.</param>
        public GeometryProcessor(string shapeName, float width, float height)
        {
            _shapeName = shapeName;
            _width = width;
            _height = height;
            // The constants must exist before any formula is evaluated, since GetRawValue looks in
            // that table first.
            InitConstants();
            InitFormulaMap();
        }

        /// <summary>
        /// Computes the parameters to be used by the path elements from a set of formulas.
        /// </summary>
        /// <param name="adjustmentValues">Parameters given by the used, e.g adj, adj1..</param>
        /// <param name="formulas">The secondary parameters.</param>
        /// <param name="textBoxRect">Actual textbox coordinates for the shape.</param>
        public void ComputePathElements(Dictionary<string, string> adjustmentValues, List<KeyValuePair<string, string>> formulas, Dictionary<string, string> textBoxRect)
        {
            // Adjustment values go first so that guides can refer to them. A guide sees only the
            // values evaluated before it, and a name not yet evaluated reads as 0.
            foreach (KeyValuePair<string, string> value in adjustmentValues)
                ComputeCurrentElement(value.Key, value.Value);

            foreach (KeyValuePair<string, string> value in formulas)
                ComputeCurrentElement(value.Key, value.Value);

            //Textbox with shape coordinates
            if (textBoxRect != null && textBoxRect.Count == 4)
            {
                //Convert from EMU
                double l;
                GetRawValue(textBoxRect["l"], out l);
                double t;
                GetRawValue(textBoxRect["t"], out t);
                double r;
                GetRawValue(textBoxRect["r"], out r);
                double b;
                GetRawValue(textBoxRect["b"], out b);

                // Values are truncated to whole EMU before conversion to pixels.
                float left =   DrawingUtil.EMUToPixel((long)l);
                float top =    DrawingUtil.EMUToPixel((long)t);
                float right =  DrawingUtil.EMUToPixel((long)r);
                float bottom = DrawingUtil.EMUToPixel((long)b);
                //Actual textBox
                m_textBoxRect = new RectangleF(left, top, right-left, bottom-top);
            }
        }

        /// <summary>
        /// Tries to convert from a string representing a number into its value.
        /// </summary>
        /// <param name="xmlElement">The original element.</param>
        /// <param name="value">The actual value, if the conversion was possible. Otherwise 0.</param>
        public void GetRawValue(string xmlElement, out double value)
        {
            // TryGetValue sets value to 0 when a name is not found. A string that also fails to
            // parse therefore leaves value at 0, and the exception is logged rather than passed
            // on.
            if (!m_constantValuesMap.TryGetValue(xmlElement, out value) && !m_parameters.TryGetValue(xmlElement, out value))
            {
                try
                {
                    value = Double.Parse(xmlElement);
                }
                catch (Exception)
                {
                    Logger.Debug("Could not parse shape formula parameter " + xmlElement + " from " + _shapeName);
                }
            }
        }

        /// <summary>
        /// Transforms a given value list into a map of ("adj", val).
        /// </summary>
        /// <param name="adjustValueList">The value list.</param>
        public Dictionary<string, string> ParseAdjustmentValues(AdjustValueList adjustValueList)
        {
            // Returns null both for a missing list and for a list with no guides. A repeated guide
            // name makes Dictionary.Add throw.
            Dictionary<string, string> adjustmentValues = null;
            if (adjustValueList == null)
                return adjustmentValues;
            IEnumerable<ShapeGuide> shapeGuides = adjustValueList.Descendants<ShapeGuide>();
            if (shapeGuides.Count() != 0)
            {
                adjustmentValues = new Dictionary<string, string>();
                foreach (ShapeGuide value in shapeGuides)
                    adjustmentValues.Add((string)value.Name, (string)value.Formula);
            }
            return adjustmentValues;
        }

        /// <summary>
        /// Gets the bounding rectangle, if any is specified.
        /// </summary>
        public RectangleF? TextBoxRect
        {
            get { return m_textBoxRect; }
        }

        /// <summary>
        /// Gets the width of the shape in pixels.
        /// </summary>
        public float Width
        {
            get { return _width; }
        }

        /// <summary>
        /// Gets the height of the shape in pixels.
        /// </summary>
        public float Height
        {
            get { return _height; }
        }

        #region Formulas
        /// <summary>
        /// Represents the main description of a formula.
        /// </summary>
        /// <param name="v">First parameter.</param>
        /// <param name="P1">Second parameter.</param>
        /// <param name="P2">Third parameter.</param>
        /// <returns>The result of computing the formula.</returns>
        public delegate double PrstFormula(double v, double P1, double P2);

        private void InitConstants()
        {
            // Width and height are converted to EMU once, and every size-based constant below
            // derives from these two values.
            Int64 emuWidth = _width.PixelToEMU();
            Int64 emuHeight = _height.PixelToEMU();

            m_constantValuesMap["l"] = 0f;
            m_constantValuesMap["t"] = 0f;
            m_constantValuesMap["r"] = emuWidth;
            m_constantValuesMap["b"] = emuHeight;
            m_constantValuesMap["w"] = emuWidth;
            m_constantValuesMap["h"] = emuHeight;
            // ss is the shorter side and ls the longer one. For example, 4000000 by 2000000 EMU
            // gives ss 2000000, ls 4000000 and ssd4 500000.
            m_constantValuesMap["ss"] = emuWidth > emuHeight ? emuHeight : emuWidth;
            m_constantValuesMap["ls"] = emuWidth < emuHeight ? emuHeight : emuWidth;
            m_constantValuesMap["ssd2"] = m_constantValuesMap["ss"] / 2;
            m_constantValuesMap["ssd4"] = m_constantValuesMap["ss"] / 4;
            m_constantValuesMap["ssd6"] = m_constantValuesMap["ss"] / 6;
            m_constantValuesMap["ssd8"] = m_constantValuesMap["ss"] / 8;
            m_constantValuesMap["ssd16"] = m_constantValuesMap["ss"] / 16;
            m_constantValuesMap["ssd32"] = m_constantValuesMap["ss"] / 32;
            // These divide Int64 values, so the results are truncated before being stored as
            // double. An emuWidth of 7 gives wd2 = 3, whereas ssd2 divides a stored double and
            // keeps the fraction.
            m_constantValuesMap["hc"] = emuWidth / 2;
            m_constantValuesMap["vc"] = emuHeight / 2;
            m_constantValuesMap["wd2"] = emuWidth / 2;
            m_constantValuesMap["wd4"] = emuWidth / 4;
            m_constantValuesMap["wd5"] = emuWidth / 5;
            m_constantValuesMap["wd6"] = emuWidth / 6;
            m_constantValuesMap["wd8"] = emuWidth / 8;
            m_constantValuesMap["wd10"] = emuWidth / 10;
            m_constantValuesMap["wd12"] = emuWidth / 12;
            m_constantValuesMap["wd32"] = emuWidth / 32;
            m_constantValuesMap["wd3"] = emuWidth / 3;
            m_constantValuesMap["hd2"] = emuHeight / 2;
            m_constantValuesMap["hd4"] = emuHeight / 4;
            m_constantValuesMap["hd5"] = emuHeight / 5;
            m_constantValuesMap["hd6"] = emuHeight / 6;
            m_constantValuesMap["hd8"] = emuHeight / 8;
            m_constantValuesMap["hd10"] = emuHeight / 10;
            m_constantValuesMap["hd12"] = emuHeight / 12;
            m_constantValuesMap["hd3"] = emuHeight / 3;
            // Fixed values that do not depend on size. cd4 is half of cd2 and cd8 half of cd4, and
            // 3cd4, 3cd8, 5cd8 and 7cd8 are the matching multiples.
            m_constantValuesMap["3cd4"] = 16200000;
            m_constantValuesMap["3cd8"] = 8100000;
            m_constantValuesMap["5cd8"] = 13500000;
            m_constantValuesMap["7cd8"] = 18900000;
            m_constantValuesMap["cd2"] = 10800000;
            m_constantValuesMap["cd4"] = 5400000;
            m_constantValuesMap["cd8"] = 2700000;
        }

        private void InitFormulaMap()
        {
            // Each delegate takes up to three operands. These token strings must exactly match the
            // first word of a formula.
            m_formulaMap.Add("val", new PrstFormula(PrstFormulas.vmlval));
            m_formulaMap.Add("+-", new PrstFormula(PrstFormulas.vmlsum));
            m_formulaMap.Add("*/", new PrstFormula(PrstFormulas.vmlproduct));
            m_formulaMap.Add("+/", new PrstFormula(PrstFormulas.addDiv));
            m_formulaMap.Add("?:", new PrstFormula(PrstFormulas.vmlif));
            m_formulaMap.Add("abs", new PrstFormula(PrstFormulas.vmlabs));
            m_formulaMap.Add("at2", new PrstFormula(PrstFormulas.vmlatan2));
            m_formulaMap.Add("cat2", new PrstFormula(PrstFormulas.vmlcosatan2));
            m_formulaMap.Add("cos", new PrstFormula(PrstFormulas.vmlcos));
            m_formulaMap.Add("max", new PrstFormula(PrstFormulas.vmlmax));
            m_formulaMap.Add("min", new PrstFormula(PrstFormulas.vmlmin));
            m_formulaMap.Add("mod", new PrstFormula(PrstFormulas.vmlmod));
            m_formulaMap.Add("pin", new PrstFormula(PrstFormulas.pin));
            m_formulaMap.Add("sat2", new PrstFormula(PrstFormulas.vmlsinatan2));
            m_formulaMap.Add("sin", new PrstFormula(PrstFormulas.vmlsin));
            m_formulaMap.Add("sqrt", new PrstFormula(PrstFormulas.vmlsqrt));
            m_formulaMap.Add("tan", new PrstFormula(PrstFormulas.vmtan));
        }

        private void ComputeCurrentElement(string name, string val)
        {
            // The formula is split on spaces into the operator and its operands. For example, "val
            // 50000" sets first to 50000 and leaves second and third at 0. Operands beyond the
            // third are ignored.
            string[] formula = val.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            PrstFormula formulaDelegate;
            m_formulaMap.TryGetValue(formula[0], out formulaDelegate);
            double first = 0;
            double second = 0;
            double third = 0;
            try
            {
                // Operands resolve through GetRawValue, so each may be a constant, an earlier
                // guide or a literal.
                if (formula.Length > 1)
                    GetRawValue(formula[1], out first);
                if (formula.Length > 2)
                    GetRawValue(formula[2], out second);
                if (formula.Length > 3)
                    GetRawValue(formula[3], out third);
            }
            catch (Exception ex)
            {
                // A failure while reading operands is reported, and evaluation continues with the
                // operand values already set.
                ErrorHandler.ReportError(new CorruptedDataException("Office preset shape converter (guide: " + name + ")", ex));
            }

            //Invoke the actual formula
            double result = formulaDelegate(first, second, third);

            //Add the result to the parameter list
            if (!m_parameters.ContainsKey(name))
                m_parameters.Add(name, result);
            else
                m_parameters[name] = result;
        }
        #endregion
    }
}
#pragma warning restore 1591
