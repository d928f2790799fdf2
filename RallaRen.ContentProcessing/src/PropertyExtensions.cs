using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaRen.ContentProcessing
{
    /// <summary>
    /// Property look-ups on the first contract version, as V1.Extensions has them for V1.
    /// </summary>
    public static class PropertyExtensions
    {
        /// <summary>
        /// The value of the first property of that name (case ignored) as text; string.Empty if
        /// there is none or its value is null.
        /// </summary>
        public static string RetrieveAbstractPropertyStringValue(this List<AbstractProperty> input, string propertyName)
        {
            var value = input.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase))?.ObjectValue;
            return value != null ? value.ToString() : string.Empty;
        }
    }
}
