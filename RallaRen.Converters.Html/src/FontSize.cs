/*
 * Parses a CSS font-size value into a kind from FontSizeValues and, for percentages and lengths, a
 * number, then renders it back as a pixel size string. The constructor first matches the exact
 * keyword names. A trailing '%' or a number with a two-letter unit then overrides that kind.
 * ToString maps the absolute keywords to fixed pixel sizes, gives the stored number for lengths,
 * and returns an empty string for relative kinds.
 */
namespace RallaRen
{
    using System;
    using System.Linq;

    /// <summary>
    /// Class for holding a font size
    /// </summary>
    internal class FontSize
    {
        public const string Name = "font-size";

        // font-size constants
        private const string xxSmall = "xx-small";
        private const string xSmall = "x-small";
        private const string small = "small";
        private const string medium = "medium";
        private const string large = "large";
        private const string xLarge = "x-large";
        private const string xxLarge = "xx-large";
        private const string smaller = "smaller";
        private const string larger = "larger";
        private const string inherit = "inherit";

        // font size default values
        private const int xSmallVal = 12;
        private const int xxSmallVal = 10;
        private const int smallVal = 14;
        private const int mediumVal = 16;
        private const int largeVal = 18;
        private const int xLargeVal = 20;
        private const int xxLargeVal = 22;

        /// <summary>
        /// s,xs,sm,m,l,xl,xxl,% or px
        /// </summary>
        public double value;

        /// <summary>
        /// FontSizeValues value
        /// </summary>
        public FontSizeValues type;

        /// <overloads>
        /// Defines a new instance of FontSize.
        /// </overloads>
        /// <summary>
        /// Creates a new instance of FontSize with the default value.
        /// </summary>
        public FontSize()
        {
            // With no argument the size is the medium keyword, which ToString renders as 16.
            type = FontSizeValues.medium;
        }

        /// <summary>
        /// Creates a new instance of FontSize from a string
        /// </summary>
        /// <param name="propertyValue">Font Size Property Value</param>
        public FontSize(string propertyValue)
        {
            // Medium is the fallback for null, empty and any unrecognized text, such as "12" with
            // no unit or "12em%"-free words like "big".
            type = FontSizeValues.medium;
            if (string.IsNullOrEmpty(propertyValue))
            {
                return;
            }

            // Matching is exact and case-sensitive, so "Large" falls through and stays medium;
            // keyword kinds leave value at 0.
            switch (propertyValue)
            {
                case xxSmall:
                    type = FontSizeValues.xxSmall;
                    break;
                case xSmall:
                    type = FontSizeValues.xSmall;
                    break;
                case small:
                    type = FontSizeValues.small;
                    break;
                case medium:
                    type = FontSizeValues.medium;
                    break;
                case large:
                    type = FontSizeValues.large;
                    break;
                case xLarge:
                    type = FontSizeValues.xLarge;
                    break;
                case xxLarge:
                    type = FontSizeValues.xxLarge;
                    break;
                case smaller:
                    type = FontSizeValues.smaller;
                    break;
                case larger:
                    type = FontSizeValues.larger;
                    break;
                case inherit:
                    type = FontSizeValues.inherit;
                    break;
                default: break;
            }
            // This runs for every non-empty input after the keyword switch; no keyword ends in '%'
            // or parses as a number, so keywords keep their kind here.
            if (propertyValue[propertyValue.Length - 1] == '%')
            {
                type = FontSizeValues.percent;
                double result;
                // The return value is ignored, so "150%" gives 150 while text such as "abc%"
                // leaves result at 0, a percent of 0.
                Double.TryParse(propertyValue.Substring(0, propertyValue.Length - 1), out result);
                this.value = result;
            }
            else if (Length.IsLengthValue(propertyValue))
            {
                // Length converts to pixels: "12px" gives 12, "12pt" gives 12 times
                // HtmlToFlowDocument.PT_TO_PX, and an unconverted unit such as "em" gives 0.
                type = FontSizeValues.length;
                Length length = new Length(propertyValue);
                this.value = length.Value;
            }
        }

        #region Public overriden Methods

        /// <summary>
        /// Displays this instance in its string representation.
        /// </summary>
        /// <returns>A string as a representationof this object.</returns>
        public override string ToString()
        {
            // The result is a pixel count as text, or an empty string where no absolute size is
            // known, as for smaller, larger, inherit and percentages.
            switch (type)
            {
                case FontSizeValues.xxSmall:
                    return xxSmallVal.ToString();
                case FontSizeValues.xSmall:
                    return xSmallVal.ToString();
                case FontSizeValues.small:
                    return smallVal.ToString();
                case FontSizeValues.medium:
                    return mediumVal.ToString();
                case FontSizeValues.large:
                    return largeVal.ToString();
                case FontSizeValues.xLarge:
                    return xLargeVal.ToString();
                case FontSizeValues.xxLarge:
                    return xxLargeVal.ToString();
                case FontSizeValues.smaller:
                case FontSizeValues.larger:
                case FontSizeValues.percent:
                case FontSizeValues.inherit:
                    return "";
                case FontSizeValues.length:
                    // A zero length, which includes any unit Length does not convert, yields ""
                    // instead of "0".
                    if (this.value == 0)
                        return "";
                    else return this.value.ToString();
                default:
                    return "";
            }
        }
        #endregion
    }
}
