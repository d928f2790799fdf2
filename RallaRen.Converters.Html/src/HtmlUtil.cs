using System;
using System.Text.RegularExpressions;
using System.Web;

namespace RallaRen {
	/// <summary>
	/// Contains utility methods and constants for the HTML converter.
	/// </summary>
	internal static class HtmlUtil {
        const float MM_PER_INCH = 25.4f;
        const long PIXEL_PER_INCH = 96;
        public const string EXTERNAL = "|external";
        public const string INTERNAL = "|internal";
        public const string MAILTO = "mailto:";

        /// <summary>
        /// Trims a understandable length value.
        /// 
        /// Returns null if not recognizd
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static string ParseLengthValue(string val) {
            if (String.IsNullOrEmpty(val) || val.EndsWith("%"))
                return null;
            if (val.EndsWith("px")) //for now, we will interpret values only in pixels
                val = val.Substring(0, val.Length - 2).Trim();

            double retVal;
            //we should trim the values from the back until they get detected as double values
            while (val.Length >= 1 && !Double.TryParse(val, out retVal)) {
                val = val.Substring(0, val.Length - 1);
            }

            if (val.Length == 0)
                return null;

            return val;
        }


        /// <summary>
        /// Converts a size to pixels: "1in" gives 96, and "25.4mm" also gives 96. An unknown unit
        /// logs a warning and gives 0. The input must start with a number, or Single.Parse throws.
        /// </summary>
        public static float ParseValue(string value) {
            float returnVal = 0;
            string pattern = "[-0-9.]*";
            Match m = Regex.Match(value, pattern);
            returnVal = Single.Parse(m.Value);

            pattern = "[a-z]+";
            m = Regex.Match(value, pattern);
            switch (m.Value) 
            {
                case "pt": returnVal *= HtmlToFlowDocument.PT_TO_PX; break;
                case "in": returnVal *= PIXEL_PER_INCH; break;
                case "mm": returnVal = (returnVal / MM_PER_INCH) * PIXEL_PER_INCH; break;
                case "": break;
                case "px": break;
                default:
                    { 
                        Logger.Warn("Unrecognized size type: " + m.Value);
                        returnVal = 0;
                        break;
                    }
            }

            return returnVal;
        }

        public static void SanitizeLocalHrefCandidate(ref string href) {
            if (href.StartsWith("#"))
                href = href.Substring(1); //get rid of the leading # character
        }
    }
}
