namespace RallaRen
{
    using System;
    using System.Linq;

    /// <summary>
    /// Class for holding a padding length
    /// </summary>
    internal class Padding
    {
        public Length Length
        {
            get { return m_lengthVal; }
            set { m_lengthVal = value; }
        }
        private Length m_lengthVal;

        public const string PaddingName = "padding";
        public const string PaddingTopName = "padding-top";
        public const string PaddingBottomName = "padding-bottom";
        public const string PaddingLeftName = "padding-left";
        public const string PaddingRightName = "padding-right";

        /// <overloads>
        /// Defines a new instance of Padding.
        /// </overloads>
        /// <summary>
        /// Creates a new instance of Padding with the default value.
        /// </summary>
        public Padding()
        {
            m_lengthVal = new Length(0.0);
        }
        /// <summary>
        /// A null, empty or percent value gives 0; anything else goes to the Length parser, which
        /// also gives 0 for values it cannot read.
        /// </summary>
        public Padding(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                m_lengthVal = new Length(0.0);
                return;
            }
            // Percentages are not resolved because no containing width is known.
            if (value[value.Length - 1] == '%')
            {
                // not implementing any operation
                m_lengthVal = new Length(0.0);
                return;
            }
            m_lengthVal = new Length(value);
        }

        /// <summary>
        /// Creates a new instance of Padding from a length value
        /// </summary>
        /// <param name="value">Length Property Value</param>
        public Padding(double value)
        {
            m_lengthVal = new Length(value);
        }

        #region Public overriden Methods

        /// <summary>
        /// Displays this instance in its string representation.
        /// </summary>
        /// <returns>A string as a representationof this object.</returns>
        public override string ToString()
        {
            return m_lengthVal.ToString();
        }
        #endregion
    }
}
