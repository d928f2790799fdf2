/*
 * Models CSS border declarations. Border holds one side's width, style and color, Borders groups
 * four such sides, and BorderStyle checks and stores a style keyword. A Border built from a
 * shorthand string runs it through CSSParser and sorts each resulting term into color, style or
 * width. BorderStyle.IsBorderStyle serves both that sorting and GetBorderValueType. Parts that are
 * missing or not recognized keep the defaults: solid style, a default BorderWidth and the color
 * name black.
 */
using System.Linq;
using System;
using System.Drawing;
using System.Collections.Generic;

namespace RallaRen
{
    #region Border Class
    /// <summary>
    /// class that represents a <see cref="Border"/> Property of a CSS
    /// </summary>
    class Border
    {
		/// <summary>
		/// Kind of value found in a border declaration
		/// </summary>
        public enum BorderValueType
        {
            /// <summary>
            /// These are the categories returned by GetBorderValueType; anything not recognized as
            /// a width or a style is reported as Color.
            /// </summary>
            Width, Style, Color
        }
        #region Border Style

        /// <summary>
        /// Border style property.
        /// </summary>
        private BorderStyle m_style;
        /// <summary>
        /// Border style property.
        /// </summary>
        public BorderStyle BorderStyle
        { 
            get { return m_style; }
            set { m_style = value; }
        }
        #endregion

        #region Border Width

        /// <summary>
        /// Border width property.
        /// </summary>
        private BorderWidth m_width;
        /// <summary>
        /// Border width property.
        /// </summary>
        public BorderWidth BorderWidth
        { 
            get { return m_width; }
            set { m_width = value; }
        }
        #endregion

        #region Border color

        /// <summary>
        /// Holds either the default color name or, after parsing, an ARGB value as eight
        /// hexadecimal digits, so consumers must accept both forms.
        /// </summary>
        private string m_color;
        private const string defaultColor = "black";

        /// <summary>
        /// Border color property.
        /// </summary>
        public string Color
        { 
            get { return m_color; }
            set { m_color = value; }
        }
        #endregion

        #region Border name definitions
        /// <summary>
        /// CSS property names for the border shorthand and for each side's shorthand and longhand
        /// forms.
        /// </summary>
        public const string BorderName = "border";

        public const string BorderBottomName = "border-bottom";
        public const string BorderBottomStyleName = "border-bottom-style";
        public const string BorderBottomColorName = "border-bottom-color";
        public const string BorderBottomWidthName = "border-bottom-width";

        public const string BorderLeftName = "border-left";
        public const string BorderLeftStyleName = "border-left-style";
        public const string BorderLeftColorName = "border-left-color";
        public const string BorderLeftWidthName = "border-left-width";

        public const string BorderRigthName = "border-right";
        public const string BorderRightStyleName = "border-right-style";
        public const string BorderRightColorName = "border-right-color";
        public const string BorderRightWidthName = "border-right-width";

        public const string BorderTopName = "border-top";
        public const string BorderTopStyleName = "border-top-style";
        public const string BorderTopColorName = "border-top-color";
        public const string BorderTopWidthName = "border-top-width";
        #endregion

        /// <summary>
        /// Starts every part at its default, so a Border never has a null style, width or color.
        /// </summary>
        public Border()
        {
            m_style = new BorderStyle();
            m_color = defaultColor;
            m_width = new BorderWidth();
        }

        public Border(string value)
        {
            m_style = new BorderStyle();
            m_color = defaultColor;
            m_width = new BorderWidth();


            // Null or empty input keeps the defaults set above and never calls the parser.
            if (String.IsNullOrEmpty(value))
            {
                return;
            }

            CSSParser parser = new CSSParser();
            // Wraps the value in a throwaway rule so the parser sees a complete border
            // declaration; Single then requires exactly one rule set holding exactly one
            // declaration and throws otherwise.
            CSSDocument doc = parser.ParseText(".temp { border:" + value + ";}");

            List<Term> l = new List<Term>(doc.RuleSets.Single().Declarations.Single().Expression.Terms);
            // Terms are classified in order, and a later term of the same kind overwrites an
            // earlier one. For example, 1px solid followed by a term the parser reports as a color
            // gives width 1px, style solid, and that term's ARGB value as the color.
            foreach (Term t in l)
            {
                if (t.IsColor)
                {
                    // ToArgb packs alpha, red, green and blue into one int, and X8 prints it as
                    // eight uppercase hex digits, so opaque red yields FFFF0000.
                    m_color = t.ToColor().ToArgb().ToString("X8");
               }
                else if (t.Type == TermType.Keyword &&
                        RallaRen.BorderStyle.IsBorderStyle(t.Value))
                {
                    m_style = new BorderStyle(t.Value);
                }
                else
                {
                    // Any term that is neither a color nor a known style keyword is taken as the
                    // width, including unknown keywords.
                    m_width = new BorderWidth(t.ToString());
                }
            }
        }

