namespace RallaRen
{
    using System.Text.RegularExpressions;
    internal class ElementMargin
    {
        // Properties
        public Margin TopMargin
        {
            get { return m_topMargin; }
            set { m_topMargin = value; }
        }

        public Margin BottomMargin
        {
            get { return m_bottomMargin; }
            set { m_bottomMargin = value; }
        }

        public Margin LeftMargin
        {
            get { return m_leftMargin; }
            set { m_leftMargin = value; }
        }

        public Margin RightMargin
        {
            get { return m_rightMargin; }
            set { m_rightMargin = value; }
        }

        private Margin m_topMargin;
        private Margin m_bottomMargin;
        private Margin m_leftMargin;
        private Margin m_rightMargin;

        public ElementMargin()
        {
        }

        public ElementMargin(string value)
        {
            // Each number needs at least one digit and its unit is optional, so a unitless number
            // such as "0" still counts as a side.
            MatchCollection marginList = Regex.Matches(value, @"([0-9]+(\.[0-9]*)?(%|([a-z][a-z]))?)|auto", RegexOptions.Singleline);
            // With no match every side stays null; Update fills nulls with zero margins before
            // merging.
            if (marginList.Count == 0)
                return;
            if (marginList.Count == 1)
            {
                // set all the four sides of the margins with the same px
                m_topMargin = new Margin(marginList[0].Value);
                m_bottomMargin = new Margin(marginList[0].Value);
                m_leftMargin = new Margin(marginList[0].Value);
                m_rightMargin = new Margin(marginList[0].Value);
            }
            else if (marginList.Count == 2)
            {
                // the first value represents top and bottom margins
                // the second value represents right and left margins
                m_topMargin = new Margin(marginList[0].Value);
                m_bottomMargin = new Margin(marginList[0].Value);
                // Left and right get their own instances, so merging into one side leaves the
                // other alone.
                m_leftMargin = new Margin(marginList[1].Value);
                m_rightMargin = new Margin(marginList[1].Value);
            }
            else if (marginList.Count == 3)
            {
                // the first value represents top margin
                // the second value represents right and left margins
                // the third value represents the bottom margin
                m_topMargin = new Margin(marginList[0].Value);
                m_leftMargin = new Margin(marginList[1].Value);
                m_rightMargin = new Margin(marginList[1].Value);
                m_bottomMargin = new Margin(marginList[2].Value);
            }
            else if (marginList.Count == 4)
            {
                // all values are set in the above order
                m_topMargin = new Margin(marginList[0].Value);
                m_rightMargin = new Margin(marginList[1].Value);
                m_bottomMargin = new Margin(marginList[2].Value);
                m_leftMargin = new Margin(marginList[3].Value);
            }
        }

        /// <summary>
        /// Merge a child net element margin with the parent
        /// </summary>
        /// <param name="margin">Child element margin</param>
        /// <param name="sourceName">Name of the child element</param>
        /// <param name="destinationName">Name of the parent element</param>
        public void Update(ElementMargin margin, string sourceName, string destinationName)
        {
            // A table child contributes nothing to its parent's margins.
            if (margin == null || sourceName == "table")
                return;

            // Sides missing on the parent start at zero so the child's value can be added,
            // maximised or copied into them.
            if (m_topMargin == null)
                m_topMargin = new Margin(0.0);
            m_topMargin.Update(margin.TopMargin, MarginType.Top, sourceName, destinationName);

            if (m_bottomMargin == null)
                m_bottomMargin = new Margin(0.0);
            m_bottomMargin.Update(margin.BottomMargin, MarginType.Bottom, sourceName, destinationName);

            if (m_leftMargin == null)
                m_leftMargin = new Margin(0.0);
            m_leftMargin.Update(margin.LeftMargin, MarginType.Left, sourceName, destinationName);

            if (m_rightMargin == null)
                m_rightMargin = new Margin(0.0);
            m_rightMargin.Update(margin.RightMargin, MarginType.Right, sourceName, destinationName);
        }
    }
}
