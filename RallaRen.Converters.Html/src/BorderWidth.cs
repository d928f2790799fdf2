namespace RallaRen
{
    using System;
    using System.Linq;

    /// <summary>
    /// Class for holding border widths
    /// </summary>
    internal class BorderWidth
    {
        /// <summary>
        /// Gets the value of the border width
        /// </summary>
        public Length Value
        {
            get { return m_lengthValue; }
        }
        private Length m_lengthValue;
        private const string thinName = "thin";
        private const string mediumName = "medium";
        private const string thickName = "thick";
        private const int thinValue = 1;
        private const int mediumValue = 3;
        private const int thickValue = 5;

        /// <overloads>
        /// Defines a new instance of BorderWidth.
        /// </overloads>
        /// <summary>
        /// Creates a new instance of BorderWidth with the default value.
        /// </summary>
        public BorderWidth()
        {
            // With no argument the width is the same as "thick", 5, not "medium".
            m_lengthValue = new Length(thickValue);
        }
        
        /// <summary>
        /// Creates a new instance of BorderWidth from a string
        /// </summary>
        /// <param name="value">Border width</param>
        public BorderWidth(string value)
        {
            // Keywords must be lower case here; any other value, "Thin" included, is handed to the
            // Length parser, which gives 0 for anything it cannot read.
            switch (value)
            {
                case thinName:
                    m_lengthValue = new Length(thinValue);
                    break;
                case mediumName:
                    m_lengthValue = new Length(mediumValue);
                    break;
                case thickName:
                    m_lengthValue = new Length(thickValue);
                    break;
                default:
                    m_lengthValue = new Length(value);
                    break;
            }
        }
        
        public static bool IsBorderWith(string value)
        {
            // The check folds case, but the constructor does not, so "THIN" passes here yet
            // becomes a width of 0.
            string val = value.ToLower();
            
            if (val == thinName || val == mediumName || val == thickName)
                return true;
            
            // The original value is passed, so a number with a capitalised unit such as "2PX" is
            // still accepted here.
            if (Length.IsLengthValue(value))
                return true;
            
            return false;
        }

        #region Public overriden Methods

        /// <summary>
        /// Displays this instance in its string representation.
        /// </summary>
        /// <returns>A string as a representationof this object.</returns>
        public override string ToString()
        {
            return m_lengthValue.ToString();
        }
        #endregion
    }
}