        /// <summary>
        /// Width is tested before style, so a value that satisfies both counts as a width; any
        /// other value, even one that matches neither test, is classed as Color.
        /// </summary>
        public BorderValueType GetBorderValueType(string value)
        {
            if (BorderWidth.IsBorderWith(value))
            {
                return BorderValueType.Width;
            }

            if (BorderStyle.IsBorderStyle(value))
            {
                return BorderValueType.Style;
            }

            return BorderValueType.Color;
        }
    }
    #endregion


    #region Borders class

    /// <summary>
    /// Represents a complete CSS border property
    /// </summary>
    class Borders
    {
        #region Fields

        /// <summary>
        /// Each side stays null until it is assigned, because the constructor sets none; the
        /// property-merging code treats null as unset.
        /// </summary>
        private Border m_topBorder;
        private Border m_bottomBorder;
        private Border m_leftBorder;
        private Border m_rightBorder;

        #endregion

        #region Properties
        /// <summary>
        /// Top border property.
        /// </summary>
        public Border TopBorder
        {
            get { return m_topBorder; }
            set { m_topBorder = value; }
        }
        /// <summary>
        /// Right border property.
        /// </summary>
        public Border RightBorder
        {
            get { return m_rightBorder; }
            set { m_rightBorder = value; }
        }
        /// <summary>
        /// Left border property.
        /// </summary>
        public Border LeftBorder
        {
            get { return m_leftBorder; }
            set { m_leftBorder = value; }
        }
        /// <summary>
        /// Bottom border property.
        /// </summary>
        public Border BottomBorder
        {
            get { return m_bottomBorder; }
            set { m_bottomBorder = value; }
        }
        #endregion

        #region Functions
        public Borders()
        {

        }
        /// <summary>
        /// Updates the borders properties from another <see cref="Borders"/> object.
        /// </summary>
        /// <param name="borders">The borders.</param>
        /// <param name="sourceName">The source name.</param>
        /// <param name="destinationName">The destination name.</param>
        public void Update(Borders borders, string sourceName, string destinationName)
        {
            if (!ValidOperation(sourceName, destinationName))
            {
                return;
            }

            if (borders == null)
            {
                return;
            }

            if (borders.TopBorder != null)
            {
                m_topBorder = borders.TopBorder;
            }
            if (borders.BottomBorder != null)
            {
                m_bottomBorder = borders.BottomBorder;
            }
            if (borders.RightBorder != null)
            {
                m_rightBorder = borders.RightBorder;
            }
            if (borders.LeftBorder != null)
            {
                m_leftBorder = borders.LeftBorder;
            }
        }
        /// <summary>
        /// Checks the is valid operation.
        /// </summary>
        /// <param name="sourceName">Name of the source.</param>
        /// <param name="destinationName">Name of the destination.</param>
        /// <returns>Always <value>false</value>.</returns>
        private bool ValidOperation(string sourceName, string destinationName)
        {
            return false;
        }
        #endregion
    }
    #endregion

    #region BorderStyle

    /// <summary>
    /// Wraps one CSS border-style value and falls back to solid when no name is given or the name
    /// is not recognized.
    /// </summary>
    class BorderStyle
    {
        #region Static members
        /// <summary>
        /// The eleven keywords that IsBorderStyle accepts; matching lowercases both sides, so SOLID
        /// and Solid also pass.
        /// </summary>
        private static string[] borderStyleValues =
        {
            "none",
            "hidden",
            "dotted",
            "dashed",
            "solid",
            "double",
            "groove",
            "ridge",
            "inset",
            "outset",
            "inherit"
        };
        #endregion

        #region Properties
        private BorderStyleValues m_value;
        public BorderStyleValues Value
        {
            get { return m_value; }
            set { m_value = value; }
        }
        #endregion

        #region Constructors

        public BorderStyle(string value)
        {
            if (IsBorderStyle(value))
            {
                // Parsing ignores case, so mixed-case input accepted by IsBorderStyle maps to the
                // enum member of that name.
                m_value = (BorderStyleValues)Enum.Parse(typeof(BorderStyleValues), value, true);
            }
            else
            {
                m_value = BorderStyleValues.solid;
            }
        }

        public BorderStyle(BorderStyleValues value)
        {
            m_value = value;
        }

        public BorderStyle()
        {
            m_value = BorderStyleValues.solid;
        }

        #endregion

        #region Functions
        /// <summary>
        /// Scans the keyword list one entry at a time; value must not be null, because ToLower is
        /// called on it.
        /// </summary>
        public static bool IsBorderStyle(string value)
        {
            foreach (string style in borderStyleValues)
            {
                if (style.ToLower() == value.ToLower())
                {
                    return true;
                }
            }
            return false;
        }

        public void WriteAttributes(System.Xml.XmlWriter writer)
        {

        }
        #endregion
    }
    #endregion
}
