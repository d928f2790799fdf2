namespace RallaRen
{
    /// <summary>
    /// Numbers the axes of the chart being mapped (c:axId); reset before each chart.
    /// </summary>
    public class ChartAxisId
    {
        public static readonly ChartAxisId ChartFormatIdInstance = new ChartAxisId();

        private uint m_next;

        public uint Next()
        {
            return ++m_next;
        }

        public void Reset()
        {
            m_next = 0;
        }
    }

    /// <summary>
    /// Numbers the series of the chart being mapped (c:idx, c:order); reset before each chart.
    /// </summary>
    public class ChartFormatId
    {
        public static readonly ChartFormatId ChartFormatIdInstance = new ChartFormatId();

        private uint m_next;

        public uint Next()
        {
            return m_next++;
        }

        public void Reset()
        {
            m_next = 0;
        }
    }
}
