/*
 * Holds one side of a CSS margin as a pixel Length and merges a nested element's margin for the
 * same side into it. The string constructor turns a single margin token into pixels. Update picks
 * a rule by side, sending left and right to UpdateLeftRightMargin and top and bottom to
 * UpdateTopBottomMargin. These choose, from the names of the nested and the enclosing element,
 * whether to add, take the larger value, replace or keep the current one.
 */
namespace RallaRen
{
    using System;
    using System.Linq;

    /// <summary>
    /// Class for holding a margin length
    /// </summary>
    internal class Margin
    {
        public Length Length
        {
            get { return m_lengthVal; }
            set { m_lengthVal = value; }
        }
        private Length m_lengthVal;

        /// <summary>
        /// A single static zero Length shared by every instance it is assigned to.
        /// </summary>
        static private Length autoVal = new Length(0);
        public const string MarginName = "margin";
        public const string MarginTopName = "margin-top";
        public const string MarginBottomName = "margin-bottom";
        public const string MarginLeftName = "margin-left";
        public const string MarginRightName = "margin-right";

        /// <overloads>
        /// Defines a new instance of Margin.
        /// </overloads>
        /// <summary>
        /// Creates a new instance of Margin with the default value.
        /// </summary>
        public Margin()
        {
            m_lengthVal = new Length(0.0);
        }
        public Margin(string value)
        {
            // Starting at zero lets every early return below still leave a usable Length.
            m_lengthVal = new Length(0.0);
            if (String.IsNullOrEmpty(value))
            {
                return; 
            }
            // "auto" still continues to the Length parse at the end, which reads it as 0, so the
            // margin ends up zero.
            if (value == "auto")
            {
                m_lengthVal = autoVal;
            }
            // A percentage such as "10%" is not converted and the margin stays 0.
            if (value[value.Length - 1] == '%')
            {
                // not implementing any operation
                return;
            }   
            // Length keeps px, scales pt and in, and yields 0 for other units and for text without
            // a two-letter unit, including a bare "0" or "12".
            m_lengthVal = new Length(value);
        }

        /// <summary>
        /// Creates a new instance of Margin from a length value
        /// </summary>
        /// <param name="value">Length Property Value</param>
        public Margin(double value)
        {
            // The number is taken as already in pixels, with no unit conversion.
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

        #region Private Methods
        /// <summary>
        /// Merges a child element margin of the given side into this margin
        /// </summary>
        /// <param name="margin">Child element margin</param>
        /// <param name="type">Side of the margin</param>
        /// <param name="sourceName">Name of the child element</param>
        /// <param name="destinationName">Name of the parent element</param>
        public void Update(Margin margin, MarginType type, string sourceName, string destinationName)
        {
            // A side the nested element did not set is null and leaves this value untouched.
            if (margin == null)
                return;
            // A value outside the four sides matches no case and changes nothing.
            switch (type)
            {
                case MarginType.Left :
                    UpdateLeftMargin(margin, sourceName, destinationName);
                    break;
                case MarginType.Right :
                    UpdateRightMargin(margin, sourceName, destinationName);
                    break;
                case MarginType.Top :
                    UpdateTopMargin(margin, sourceName, destinationName);
                    break;
                case MarginType.Bottom :
                    UpdateBottomMargin(margin, sourceName, destinationName);
                    break;
            }
        }

        private void UpdateLeftRightMargin(Margin margin, string sourceName, string destinationName)
        {
            // Every branch writes into the existing Length object rather than a new one, so
            // anything else holding that object sees the change.
            switch (sourceName)
            {
                case "div":
                case "p":
                    // Horizontal margins of nested div or p blocks add up: 10 here and 5 from the
                    // child give 15; into any other element the child's value replaces this one.
                    if (destinationName == "div" || destinationName == "p")
                        this.m_lengthVal.Value += margin.Length.Value;
                    else
                        this.m_lengthVal.Value = margin.Length.Value;
                    break;
                case "td":
                case "th":
                    // A cell's margin is dropped when merged into a div or p, and replaces the
                    // value otherwise.
                    if (destinationName != "div" && destinationName != "p")
                        this.m_lengthVal.Value = margin.Length.Value;
                    break;
                // Any other nested element simply overwrites this value.
                default :
                    this.m_lengthVal.Value = margin.Length.Value;
                    break;
            }
        }
        private void UpdateTopBottomMargin(Margin margin, string sourceName, string destinationName)
        {
            switch (sourceName)
            {
                case "div":
                case "p":
                    // Vertical margins between div and p blocks collapse to the larger one: 10
                    // here and 5 from the child keep 10, while 4 here and 12 from the child give
                    // 12.
                    if (destinationName == "div" || destinationName == "p")
                        this.m_lengthVal.Value = Math.Max(this.m_lengthVal.Value, margin.Length.Value);
                    else
                        this.m_lengthVal.Value = margin.Length.Value;
                    break;
                case "td":
                case "th":
                    if (destinationName != "div" && destinationName != "p")
                        this.m_lengthVal.Value = margin.Length.Value;
                    break;
                default :
                    this.m_lengthVal.Value = margin.Length.Value;
                    break;
            }
        }

        /// <summary>
        /// The four side methods only forward to the shared horizontal or vertical rule, so both
        /// sides of an axis always merge alike.
        /// </summary>
        private void UpdateLeftMargin(Margin margin, string sourceName, string destinationName)
        {
            UpdateLeftRightMargin(margin, sourceName, destinationName);
        }

        private void UpdateRightMargin(Margin margin, string sourceName, string destinationName)
        {
            UpdateLeftRightMargin(margin, sourceName, destinationName);
        }

        private void UpdateTopMargin(Margin margin, string sourceName, string destinationName)
        {
            UpdateTopBottomMargin(margin, sourceName, destinationName);
        }

        private void UpdateBottomMargin(Margin margin, string sourceName, string destinationName)
        {
            UpdateTopBottomMargin(margin, sourceName, destinationName);
        }
        #endregion
    }
}
