namespace RallaRen
{
    /// <summary>
    /// Helper class implementing the DeviceN fallback function.
    /// </summary>
    internal class PDFDeviceNFallbackFunction : PDFFunction
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PDFDeviceNFallbackFunction"/> class.
        /// </summary>
        /// <param name="functionDictionary">The PDF function dictionary.</param>
        /// <param name="pdfDocument">The parent PDF document containing the function.</param>
        public PDFDeviceNFallbackFunction(DictionaryObject functionDictionary, PDFDocument pdfDocument)
            : base(functionDictionary, pdfDocument) { }

        #endregion

        #region Private Methods
       
        /// <summary>
        /// Converts a black color value to a grey color value in the output color space.
        /// </summary>
        /// <param name="blackColorant">The black color value.</param>
        /// <returns>An array containing the grey color value.</returns>
        private double[] GetGrayColor(double blackColorant)
        {
            // The total ink is mapped onto the first input's domain. With Domain [0,1], a total of
            // 0.6 gives a ratio of 0.6.
            double blackRatio = (blackColorant - DomainLow[0]) / (DomainHigh[0] - DomainLow[0]);
            double[] output = new double[OutputCount];
            // Output counts other than 1, 3 or 4 return an array of zeros.
            switch (OutputCount)
            {
                case 1:
                    // The ratio is inverted, so no ink gives RangeHigh and full ink gives
                    // RangeLow. A ratio of 0.6 with Range [0,1] gives 0.4.
                    output[0] = (1 - blackRatio) * (RangeHigh[0] - RangeLow[0]) + RangeLow[0];
                    break;
                case 3:
                    output[0] = (1 - blackRatio) * (RangeHigh[0] - RangeLow[0]) + RangeLow[0];
                    output[1] = (1 - blackRatio) * (RangeHigh[1] - RangeLow[1]) + RangeLow[1];
                    output[2] = (1 - blackRatio) * (RangeHigh[2] - RangeLow[2]) + RangeLow[2];
                    break;
                case 4:
                    // Cyan, magenta and yellow stay zero; only the fourth component varies.
                    output[0] = 0;
                    output[1] = 0;
                    output[2] = 0;
                    output[3] = blackRatio * (RangeHigh[3] - RangeLow[3]) + RangeLow[3];
                    break;
            }

            return output;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Gets the function value based on the input values.
        /// </summary>
        /// <param name="inputValues">Input values for the function.</param>
        /// <returns>Function value.</returns>
        protected override double[] GetFunctionValueSpecific(double[] inputValues)
        {
            // calculate the total ink percentage
            double blackColorant = 0;
            // An empty input array leaves the total at zero.
            foreach (double colorantValue in inputValues)
            {
                blackColorant += colorantValue;
            }
            // Only the upper end is capped, so several full inks cannot push the ratio past 1.
            // Three inks at 1.0 sum to 3 and are cut to 1.
            if (blackColorant > DomainHigh[0])
                blackColorant = DomainHigh[0];

            return GetGrayColor(blackColorant);
        }

        #endregion
    }
}
