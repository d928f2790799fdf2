namespace RallaRen
{
    using System;
    using System.Text.RegularExpressions;
    /// <summary>
    /// Holds the four padding sides parsed from a padding shorthand; a side left null was not
    /// given.
    /// </summary>
    internal class ElementPadding
    {
        // Properties
        public Padding TopPadding
        {
            get { return m_topPadding; }
            set { m_topPadding = value; }
        }

        public Padding BottomPadding
        {
            get { return m_bottomPadding; }
            set { m_bottomPadding = value; }
        }

        public Padding LeftPadding
        {
            get { return m_leftPadding; }
            set { m_leftPadding = value; }
        }

        public Padding RightPadding
        {
            get { return m_rightPadding; }
            set { m_rightPadding = value; }
        }

        private Padding m_topPadding;
        private Padding m_bottomPadding;
        private Padding m_leftPadding;
        private Padding m_rightPadding;


        public ElementPadding()
        {
        }
        public ElementPadding(string value)
        {
            if (String.IsNullOrEmpty(value))
                return;
            // A number is required and its unit is optional, so keywords are skipped and a
            // unitless number such as 0 still counts as a side.
            MatchCollection paddingList = Regex.Matches(value, @"([0-9]+(\.[0-9]*)?|\.[0-9]+)(%|([a-z][a-z]))?", RegexOptions.Singleline);
            // No match leaves every side null, which Update treats as "keep the parent's value".
            if (paddingList.Count == 0)
                return;
            if (paddingList.Count == 1)
            {
                // set all the four sides of the padding with the same px
                m_topPadding = m_bottomPadding = m_leftPadding = m_rightPadding = new Padding(paddingList[0].Value);
            }
            else if (paddingList.Count == 2)
            {
                // the first value represents top and bottom paddings
                // the second value represents right and left paddings
                m_topPadding = m_bottomPadding = new Padding(paddingList[0].Value);
                // Left and right share one instance.
                m_leftPadding = m_rightPadding = new Padding(paddingList[1].Value);
            }
            else if (paddingList.Count == 3)
            {
                // the first value represents top padding
                // the second value represents right and left paddings
                // the third value represents the bottom padding
                m_topPadding = new Padding(paddingList[0].Value);
                m_leftPadding = m_rightPadding = new Padding(paddingList[1].Value);
                m_bottomPadding = new Padding(paddingList[2].Value);
            }
            else if (paddingList.Count == 4)
            {
                // all values are set in the above order
                m_topPadding = new Padding(paddingList[0].Value);
                m_rightPadding = new Padding(paddingList[1].Value);
                m_bottomPadding = new Padding(paddingList[2].Value);
                m_leftPadding = new Padding(paddingList[3].Value);
            }
        }

        /// <summary>
        /// Merge a child net element Padding with the parent
        /// </summary>
        /// <param name="padding">Child element padding</param>
        /// <param name="sourceName">Name of the child element</param>
        /// <param name="destinationName">Name of the parent element</param>
        public void Update(ElementPadding padding, string sourceName, string destinationName)
        {
            // Unlike margins, paddings are not accumulated: each side the child sets replaces the
            // parent's, and element names are not used.
            if (padding == null)
                return;

            if (padding.TopPadding != null)
                m_topPadding = padding.TopPadding;
            if (padding.BottomPadding != null)
                m_bottomPadding = padding.BottomPadding;
            if (padding.LeftPadding != null)
                m_leftPadding = padding.LeftPadding;
            if (padding.RightPadding != null)
                m_rightPadding = padding.RightPadding;
        }
    }
}
