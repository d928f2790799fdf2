/*
 * Turns any object into display text: null becomes "<null>", a DateTime uses the round-trip "o"
 * format, arrays become braces around comma-separated items, and anything else uses ToString.
 */
using System;
using System.Text;

namespace RallaRen.Logging
{
    internal static class ExtensionMethods
    {
        public static string ToStringEx(this object obj)
        {
            var arr = obj as Array;
            if (arr == null)
            {
                if (obj == null)
                {
                    return "<null>";
                }

                if (obj is DateTime)
                {
                    return ((DateTime)obj).ToString("o");
                }

                return obj.ToString();
            }

            var sb = new StringBuilder();
            foreach (var item in arr)
            {
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }
                // The recursive call handles null and nested elements, so an array holding 1, null
                // and an array holding 2 yields "{1, <null>, {2}}".
                sb.Append(item.ToStringEx());
            }

            return "{" + sb + "}";
        }
    }
}
