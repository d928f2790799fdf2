namespace RallaRen
{
    using System;
    using System.Linq;

    /// <summary>
    /// Class for holding the length used in border.
    /// </summary>
    internal class Length
    {
        /// <summary>
        /// Gets and sets the value of the length
        /// </summary>
        public double Value
        {
            get { return m_value; }
            set { m_value = value; }
        }
        private double m_value;

        /// <overloads>
        /// Defines a new instance of Length.
        /// </overloads>
        /// <summary>
        /// Creates a new instance of Length with the default value.
        /// </summary>
        public Length()
        {
            m_value = 0;
        }

        public Length(double val)
        {
            m_value = val;
        }

        /// <summary>
        /// Creates a new instance of Length from a string
        /// </summary>
        /// <param name="value">Length Property Value</param>
        public Length(string value)
        {
            // Any value that cannot be parsed, including a bare number with no unit or one of two
            // characters or fewer, gives 0.
            m_value = 0;
            value = value.Trim();
            // A unit is taken to be exactly the last two characters, so "5px" is the shortest
            // value that can parse.
            if (value.Length > 2)
            {
                string valueUnit = value.Substring(value.Length - 2);
                if (Char.IsLetter(valueUnit[0]) && Char.IsLetter(valueUnit[1]))
                {
                    // TryParse uses the current culture, so the decimal separator depends on the
                    // machine's settings.
                    if (Double.TryParse(value.Substring(0, value.Length - 2), out m_value))
                    {
                        // The unit match is case-sensitive; "PX" falls to the default and yields
                        // 0.
                        switch (valueUnit)
                        {
                            case "px":
                                // no op
                                break;
                            case "pt": m_value *= HtmlToFlowDocument.PT_TO_PX;
                                break;
                            // An inch is 72 points, so "1in" becomes 72 times the point factor.
                            case "in": m_value *= HtmlToFlowDocument.PT_TO_PX * 72;
                                break;
                            default :
                                // unknown type. ignore it
                                m_value = 0;
                                break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// To find if a string can map to a length. looks at the last 2 letters of the value passed.
        /// </summary>
        /// <param name="value">Value to check</param>
        /// <returns>True if the value is a number followed by a two letter unit</returns>
        public static bool IsLengthValue(string value)
        {
            double doubleValue;
            // Unlike the constructor, the value is not trimmed here, so surrounding spaces make
            // the last two characters non-letters and the check fails.
            if (value.Length > 2)
            {
                string valueUnit = value.Substring(value.Length - 2);
                // This checks only the form, not the unit, so "5em" passes yet the constructor
                // turns it into 0.
                if (Double.TryParse(value.Substring(0, value.Length - 2), out doubleValue)
                    && Char.IsLetter(valueUnit[0]) && Char.IsLetter(valueUnit[1]))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Displays this instance in its string representation.
        /// </summary>
        /// <returns>A string as a representationof this object.</returns>
        public override string ToString()
        {
            return m_value.ToString();
        }
    }
}
