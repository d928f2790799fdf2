namespace RallaRen
{
    /// <summary>
    /// Keeps track of the space claimed when adding content.
    /// Space consumed between paragraphs is counted apart from
    /// space consumed inline.
    /// </summary>
    internal class LayoutTracker
    {
        /// <summary>
        /// No check is made that consumed space stays within totalSpace; callers compare the
        /// getters against it themselves.
        /// </summary>
        public LayoutTracker(double totalSpace)
        {
            m_TotalSpace = totalSpace;
        }

        #region Public API

        /// <summary>
        /// The amount of space being consumed and NOT in inline horizontal direction
        /// So consuming space between paragraphs --> will count as consumed space
        /// But consuming space that is inline for example on a list --> will not count
        /// as a consumed space but will rather be attributed to inline space only
        /// </summary>
        public void ConsumeSpace(double amount)
        {
            m_ConsumedSpace += amount;
            // Any vertical step starts a fresh line, so the inline tally restarts from zero;
            // inline space only ever sums what was added since the last vertical consumption.
            m_ConsumedInlineSpace = 0;
        }

        /// <summary>
        /// The amount of space being consumed inlined like on a list
        /// </summary>
        public void ConsumeInlineSpace(double amount)
        {
            // Adds without bound or sign check, so a negative amount reduces the inline total.
            m_ConsumedInlineSpace += amount;
        }

        /// <returns>
        /// The amount of space being consumed and NOT in inline horizontal direction only
        /// </returns>
        public double GetConsumedSpace()
        {
            return m_ConsumedSpace;
        }

        /// <returns>
        /// The amount of space being consumed in inline direction horizontally
        /// </returns>
        public double GetConsumedInlineSpace()
        {
            return m_ConsumedInlineSpace;
        }

        #endregion

        #region Attributes

        private readonly double m_TotalSpace;
        private double m_ConsumedSpace;
        private double m_ConsumedInlineSpace;

        #endregion
    }
}
